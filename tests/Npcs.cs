using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NpcVoiceMod.Tests
{
    /// <summary>The NPC rigs as the host's "npcs" command lists them.</summary>
    public record NpcRig(string Avatar, float X, float Y, float Z, float Yaw, bool Ragdoll, string Line)
    {
        static readonly Regex Row = new(@"NPC \d+: .*? avatar '(?<a>[^']*)' at \((?<x>[-\d.]+), (?<y>[-\d.]+), (?<z>[-\d.]+)\) yaw (?<yaw>[-\d.]+) ragdoll (?<r>yes|no)");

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

        static float F(Match m, string g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
    }
}
