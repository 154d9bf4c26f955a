using System;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using Xunit;

namespace NpcVoiceMod.Tests
{
    public class AudioRules
    {
        /// <summary>
        /// Feeds the samples to the microphone, then advances game and real time together in 20 ms
        /// steps until at least the given seconds have passed. The input is cleared afterwards so
        /// later tests start with a silent microphone. The result is whatever Recorder.Stop
        /// returns, which is null when nothing was kept.
        /// </summary>
        static float[] Record(float[] input, int rate, float seconds)
        {
            UnityEngine.Microphone.SetInput(input, rate);
            Assert.True(Recorder.Start());
            for (float t = 0; t < seconds; t += 0.02f) StandIn.World.AdvanceTime(0.02f, 0.02f);
            var s = Recorder.Stop(out _, out _);
            UnityEngine.Microphone.SetInput(null, 0);
            return s;
        }

        static float[] Tone(float amp, float seconds, int rate = 44100, float before = 0.5f)
        {
            // Puts silence of length before ahead of the tone and 0.5 s after it. For example,
            // Tone(0.1f, 1f) at 44100 Hz is (0.5 + 1 + 0.5) * 44100 = 88200 samples, and the sine
            // fills samples 22050 to 66149.
            var x = new float[(int)((before + seconds + 0.5f) * rate)];
            for (int i = 0; i < (int)(seconds * rate); i++) x[(int)(before * rate) + i] = amp * MathF.Sin(2 * MathF.PI * 440 * i / rate);
            return x;
        }

        [Fact]
        public void RecorderTrimsSilenceRaisesQuietTakesAndDropsClicks()
        {
            var s = Record(Tone(0.1f, 1f), 44100, 2.5f);
            // 1 s kept with 80 ms either side, and a quiet take raised four times at most.
            Assert.InRange(s.Length, 44100 * 1.15, 44100 * 1.17);
            // A 0.1 peak raised four times gives 0.4, so the gain is capped at 4x rather than
            // reaching 0.9.
            Assert.InRange(s.Max(), 0.39f, 0.41f);
            // Trimming keeps 80 ms of the silent lead-in, so the take starts at exactly zero.
            Assert.Equal(0f, s[0]);
            // A loud take is raised towards 0.9 only.
            Assert.InRange(Record(Tone(0.6f, 1f), 44100, 2.5f).Max(), 0.89f, 0.91f);
            // Under 150 ms with its padding (none before the start) is a click, and silence is nothing.
            Assert.Null(Record(Tone(0.5f, 0.02f, before: 0), 44100, 1.5f));
            // One second of all-zero input is treated as no take at all.
            Assert.Null(Record(new float[44100], 44100, 1f));
        }

        [Fact]
        public void WavReadsEveryFormatAndWritesRoundTrip()
        {
            var x = new[] { 0f, 0.5f, -0.5f, 0.25f };
            // Each pair is bits per sample and the WAV format tag: 1 is integer PCM and 3 is IEEE
            // float, as in the WAV standard.
            foreach (var (bits, format) in new[] { (8, 1), (16, 1), (24, 1), (32, 3) })
            {
                // Wavs.Write builds the bytes in memory as 2 channels at 8000 Hz, so the four
                // values read back as two interleaved stereo frames.
                Assert.True(Wav.Read(Wavs.Write(x, 8000, 2, bits, format), out var got, out int ch, out int hz));
                Assert.Equal((2, 8000), (ch, hz));
                // The 0.01 tolerance covers 8-bit quantisation, whose step is about 1/128, or
                // 0.0078.
                for (int i = 0; i < x.Length; i++) Assert.Equal(x[i], got[i], 0.01f);
            }
            var path = Path.Combine(HostSession.NewFolder(), "w.wav");
            Wav.Write(path, x, 1, 22050);
            Assert.True(Wav.Read(path, out var back, out _, out _));
            // Rounding each value to the nearest quarter removes quantisation error, since every
            // input is a multiple of 0.25.
            Assert.Equal(x, back.Select(v => MathF.Round(v * 4) / 4).ToArray());
            // 32-bit samples tagged as integer PCM (format 1) must be refused, unlike the 32-bit
            // float case above.
            Assert.False(Wav.Read(Wavs.Write(x, 8000, 1, 32, 1), out _, out _, out _));
        }

