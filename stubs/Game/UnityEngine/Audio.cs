// Stand-in for Unity's audio: AudioClip holds real samples, AudioSource "plays" a clip for
// clip.length / pitch seconds of game time and prints what plays, Microphone records the host's
// microphone input (a WAV file) into a clip in real time.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public class AudioClip : Object
    {
        internal float[] Data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            int n = Math.Min(data.Length, Data.Length - offsetSamples * channels);
            Array.Copy(data.Items, 0, Data, offsetSamples * channels, n);
            return true;
        }

        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            // Reading a clip first catches up any microphone recording in this stub, whereas Unity
            // records into the clip in the background.
            Microphone.Fill();
            int n = Math.Min(data.Length, Data.Length - offsetSamples * channels);
            Array.Copy(Data, offsetSamples * channels, data.Items, 0, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public bool playOnAwake = true, mute;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        float _until = -1f;

        public bool isPlaying => clip != null && Time.time < _until;

        /// <summary>
        /// Play makes no sound in this stub, unlike Unity: it only sets the game time until which
        /// isPlaying is true, then prints the line.
        /// </summary>
        public void Play()
        {
            if (clip == null) return;
            _until = Time.time + clip.length / Math.Max(0.01f, Math.Abs(pitch));
            var root = transform;
            while (root.parent != null) root = root.parent;
            StandIn.World.Print(FormattableString.Invariant(
                $"[Audio] {root.name}/{name} plays '{clip.name}' ({clip.length:0.00} s, pitch {pitch:0.00}, volume {volume:0.0})"));
        }

        public void Stop() { _until = -1f; }
    }

    /// <summary>
    /// One stand-in device, present while the host's microphone input is on. Its clip fills in
    /// real time from the input WAV, then silence.
    /// </summary>
    public static class Microphone
    {
        public const string DeviceName = "Stand-in Microphone";
        static float[] _input;                 // mono samples of the input WAV
        static int _inputRate;
        static float _inputSince;
        static AudioClip _clip;
        static bool _loop;
        static float _start;
        static int _filled;

        /// <summary>Host side: the microphone input, or null for off.</summary>
        public static void SetInput(float[] mono, int rate)
        {
            Fill();
            _input = mono; _inputRate = rate; _inputSince = Time.realtimeSinceStartup;
        }

        public static string[] devices => _input != null ? new[] { DeviceName } : new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (_input == null || (deviceName != null && deviceName != DeviceName)) return null;
            _clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            _loop = loop; _start = Time.realtimeSinceStartup; _filled = 0;
            return _clip;
        }

        /// <summary>
        /// deviceName is ignored here and in End, unlike Unity, which finds the recording by its
        /// device name.
        /// </summary>
        public static int GetPosition(string deviceName)
        {
            Fill();
            if (_clip == null) return 0;
            // A clip that is not looping stops when full, and then reports 0.
            return !_loop && _filled >= _clip.samples ? 0 : _filled % Math.Max(1, _clip.samples);
        }

        public static void End(string deviceName) { Fill(); _clip = null; }

        internal static void Fill()
        {
            if (_clip == null) return;
            int f = _clip.frequency;
            int upTo = (int)((Time.realtimeSinceStartup - _start) * f);
            if (!_loop) upTo = Math.Min(upTo, _clip.samples);
            for (; _filled < upTo; _filled++)
            {
                float t = _start + (float)_filled / f - Math.Max(_start, _inputSince);
                float v = 0f;
                if (_input != null && t >= 0)
                {
                    double src = t * _inputRate;
                    int i = (int)src;
                    if (i + 1 < _input.Length) v = (float)(_input[i] + (_input[i + 1] - _input[i]) * (src - i));
                }
                _clip.Data[_filled % _clip.samples] = v;
            }
        }
    }
}
