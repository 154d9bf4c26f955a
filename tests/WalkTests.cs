/*
 * Drives a scripted HostSession to check NPC movement: a pedestrian walking along a sidewalk and,
 * with road avoidance on, staying south of the road edge at z = -2; wander points saved per level
 * in a text file; ground-type reports; and a shopkeeper pushed back by a held gun that returns,
 * faces the player and beckons. Each test sends commands through Run and reads NPC state from
 * NpcRig.List, sampling over many waits instead of checking once.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class WalkTests
    {
        /// <summary>A sidewalk south of z = -2, a road north of it; a pedestrian on the sidewalk facing the road.</summary>
        static HostSession Street(bool avoidRoads, string seed = "1")
        {
            var h = new HostSession(null, "--seed", seed);
            // The sidewalk and road rectangles meet at z = -2. The player spawns the pedestrian
            // from z = -0.5, turned 180, then moves to z = -40 before sampling.
            h.Run("ground Sidewalk -30 -30 30 -2", "ground Road_Asphalt -30 -2 30 30",
                  "open NPC", "open Wander Points", "set Pedestrians Avoid Roads " + (avoidRoads ? "on" : "off"), "back",
                  "move 0 -0.5", "turn 180", "press Spawn NPC", "wait 1", "move 0 -40");
            return h;
        }

        /// <summary>
        /// Waits 2 between samples and reads the first listed NPC, so 30 samples span 60 units of
        /// waiting.
        /// </summary>
        static float[] Along(HostSession h, int samples, System.Func<NpcRig, float> coordinate)
        {
            var v = new float[samples];
            for (int i = 0; i < samples; i++) { h.Run("wait 2"); v[i] = coordinate(NpcRig.List(h)[0]); }
            return v;
        }

        [Fact]
        public void PedestriansWalkAndKeepOffTheRoad()
        {
            using (var h = Street(avoidRoads: true))
            {
                var x = Along(h, 30, n => n.X);
                Assert.True(x.Max() - x.Min() > 5f, string.Join(" ", x));    // it walks
                // The bound is -1.5 rather than -2, so a body up to half a unit past the edge
                // still passes.
                Assert.True(Along(h, 30, n => n.Z).Max() < -1.5f);           // never onto the road
            }
            // With avoidance off and another seed, z above 0 shows the first case depends on the
            // setting.
            using (var h = Street(avoidRoads: false, seed: "2"))
            { var z = Along(h, 30, n => n.Z); Assert.True(z.Max() > 0f, string.Join(" ", z)); }
        }

        [Fact]
        public void WanderPointsAreSavedPerLevelAndGroundIsTold()
        {
            using var h = new HostSession();
            // The crossing strip at x 40 to 42 lies outside the road's x range, so (41, 1) reads
            // only Crossing, and (100, 100) is off every rectangle.
            h.Run("level Town", "ground Sidewalk -30 -30 30 -2", "ground Road_Asphalt -30 -2 30 30", "ground Zebra_Crossing 40 0 42 2", "open NPC", "open Wander Points");
            Assert.Contains("Ground: Walk", h.Run("move 0 -5", "press Check Ground Under Me"));
            Assert.Contains("Ground: Road", h.Run("move 0 5", "press Check Ground Under Me"));
            Assert.Contains("Ground: Crossing", h.Run("move 41 1", "press Check Ground Under Me"));
            Assert.Contains("Ground: Unknown", h.Run("move 100 100", "press Check Ground Under Me"));
            Assert.Contains("Wander point added (1)", h.Run("move 3 -20", "press Add Point Where I Stand"));
            var file = Path.Combine(h.UserData, "NPCVoiceLines", "_WanderPoints", "Town.txt");
            // A point is stored as x;y;z, with y written as 0 here.
            Assert.Equal("3;0;-20", File.ReadAllText(file).Trim());

            // Pedestrians head there now and then.
            h.Run("back", "move 0 -12", "press Spawn NPC", "wait 1", "move 0 -40");
            bool visited = false;
            // Polls up to 60 times, or 120 units, and counts a visit when the NPC is within 1 unit
            // of (3, -20) on the ground plane.
            for (int i = 0; i < 60 && !visited; i++)
            {
                h.Run("wait 2");
                var n = NpcRig.List(h)[0];
                visited = (n.X - 3) * (n.X - 3) + (n.Z + 20) * (n.Z + 20) < 1f;
            }
            Assert.True(visited);
            h.Run("open Wander Points", "press Clear Points (this level)");
            // Clearing leaves an empty file, since ReadAllText would throw if the file were gone.
            Assert.Equal("", File.ReadAllText(file).Trim());
        }

        [Fact]
        public void ShopkeeperKeepsItsSpotFacesThePlayerAndBeckons()
        {
            using var h = new HostSession();
            h.Run("wait 5", "open NPC", "set NPC Type Shopkeeper", "press Spawn NPC", "wait 1");
            // Backed off by a gun, it walks back to its spot afterwards.
            h.Run("turn -26.6", "gun hold", "wait 6");
            var n = NpcRig.List(h)[0];
            Assert.True(n.Z > 3f, n.Line);
            h.Run("gun drop", "wait 12");
            n = NpcRig.List(h)[0];
            // After 12 units it must be back inside the box x -1.7 to -0.1, z 1 to 2.6.
            Assert.InRange(n.X, -1.7f, -0.1f);
            Assert.InRange(n.Z, 1f, 2.6f);
            // From past greet distance it faces the player and beckons (right hand held out in front).
            h.Run("move 3 -2");
            bool beckoned = false;
            for (int i = 0; i < 100 && !beckoned; i++)
            {
                h.Run("wait 0.3");
                n = NpcRig.List(h)[0];
                // A beckon is a right hand more than 0.25 forward and below 1.45 high, polled
                // every 0.3 for up to 30 units.
                beckoned = n.Part("right hand").z > 0.25f && n.Part("right hand").y < 1.45f;
            }
            Assert.True(beckoned, n.Line);
            // The 130 to 142 yaw range is what this test takes as facing the player at (3, -2).
            Assert.InRange(n.Yaw, 130f, 142f);
        }
    }
}
