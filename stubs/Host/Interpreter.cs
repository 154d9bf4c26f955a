// The host's loader and game parts and its command interpreter. Tests call it in-process with
// the same commands a user types.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace Host
{
    public partial class Interpreter
    {
        /// <summary>
        /// Every frame advances game time by exactly 1/60 s, unlike the game, whose frame time
        /// varies from frame to frame.
        /// </summary>
        const float FrameTime = 1f / 60f;
        readonly TextWriter _out;
        readonly StringBuilder _captured = new();
        readonly Dictionary<string, string> _options = new();
        MelonMod _mod;
        bool _quit;
        readonly Stopwatch _clock = new();

        /// <summary>Options: --userdata DIR, --avatars FILE, --avatar BARCODE, --seed N, --fast (no waiting for real time), --lobby host:PORT|join:PORT.</summary>
        public Interpreter(string[] args, TextWriter output)
        {
            for (int i = 0; i < args.Length; i++)
                if (args[i].StartsWith("--"))
                    _options[args[i][2..]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
            _out = TextWriter.Synchronized(new Tee(output, _captured));
        }

        string Option(string name, string fallback) => _options.TryGetValue(name, out var v) ? v : fallback;
        bool Fast => _options.ContainsKey("fast");

        public void Start()
        {
            StandIn.World.Out = _out;
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            if (_options.TryGetValue("seed", out var seed)) StandIn.World.Seed(int.Parse(seed));
            MelonLoader.Utils.MelonEnvironment.UserDataDirectory = Path.GetFullPath(Option("userdata", "UserData"));
            Directory.CreateDirectory(MelonLoader.Utils.MelonEnvironment.UserDataDirectory);
            StandIn.Rigs.LoadWarehouse(Option("avatars", Path.Combine(AppContext.BaseDirectory, "avatars.txt")));
            var firstAvatar = Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance.GetCrates<Il2CppSLZ.Marrow.Warehouse.AvatarCrate>()[0].Barcode.ID;
            StandIn.Rigs.CreatePlayer(Option("avatar", firstAvatar), Vector3.zero);

            // The loader's part: find the mod's melon, patch, initialise.
            var alc = AssemblyLoadContext.GetLoadContext(typeof(Interpreter).Assembly) ?? AssemblyLoadContext.Default;
            var asm = alc.LoadFromAssemblyName(new AssemblyName(Option("mod", "NpcVoiceMod")));
            var info = asm.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException("no MelonInfo in " + asm.GetName().Name);
            _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            _mod.Info = info;
            _mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonBase.RegisteredMelons.Add(_mod);
            if (_options.ContainsKey("lobby"))
                MelonBase.RegisteredMelons.Add(new LabFusion.FusionMelon { Info = new MelonInfoAttribute(typeof(LabFusion.FusionMelon), "LabFusion", "1.0.0", "stand-in") });
            new HarmonyLib.Harmony("host." + info.Name + "." + Guid.NewGuid()).PatchAll(asm);
            Print($"[Host] loaded {info.Name} {info.Version}; UserData is {MelonLoader.Utils.MelonEnvironment.UserDataDirectory}");
            _mod.OnInitializeMelon();
            _mod.OnLateInitializeMelon();
            _clock.Start();
            Frame();
            StandIn.Rigs.SetReady();
            BoneLib.Hooking.FireWarehouseReady();
            StartLobby();
        }

        /// <summary>--lobby host:PORT or --lobby join:PORT: LabFusion is listed (above) and, once the
        /// game is up, as a player would from the game's menu, this player hosts or joins a lobby.</summary>
        void StartLobby()
        {
            if (!_options.TryGetValue("lobby", out var lobby)) return;
            var p = lobby.Split(':');
            if (p[0] == "host") LabFusion.Network.Lobby.Host(int.Parse(p[1]));
            else LabFusion.Network.Lobby.Join(int.Parse(p[1]));
        }

        void Print(string s) => StandIn.World.Print(s);

        /// <summary>One frame: time, queued loads, every rig, the mod's update, coroutines.</summary>
        void Frame()
        {
            float real = Fast ? FrameTime : (float)_clock.Elapsed.TotalSeconds - Time.realtimeSinceStartup;
            StandIn.World.AdvanceTime(FrameTime, Math.Max(0f, real));
            StandIn.World.RunQueued();
            AimGun();
            LabFusion.Network.Lobby.Pump();
            StandIn.Rigs.Frame(FrameTime);
            _mod.OnUpdate();
            MelonCoroutines.Step();
        }

        void Wait(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameTime);
            var start = _clock.Elapsed;
            for (int i = 0; i < frames && !_quit; i++)
            {
                Frame();
                if (!Fast)
                {
                    var due = start + TimeSpan.FromSeconds((i + 1) * FrameTime);
                    var left = due - _clock.Elapsed;
                    if (left > TimeSpan.Zero) System.Threading.Thread.Sleep(left);
                }
            }
        }

        /// <summary>Everything printed since the start.</summary>
        public string Output { get { lock (_captured) return _captured.ToString(); } }

        int _reported = -1;

        /// <summary>Runs one command and returns what was printed since the last one returned (other threads print too).</summary>
        public string Run(string line)
        {
            lock (_captured) if (_reported < 0) _reported = _captured.Length;
            Execute(line);
            lock (_captured)
            {
                var s = _captured.ToString(_reported, _captured.Length - _reported);
                _reported = _captured.Length;
                return s;
            }
        }

        /// <summary>Runs one command; false once the host has quit.</summary>
        public bool Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#") || _quit) return !_quit;
            Print("> " + line);
            var parts = line.Split(' ', 2);
            string cmd = parts[0].ToLowerInvariant(), rest = parts.Length > 1 ? parts[1].Trim() : "";
            var page = Menu.CurrentPage;
            try
            {
                if (!Command(cmd, rest)) Print("[Host] unknown command '" + cmd + "' (help lists them)");
            }
            catch (Exception e) { Print("[Host] error: " + e.Message); }
            // A page the mod opened by itself is shown, as the game's menu would show it.
            if (Menu.CurrentPage != page && cmd is not ("open" or "back")) ShowPage();
            return !_quit;
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        bool Command(string cmd, string rest)
        {
            switch (cmd)
            {
                case "help": Print(Help + GameHelp); return true;
                case "menu": ShowPage(); return true;
                case "open": Menu.OpenPage(FindElement<PageLinkElement>(rest).Page); ShowPage(); return true;
                case "back": if (Menu.CurrentPage.Parent != null) Menu.OpenPage(Menu.CurrentPage.Parent); ShowPage(); return true;
                case "press": FindElement<FunctionElement>(rest).Press(); return true;
                case "set": SetElement(rest); return true;
                case "yes": case "no": Menu.Answer(cmd == "yes"); return true;
                case "level": LoadLevel(rest); return true;
                case "wait": Wait(F(rest)); return true;
                case "quit": _mod.OnApplicationQuit(); LabFusion.Network.Lobby.Close(); _quit = true; Print("[Host] quit"); return true;
                default: return GameCommand(cmd, rest);
            }
        }

        const string Help = @"[Host] commands:
  menu | open PAGE | back | press FUNCTION | set ELEMENT VALUE | yes | no   (the menu)
  level BARCODE | wait SECONDS | quit";

        void ShowPage()
        {
            var p = Menu.CurrentPage;
            Print($"[Menu] page '{p.Name}'" + (p.Parent != null ? $" (back: '{p.Parent.Name}')" : ""));
            foreach (var e in p.Elements)
                Print($"[Menu]   [{e.Kind}] {e.ElementName}" + (e.ValueText.Length > 0 ? " = " + e.ValueText : ""));
            if (Menu.OpenDialog != null) Print($"[Menu] dialog open: {Menu.OpenDialog.Title}");
        }

        T FindElement<T>(string name) where T : Element
        {
            var all = Menu.CurrentPage.Elements.OfType<T>().ToList();
            var e = all.FirstOrDefault(x => x.ElementName.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                 ?? all.FirstOrDefault(x => x.ElementName.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            return e ?? throw new InvalidOperationException($"no {typeof(T).Name.Replace("Element", "").ToLowerInvariant()} '{name}' on page '{Menu.CurrentPage.Name}'");
        }

        void SetElement(string rest)
        {
            int i = rest.LastIndexOf(' ');
            if (i < 0) throw new InvalidOperationException("usage: set ELEMENT VALUE");
            string name = rest[..i].Trim(), value = rest[(i + 1)..];
            var e = FindElement<Element>(name);
            switch (e)
            {
                case BoolElement b: b.Set(value is "on" or "true" or "yes" or "1"); break;
                case EnumElement en: en.Set(value); break;
                case FloatElement f: f.Set(F(value)); break;
                case IntElement n: n.Set(int.Parse(value)); break;
                default: throw new InvalidOperationException($"'{e.ElementName}' is a {e.Kind}, not a setting");
            }
            Print($"[Menu] {e.ElementName} = {e.ValueText}");
        }

        string _level;
        /// <summary>
        /// No scene is loaded, unlike in the game. The old level's objects are cleared, BoneLib's
        /// unload and load hooks fire, and the barcode is also passed as the level's title.
        /// </summary>
        void LoadLevel(string barcode)
        {
            if (_level != null) BoneLib.Hooking.FireLevelUnloaded();
            // The old level's objects go, except those kept across loads.
            StandIn.World.UnloadLevel();
            _level = barcode;
            Print("[Host] level " + barcode + " loaded");
            BoneLib.Hooking.FireLevelLoaded(new BoneLib.LevelInfo { barcode = barcode, title = barcode });
        }

        /// <summary>Writes to the console (or the caller's writer) and keeps a copy for Run.</summary>
        sealed class Tee : TextWriter
        {
            readonly TextWriter _a; readonly StringBuilder _b;
            public Tee(TextWriter a, StringBuilder b) { _a = a; _b = b; }
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char c) { _a?.Write(c); lock (_b) _b.Append(c); }
            public override void Write(string s) { _a?.Write(s); lock (_b) _b.Append(s); }
            public override void WriteLine(string s) { _a?.WriteLine(s); lock (_b) _b.Append(s).Append('\n'); }
        }
    }
}
