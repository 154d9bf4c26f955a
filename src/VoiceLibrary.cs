using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using UnityEngine;

namespace NpcVoiceMod
{
    /// <summary>
    /// Lines are stored per avatar, per category, as wav files under UserData/NPCVoiceLines.
    /// </summary>
    public static class VoiceLibrary
    {
        // cache is keyed by barcode, then category
        private static readonly Dictionary<string, Dictionary<VoiceCategory, List<VoiceLine>>> _cache =
            new Dictionary<string, Dictionary<VoiceCategory, List<VoiceLine>>>();


        /// <summary>UserData/NPCVoiceLines, right by the Mods folder.</summary>
        public static string RootFolder
        {
            get
            {
                // Computed on every read. Nothing here creates the folder; GetAvatarFolder and
                // SetLink do.
                return Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "NPCVoiceLines");
            }
        }

        /// <summary>
        /// Turns any title or level name into one folder or file name. Null or blank becomes
        /// "Unknown", each invalid character becomes '_', then the ends are trimmed. Different
        /// names can collide: "A/B" and "A_B" both give "A_B".
        /// </summary>
        public static string SafeName(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                s = "Unknown";
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Trim();
        }

        /// <summary>
        /// One folder per avatar. The barcode also goes in a file in the folder, so avatars whose
        /// titles clash still end up separate - and renaming one of them won't lose its sounds.
        /// </summary>
        private const string BarcodeFile = "avatar_barcode.txt";

        /// <summary>
        /// The barcode of the avatar that supplies voice lines when the current one has none. Empty disables the fallback.
        /// </summary>
        public static string DefaultVoiceBarcode = "";
        public static string DefaultVoiceTitle = "";

        /// <summary>
        /// Looks for the folder by its barcode file first, so a folder still matches after the
        /// avatar's title changes. Each call reads the barcode file of every folder under the root.
        /// A folder named after the title is used, adopted or created only when no folder claims
        /// this barcode.
        /// </summary>
        public static string GetAvatarFolder(string barcode, string title)
        {
            Directory.CreateDirectory(RootFolder);
            foreach (string dir in Directory.GetDirectories(RootFolder))
            {
                string f = Path.Combine(dir, BarcodeFile);
                if (File.Exists(f) && File.ReadAllText(f).Trim() == barcode)
                    return dir;
            }
            // A title folder with no barcode file is taken over as is. One holding another
            // avatar's barcode gets a numeric suffix instead.
            string path = Path.Combine(RootFolder, SafeName(title));
            string titleBarcodeFile = Path.Combine(path, BarcodeFile);
            if (Directory.Exists(path) && File.Exists(titleBarcodeFile) && File.ReadAllText(titleBarcodeFile).Trim() != barcode)
                path = Path.Combine(RootFolder, SafeName(title) + "_" + Math.Abs(barcode.GetHashCode() % 10000));
            Directory.CreateDirectory(path);
            // Written on every call, including for an adopted folder that had no barcode file yet.
            File.WriteAllText(Path.Combine(path, BarcodeFile), barcode);
            return path;
        }

