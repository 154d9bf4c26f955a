/*
 * Keeps one level's list of 3D positions in memory and mirrors it to a text file per level under
 * UserData/NPCVoiceLines/_WanderPoints. LoadLevel sets which file Add and Clear write to, so it
 * should run first. Every change rewrites the whole file, one point per line as x;y;z in invariant
 * culture. GetRandom draws only from the in-memory list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace NpcVoiceMod
{
    /// <summary>Per-level saved positions, one text file per level.</summary>
    public static class WanderPoints
    {
        static readonly List<Vector3> _points = new List<Vector3>();
        /// <summary>
        /// Starts empty, so a save before any LoadLevel goes to Unknown.txt, because SafeName turns
        /// a blank name into Unknown.
        /// </summary>
        static string _level = "";
        /// <summary>How many points are saved for the level loaded last.</summary>
        public static int Count { get { return _points.Count; } }

        /// <summary>
        /// The leading underscore makes VoiceLibrary.AvatarsWithLines skip this folder when it
        /// lists avatar folders.
        /// </summary>
        static string Folder
        {
            get { return Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "NPCVoiceLines", "_WanderPoints"); }
        }
        static string FileFor(string level)
        {
            return Path.Combine(Folder, VoiceLibrary.SafeName(level) + ".txt");
        }

        /// <summary>Switch which level's file the next saves go to, and read that level's points so they show up right away.</summary>
        public static void LoadLevel(string levelBarcode)
        {
            // A null barcode is stored as empty, which SafeName later maps to the Unknown file.
            _level = levelBarcode ?? "";
            // Cleared before reading, so a missing or unreadable file leaves the level with no
            // points rather than the previous level's.
            _points.Clear();
            try
            {
                string file = FileFor(_level);
                if (!File.Exists(file))
                    return;
                foreach (string line in File.ReadAllLines(file))
                {
                    var p = line.Split(';');
                    // Lines without exactly three fields are skipped; a field that fails to parse
                    // throws, ending the read and keeping the points read before it.
                    if (p.Length == 3)
                        _points.Add(new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture)));
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Could not load wander points: " + e.Message);
            }
        }

        public static void Add(Vector3 p)
        {
            _points.Add(p);
            Save();
        }

        public static void Clear()
        {
            _points.Clear();
            Save();
        }

        /// <returns>A random saved point, or null if there are none.</returns>
        public static Vector3? GetRandom()
        {
            if (_points.Count == 0)
                return null;
            // The integer Range excludes its upper bound, so every index from 0 to Count - 1 can
            // be picked.
            return _points[UnityEngine.Random.Range(0, _points.Count)];
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                List<string> lines = new List<string>();
                foreach (Vector3 p in _points)
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", p.x, p.y, p.z));
                // Overwrites the file, so Clear leaves an empty file rather than deleting it.
                File.WriteAllLines(FileFor(_level), lines);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Could not save wander points: " + e.Message);
            }
        }
    }
}
