using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NpcVoiceMod.Tests
{
    /// <summary>Speech for the tests: spoken WAVs, the speech engine in place, waiting in real time.</summary>
    public static class Speech
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var d = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "whisper", "mirror.py"))) d = Path.GetDirectoryName(d);
            return d;
        }

        /// <summary>The text spoken by espeak-ng, as a 16 kHz mono WAV.</summary>
        public static string Say(string text)
        {
            var dir = HostSession.NewFolder();
            string raw = Path.Combine(dir, "raw.wav"), wav = Path.Combine(dir, "said.wav");
            Run("espeak-ng", "-v", "en-us+f2", "-s", "140", "-w", raw, text);
            Run("sox", raw, "-r", "16000", "-c", "1", "-b", "16", wav);
            return wav;
        }

        static void Run(string program, params string[] args)
        {
            using var p = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardError = true });
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(program + ": " + p.StandardError.ReadToEnd());
        }

        /// <summary>The speech engine put in UserData as the download leaves it: the stand-in program, or the test's own.</summary>
        public static string Installed(string userData, string program = null)
        {
            var whisper = Path.Combine(userData, "NPCVoiceLines", "_Whisper");
            var exe = Path.Combine(whisper, "bin", "whisper-cli.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            if (program == null) File.Copy(Path.Combine(Root, "stubs", "whisper", "whisper-cli.exe"), exe);
            else File.WriteAllText(exe, program);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, (UnixFileMode)0b111_101_101);
            File.WriteAllText(Path.Combine(whisper, "ggml-small-q5_1.bin"), "model");
            return userData;
        }

        /// <summary>
        /// Runs short frames with the given commands in real time (the microphone, the listener and the
        /// speech program run in real time) until the output holds the text or the time is up.
        /// </summary>
        public static string Until(HostSession h, string text, float seconds = 15f, params string[] each)
        {
            var all = "";
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds && !all.Contains(text);)
            {
                all += h.Run("wait 0.05") + h.Run(each);
                Thread.Sleep(50);
            }
            return all;
        }

        /// <summary>Plays the spoken text into the microphone and waits until the mod has heard the expected line.</summary>
        public static string Hear(HostSession h, string text, string expected)
            => h.Run("mic " + Say(text)) + Until(h, expected) + h.Run("wait 1");
    }
}
