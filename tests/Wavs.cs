/*
 * Builds WAV files for tests in a fresh folder from HostSession.NewFolder: Tone makes a mono 440
 * Hz sine padded with equal silence, and Write saves any sample array with a RIFF header.
 */
using System;
using System.IO;

namespace NpcVoiceMod.Tests
{
    /// <summary>Test sounds: a 440 Hz tone with silence around it, or silence, as 16-bit WAVs.</summary>
    public static class Wavs
    {
        public static string Tone(float silence = 0.5f, float tone = 1f, float amp = 0.5f, int rate = 44100)
        {
            // With defaults, s = 22050 and t = 44100, giving 88200 samples with the tone in the
            // middle.
            int s = (int)(silence * rate), t = (int)(tone * rate);
            var x = new float[2 * s + t];
            // Phase restarts at zero where the tone begins.
            for (int i = 0; i < t; i++) x[s + i] = amp * MathF.Sin(2 * MathF.PI * 440 * i / rate);
            return Write(x, rate);
        }

        public static string Write(float[] samples, int rate, int channels = 1, int bits = 16, int format = 1)
        {
            var path = Path.Combine(HostSession.NewFolder(), "sound.wav");
            using var w = new BinaryWriter(File.Create(path));
            int bytes = bits / 8, len = samples.Length * bytes;
            // The RIFF size is 36 header bytes after that field plus the data length.
            w.Write("RIFF".ToCharArray()); w.Write(36 + len); w.Write("WAVEfmt ".ToCharArray());
            // The fmt chunk is 16 bytes; format 1 is PCM and 3 is IEEE float.
            w.Write(16); w.Write((short)format); w.Write((short)channels); w.Write(rate);
            w.Write(rate * channels * bytes); w.Write((short)(channels * bytes)); w.Write((short)bits);
            w.Write("data".ToCharArray()); w.Write(len);
            foreach (var v in samples)
            {
                if (format == 3) w.Write(v);
                else if (bits == 8) w.Write((byte)(v * 127 + 128));
                else if (bits == 16) w.Write((short)(v * 32767));
                else { int i = (int)(v * 8388607); w.Write((byte)i); w.Write((byte)(i >> 8)); w.Write((byte)(i >> 16)); }
            }
            return path;
        }
    }
}