        [Fact]
        public void CompactBytesAreMonoAtMost22kHz()
        {
            // This is one second of stereo at 48 kHz, 96000 interleaved values, with 0.5 on the
            // left channel and -0.1 on the right.
            var stereo = new float[48000 * 2];
            for (int i = 0; i < 48000; i++) { stereo[2 * i] = 0.5f; stereo[2 * i + 1] = -0.1f; }
            var path = Path.Combine(HostSession.NewFolder(), "c.wav");
            File.WriteAllBytes(path, Wav.ToCompactBytes(stereo, 2, 48000));
            Assert.True(Wav.Read(path, out var mono, out int ch, out int hz));
            Assert.Equal((1, 22050, 22050), (ch, hz, mono.Length));
            // Mixing to mono averages the channels: (0.5 + -0.1) / 2 = 0.2.
            Assert.Equal(0.2f, mono[100], 0.001f);
            // 16 kHz mono is already under the 22050 Hz cap, so it comes back at the same rate and
            // the same 16000 samples.
            File.WriteAllBytes(path, Wav.ToCompactBytes(new float[16000], 1, 16000));
            Assert.True(Wav.Read(path, out mono, out _, out hz));
            Assert.Equal((16000, 16000), (hz, mono.Length));
        }

        [Fact]
        public void LibraryFindsFoldersByBarcodeAndResolvesLinkThenOwnThenDefault()
        {
            // This gives the test a fresh UserData folder, so no folders or links from other tests
            // are seen.
            MelonEnvironment.UserDataDirectory = HostSession.NewFolder();
            var dir = VoiceLibrary.GetAvatarFolder("bc.a", "Alice");
            // The folder follows the barcode, so a renamed title still maps to the same folder.
            // The same title under another barcode gets a separate folder with a suffix after
            // "Alice_".
            Assert.Equal(dir, VoiceLibrary.GetAvatarFolder("bc.a", "Alice Renamed"));
            var clash = VoiceLibrary.GetAvatarFolder("bc.b", "Alice");
            Assert.NotEqual(dir, clash);
            Assert.StartsWith(Path.Combine(VoiceLibrary.RootFolder, "Alice_"), clash);

            var tone = Tone(0.5f, 0.5f);
            VoiceLibrary.SaveNew("bc.a", "Alice", VoiceCategory.Greeting, tone, 1, 44100);
            VoiceLibrary.SaveNew("bc.c", "Carl", VoiceCategory.Answer_Hello, tone, 1, 44100);
            Assert.Equal("Answers/Hello/Recording 1.wav", VoiceLibrary.FindByRelPath("bc.c", "Carl", "Answers/Hello/Recording 1.wav", -1).RelPath);
            // The fourth argument changes the result: -1 finds the recording and 3 does not.
            Assert.Null(VoiceLibrary.FindByRelPath("bc.c", "Carl", "Answers/Hello/Recording 1.wav", 3));
            // A bare file name without its category folders is not found.
            Assert.Null(VoiceLibrary.FindByRelPath("bc.c", "Carl", "Recording 1.wav", -1));

            VoiceLibrary.DefaultVoiceBarcode = "bc.c"; VoiceLibrary.DefaultVoiceTitle = "Carl";
            Assert.Equal(("bc.a", "Alice"), VoiceLibrary.Resolve("bc.a", "Alice", VoiceCategory.Greeting));
            // Alice has a Greeting recording of her own but no Fear recording, so Fear falls back
            // to the default voice, Carl.
            Assert.Equal(("bc.c", "Carl"), VoiceLibrary.Resolve("bc.a", "Alice", VoiceCategory.Fear));
            VoiceLibrary.SetLink("bc.a", "bc.b", "Bob");
            // A link set for bc.a takes precedence even over Alice's own Greeting recording.
            Assert.Equal(("bc.b", "Bob"), VoiceLibrary.Resolve("bc.a", "Alice", VoiceCategory.Greeting));
            VoiceLibrary.SetLink("bc.a", null, null);
            VoiceLibrary.DefaultVoiceBarcode = "";
            // With the link cleared and no default barcode, Fear resolves to Alice herself even
            // though she has no Fear recording.
            Assert.Equal(("bc.a", "Alice"), VoiceLibrary.Resolve("bc.a", "Alice", VoiceCategory.Fear));
        }
    }
}
