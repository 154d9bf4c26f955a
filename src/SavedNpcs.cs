/*
 * Saves NPC placements for each map as pipe-separated text lines, one file per level under the
 * user data folder, and reads them back. Save writes every entry with invariant-culture numbers so
 * Load parses them the same way on any system locale. Load returns an empty list when the file is
 * missing and skips lines without exactly seven fields. Both methods catch any exception and log a
 * warning instead of throwing.
 */
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace NpcVoiceMod
{
    // REMEMBERS THE NPCS YOU PLACE, PER MAP.
    //
    // Placements are saved to a small text file named after the map, and
    // read back from it when asked for that map.
    //
    // The file is one line per NPC:
    //     <barcode>|<title>|<preset>|<x>|<y>|<z>|<yaw>
    public static class SavedNpcs
    {
        private static string Folder =>
            Path.Combine(MelonEnvironment.UserDataDirectory, "NPCVoiceLines", "_SavedNPCs");

        /// <summary>
        /// A null or empty level name is filed as "unknown", so all such calls share one file.
        /// </summary>
        private static string FileFor(string level) =>
            Path.Combine(Folder, VoiceLibrary.SafeName(string.IsNullOrEmpty(level) ? "unknown" : level) + ".txt");

        public static void Save(string level, List<Entry> list)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var lines = new List<string>();
                foreach (var e in list)
                    lines.Add(string.Join("|", e.Barcode, e.Title.Replace("|", "/"),
                        e.Preset.ToString(),
                        e.Position.x.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        e.Position.y.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        e.Position.z.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        e.Yaw.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // WriteAllLines replaces the whole file, so the list passed must be the full set
                // for that level; an empty list leaves an empty file.
                File.WriteAllLines(FileFor(level), lines);
            }
            catch (System.Exception ex) { MelonLogger.Warning("Could not save NPCs: " + ex.Message); }
        }

        public static List<Entry> Load(string level)
        {
            var list = new List<Entry>();
            try
            {
                string path = FileFor(level);
                if (!File.Exists(path)) return list;
                foreach (var line in File.ReadAllLines(path))
                {
                    var p = line.Split('|');
                    // Blank or malformed lines fail this count and are skipped without a warning.
                    if (p.Length != 7) continue;
                    NpcPreset preset;
                    // A preset name the enum does not know maps to Shopkeeper for "Cashier" or "Guard",
                    // and to Pedestrian for anything else.
                    if (!System.Enum.TryParse(p[2], out preset))
                        preset = p[2] == "Cashier" || p[2] == "Guard" ? NpcPreset.Shopkeeper : NpcPreset.Pedestrian;
                    // float.Parse throws on a bad number, which jumps to the catch and ends the
                    // loop, so only entries read before that line are returned.
                    list.Add(new Entry
                    {
                        Barcode = p[0], Title = p[1], Preset = preset,
                        Position = new Vector3(float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture),
                                               float.Parse(p[4], System.Globalization.CultureInfo.InvariantCulture),
                                               float.Parse(p[5], System.Globalization.CultureInfo.InvariantCulture)),
                        Yaw = float.Parse(p[6], System.Globalization.CultureInfo.InvariantCulture),
                    });
                }
            }
            catch (System.Exception ex) { MelonLogger.Warning("Could not load NPCs: " + ex.Message); }
            return list;
        }

        public class Entry
        {
            public string Barcode;
            public string Title;
            public NpcPreset Preset;
            public Vector3 Position;
            public float Yaw;
        }
    }
}