        /// <summary>The folder for one category of an avatar's lines, created if missing.</summary>
        public static string GetCategoryFolder(string barcode, string title, VoiceCategory cat)
        {
            string dir = Path.Combine(GetAvatarFolder(barcode, title), CategoryInfo.FolderPart(cat));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Returns the cached list itself, not a copy, and SaveNew and Delete change it through
        /// this call. The cache is keyed by barcode only, so the title matters only for the first
        /// load of a category.
        /// </summary>
        public static List<VoiceLine> GetLines(string barcode, string title, VoiceCategory cat)
        {
            Dictionary<VoiceCategory, List<VoiceLine>> categories;
            if (!_cache.TryGetValue(barcode, out categories))
            {
                categories = new Dictionary<VoiceCategory, List<VoiceLine>>();
                _cache[barcode] = categories;
            }
            List<VoiceLine> lines;
            if (!categories.TryGetValue(cat, out lines))
            {
                lines = new List<VoiceLine>();
                // Getting the category folder creates it, so even a lookup leaves empty folders on
                // disk. Files load in string order, so "Recording 10" comes before "Recording 2".
                foreach (string file in Directory.GetFiles(GetCategoryFolder(barcode, title, cat), "*.wav").OrderBy(f => f))
                {
                    VoiceLine line = Load(file);
                    if (line != null)
                    {
                        SetRel(line, cat);
                        line.SrcBarcode = barcode;
                        line.SrcTitle = title;
                        lines.Add(line);
                    }
                }
                categories[cat] = lines;
            }
            // Runs on every call, cached or fresh, and drops lines whose clip was cleared, e.g. by
            // DeleteAll.
            lines.RemoveAll(l => l.Clip == null);
            return lines;
        }

        /// <summary>
        /// Loads every category of the avatar and creates any missing category folders along the
        /// way.
        /// </summary>
        public static int CountAll(string barcode, string title)
        {
            int total = 0;
            foreach (VoiceCategory c in Enum.GetValues(typeof(VoiceCategory)))
                total += GetLines(barcode, title, c).Count;
            return total;
        }

        /// <summary>
        /// The path is stored with forward slashes so it compares equal whichever separator
        /// FolderPart uses. If the size can't be read, FileSize keeps its old value.
        /// </summary>
        private static void SetRel(VoiceLine line, VoiceCategory cat)
        {
            line.RelPath = (CategoryInfo.FolderPart(cat) + "/" + Path.GetFileName(line.FilePath)).Replace('\\', '/');
            try { line.FileSize = (int)new FileInfo(line.FilePath).Length; } catch { }
        }

        /// <summary>Find a line by its path inside an avatar's folder, optionally also matching its file size.</summary>
        public static VoiceLine FindByRelPath(string barcode, string title, string rel, int size)
        {
            // A size below zero skips the size check. The path needs a folder part, so "a.wav" or
            // "/a.wav" gives null.
            if (string.IsNullOrEmpty(rel)) return null;
            rel = rel.Replace('\\', '/');
            int slash = rel.LastIndexOf('/');
            if (slash <= 0) return null;
            string folder = rel.Substring(0, slash);
            foreach (VoiceCategory cat in Enum.GetValues(typeof(VoiceCategory)))
            {
                if (CategoryInfo.FolderPart(cat).Replace('\\', '/') != folder) continue;
                foreach (VoiceLine l in GetLines(barcode, title, cat))
                    if (l.RelPath == rel && (size < 0 || l.FileSize == size)) return l;
                return null; // already scanned this folder - don't make a second empty one
            }
            return null;
        }

        /// <summary>Load a single wav from disk, with its file size recorded.</summary>
        public static VoiceLine LoadFile(string path)
        {
            // The line is not added to any cache and gets no RelPath or source avatar.
            VoiceLine line = Load(path);
            if (line != null) try { line.FileSize = (int)new FileInfo(path).Length; } catch { }
            return line;
        }

        /// <summary>
        /// Read a wav into a clip and its loudness envelope - null if the file can't be read.
        /// </summary>
        static VoiceLine Load(string path)
        {
            // Every failure, whether an unsupported format or an exception, is logged and gives
            // null rather than throwing.
            try
            {
                float[] samples;
                int channels;
                int freq;
                if (!Wav.Read(path, out samples, out channels, out freq))
                {
                    MelonLogger.Warning("Unsupported WAV (use PCM 16-bit or float): " + path);
                    return null;
                }
                AudioClip clip = CreateClip(
                    Path.GetFileNameWithoutExtension(path), samples, channels, freq);
                return new VoiceLine { FilePath = path, Clip = clip, Envelope = BuildEnvelope(samples, channels, freq) };
            }
            catch (Exception e)
            {
                MelonLogger.Error("Failed to load " + path + ": " + e.Message);
                return null;
            }
        }

        public static AudioClip CreateClip(string name, float[] samples, int channels, int freq)
        {
            // One frame holds one sample per channel, so 882 stereo samples make 441 frames. Both
            // the divisor and the result are kept at least 1 so Create never gets a zero.
            int frames = Math.Max(1, samples.Length / Math.Max(1, channels));
            AudioClip clip = AudioClip.Create(name, frames, channels, freq, false);
            // SetData needs an Il2Cpp array, so the managed samples are copied across one by one.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> arr =
                new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(samples.Length);
            for (int i = 0; i < samples.Length; i++)
                arr[i] = samples[i];
            clip.SetData(arr, 0);
            // Keeps Unity's unused-asset cleanup from unloading a clip that only managed code
            // still references.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        private static AudioClip _silence;
        public static AudioClip Silence
        {
            get
            {
                if (_silence == null)
                    _silence = CreateClip("NpcVoiceMod_Silence", new float[441], 1, 44100);
                return _silence;
            }
        }

        /// <summary>
        /// Loudness per 50 ms, scaled to the loudest part of the clip - used to move the mouth in time.
        /// </summary>
        private static float[] BuildEnvelope(float[] samples, int channels, int freq)
        {
            // Samples per 50 ms bucket, with channels interleaved: 44100 Hz stereo gives 2205 * 2
            // = 4410.
            int hop = Math.Max(1, (int)(freq * VoiceLine.EnvelopeStep)) * channels;
            // The +1 covers a partial tail. When the length divides evenly, the last bucket is
            // empty and stays 0.
            int n = samples.Length / hop + 1;
            float[] env = new float[n];
            // Starting above zero avoids dividing by zero, so a silent clip stays all zeros
            // instead of NaN.
            float max = 0.0001f;
            for (int b = 0; b < n; b++)
            {
                double sum = 0;
                int cnt = 0;
                for (int i = b * hop; i < Math.Min(samples.Length, (b + 1) * hop); i++)
                { sum += samples[i] * samples[i]; cnt++; }
                // RMS over all of the bucket's samples, all channels together.
                env[b] = cnt > 0 ? (float)Math.Sqrt(sum / cnt) : 0;
                if (env[b] > max) max = env[b];
            }
            for (int b = 0; b < n; b++) env[b] /= max;
            return env;
        }

        /// <summary>
        /// Up to nine draws try to miss avoid, so a repeat is unlikely but possible. A single line
        /// is returned even if it is avoid. Returns null when the category has no lines.
        /// </summary>
        public static VoiceLine GetRandom(string barcode, string title, VoiceCategory cat, VoiceLine avoid = null)
        {
            List<VoiceLine> lines = GetLines(barcode, title, cat);
            if (lines.Count == 0) return null;
            if (lines.Count == 1) return lines[0];
            VoiceLine pick;
            int tries = 0;
            do { pick = lines[UnityEngine.Random.Range(0, lines.Count)]; }
            while (pick == avoid && tries++ < 8);
            return pick;
        }

        /// <summary>Pick a line for an avatar from whichever avatar's lines Resolve chooses for that category.</summary>
        public static VoiceLine GetRandomFor(string barcode, string title, VoiceCategory cat, VoiceLine avoid = null)
        {
            var res = Resolve(barcode, title, cat);
            return GetRandom(res.Barcode, res.Title, cat, avoid);
        }

        // which avatar's categories an avatar gets its lines from. cache of barcode -> (barcode, title)
        private static string LinksFile
        {
            get
            {
                return Path.Combine(RootFolder, "_voice_links.txt");
            }
        }
        private static Dictionary<string, (string Barcode, string Title)> _links;

        /// <summary>
        /// Read once per session. _links is set before reading, so a failed or partial read is not
        /// retried and whatever was parsed stays.
        /// </summary>
        private static void LoadLinks()
        {
            if (_links != null) return;
            _links = new Dictionary<string, (string Barcode, string Title)>();
            try
            {
                if (!File.Exists(LinksFile)) return;
                // Each line is "barcode=srcBarcode|srcTitle". Splitting at the first '=' means a
                // barcode can't hold '=', and a title containing '|' keeps only the text before
                // it. Lines with no key or fewer than two fields are skipped.
                foreach (string line in File.ReadAllLines(LinksFile))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string[] p = line.Substring(eq + 1).Split('|');
                    if (p.Length >= 2) _links[line.Substring(0, eq)] = (p[0], p[1]);
                }
            }
            catch (Exception e) { MelonLogger.Warning("voice links: " + e.Message); }
        }

        /// <summary>Which avatar this one gets voice lines from - null if it doesn't borrow from anyone.</summary>
        public static (string Barcode, string Title)? GetLink(string barcode)
        {
            LoadLinks();
            return _links.TryGetValue(barcode, out var t) ? t : null;
        }

        public static void SetLink(string barcode, string srcBarcode, string srcTitle)
        {
            LoadLinks();
            // An empty source or the avatar itself removes the link instead of storing one.
            if (string.IsNullOrEmpty(srcBarcode) || srcBarcode == barcode) _links.Remove(barcode);
            else _links[barcode] = (srcBarcode, srcTitle);
            try
            {
                Directory.CreateDirectory(RootFolder);
                List<string> lines = new List<string>();
                // The whole file is rewritten from the in-memory map, so changes made to the file
                // since it was loaded are replaced.
                foreach (var kv in _links) lines.Add(kv.Key + "=" + kv.Value.Barcode + "|" + kv.Value.Title);
                File.WriteAllLines(LinksFile, lines);
            }
            catch (Exception e) { MelonLogger.Warning("voice links save: " + e.Message); }
        }

        /// <summary>
        /// Resolve which avatar a (barcode, title) avatar should use for a category: its link first, then its own lines,
        /// then - only if it has none in that category - the default voice source. Always returns a (barcode, title) pair.
        /// </summary>
        public static (string Barcode, string Title) Resolve(string barcode, string title, VoiceCategory cat)
        {
            // A link wins even if the linked avatar has no lines. The linked avatar's own link and
            // the default voice are not followed.
            var link = GetLink(barcode);
            if (link != null) return link.Value;
            if (GetLines(barcode, title, cat).Count > 0) return (barcode, title);
            // The default is skipped when it is this avatar, so it can't point back to itself.
            if (!string.IsNullOrEmpty(DefaultVoiceBarcode) && DefaultVoiceBarcode != barcode)
                return (DefaultVoiceBarcode, DefaultVoiceTitle);
            // Nothing found: returns the avatar itself, and GetRandom then gives null.
            return (barcode, title);
        }

        /// <summary>
        /// Every avatar folder that has at least one line, with its barcode and title - for the "use lines of" dropdown.
        /// </summary>
        public static List<(string Barcode, string Title, int Count)> AvatarsWithLines()
        {
            var list = new List<(string Barcode, string Title, int Count)>();
            try
            {
                if (!Directory.Exists(RootFolder)) return list;
                foreach (string dir in Directory.GetDirectories(RootFolder))
                {
                    string name = Path.GetFileName(dir);
                    if (name.StartsWith("_")) continue; // _WanderPoints and the like
                    string barFile = Path.Combine(dir, BarcodeFile);
                    if (!File.Exists(barFile)) continue;
                    // Counts wav files in all subfolders. The name shown is the folder name, which
                    // may carry a hash suffix.
                    int count = Directory.GetFiles(dir, "*.wav", SearchOption.AllDirectories).Length;
                    if (count > 0) list.Add((File.ReadAllText(barFile).Trim(), name, count));
                }
            }
            catch { }
            // Errors above are swallowed, and whatever was gathered before them is still sorted
            // and returned.
            list.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        /// <summary>Save samples as the next numbered recording in a category and add it to the loaded lines.</summary>
        public static VoiceLine SaveNew(string barcode, string title, VoiceCategory cat, float[] samples, int channels, int frequency)
        {
            string dir = GetCategoryFolder(barcode, title, cat);
            // Loaded before the new file is written, so a first load does not list it as well.
            List<VoiceLine> lines = GetLines(barcode, title, cat);
            int n = 1;
            string path;
            // Takes the lowest free number, so after "Recording 2" is deleted the next save reuses
            // that name.
            do { path = Path.Combine(dir, "Recording " + n + ".wav"); n++; } while (File.Exists(path));
            // The file is written before it is loaded, so a file that fails to load stays on disk
            // but is not added to the list.
            Wav.Write(path, samples, channels, frequency);
            VoiceLine line = Load(path);
            if (line != null)
            {
                SetRel(line, cat);
                line.SrcBarcode = barcode;
                line.SrcTitle = title;
                lines.Add(line);
            }
            return line;
        }

        /// <summary>Remove a line from the in-memory list and delete its file from disk.</summary>
        public static void Delete(string barcode, string title, VoiceCategory cat, VoiceLine line)
        {
            try
            {
                // The line leaves the list below even when its file can't be deleted. Its clip is
                // not destroyed here.
                if (File.Exists(line.FilePath))
                    File.Delete(line.FilePath);
            }
            catch (Exception e)
            {
                MelonLogger.Error("Could not delete " + line.FilePath + ": " + e.Message);
            }
            GetLines(barcode, title, cat).Remove(line);
        }

        /// <summary>
        /// Delete every saved voice line - every avatar folder, or just one when a barcode is given.
        /// The files' loaded clips are destroyed too, so nothing stale is left playing.
        /// </summary>
        public static int DeleteAll(string barcode = null, string title = null)
        {
            int deleted = 0;
            try
            {
                // Returning here also skips the cache cleanup below.
                if (!Directory.Exists(RootFolder)) return 0;
                // With a barcode, only that avatar's folder is used, and GetAvatarFolder creates
                // it if missing. Only .wav files are deleted, so folders, barcode files, links and
                // wander points stay.
                string root = barcode == null ? RootFolder : GetAvatarFolder(barcode, title);
                foreach (string f in Directory.GetFiles(root, "*.wav", SearchOption.AllDirectories))
                {
                    try { File.Delete(f); deleted++; }
                    catch (Exception e) { MelonLogger.Warning("Could not delete " + f + ": " + e.Message); }
                }
            }
            catch (Exception e) { MelonLogger.Error("DeleteAll failed: " + e.Message); }

            // Runs over every cached avatar, not just the one deleted. Any line whose file is gone
            // has its clip destroyed and cleared.
            foreach (var cats in _cache.Values)
                foreach (var lines in cats.Values)
                    foreach (VoiceLine l in lines)
                        if (l.Clip != null && !File.Exists(l.FilePath)) { UnityEngine.Object.Destroy(l.Clip); l.Clip = null; }
            if (barcode == null) _cache.Clear(); else _cache.Remove(barcode);
            MelonLogger.Msg("Deleted " + deleted + " voice lines" + (barcode == null ? " (all avatars)" : " (" + title + ")"));
            return deleted;
        }

        /// <summary>Drop the cached lines for an avatar so newly added files get picked up.</summary>
        public static void Reload(string barcode) { _cache.Remove(barcode); }
    }
}
