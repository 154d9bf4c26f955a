/*
 * Checks the saved-NPC file directly. It holds one line per NPC as barcode|title|preset|x|y|z|yaw
 * in NPCVoiceLines/_SavedNPCs/<level>.txt under the MelonLoader user data folder. The test also
 * checks how Load treats bad lines.
 */
using System.Collections.Generic;
using System.IO;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class SavedNpcsRules
    {
        [Fact]
        public void LineFormatRoundTripsAndMalformedLinesAreSkippedOrEndTheLoad()
        {
            // Points user data at a fresh folder so the save lands where the test then reads it.
            MelonEnvironment.UserDataDirectory = HostSession.NewFolder();
            SavedNpcs.Save("Lvl", new List<SavedNpcs.Entry> {
                new() { Barcode = "a.b", Title = "A|B", Preset = NpcPreset.Shopkeeper, Position = new Vector3(1.5f, 0, -2), Yaw = 90 } });
            var file = Path.Combine(MelonEnvironment.UserDataDirectory, "NPCVoiceLines", "_SavedNPCs", "Lvl.txt");
            // The '|' in the title becomes '/', so it cannot split the line into extra fields.
            Assert.Equal("a.b|A/B|Shopkeeper|1.5|0|-2|90", File.ReadAllText(file).Trim());
            var back = SavedNpcs.Load("Lvl")[0];
            Assert.Equal((NpcPreset.Shopkeeper, 1.5f, -2f, 90f), (back.Preset, back.Position.x, back.Position.z, back.Yaw));

            File.WriteAllLines(file, new[] {
                "too|few|fields",
                "x|Guard|Guard|0|0|0|0",
                "y|Walker|Jogger|0|0|0|0",
                "z|Bad|Pedestrian|zero|0|0|0",
                "w|Never|Pedestrian|0|0|0|0" });
            // The short line is skipped, the Guard and Jogger presets load as other presets, and
            // the unparsable "zero" stops reading, so the last line is never reached.
            var list = SavedNpcs.Load("Lvl");
            Assert.Equal(new[] { "x", "y" }, list.ConvertAll(e => e.Barcode));
            Assert.Equal(NpcPreset.Shopkeeper, list[0].Preset);
            Assert.Equal(NpcPreset.Pedestrian, list[1].Preset);
        }
    }
}
