/*
 * Converts between WAV files and float sample arrays. Write and ToCompactBytes both produce a
 * 44-byte-header, 16-bit PCM RIFF file, clamping each sample to [-1, 1] and scaling it by 32767.
 * ToCompactBytes first averages channels to mono and downsamples by linear interpolation, and
 * returns the bytes instead of writing a file. Read walks the RIFF chunks, takes the format from
 * the fmt chunk and decodes the first data chunk into floats, returning false for formats it does
 * not handle or when no data chunk is found.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace NpcVoiceMod
{
    public static class Wav
    {
        public static void Write(string path, float[] samples, int channels, int freq)
        {
            using (BinaryWriter bw = new BinaryWriter(new FileStream(path, FileMode.Create)))
            {
                // Two bytes per sample; samples are interleaved, so the length already counts
                // every channel.
                int dataLength = samples.Length * 2;
                bw.Write(new char[] { 'R', 'I', 'F', 'F' });
                // RIFF size is the file length minus 8: 4 for WAVE, 24 for the fmt chunk and 8 for
                // the data header make 36, plus the data.
                bw.Write(36 + dataLength);
                bw.Write(new char[] { 'W', 'A', 'V', 'E' });
                bw.Write(new char[] { 'f', 'm', 't', ' ' });
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)channels);
                bw.Write(freq);
                // Byte rate, e.g. 44100 Hz stereo gives 44100 * 2 * 2 = 176400.
                bw.Write(freq * channels * 2);
                bw.Write((short)(channels * 2));
                bw.Write((short)16);
                bw.Write(new char[] { 'd', 'a', 't', 'a' });
                bw.Write(dataLength);
                // Scaling by 32767 maps 1.0 to 32767 and -1.0 to -32767; Read divides by 32768, so
                // a round trip shrinks values very slightly.
                foreach (float s in samples)
                    bw.Write((short)(Mathf.Clamp(s, -1f, 1f) * short.MaxValue));
            }
        }

        /// <summary>
        /// A recording as the bytes of a small 16-bit mono WAV - averaged down to one channel and resampled
        /// to at most 22.05 kHz.
        /// </summary>
        public static byte[] ToCompactBytes(float[] samples, int channels, int freq)
        {
            // Guards the division below; a zero or negative count is treated as mono.
            if (channels < 1) channels = 1;
            // A trailing partial frame is dropped.
            int inFrames = samples.Length / channels;

            // mix down to mono
            float[] mono = new float[inFrames];
            for (int i = 0; i < inFrames; i++)
            {
                float s = 0;
                for (int c = 0; c < channels; c++) s += samples[i * channels + c];
                mono[i] = s / channels;
            }

            // resample to at most 22050 Hz by linear interpolation
            float[] outSamples = mono;
            // Rates at or below 22050 Hz are kept as they are, never upsampled.
            if (freq > 22050)
            {
                // The long product avoids int overflow on long recordings; e.g. 48000 frames at
                // 48000 Hz give 22050 frames.
                int outFrames = (int)((long)inFrames * 22050L / freq);
                outSamples = new float[outFrames];
                // E.g. 48000 / 22050 is about 2.177, so output frame 1 reads source position
                // 2.177: a0 = 2, a1 = 3, frac about 0.177.
                double ratio = (double)freq / 22050L;
                for (int i = 0; i < outFrames; i++)
                {
                    double src = i * ratio;
                    int a0 = (int)src;
                    // Clamped so the last output frames never read past the end of the mono
                    // buffer.
                    int a1 = Math.Min(a0 + 1, inFrames - 1);
                    float frac = (float)(src - a0);
                    outSamples[i] = mono[a0] * (1f - frac) + mono[a1] * frac;
                }
                freq = 22050;
            }

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms, System.Text.Encoding.ASCII, true))
            {
                int dataLength = outSamples.Length * 2;
                bw.Write(new char[] { 'R', 'I', 'F', 'F' });
                bw.Write(36 + dataLength);
                bw.Write(new char[] { 'W', 'A', 'V', 'E' });
                bw.Write(new char[] { 'f', 'm', 't', ' ' });
                bw.Write(16);
                bw.Write((short)1);          // PCM
                bw.Write((short)1);          // mono
                bw.Write(freq);
                // One 2-byte mono sample per frame, so at 22050 Hz this is 44100.
                bw.Write(freq * 2);          // byte rate
                bw.Write((short)2);          // block align
                bw.Write((short)16);
                bw.Write(new char[] { 'd', 'a', 't', 'a' });
                bw.Write(dataLength);
                foreach (float s in outSamples)
                    bw.Write((short)(Mathf.Clamp(s, -1f, 1f) * short.MaxValue));
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>Reads a PCM (8/16/24-bit) or float (32-bit) WAV into float samples.</summary>
        public static bool Read(string path, out float[] samples, out int channels, out int freq)
        {
            // Defaults used when no fmt chunk comes before the data: with the 16-bit PCM defaults
            // below, such data is read as 16-bit mono at 44100 Hz.
            samples = null;
            channels = 1;
            freq = 44100;
            using (BinaryReader br = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(br.ReadChars(4)) != "RIFF") return false;
                // Skips the RIFF size; the loop below relies on the real stream length instead.
                br.ReadInt32();
                if (new string(br.ReadChars(4)) != "WAVE") return false;
                short audioFormat = 1, bitsPerSample = 16;
                // Runs while a full 8-byte chunk header remains; chunks other than fmt and data
                // are skipped along with the pad byte that follows an odd size.
                while (br.BaseStream.Position + 8 <= br.BaseStream.Length)
                {
                    string id = new string(br.ReadChars(4));
                    int size = br.ReadInt32();
                    if (id == "fmt ")
                    {
                        audioFormat = br.ReadInt16();
                        channels = br.ReadInt16();
                        freq = br.ReadInt32();
                        br.ReadInt32();
                        br.ReadInt16();
                        bitsPerSample = br.ReadInt16();
                        // Extra fmt bytes, such as the extension block, are skipped so the next
                        // chunk header lines up.
                        if (size > 16) br.ReadBytes(size - 16);
                        // 0xFFFE read as a signed short is -2; this case is mapped to float when
                        // 32-bit and to PCM otherwise, without reading the sub-format.
                        if (audioFormat == -2) audioFormat = bitsPerSample == 32 ? (short)3 : (short)1;
                    }
                    else if (id == "data")
                    {
                        if (audioFormat == 1 && bitsPerSample == 16)
                        {
                            // Dividing by 32768 puts values in [-1, 1); a trailing odd byte is
                            // left unread.
                            int count = size / 2;
                            samples = new float[count];
                            for (int i = 0; i < count; i++)
                                samples[i] = br.ReadInt16() / 32768f;
                        }
                        else if (audioFormat == 1 && bitsPerSample == 24)
                        {
                            int count = size / 3;
                            samples = new float[count];
                            for (int i = 0; i < count; i++)
                            {
                                byte[] b = br.ReadBytes(3);
                                // Little-endian 24-bit value; bit 23 is the sign, so it is
                                // extended into the top byte, e.g. bytes 00 00 80 give -8388608,
                                // which becomes -1.0.
                                int v = b[0] | (b[1] << 8) | (b[2] << 16);
                                if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                                samples[i] = v / 8388608f;
                            }
                        }
                        else if (audioFormat == 1 && bitsPerSample == 8)
                        {
                            // 8-bit PCM is unsigned with 128 as silence: 0 becomes -1 and 255
                            // becomes about 0.992.
                            samples = new float[size];
                            for (int i = 0; i < size; i++)
                                samples[i] = (br.ReadByte() - 128) / 128f;
                        }
                        else if (audioFormat == 3 && bitsPerSample == 32)
                        {
                            // Float samples are copied as stored, with no clamping.
                            int count = size / 4;
                            samples = new float[count];
                            for (int i = 0; i < count; i++)
                                samples[i] = br.ReadSingle();
                        }
                        else
                            return false;
                        // Only the first data chunk is read; anything after it is ignored.
                        return true;
                    }
                    else
                        br.BaseStream.Position += size + (size & 1);
                }
                // Reached when the chunks run out before a data chunk is found.
                return false;
            }
        }
    }
}
