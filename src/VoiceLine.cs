using System.IO;
using MelonLoader;
using UnityEngine;

namespace NpcVoiceMod
{
    /// <summary>
    /// One voice recording.
    /// </summary>
    public class VoiceLine
    {
        public string FilePath;          // absolute path to the .wav
        public AudioClip Clip;
        public float[] Envelope;         // RMS amplitude, one value per 50 ms

        /// <summary>
        /// A 2 s clip has 40 envelope values.
        /// </summary>
        public const float EnvelopeStep = 0.05f; // seconds per envelope value

        public string Name => Path.GetFileNameWithoutExtension(FilePath);
        /// <summary>
        /// Used as identity instead of FilePath, which is absolute and differs between installs.
        /// </summary>
        public string RelPath;    // crate-relative file path (stable identity)
        public int FileSize;
        public string SrcBarcode; // pallet the line came from (if known)
        public string SrcTitle;   // pallet title (for display)
    }
}
