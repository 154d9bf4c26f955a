using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NpcVoiceMod.Tests
{
    /// <summary>
    /// One host as a user starts it, in its own load context, so every session gets fresh copies of
    /// the mod and the stand-in world (as a new process would).
    /// </summary>
    public sealed class HostSession : IDisposable
    {
        readonly object _host;
        readonly MethodInfo _run;
        public string UserData { get; }

        public HostSession(string userData = null, params string[] options)
        {
            UserData = userData ?? NewFolder();
            var asm = new SessionContext().LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            var type = asm.GetType("Host.Interpreter");
            var args = new[] { "--userdata", UserData, "--fast", "--seed", "1" };
            _host = Activator.CreateInstance(type, new object[] { Concat(args, options), TextWriter.Null });
            type.GetMethod("Start").Invoke(_host, null);
            _run = type.GetMethod("Run");
            Output0 = (string)type.GetProperty("Output").GetValue(_host);
        }

        /// <summary>What the start printed.</summary>
        public string Output0 { get; }

        public static string NewFolder()
        {
            var d = Path.Combine(Path.GetTempPath(), "npcvoicemod-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static string[] Concat(string[] a, string[] b) { var r = new string[a.Length + b.Length]; a.CopyTo(r, 0); b.CopyTo(r, a.Length); return r; }

        /// <summary>Runs commands one after the other and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            var all = "";
            foreach (var c in commands) all += (string)_run.Invoke(_host, new object[] { c });
            return all;
        }

        public void Dispose() => Run("mic off", "quit");   // the speech microphone is one per process

        sealed class SessionContext : AssemblyLoadContext
        {
            protected override Assembly Load(AssemblyName name)
                => name.Name is "Host" or "Game" or "NpcVoiceMod"
                    ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"))
                    : null;
        }
    }
}
