/*
 * Captures microphone audio through the Windows winmm waveIn API, without callbacks, by polling.
 * Open configures 16 kHz 16-bit mono PCM, allocates unmanaged buffers and headers, queues all of
 * them and starts recording; the driver fills them in queue order and marks each one done. Read
 * must be called repeatedly: starting at _next, it converts each finished buffer to floats and
 * queues it again, stopping at the first buffer that is not finished. Dispose stops and closes the
 * device and frees every unmanaged block, and Open's failure path calls it too.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NpcVoiceMod
{
    /// <summary>
    /// A microphone opened through winmm: 16 kHz, 16-bit mono, read from a ring of twelve 100 ms buffers.
    /// </summary>
    public sealed class WaveIn : IDisposable
    {
        public const int SampleRate = 16000;
        private const int BufferMs = 100;
        /// <summary>
        /// Only buffers that have been queued again receive new audio, so Read has about 12 × 100
        /// ms = 1.2 s before all of them are full.
        /// </summary>
        private const int BufferCount = 12;

        public WaveIn()
        {
        }

        #region P/Invoke

        /// <summary>
        /// Mirrors the wide-character caps struct that matches the waveInGetDevCapsW entry point;
        /// the device name is a fixed 32-character field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WAVEINCAPS
        {
            public ushort wMid, wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// Kept in unmanaged memory because the driver updates the flags and recorded count after
        /// the calls return; Read reads those fields in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        const uint WHDR_DONE = 1;
        /// <summary>
        /// Lets Windows choose the default capture device.
        /// </summary>
        const uint WAVE_MAPPER = 0xFFFFFFFF;

        [DllImport("winmm.dll")] static extern uint waveInGetNumDevs();
        [DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = CharSet.Unicode)] static extern int waveInGetDevCaps(UIntPtr id, ref WAVEINCAPS caps, int size);
        [DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr h, uint id, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveInStart(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveInStop(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveInReset(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveInClose(IntPtr h);

        #endregion

        /// <summary>
        /// Sizes and offsets come from Marshal, so the pointer width of the process is handled; on
        /// 64-bit dwBytesRecorded is at 12 and dwFlags at 24.
        /// </summary>
        static readonly int HdrSize = Marshal.SizeOf<WAVEHDR>();
        static readonly int OffFlags = (int)Marshal.OffsetOf<WAVEHDR>("dwFlags");
        static readonly int OffRecorded = (int)Marshal.OffsetOf<WAVEHDR>("dwBytesRecorded");

        IntPtr _h;
        readonly IntPtr[] _hdrs = new IntPtr[BufferCount];
        readonly IntPtr[] _data = new IntPtr[BufferCount];
        /// <summary>
        /// Index of the oldest queued buffer, the next one expected to finish.
        /// </summary>
        int _next;

        public bool IsOpen { get { return _h != IntPtr.Zero; } }

        /// <summary>Windows default first, then the system's capture devices.</summary>
        public static List<string> DeviceNames()
        {
            // Entry 0 is not a winmm id: winmm device i appears at index i + 1, and Open takes a
            // negative number for the default.
            var list = new List<string> { "Windows Default" };
            try
            {
                uint n = waveInGetNumDevs();
                for (uint i = 0; i < n; i++)
                {
                    WAVEINCAPS caps = new WAVEINCAPS();
                    // A failed query still adds a placeholder so later names keep their index.
                    if (waveInGetDevCaps((UIntPtr)i, ref caps, Marshal.SizeOf<WAVEINCAPS>()) == 0)
                        list.Add(caps.szPname ?? ("Device " + i));
                    else
                        list.Add("Device " + i);
                }
            }
            catch
            {
            }
            // If winmm throws, the list holds the default plus any devices already added.
            return list;
        }

        public bool Open(int device, out string error)
        {
            error = null;
            WAVEFORMATEX fmt = new WAVEFORMATEX
            {
                wFormatTag = 1,                       // PCM
                nChannels = 1,
                nSamplesPerSec = SampleRate,
                wBitsPerSample = 16,
                nBlockAlign = 2,
                nAvgBytesPerSec = (uint)(SampleRate * 2),
                cbSize = 0,
            };
            uint id = device < 0 ? WAVE_MAPPER : (uint)device;
            // A null callback and zero flags mean no notifications; completion is detected only
            // through the done flag in Read.
            int rc = waveInOpen(out _h, id, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
            if (rc != 0)
            {
                // Reset so IsOpen reports false after a failed open.
                _h = IntPtr.Zero;
                error = "waveInOpen error " + rc;
                return false;
            }
            // 16000 / 1000 * 2 * 100 = 3200 bytes, i.e. 1600 samples per buffer.
            int dataLen = SampleRate / 1000 * 2 * BufferMs;
            for (int i = 0; i < BufferCount; i++)
            {
                _data[i] = Marshal.AllocHGlobal(dataLen);
                _hdrs[i] = Marshal.AllocHGlobal(HdrSize);
                // All other header fields start at zero, including the flags, so a fresh buffer is
                // not seen as done.
                Marshal.StructureToPtr(new WAVEHDR { lpData = _data[i], dwBufferLength = (uint)dataLen }, _hdrs[i], false);
                // A header must be prepared before it is queued; the return codes of both calls
                // are not checked.
                waveInPrepareHeader(_h, _hdrs[i], HdrSize);
                waveInAddBuffer(_h, _hdrs[i], HdrSize);
            }
            _next = 0;
            rc = waveInStart(_h);
            if (rc != 0)
            {
                error = "waveInStart error " + rc;
                // Releases the opened handle and the buffers allocated above.
                Dispose();
                return false;
            }
            return true;
        }

        /// <summary>Reads every completed buffer (in order) and re-queues it.</summary>
        public void Read(List<float> output)
        {
            if (_h == IntPtr.Zero)
                return;
            // At most one full lap of the ring per call, even if the driver keeps finishing
            // buffers.
            for (int n = 0; n < BufferCount; n++)
            {
                IntPtr hdr = _hdrs[_next];
                uint flags = (uint)Marshal.ReadInt32(hdr, OffFlags);
                // Stopping at the first unfinished buffer keeps samples in recording order.
                if ((flags & WHDR_DONE) == 0)
                    break;
                int recorded = Marshal.ReadInt32(hdr, OffRecorded);
                // Reads whole 16-bit samples only, so an odd trailing byte is skipped.
                for (int i = 0; i + 1 < recorded; i += 2)
                    output.Add(Marshal.ReadInt16(_data[_next], i) / 32768f);
                // Clearing the done flag and count before queuing again keeps this buffer from
                // being read twice before the driver refills it.
                Marshal.WriteInt32(hdr, OffFlags, (int)(flags & ~WHDR_DONE));
                Marshal.WriteInt32(hdr, OffRecorded, 0);
                waveInAddBuffer(_h, hdr, HdrSize);
                // Buffers finish in the order they were queued, so the next one to check is always
                // the following slot.
                _next = (_next + 1) % BufferCount;
            }
        }

        public void Dispose()
        {
            if (_h != IntPtr.Zero)
            {
                // Reset returns all pending buffers to the application, so they can be unprepared
                // before the handle is closed.
                try { waveInStop(_h); waveInReset(_h); } catch { }
                for (int i = 0; i < BufferCount; i++)
                    if (_hdrs[i] != IntPtr.Zero) try { waveInUnprepareHeader(_h, _hdrs[i], HdrSize); } catch { }
                try { waveInClose(_h); } catch { }
                _h = IntPtr.Zero;
            }
            // Runs even when the device never opened; zeroing each pointer makes a second Dispose
            // free nothing twice.
            for (int i = 0; i < BufferCount; i++)
            {
                if (_hdrs[i] != IntPtr.Zero) { Marshal.FreeHGlobal(_hdrs[i]); _hdrs[i] = IntPtr.Zero; }
                if (_data[i] != IntPtr.Zero) { Marshal.FreeHGlobal(_data[i]); _data[i] = IntPtr.Zero; }
            }
        }
    }
}
