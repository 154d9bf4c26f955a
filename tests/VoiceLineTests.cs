/*
 * Exercises recording, playing, deleting and reloading voice lines per avatar and category, and
 * borrowing voices between avatars. Recordings land as WAV files under
 * NPCVoiceLines/<avatar>/<category> in the session's user data. The tests feed audio with the mic
 * command, press menu buttons and then check both the log and the files on disk.
 */
using System.IO;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class VoiceLineTests
    {
        /// <summary>
        /// Builds a path under the session's NPCVoiceLines folder, and inside this class the name
        /// hides the Lines helper class.
        /// </summary>
        static string Lines(HostSession h, params string[] parts) => Path.Combine(h.UserData, "NPCVoiceLines", Path.Combine(parts));

        [Fact]
        public void RecordPlayDeleteAndReloadVoiceLines()
        {
            using var h = new HostSession();
            h.Run("open NPC", "open Voice Lines", "press Current Avatar", "open Greeting");
            // No mic input has been given yet, so recording cannot start.
            Assert.Contains("No microphone found / could not start", h.Run("press Add Voice Line"));
            h.Run("mic " + Wavs.Tone());
            var said = h.Run("press Add Voice Line", "wait 2.5", "press Stop & Save Recording", "press Add Voice Line", "wait 2.5", "press Stop");
            // 1 s of tone plus 2 × 0.08 s is 1.16 s, shown as 1.2s. At 88200 bytes per second that
            // makes about 102300 bytes plus the header.
            Assert.Contains("Saved Recording 1 (1.2s)", said);
            Assert.Contains("Saved Recording 2 (1.2s)", said);
            // 1 s of tone with 80 ms kept either side, 16-bit mono at 44.1 kHz.
            Assert.InRange(new FileInfo(Lines(h, "Ford", "Greeting", "Recording 1.wav")).Length, 100000, 104000);
            Assert.Contains("plays 'Recording 2'", h.Run("press Play: Recording 2"));
            Assert.Contains("plays 'Recording", h.Run("press Play Random (2)"));
            Assert.Contains("[Dialog] Delete voice line?", h.Run("press Delete: Recording 2"));
            var page = h.Run("yes");
            Assert.False(File.Exists(Lines(h, "Ford", "Greeting", "Recording 2.wav")));
            Assert.DoesNotContain("Recording 2", page);

            h.Run("mic " + Wavs.Tone(tone: 0));
            Assert.Contains("Nothing recorded (too quiet or too short)", h.Run("press Add Voice Line", "wait 2", "press Stop"));
            // Max Recording 5 s stops the take 3 s into the 4 s tone, and the saved 3.0 s leaves
            // out the 2 s of silence.
            h.Run("mic " + Wavs.Tone(silence: 2, tone: 4), "back", "back", "set Max Recording (s) 5", "press Current Avatar", "open SmallTalk", "press Add Voice Line");
            // The take stops by itself at 5 s, 3 s into the tone.
            Assert.Contains("Saved Recording 1 (3.0s)", h.Run("wait 6"));

            h.Run("back", "open Answers (when you talk)", "open Hello", "press Add Voice Line", "wait 5", "press Stop");
            Assert.True(File.Exists(Lines(h, "Ford", "Answers", "Hello", "Recording 1.wav")));

            // A WAV copied in by hand should be listed after Reload Files From Disk.
            File.Copy(Lines(h, "Ford", "Greeting", "Recording 1.wav"), Lines(h, "Ford", "Greeting", "By Hand.wav"));
            // A take that ends after a reload is listed once, beside the files found on disk.
            h.Run("back", "back", "back", "press Current Avatar", "open Greeting", "press Add Voice Line", "wait 2.5",
                  "back", "back", "press Reload Files From Disk", "press Current Avatar", "open Greeting");
            page = h.Run("press Stop & Save Recording", "menu");
            Assert.Contains("[function] Play: By Hand", page);
            Assert.Contains("[function] Play Random (3)", page);
            // The five lines are the Greeting, SmallTalk and Answers/Hello recordings, the copy
            // made by hand and the take saved after the reload.
            Assert.Contains("Deleted 5 voice lines of Ford", h.Run("back", "press Delete All Lines Of Ford", "yes"));

            h.Run("avatar StandIn.Avatars.Avatar.Robot", "press Current Avatar", "open Fear", "press Add Voice Line", "wait 5", "press Stop", "back", "back");
            // Only the Robot's Fear line remains by now.
            Assert.Contains("Deleted 1 voice lines", h.Run("press DELETE ALL VOICE LINES", "yes"));
            Assert.Empty(Directory.GetFiles(Lines(h), "*.wav", SearchOption.AllDirectories));

            // The Microphone button cycles devices and stores the choice in the preferences.
            Assert.Contains("Microphone: Stand-in Microphone", h.Run("press Microphone: Default", "menu"));
            Assert.Contains("Microphone = Stand-in Microphone", File.ReadAllText(Path.Combine(h.UserData, "MelonPreferences.cfg")));
            Assert.Contains("Microphone: Default", h.Run("press Microphone: Stand-in", "menu"));
        }

        [Fact]
        public void AvatarsBorrowAnotherAvatarsVoiceOrTheDefaultVoice()
        {
            string data;
            using (var h = new HostSession())
            {
                data = h.UserData;
                h.Run("mic " + Wavs.Tone(), "open NPC", "open Voice Lines", "press Current Avatar", "open Greeting",
                      "press Add Voice Line", "wait 2.5", "press Stop", "back", "back", "open All Avatars", "press Tall Tess");
                Assert.Contains("Tall Tess now uses: voice of Ford", h.Run("press Voice: own recordings"));
                // Links are stored as own barcode = linked barcode | linked title.
                Assert.Contains("StandIn.Avatars.Avatar.Tall=StandIn.Avatars.Avatar.Ford|Ford", File.ReadAllText(Lines(h, "_voice_links.txt")));
                var said = h.Run("press Spawn As NPC", "wait 3");
                Assert.Contains("plays 'Recording 1'", said);
                Assert.Contains("Tall Tess: Greeting 'Recording 1'", said);

                Assert.Contains("NPCs without own lines use: Ford", h.Run("back", "press Default Voice: none"));
                // Robot has no lines of its own, so its greeting comes from the default voice,
                // Ford.
                said = h.Run("avatar StandIn.Avatars.Avatar.Robot", "move 10 0", "back", "press Spawn NPC", "wait 3");
                Assert.Contains("Robot: Greeting 'Recording 1'", said);
            }
            // After a restart in the same UserData the button names the saved default voice.
            using var again = new HostSession(data);
            // The label names the saved default, Ford, and pressing it sets none.
            Assert.Contains("NPCs without own lines use: none", again.Run("open NPC", "open Voice Lines", "press Default Voice: Ford"));
        }
    }
}
