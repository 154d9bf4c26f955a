/*
 * Parses the host's "npcs" listing into records so tests can check each NPC's position, facing and
 * ragdoll state, and where its hands, head, look and jaw are. Lines.Give prepares voice data by
 * copying one tone WAV into each requested category folder under NPCVoiceLines/<title>.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NpcVoiceMod.Tests
{
    /// <summary>The NPC rigs as the host's "npcs" command lists them.</summary>
    public record NpcRig(string Avatar, float X, float Y, float Z, float Yaw, bool Ragdoll, string Line)
    {
        /// <summary>
        /// A row yields the avatar name, position, yaw and ragdoll flag, and lines of the output
        /// that do not match are skipped in List.
        /// </summary>
        static readonly Regex Row = new(@"NPC \d+: .*? avatar '(?<a>[^']*)' at \((?<x>[-\d.]+), (?<y>[-\d.]+), (?<z>[-\d.]+)\) yaw (?<yaw>[-\d.]+) ragdoll (?<r>yes|no)");
        static readonly Regex Vec = new(@"\((?<x>[-\d.]+), (?<y>[-\d.]+), (?<z>[-\d.]+)\)");

        /// <summary>A pose part of the listing ("left hand", "right hand", "head", "look") as x, y, z.</summary>
        public (float x, float y, float z) Part(string name)
        {
            // IndexOf finds the space before the name, and adding the name length plus 2 lands on
            // the opening parenthesis, so Vec matches that part's vector rather than an earlier
            // one.
            var m = Vec.Match(Line, Line.IndexOf(" " + name + " (") + name.Length + 2);
            return (F(m, "x"), F(m, "y"), F(m, "z"));
        }

        public float Jaw => float.Parse(Regex.Match(Line, @"jaw (?<j>[-\d.]+)").Groups["j"].Value, CultureInfo.InvariantCulture);

        public static List<NpcRig> List(HostSession h)
        {
            var list = new List<NpcRig>();
            foreach (var line in h.Run("npcs").Split('\n'))
            {
                var m = Row.Match(line);
                if (m.Success)
                    list.Add(new NpcRig(m.Groups["a"].Value, F(m, "x"), F(m, "y"), F(m, "z"), F(m, "yaw"), m.Groups["r"].Value == "yes", line));
            }
            return list;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point whatever the machine's locale.
        /// </summary>
        static float F(Match m, string g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
    }
}

namespace NpcVoiceMod.Tests
{
    public static class Lines
    {
        /// <summary>Puts a tone line into each category folder of the avatar, as if recorded.</summary>
        public static string Give(string title, params string[] categories)
        {
            var data = HostSession.NewFolder();
            var tone = Wavs.Tone();
            foreach (var c in categories)
            {
                var dir = System.IO.Path.Combine(data, "NPCVoiceLines", title, c);
                System.IO.Directory.CreateDirectory(dir);
                // A category such as "Answers/Hello" becomes the nested folders Answers/Hello
                // holding Answers_Hello.wav, since the file name itself cannot contain '/'.
                System.IO.File.Copy(tone, System.IO.Path.Combine(dir, c.Replace('/', '_') + ".wav"));
            }
            return data;
        }
    }
}
