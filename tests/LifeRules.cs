/*
 * Tests NPC rules that can be checked without running frames: how ground words are classified, how
 * much of a route lies on road, how hand targets are kept out of the body, gesture refusal while
 * surrendering, damage scaling, and pose blending. BotNpc's private methods and fields are reached
 * by reflection through Call, Set and Get. Bot builds a ready shopkeeper NPC, creating the shared
 * Settings only on first use. Settings are static, so a test that changes one puts it back.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class LifeRules
    {
        static T Call<T>(object o, string name, params object[] args)
            => (T)typeof(BotNpc).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(o, args);
        static void Set(BotNpc b, string field, object v) => typeof(BotNpc).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(b, v);
        static object Get(BotNpc b, string field) => typeof(BotNpc).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b);

        static BotNpc Bot()
        {
            // Settings.Init runs only once per process, after UserData points at a fresh folder.
            // Every later Bot reuses the same Settings.
            if (Settings.Cat == null) { MelonLoader.Utils.MelonEnvironment.UserDataDirectory = HostSession.NewFolder(); Settings.Init(); }
            return new BotNpc { AvatarTitle = "T", Preset = NpcPreset.Shopkeeper, Ready = true };
        }

        [Fact]
        public void GroundWordsAreCheckedCrossingThenRoadThenWalk()
        {
            // "Crosswalk_Road" holds both a crossing word and a road word, and Crossing wins. In
            // the next case, the road word in obj: beats the walk word in mat:.
            Assert.Equal(Sidewalk.Ground.Crossing, Sidewalk.Classify("obj:Crosswalk_Road"));
            Assert.Equal(Sidewalk.Ground.Road, Sidewalk.Classify("mat:Sidewalk obj:MainRoad"));
            Assert.Equal(Sidewalk.Ground.Walk, Sidewalk.Classify("phys:Concrete"));
            Assert.Equal(Sidewalk.Ground.Unknown, Sidewalk.Classify("obj:Water"));
            Assert.Equal(Sidewalk.Ground.Unknown, Sidewalk.Classify(""));
        }

        [Fact]
        public void RoadFractionSamplesTheRouteEveryMetreAndAHalf()
        {
            // Two 6 m strips, 2 m wide across the route: road from x = 0 to 6, then pavement from
            // 6 to 12.
            foreach (var (name, x1, x2) in new[] { ("Road_A", 0f, 6f), ("Pavement_B", 6f, 12f) })
            {
                var go = new GameObject(name);
                var c = go.AddComponent<Collider>();
                c.Min = new Vector3(x1, 0, -1); c.Max = new Vector3(x2, 0, 1);
                c.sharedMaterial = new PhysicMaterial(name);
            }
            Sidewalk.ClearCache();
            // 12 m in 8 steps gives 9 samples, 5 of them (x = 0 to 6) on the road.
            Assert.Equal(5f / 9f, Sidewalk.RoadFraction(new List<Vector3> { new(0.1f, 0, 0), new(11.9f, 0, 0) }), 3);
            // A route of a single point has no length to sample and counts as no road.
            Assert.Equal(0f, Sidewalk.RoadFraction(new List<Vector3> { new(0.1f, 0, 0) }));
        }

        [Fact]
        public void HandTargetsArePushedOutOfTheBody()
        {
            // The arguments after the point act as an ellipse centred at x = 0, z = 0 with radii
            // 0.25 in x and 0.2 in z. A point inside is pushed outward along its own direction
            // until it meets the edge: t²(1/0.25² + 1/0.2²) = 1 gives t = 1/√41 ≈ 0.156 on each
            // axis.
            var p = Call<Vector3>(null, "PushOutOfEllipse", new Vector3(0.1f, 1f, 0.1f), 0f, 0f, 0.25f, 0.2f);
            Assert.Equal(0.156f, p.x, 3); Assert.Equal(0.156f, p.z, 3);
            // A point already outside the ellipse is returned unchanged.
            Assert.Equal(new Vector3(0.5f, 1f, 0f), Call<Vector3>(null, "PushOutOfEllipse", new Vector3(0.5f, 1f, 0f), 0f, 0f, 0.25f, 0.2f));
            // A point at the exact centre has no direction, so it is pushed forward along z to the
            // 0.2 radius.
            Assert.Equal(0.2f, Call<Vector3>(null, "PushOutOfEllipse", new Vector3(0f, 1f, 0f), 0f, 0f, 0.25f, 0.2f).z, 4);

            var b = Bot();
            // The body shape must be read before KeepOutOfBody gives the chest and head results
            // checked below.
            Call<object>(b, "ReadBodyShape");
            // At chest height (1.29 m for eye 1.65) the chest ring is 0.12 deep in front, plus 7.5 cm for the hand.
            var chest = Call<Vector3>(b, "KeepOutOfBody", new Vector3(0f, 1.287f, 0.05f), Vector3.zero);
            Assert.Equal(0.195f, chest.z, 3);
            // Beside the head the head ellipse applies; far below the torso nothing does.
            Assert.True(Call<Vector3>(b, "KeepOutOfBody", new Vector3(0.05f, 1.65f, 0f), Vector3.zero).x > 0.15f);
            // At 0.3 m, below the torso, no ellipse applies and the target stays where it was.
            Assert.Equal(new Vector3(0f, 0.3f, 0f), Call<Vector3>(b, "KeepOutOfBody", new Vector3(0f, 0.3f, 0f), Vector3.zero));
        }

        [Fact]
        public void SurrenderRefusesEveryGestureButHandsUp()
        {
            var b = Bot();
            b.PlayGesture("Wave");
            Assert.Equal("Wave", ((GestureDef)Get(b, "_gesture")).Name);
            // The private flag is set directly rather than reached through game events.
            Set(b, "_surrendering", true);
            b.PlayGesture("NodYes");
            Assert.Equal("Wave", ((GestureDef)Get(b, "_gesture")).Name);
            b.PlayGesture("HandsUp");
            Assert.Equal("HandsUp", ((GestureDef)Get(b, "_gesture")).Name);
            // An unknown gesture name leaves the current gesture playing.
            b.PlayGesture("NoSuchGesture");
            Assert.Equal("HandsUp", ((GestureDef)Get(b, "_gesture")).Name);
        }

        [Fact]
        public void DamageIsNormalisedByToughnessAndNeverNegative()
        {
            foreach (var (toughness, hits) in new[] { (1f, 4), (2f, 8) })
            {
                var b = Bot();
                // Toughness is changed after the Bot is made and still doubles the hit count, so
                // it is read when damage is applied. With health 1, hits of 0.25 kill in 4 at
                // toughness 1 and in 8 at toughness 2.
                Settings.Toughness.Value = toughness;
                int n = 0;
                while (!b.Dead) { b.ApplyDamage(0.25f, 0, Vector3.zero); n++; }
                Assert.Equal(hits, n);
            }
            var c = Bot();
            c.ApplyDamage(-5f, 0, Vector3.zero);
            // Negative damage is treated as none and does not heal the NPC above its full health
            // of 1.
            Assert.Equal(1f, c.Health);
            // Puts the shared setting back so that later tests start at toughness 1.
            Settings.Toughness.Value = 1f;
        }

        [Fact]
        public void PoseLerpClampsAndBlendsAnglesPerComponent()
        {
            var a = new Pose { L = Vector3.zero, LR = Quaternion.identity, RR = Quaternion.identity, HeadEuler = new Vector3(350, 0, 0) };
            var z = new Pose { L = new Vector3(2, 0, 0), LR = Quaternion.Euler(0, 90, 0), RR = Quaternion.identity, HeadEuler = new Vector3(10, 0, 0) };
            var half = Pose.Lerp(a, z, 0.5f);
            Assert.Equal(1f, half.L.x);
            // Head angles blend each Euler component linearly, so 350 and 10 meet at 180 rather
            // than taking the short way through 0.
            Assert.Equal(180f, half.HeadEuler.x);
            // Hand rotations blend as rotations: halfway from 0 to 90 degrees of yaw is 45.
            Assert.Equal(45f, half.LR.eulerAngles.y, 2);
            // A blend factor past 1 is clamped to the end pose.
            Assert.Equal(2f, Pose.Lerp(a, z, 3f).L.x);

            // Unity's conventions: y turns forward to the right, x pitches it down, angles in 0..360.
            var r = Quaternion.Euler(0, 90, 0) * Vector3.forward;
            Assert.Equal(1f, r.x, 4);
            Assert.Equal(-1f, (Quaternion.Euler(90, 0, 0) * Vector3.forward).y, 4);
            var e = Quaternion.Euler(-30, 200, 10).eulerAngles;
            // A negative input angle is read back wrapped into 0..360, so -30 becomes 330.
            Assert.Equal((330f, 200f, 10f), (System.MathF.Round(e.x, 2), System.MathF.Round(e.y, 2), System.MathF.Round(e.z, 2)));
        }
    }
}
