/*
 * Tests the speech listener: phrase normalisation and matching, the phrase files, noise filtering
 * of transcripts, how sentences are cut from the microphone stream, restarting mid-transcription
 * and which NPC is addressed. The session tests install a shell script as the speech program, and
 * it prints the text of heard.txt. Each test therefore decides what is heard by writing that file
 * before feeding audio through the mic command.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class SpeechRules
    {
        /// <summary>The test's own speech program: prints heard.txt beside it, {bytes} being the size of the WAV it was given.</summary>
        internal const string Program = "#!/bin/sh\nwhile [ $# -gt 0 ]; do [ \"$1\" = -f ] && f=$2; shift; done\nsed \"s/{bytes}/$(stat -c %s \"$f\")/\" \"$(dirname \"$0\")/heard.txt\"\n";

        /// <summary>
        /// Returns only after the log shows Whisper listening, so audio fed afterwards reaches a
        /// running listener.
        /// </summary>
        static HostSession Listening(out string heardFile, params string[] setup)
        {
            // Program scans its arguments for -f and replaces {bytes} in heard.txt with that
            // file's size, which lets a test measure each cut sentence.
            var data = Speech.Installed(HostSession.NewFolder(), Program);
            heardFile = Path.Combine(data, "NPCVoiceLines", "_Whisper", "bin", "heard.txt");
            var h = new HostSession(data);
            h.Run("wait 5", "open NPC", "set NPC Type Shopkeeper");
            h.Run(setup);
            Speech.Until(h, "Whisper listening");
            return h;
        }

        static string Hear(HostSession h, string heardFile, string text, string expected)
        {
            File.WriteAllText(heardFile, text);
            // Writes the transcript first so the program's next run prints it. It then plays a
            // short tone into the mic and gathers output up to the expected text, plus 0.5 s for
            // the reaction.
            return h.Run("mic " + Wavs.Tone(0.3f, 0.6f)) + Speech.Until(h, expected) + h.Run("wait 0.5");
        }

        static void Phrases(string english)
        {
            var data = HostSession.NewFolder();
            // Sets user data so that SpeechListener.PhraseFileEn points into this fresh folder,
            // and null leaves no phrase file, so the built-in phrases apply.
            MelonLoader.Utils.MelonEnvironment.UserDataDirectory = data;
            if (english != null)
            {
                Directory.CreateDirectory(Path.Combine(data, "NPCVoiceLines"));
                File.WriteAllText(SpeechListener.PhraseFileEn, english);
            }
        }

        [Fact]
        public void PhrasesMatchWholeWordsLongestFirstWithUmlautsSpelledOut()
        {
            Phrases(null);
            // The text is lowercased, apostrophes and punctuation are dropped, ü becomes ue and ß
            // becomes ss, runs of spaces collapse and a space is added at each end. So " hi " can
            // only match a whole word.
            Assert.Equal(" wie gehts gruess dich ", SpeechListener.Normalize("Wie geht's?  Grüß dich!"));
            SpeechListener.LoadPhrases(SpeechLanguage.English, false);
            Assert.Equal("Help", SpeechListener.MatchTopic("Hello, can you help me?"));   // longer than "hello"
            Assert.Equal("Order", SpeechListener.MatchTopic("I'll take this."));
            Assert.Null(SpeechListener.MatchTopic("this whistle"));                     // no "hi" inside words
            SpeechListener.LoadPhrases(SpeechLanguage.German, true);
            Assert.Equal("Hello", SpeechListener.MatchTopic("Gruess dich"));
            Assert.Equal("HandsUp", SpeechListener.MatchTopic("Hände hoch!"));
        }

        [Fact]
        public void ThePhraseFileReplacesTheBuiltInPhrasesButNotTheKeywords()
        {
            Phrases(null);
            SpeechListener.LoadPhrases(SpeechLanguage.English, false);
            Assert.Equal("Hello", SpeechListener.MatchTopic("howdy"));
            // A phrase file replaces all built-in English phrases, so "howdy" no longer matches.
            Phrases("# mine\nDance|hello there\n");
            SpeechListener.LoadPhrases(SpeechLanguage.English, false);
            Assert.Null(SpeechListener.MatchTopic("howdy"));
            Assert.Equal("Dance", SpeechListener.MatchTopic("hello there"));
            Assert.Equal("Hello", SpeechListener.MatchTopic("hello"));                  // a keyword
        }

        [Fact]
        public void WhisperAnnotationsAreNoise()
        {
            using var h = Listening(out var heard, "press Spawn NPC");
            Assert.Contains("ignored noise: '[Music]'", Hear(h, heard, "[Music]\n", "ignored noise"));
            Assert.Contains("ignored noise: 'Thanks for watching!'", Hear(h, heard, "Thanks for watching!\n", "ignored noise"));
            var said = Hear(h, heard, "(laughs) Hello there\n", "Whisper heard");
            Assert.Contains("Whisper heard 'Hello there' -> Hello", said);
            Assert.Contains("-> Ford", said);
        }

        [Fact]
        public void SentencesEndAfterAPauseOrAtEightSeconds()
        {
            using var h = Listening(out var heard, "press Spawn NPC");
            File.WriteAllText(heard, "Hello {bytes}\n");
            // 1 s of voice, 0.3 s pause, 1 s of voice, 1.5 s pause, 9 s of voice, then quiet.
            int rate = 16000;
            // The buffer holds 14.3 s at 16 kHz, with silence as zero and voice as a sine of
            // amplitude 0.3.
            var x = new float[(int)(14.3f * rate)];
            foreach (var (from, to) in new[] { (0.5f, 1.5f), (1.8f, 2.8f), (4.3f, 13.3f) })
                for (int i = (int)(from * rate); i < (int)(to * rate); i++) x[i] = 0.3f * System.MathF.Sin(i * 0.17f);
            var said = h.Run("mic " + Wavs.Write(x, rate));
            // Keeps gathering until three transcripts arrive or 40 s of wall time pass, since each
            // Until call may return after only one.
            for (var clock = Stopwatch.StartNew(); Regex.Matches(said, "Whisper heard").Count < 3 && clock.Elapsed.TotalSeconds < 40;)
                said += Speech.Until(h, "Whisper heard", 40f);
            // The script reports the WAV size, and subtracting a 44-byte header and dividing by
            // 32000 bytes per second (16 kHz, 16-bit mono) gives seconds.
            var seconds = Regex.Matches(said, @"Whisper heard 'Hello (\d+)'").Select(m => (int.Parse(m.Groups[1].Value) - 44) / 32000f).ToArray();
            Assert.Equal(3, seconds.Length);
            Assert.InRange(seconds[0], 3.0f, 3.6f);     // 0.3 s before, both pieces, 0.7 s of quiet
            Assert.Equal(8f, seconds[1], 2);            // cut at 8 s
            Assert.InRange(seconds[2], 1.6f, 2.4f);     // the rest
        }

        [Fact]
        public void ARestartDuringATranscriptionLeavesOneWorker()
        {
            // A program that takes 3 s and tells when another run is still busy.
            var data = Speech.Installed(HostSession.NewFolder(),
                "#!/bin/sh\ncd \"$(dirname \"$0\")\"\n[ -e busy ] && echo 'Two at once' && exit\ntouch busy; sleep 3; rm busy; echo Hello\n");
            // The script prints Two at once while the busy marker exists; otherwise it holds the
            // marker for 3 s and prints Hello.
            var busy = Path.Combine(data, "NPCVoiceLines", "_Whisper", "bin", "busy");
            using var h = new HostSession(data);
            h.Run("wait 5", "open NPC", "set NPC Type Shopkeeper", "press Spawn NPC", "open Voice Commands");
            Speech.Until(h, "Whisper listening");
            h.Run("mic " + Wavs.Tone(0.3f, 0.6f));
            // Steps the host in 0.05 s waits until the busy marker shows a transcription in
            // progress, giving up after 10 s.
            for (var clock = Stopwatch.StartNew(); !File.Exists(busy) && clock.Elapsed.TotalSeconds < 10; System.Threading.Thread.Sleep(50)) h.Run("wait 0.05");
            // Turning NPCs Hear Me off and on restarts listening while that transcription is still
            // busy.
            var said = h.Run("set NPCs Hear Me off", "set NPCs Hear Me on") + Speech.Until(h, "Whisper heard", 10f);
            Assert.Contains("Whisper listening", said);
            // Two sentences, the second ending while the first is transcribed.
            int rate = 16000;
            var x = new float[4 * rate];
            // The second piece ends at 2.6 s, inside the 3 s the first transcription takes, so a
            // second worker would print Two at once.
            foreach (var (from, to) in new[] { (0.3f, 0.9f), (2.0f, 2.6f) })
                for (int i = (int)(from * rate); i < (int)(to * rate); i++) x[i] = 0.3f * System.MathF.Sin(i * 0.17f);
            said = h.Run("mic " + Wavs.Write(x, rate));
            for (var clock = Stopwatch.StartNew(); Regex.Matches(said, "Whisper heard").Count < 2 && clock.Elapsed.TotalSeconds < 20;)
                said += Speech.Until(h, "Whisper heard", 20f);
            Assert.DoesNotContain("Two at once", said);
            Assert.Equal(2, Regex.Matches(said, "Whisper heard 'Hello'").Count);
        }

        [Fact]
        public void TheNpcInFrontOrTheListeningOneIsAddressedAndHandsUpReachesTenMetres()
        {
            // Ford faces the player, and Tall Tess is spawned behind after turning 180. Short is
            // spawned from 20 m back while facing away, which leaves it 21.8 m from the player's
            // return spot.
            using var h = Listening(out var heard, "press Spawn NPC", "turn 180", "avatar StandIn.Avatars.Avatar.Tall", "press Spawn NPC",
                                    "move 0 -20", "avatar StandIn.Avatars.Avatar.Short", "press Spawn NPC", "move 0 0", "turn 0", "wait 1");
            Assert.Contains("-> Ford", Hear(h, heard, "Hello\n", "-> "));              // in front, not behind
            // Grabbing NPC 1 makes Tall Tess the listening NPC, and a listening NPC outranks the
            // one in front.
            h.Run("wait 10", "grab 1");                                          // Ford's attention over, Tess's begins
            Assert.Contains("-> Tall Tess", Hear(h, heard, "Hello\n", "-> "));         // listening wins
            Hear(h, heard, "Hands up!\n", "-> ");
            var npcs = NpcRig.List(h);
            Assert.All(npcs.Take(2), n => Assert.True(n.Part("left hand").y > 1.7f, n.Line));
            Assert.True(npcs[2].Part("left hand").y < 1.2f, npcs[2].Line);           // 21.8 m away
        }
    }
}
