/*
 * Checks what a fresh session shows at start and that settings persist. Start output names the
 * voice folder, and the NPC root page lists its entries. Values set in Settings are written to
 * MelonPreferences.cfg and shown again by a new session on the same user data.
 */
using System.IO;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsVoiceFolderRootMenuAndNetworkStatus()
        {
            using var h = new HostSession();
            Assert.Contains("Voice lines folder: " + Path.Combine(h.UserData, "NPCVoiceLines"), h.Output0);
            var page = h.Run("open NPC");
            Assert.Contains("[function] Spawn NPC", page);
            Assert.Contains("[enum] NPC Type = Pedestrian", page);
            Assert.Contains("[page] Settings", page);
            Assert.Contains("Fusion not installed", h.Run("press Network Status"));
        }

        [Fact]
        public void SettingsAreReadBackAfterRestart()
        {
            string data;
            using (var h = new HostSession())
            {
                data = h.UserData;
                // The file is read only after this first session has been disposed.
                h.Run("open NPC", "open Settings", "set Max NPCs (more = laggy) 3", "set Debug Log off");
            }
            var file = File.ReadAllText(Path.Combine(data, "MelonPreferences.cfg"));
            Assert.Contains("[AvatarNPCs2]", file);
            // The key is MaxNpcs2 even though the menu label reads Max NPCs (more = laggy).
            Assert.Contains("MaxNpcs2 = 3", file);
            Assert.Contains("DebugLog = False", file);
            using var again = new HostSession(data);
            var page = again.Run("open NPC", "open Settings");
            Assert.Contains("[int] Max NPCs (more = laggy) = 3", page);
            Assert.Contains("[bool] Debug Log = off", page);
        }
    }
}
