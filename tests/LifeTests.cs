/*
 * Drives a shopkeeper NPC through a host session with text commands and checks its behaviour: it
 * greets when the player walks up, waves and moves its jaw, makes small talk, plays idle
 * animations and chats with other NPCs. It also listens after a touch, surrenders to a gun and
 * takes damage until it dies. Each test builds voice data with Lines.Give and runs commands with
 * HostSession.Run. It then inspects the returned log text or the rig listing from NpcRig.List.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class LifeTests
    {
        /// <summary>
        /// Counts regex matches, so callers must escape parentheses, as the small-talk and pain
        /// patterns do.
        /// </summary>
        static int Count(string s, string pattern) => Regex.Matches(s, pattern).Count;

        /// <summary>A shopkeeper of Ford at (-0.9, 0, 1.8), spawned while the player walks away before it can greet.</summary>
        static HostSession Shopkeeper(string data, params string[] settings)
        {
            var h = new HostSession(data);
            // The extra settings are applied while the Settings page is open, and the "back" in
            // the next call leaves it before spawning.
            h.Run("wait 5", "open NPC", "set NPC Type Shopkeeper", "open Settings");
            h.Run(settings);
            // Moving 20 m away 0.3 s after the spawn saves the first greeting for a later "move 0
            // 0", so tests see a "walked up" greeting.
            h.Run("back", "press Spawn NPC", "wait 0.3", "move 0 -20", "wait 3");
            return h;
        }

        [Fact]
        public void NpcGreetsWavesTalksLooksAndMovesItsJaw()
        {
            using var h = Shopkeeper(Lines.Give("Ford", "Greeting", "SmallTalk"), "set Greet Again After (min, 0=never) 1", "set Idle Animation Min (s) 10", "set Idle Animation Max (s) 20");
            var said = h.Run("move 0 0", "wait 0.8");
            Assert.Contains("Ford: Greeting 'Greeting' (walked up)", said);
            var npc = NpcRig.List(h)[0];
            Assert.True(npc.Part("right hand").y > 1.45f, npc.Line);      // waving, above the shoulder
            Assert.True(npc.Jaw > 5f, npc.Line);                          // the line is loud here
            // The NPC stands at (-0.9, 1.8) and the player at the origin, so the way back is (0.9,
            // -1.8), and atan2(0.9, -1.8) is about 153.4 degrees.
            Assert.InRange(npc.Yaw, 150f, 160f);                          // facing the player

            // Small talk every 7 to 15 s; the first idle animation comes 20 to 60 s after the spawn.
            said = h.Run("wait 70");
            // 70 s with gaps of 7 to 15 s gives between 4 (70/15) and 10 (70/7) lines.
            Assert.InRange(Count(said, "SmallTalk 'SmallTalk' \\(small talk\\)"), 4, 10);
            Assert.True(Count(said, "\\[Anim\\] Ford") >= 1, said);

            // Greets again after a minute away, not before.
            Assert.DoesNotContain("Greeting", h.Run("move 0 -20", "wait 30", "move 0 0", "wait 2"));
            // Being away 62 s is past the one-minute greet setting, while the 30 s on the line
            // before was not.
            Assert.Contains("Greeting 'Greeting' (walked up)", h.Run("move 0 -20", "wait 62", "move 0 0", "wait 2"));
        }

        [Fact]
        public void NpcsFarFromThePlayerChatOnlyWhenAllowed()
        {
            var data = Lines.Give("Ford", "SmallTalk");
            using (var h = new HostSession(data))
            {
                // Fresh sessions on the same data make the NPCs Talk To Each Other setting the
                // only difference between the two blocks.
                h.Run("wait 5", "open NPC", "set NPC Type Shopkeeper", "press Spawn NPC", "press Spawn NPC", "wait 0.3", "move 0 -12");
                var said = h.Run("wait 20");
                Assert.Contains("(chat with Ford)", said);
                Assert.Contains("(reply to Ford)", said);
            }
            using (var h = new HostSession(data))
            {
                h.Run("wait 5", "open NPC", "open Settings", "set NPCs Talk To Each Other off", "back", "press Spawn NPC", "press Spawn NPC", "wait 0.3", "move 0 -12");
                Assert.DoesNotContain("chat with", h.Run("wait 20"));
            }
        }

        [Fact]
        public void TouchMakesTheNpcListenGreetOnceThenNod()
        {
            using var h = Shopkeeper(Lines.Give("Ford", "Greeting"), "set Listen After Touch (s) 2");
            // The right hand at (-0.9, 1.65, 1.8) reaches the NPC's spawn spot, and taking it off
            // after 0.2 s makes a short touch.
            var said = h.Run("hand right -0.9 1.65 1.8", "wait 0.2", "hand right off");
            Assert.Contains("Ford is listening to you", said);
            Assert.Contains("Greeting 'Greeting' (touched)", said);
            // Still listening 1.6 s later; no longer after 3.5 s; grabbing counts as a touch too.
            said = h.Run("wait 1.4", "hand right -0.9 1.65 1.8", "wait 0.2", "hand right off");
            // A second touch within the 2 s listen time does not announce listening again.
            Assert.DoesNotContain("listening", said);
            said = h.Run("wait 3.5", "grab 0", "wait 0.2");
            Assert.Contains("Ford is listening to you", said);
            // The touch greeting happens once, so the grab after the listen time ends starts
            // listening again without a greeting.
            Assert.DoesNotContain("Greeting", said);
        }

        [Fact]
        public void GunsMakeNpcsSurrenderAndHitsHurtAndKill()
        {
            using var h = Shopkeeper(Lines.Give("Ford", "Fear", "Pain", "Hurt", "Death"), "set NPC Toughness 2");
            // turn -26.6 points the player at the NPC, because atan2(-0.9, 1.8) is about -26.6
            // degrees.
            var said = h.Run("move 0 0", "turn -26.6", "gun hold", "wait 0.5");
            Assert.Contains("Fear 'Fear' (gun)", said);
            var npc = NpcRig.List(h)[0];
            Assert.True(npc.Part("left hand").y > 1.65f && npc.Part("right hand").y > 1.65f, npc.Line);
            h.Run("turn 150", "wait 2.2");
            Assert.True(NpcRig.List(h)[0].Part("right hand").y > 1.65f);      // surrender lasts 2.5 s after the aim
            // By now 3.7 s have passed since the player turned away, past the 2.5 s surrender, so
            // the hands are down when the gun is dropped.
            h.Run("wait 1.5", "gun drop");
            npc = NpcRig.List(h)[0];
            Assert.True(npc.Part("left hand").y < 1.4f, npc.Line);

            // Toughness 2: a hit of 25 of 100 costs 12.5 %; the pain cooldown keeps quick hits quiet.
            said = h.Run("hit 0 25", "wait 0.3", "hit 0 25", "wait 0.7", "hit 0 25");
            // The first hit leaves 87.5, listed as 88 %. The hits at 0, 0.3 and 1.0 s give only
            // two Pain lines because the second falls in the cooldown.
            Assert.Contains("health 88%", said);
            Assert.Equal(2, Count(said, "Pain 'Pain' \\(hit\\)"));
            said = h.Run("hit 0 80");
            // Three hits leave 62.5, and 80 / 2 = 40 more leaves 22.5 and counts as a big hit.
            Assert.Contains("Hurt 'Hurt' (big hit)", said);
            // Each later hit costs 12.5: 22.5 drops to 10, then below zero, so the second of these
            // kills.
            for (int i = 0; i < 2; i++) said += h.Run("wait 1", "hit 0 25");
            Assert.Contains("Ford died", said);
            Assert.Contains("Death 'Death' (death)", said);
            Assert.True(NpcRig.List(h)[0].Ragdoll);
        }
    }
}
