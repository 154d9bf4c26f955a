// Stand-in for the MelonLoader mod loader's API the mod calls: the melon base classes and
// assembly attributes, logging, preferences kept in a plain text file in UserData, coroutines
// stepped once a frame, and the UserData folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// downloadLink is dropped; MelonLoader's attribute keeps it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        public static readonly List<MelonBase> RegisteredMelons = new();
        public MelonInfoAttribute Info { get; set; }
        public MelonLogger.Instance LoggerInstance { get; set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        /// <summary>
        /// Printed through StandIn.World.Print only, without the timestamp or log file that
        /// MelonLoader writes.
        /// </summary>
        public static void Msg(string s) => StandIn.World.Print("[Log] " + s);
        public static void Warning(string s) => StandIn.World.Print("[Warning] " + s);
        public static void Error(string s) => StandIn.World.Print("[Error] " + s);

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string s) => StandIn.World.Print($"[{_name}] " + s);
            public void Warning(string s) => StandIn.World.Print($"[{_name}] [Warning] " + s);
            public void Error(string s) => StandIn.World.Print($"[{_name}] [Error] " + s);
        }
    }

    public static class MelonCoroutines
    {
        static readonly List<IEnumerator> _running = new();

        public static object Start(IEnumerator routine)
        {
            // Runs up to its first yield at once, as the loader does.
            if (routine.MoveNext()) _running.Add(routine);
            return routine;
        }

        /// <summary>Host side: one step of every coroutine, once a frame.</summary>
        public static void Step()
        {
            foreach (var r in _running.ToArray())
                if (!r.MoveNext()) _running.Remove(r);
        }
    }

    /// <summary>Categories and entries saved as "[Category]" and "Key = value" lines.</summary>
    public static class MelonPreferences
    {
        internal static readonly Dictionary<string, Dictionary<string, string>> Saved = new();
        internal static readonly List<MelonPreferences_Category> Categories = new();
        static bool _loaded;
        internal static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            Load();
            var c = new MelonPreferences_Category(identifier);
            Categories.Add(c);
            return c;
        }

        static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            if (!File.Exists(FilePath)) return;
            Dictionary<string, string> cat = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                // Values are the raw text after the first " = ", and Write puts them back the same
                // way; MelonLoader keeps this file as TOML, so a string it saved keeps its quotes
                // when read here.
                if (line.StartsWith("[") && line.EndsWith("]")) Saved[line[1..^1]] = cat = new Dictionary<string, string>();
                else if (cat != null && line.Contains(" = ")) { int i = line.IndexOf(" = "); cat[line[..i]] = line[(i + 3)..]; }
            }
        }

        internal static void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var lines = new List<string>();
            foreach (var c in Saved)
            {
                lines.Add("[" + c.Key + "]");
                lines.AddRange(c.Value.Select(kv => kv.Key + " = " + kv.Value));
            }
            File.WriteAllLines(FilePath, lines);
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string id) { Identifier = id; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var e = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            if (MelonPreferences.Saved.TryGetValue(Identifier, out var saved) && saved.TryGetValue(identifier, out var text))
                try { e.Value = MelonPreferences_Entry<T>.Parse(text); } catch (FormatException) { } catch (ArgumentException) { }
            Entries.Add(e);
            return e;
        }

        public void SaveToFile(bool printmsg = true)
        {
            if (!MelonPreferences.Saved.TryGetValue(Identifier, out var saved))
                MelonPreferences.Saved[Identifier] = saved = new Dictionary<string, string>();
            foreach (var e in Entries) saved[e.Identifier] = e.Text;
            MelonPreferences.Write();
            if (printmsg) MelonLogger.Msg("Saved preferences " + Identifier);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract string Text { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
        internal static T Parse(string s)
            => typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), s) : (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Resolved against the process's current directory when the class is first used, and
        /// settable by the host; MelonLoader's lies under the game folder.
        /// </summary>
        public static string UserDataDirectory { get; set; } = Path.GetFullPath("UserData");
    }
}
