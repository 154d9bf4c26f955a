/*
 * Covers spawning and managing NPCs through the menu: placement in front of the player, the NPC
 * cap, the avatar pages, the Manage NPCs actions and saving NPCs per level. Each test drives a
 * HostSession, reads spawn and death messages from its log and checks positions through
 * NpcRig.List. The saving test closes one session and opens another on the same user data so the
 * file is read back.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class SpawnTests
    {
        [Fact]
        public void SpawnPlacesNpcsSideBySideInFrontFacingThePlayer()
        {
            using var h = new HostSession();
            var said = h.Run("open NPC", "press Spawn NPC", "press Spawn NPC", "press Spawn NPC", "wait 1");
            Assert.Equal(3, Regex(said, "Spawned Ford \\(Pedestrian\\)"));
            var rigs = NpcRig.List(h);
            // The three spawns go to x -0.9, 0 and 0.9 at 1.8 m in front of a player who is at the
            // origin facing +z.
            Assert.Equal(new[] { -0.9f, 0f, 0.9f }, rigs.Select(r => r.X).ToArray());
            Assert.All(rigs, r => { Assert.Equal(1.8f, r.Z); Assert.Equal(0f, r.Y); Assert.Equal("Ford", r.Avatar); });
            // The middle one looks straight back at the player.
            Assert.InRange(rigs[1].Yaw, 175f, 185f);

            // With the default cap of 5 and three NPCs out, two more spawn and the third press is
            // refused.
            said = h.Run("set NPC Type Shopkeeper", "press Spawn NPC", "wait 1", "press Spawn NPC", "wait 1", "press Spawn NPC");
            Assert.Contains("Spawned Ford (Shopkeeper)", said);
            Assert.Contains("Max 5 NPCs (change in Settings)", said);
            Assert.Equal(5, NpcRig.List(h).Count);
        }

        [Fact]
        public void AvatarPagesListInstalledAvatarsAndSpawnThem()
        {
            using var h = new HostSession();
            var list = h.Run("open NPC", "open Voice Lines", "open All Avatars");
            Assert.Contains("[function] Ford", list);
            Assert.Contains("[function] Tall Tess", list);
            Assert.DoesNotContain("Hidden One", list);
            Assert.DoesNotContain("Loading...", list);
            var page = h.Run("press Tall Tess");
            Assert.Contains("[Menu] page 'Tall Tess'", page);
            Assert.Contains("Spawned Tall Tess (Pedestrian)", h.Run("press Spawn As NPC", "wait 1"));
            Assert.Equal("Tall Tess", NpcRig.List(h).Single().Avatar);

            // Back on the Voice Lines page, Current Avatar opens the page of the player's own
            // avatar, Ford.
            page = h.Run("back", "press Current Avatar");
            foreach (var e in new[] { "Spawn As NPC", "Voice: own recordings", "Delete All Lines Of Ford", "[page] Greeting", "[page] Death", "[page] Answers (when you talk)" })
                Assert.Contains(e, page);
            var answers = h.Run("open Answers (when you talk)");
            Assert.Contains("[page] Hello", answers);
            Assert.Contains("[page] Stay", answers);
        }

        [Fact]
        public void ManageBringsKillsRevivesAndRemoves()
        {
            using var h = new HostSession();
            h.Run("open NPC", "open Settings", "set Max NPCs 7", "back");
            for (int i = 0; i < 7; i++) h.Run("press Spawn NPC", "wait 0.2");
            // After moving to (10, 0) and turning 90 degrees the player faces +x, so rows stand
            // along x and spread along z.
            h.Run("wait 1", "open Manage NPCs", "move 10 0", "turn 90", "press Bring All NPCs Here", "wait 0.1");
            // Rows of five, 0.9 m apart, the first row 2 m ahead, the next 1 m further.
            var pos = NpcRig.List(h).Select(r => (r.X, r.Z)).OrderBy(p => p.X).ThenByDescending(p => p.Z).ToArray();
            // Five NPCs fill the first row at x = 12, from z 1.8 to -1.8 in steps of 0.9, and the
            // other two start a second row at x = 13. Sorting by x and then by z descending fixes
            // the order.
            Assert.Equal(new[] { (12f, 1.8f), (12f, 0.9f), (12f, 0f), (12f, -0.9f), (12f, -1.8f), (13f, 1.8f), (13f, 0.9f) }, pos);

            var said = h.Run("press Kill All NPCs");
            Assert.Equal(7, Regex(said, "Ford died"));
            Assert.All(NpcRig.List(h), r => Assert.True(r.Ragdoll));
            Assert.Equal(7, Regex(h.Run("press Revive All NPCs"), "Ford revived"));
            Assert.All(NpcRig.List(h), r => Assert.False(r.Ragdoll));
            Assert.Contains("Your NPCs were removed", h.Run("press Remove All NPCs"));
            Assert.Empty(NpcRig.List(h));
        }

        [Fact]
        public void SavedNpcsComeBackInTheSameLevel()
        {
            string data;
            using (var h = new HostSession())
            {
                data = h.UserData;
                // The first NPC spawns as Pedestrian at the default spot. The second is spawned
                // after choosing Shopkeeper and moving 3 m, so it stands at (3, 0, 1.8).
                h.Run("level Park", "open NPC", "press Spawn NPC", "set NPC Type Shopkeeper", "move 3 0", "press Spawn NPC", "wait 1.5",
                      "open Saved NPCs", "press Save NPCs In This Level");
            }
            var file = Path.Combine(data, "NPCVoiceLines", "_SavedNPCs", "Park.txt");
            Assert.Equal(2, File.ReadAllLines(file).Length);
            using (var h = new HostSession(data))
            {
                // A level without a file reports that there is nothing to spawn.
                Assert.Contains("No saved NPCs for this level", h.Run("level Other", "open NPC", "open Saved NPCs", "press Spawn Saved NPCs"));
                var said = h.Run("level Park", "press Spawn Saved NPCs", "wait 2");
                Assert.Contains("Spawning 2 saved NPCs", said);
                Assert.Contains("as Pedestrian at (-0.90, 0.00, 1.80)", said);
                Assert.Contains("as Shopkeeper at (3.00, 0.00, 1.80)", said);
                Assert.Equal(2, NpcRig.List(h).Count);

                // Auto spawn about 4 s after the level loads.
                said = h.Run("set Auto Spawn On Level Load on", "level Park", "wait 3.5");
                // Auto spawn is switched on before the level load, so 3.5 s later no NPC is out
                // and 5 s later both are.
                Assert.Empty(NpcRig.List(h));
                h.Run("wait 1.5");
                Assert.Equal(2, NpcRig.List(h).Count);

                // An avatar that is gone is skipped; an old preset name loads as Shopkeeper.
                File.WriteAllLines(file, new[] { "Gone.Avatar|Gone|Pedestrian|0|0|0|0", "StandIn.Avatars.Avatar.Ford|Ford|Cashier|1|0|1|0" });
                // Auto spawn is turned off so that only the button spawns from the rewritten file.
                said = h.Run("set Auto Spawn On Level Load off", "level Park", "press Spawn Saved NPCs", "wait 1.5");
                Assert.True(said.Contains("Avatar not installed anymore: Gone"), said);
                Assert.Contains("'Ford' (StandIn.Avatars.Avatar.Ford) as Shopkeeper at (1.00, 0.00, 1.00)", said);

                Assert.Contains("[Dialog] Delete saved NPCs?", h.Run("press Delete Saved NPCs (this level)"));
                h.Run("yes");
                // Confirming empties the file rather than removing it.
                Assert.Empty(File.ReadAllLines(file));
            }
        }

        /// <summary>
        /// Counts pattern matches in the log. Because the method itself is named Regex, the class
        /// has to be written with its full name here.
        /// </summary>
        static int Regex(string s, string pattern) => System.Text.RegularExpressions.Regex.Matches(s, pattern).Count;
    }
}
