/*
 * Runs the speech features end to end. It covers downloading the engine from a mirror set in the
 * preferences, and NPCs answering, following, staying and surrendering to spoken commands. It also
 * covers the Voice Commands page with its status, microphone choice, language and phrase files.
 * Speech.Installed returns user data prepared for speech, Speech.Hear and Speech.Say feed spoken
 * text through the mic command, and results are read from the session log and NpcRig.List.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class SpeechTests
    {
        static string WithMirror(string address)
        {
            var data = HostSession.NewFolder();
            // Writes the mirror address into the AvatarNPCs2 section before the session starts, so
            // it is read at start.
            File.WriteAllText(Path.Combine(data, "MelonPreferences.cfg"), "[AvatarNPCs2]\nSpeechDownloadMirror = " + address + "\n");
            return data;
        }

        [Fact]
        public void SpeechEngineDownloadsFromTheMirror()
        {
            // The mirror script prints a line whose second space-separated word is its address.
            var mirror = Process.Start(new ProcessStartInfo("python3", new[] { Path.Combine(Speech.Root, "stubs", "whisper", "mirror.py") }) { RedirectStandardOutput = true });
            var address = mirror.StandardOutput.ReadLine().Split(' ')[1];
            var data = WithMirror(address);
            using (var h = new HostSession(data))
            {
                Assert.Contains("Download Whisper?", h.Run("open NPC", "open Voice Commands", "press Download Speech Engine"));
                var said = h.Run("yes") + Speech.Until(h, "Speech engine installed!", 30f, "press Status");
                Assert.Matches(@"Speech: Downloading speech model: \d+%", said);
                Assert.Contains("[Notify Success] NPC: Speech engine installed!", said);
                Assert.True(File.Exists(Path.Combine(data, "NPCVoiceLines", "_Whisper", "bin", "Release", "whisper-cli.exe")));
                Assert.True(File.Exists(Path.Combine(data, "NPCVoiceLines", "_Whisper", "ggml-small-q5_1.bin")));
                Assert.Contains("Already installed", h.Run("press Download Speech Engine"));
            }
            // With the mirror stopped, a fresh user data folder pointing at the same address must
            // fail the download.
            mirror.Kill();
            mirror.WaitForExit();
            using (var h = new HostSession(WithMirror(address)))
            {
                h.Run("open NPC", "open Voice Commands", "press Download Speech Engine", "yes");
                Assert.Contains("Download failed (see Status / log)", Speech.Until(h, "Download failed (see Status / log)"));
            }
        }

        [Fact]
        public void NpcsHearAnswerFollowStayAndSurrender()
        {
            // Lines.Give makes an Answers/Hello line for Ford, which is played as Answers_Hello
            // when a hello is heard.
            using var h = new HostSession(Speech.Installed(Lines.Give("Ford", "Answers/Hello")));
            h.Run("wait 5", "open NPC", "press Spawn NPC", "press Spawn NPC", "wait 1", "open Voice Commands");

            var said = Speech.Hear(h, "hello", "-> Ford");
            Assert.Contains("[Speech] Whisper heard 'Hello!' -> Hello", said);
            Assert.Contains("[Notify Information] NPC: \"Hello!\" (Hello)", said);       // Show What I Said
            Assert.Contains("Ford: Answer_Hello 'Answers_Hello'", said);
            Assert.Contains(NpcRig.List(h), n => n.Part("right hand").y > 1.45f);       // the wave
            Assert.Contains("\"Hello!\"", h.Run("press What Did It Hear Last?"));

            // "follow me": one follows the player walking off; "wait here": it stays.
            Speech.Hear(h, "follow me", "-> FollowMe");
            h.Run("move 0 -10", "wait 10");
            Assert.Contains(NpcRig.List(h), n => n.Z < -6f);
            Speech.Hear(h, "wait here", "-> Stay");
            // After Stay, walking to z -30 leaves every NPC short of z -15.
            h.Run("move 0 -30", "wait 10");
            Assert.All(NpcRig.List(h), n => Assert.True(n.Z > -15f, n.Line));

            // "hands up": every NPC within 10 m surrenders.
            h.Run("move 0 -3", "wait 1");
            // From z -3, every NPC is within the 10 m reach of hands up.
            Speech.Hear(h, "hands up", "-> HandsUp");
            Assert.All(NpcRig.List(h), n => Assert.True(n.Part("left hand").y > 1.7f && n.Part("right hand").y > 1.7f, n.Line));

            // A sentence with no known phrase: no reaction.
            said = h.Run("mic " + Speech.Say("I like green apples")) + Speech.Until(h, "[Speech]", 5f);
            // Speech.Until gets 5 s to see a [Speech] line, and none must appear.
            Assert.DoesNotContain("[Speech]", said);
        }

        [Fact]
        public void VoiceCommandsPageStatusMicLanguageAndPhrases()
        {
            var data = Speech.Installed(HostSession.NewFolder());
            using var h = new HostSession(data);
            h.Run("wait 5", "open NPC", "press Spawn NPC", "wait 1", "open Voice Commands");
            Assert.Contains("Speech: Listening (en)", Speech.Until(h, "Listening", 5f, "press Status"));
            Assert.Matches(@"Mic level: \d+%", h.Run("press Mic Level Now"));

            // The microphone cycles through the stand-in's device list, kept in the preferences.
            Assert.Contains("mic 'Stand-in Microphone'", h.Run("press Mic: Windows Default") + Speech.Until(h, "Whisper listening"));
            // The button cycles to the next microphone, restarts listening and stores the choice
            // as ListenMicrophone.
            Assert.Contains("ListenMicrophone = Stand-in Microphone", File.ReadAllText(Path.Combine(data, "MelonPreferences.cfg")));
            Assert.Contains("mic 'Windows Default'", h.Run("press Mic: Stand-in Microphone") + Speech.Until(h, "Whisper listening"));

            // The phrase files are written at start; a phrase added to the English one counts after a restart.
            var files = h.Run("press Where Are The Phrases?");
            var english = Path.Combine(data, "NPCVoiceLines", "_SpeechPhrases_English.txt");
            Assert.Contains(english, files);
            Assert.True(File.Exists(Path.Combine(data, "NPCVoiceLines", "_SpeechPhrases_German.txt")));
            Assert.Contains("-> Order", Speech.Hear(h, "I'd like this one please", "Whisper heard"));
            File.AppendAllText(english, "Dance|i'd like this one please\n");
            // Phrases are read when listening starts, so the appended line only counts after this
            // off and on.
            h.Run("set NPCs Hear Me off", "set NPCs Hear Me on");
            Speech.Until(h, "Whisper listening");
            Assert.Contains("-> Dance", Speech.Hear(h, "I'd like this one please", "Whisper heard"));

            // German: the stand-in program refuses it, and Status tells.
            h.Run("set Language German");
            Speech.Until(h, "Whisper listening");
            h.Run("mic " + Speech.Say("hello"));
            Assert.Contains("Speech: Whisper error: exit code 2 error: the stand-in recognises only English", Speech.Until(h, "Whisper error", 15f, "press Status"));
        }
    }
}
