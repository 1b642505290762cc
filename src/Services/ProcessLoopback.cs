using System.Buffers;
using System.Runtime.InteropServices;

namespace FMBrowser.Services;

// Hears the radio so the equalizer can show its curve moving. LibVLC squirts the
// sound straight at the sound card, so there's nothing for us to listen to; this
// asks Windows for a private copy of anything our own program is playing.
//
// No API hands a program the sound of one other program, much less a finished
// analysis. What Windows does offer is hearing this very process, which is what
// this uses; LibVLC's player runs inside it and nothing else here makes sound.
internal sealed partial class ProcessLoopback : IDisposable
{
    // The curve ends at 16 kHz, well inside what this asks for.
    public const int SampleRate = 48000;
    /// <summary>
    /// 8192 mono samples at 48000 a second is 8192 / 48000 ≈ 170.7 ms. Read copies at most this
    /// many, however big its block.
    /// </summary>
    private const int Keep = 2 * 4096;  // ~170 ms, enough for the analysis
    /// <summary>
    /// Before the first packet, or after capture failed, _lastSound stays 0, so Read hands out
    /// zeros.
    /// </summary>
    private const long StaleMs = 250;   // a pause reads as silence

    private readonly Thread _thread;
    private int _write;
    private long _lastSound;    // sound written, not copied; a finished radio station keeps writing silence
    private volatile bool _stop;

    // Asked for as 16-bit stereo, so the far end converts whatever layout the
    // radio station sends.
    private const int StreamFlagsLoopback = 0x00020000;
    private const int StreamFlagsEventCallback = 0x00040000;
    private const int StreamFlagsAutoConvertPcm = unchecked((int)0x80000000);
    private const uint BufferFlagsSilent = 2;

    /// <summary>
    /// Capturing one process's own sound needs Windows 10 build 19041 or later.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041);

    // The sound card being unavailable isn't worth anything more than a log line.
    public bool Failed { get; private set; }

    private readonly float[] _ring = new float[Keep];
    private readonly object _lock = new();

    public ProcessLoopback()
    {
        // Background, so a capture that outlasts Dispose's one-second join doesn't hold the
        // process open.
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "Level meters",
        };
        // The audio objects are created and used on this thread only. It blocks in waits and pumps
        // no messages, so it is MTA.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    // The latest moment of sound: what is being heard now, in one mono stream.
    public void Read(float[] block)
    {
        lock (_lock)
        {
            if (Environment.TickCount64 - _lastSound > StaleMs)
            {
                Array.Clear(block);
                return;
            }
            var count = Math.Min(block.Length, Keep);
            // Starts count samples behind the write position, so the block is oldest first and
            // ends on the newest. With _write 100 and count 4096, start is (100 - 4096 + 8192) %
            // 8192 = 4196; it reads through 8191, then 0 to 99.
            var start = (_write - count + Keep) % Keep;
            for (var i = 0; i < count; i++)
            {
                block[i] = _ring[(start + i) % Keep];
            }
        }
    }

    private void Run()
    {
        IAudioClient? audio = null;
        IAudioCaptureClient? capture = null;
        var format = nint.Zero;

        try
        {
            audio = Activate();

            // 2 channels of 16-bit audio at SampleRate.
            format = Marshal.AllocHGlobal(18);
            Marshal.WriteInt16(format, 0, 1);                     // WAVE_FORMAT_PCM
            Marshal.WriteInt16(format, 2, 2);                     // channels
            Marshal.WriteInt32(format, 4, SampleRate);
            // A frame is channels × bits / 8 = 2 × 16 / 8 = 4 bytes, so 48000 × 4 = 192000 bytes a
            // second.
            Marshal.WriteInt32(format, 8, SampleRate * 4);        // bytes per second
            Marshal.WriteInt16(format, 12, 4);                    // bytes per frame
            Marshal.WriteInt16(format, 14, 16);                   // bits
            Marshal.WriteInt16(format, 16, 0);                    // no extra bytes

            const int shareShared = 0;
            const long hundredMilliseconds = 1_000_000;  // hundred-nanosecond units
            // 1,000,000 hundred-nanosecond units is 100 ms of buffer. This must come before
            // SetEventHandle, GetService and Start, which all need an initialized client.
            audio.Initialize(shareShared, StreamFlagsLoopback | StreamFlagsEventCallback | StreamFlagsAutoConvertPcm,
                hundredMilliseconds, 0, format, nint.Zero);

            using (var wake = new AutoResetEvent(false))
            {
                // The using block closes only after Stop, so the event outlives the client's use
                // of it.
                audio.SetEventHandle(wake.SafeWaitHandle.DangerousGetHandle());

                var clientId = typeof(IAudioCaptureClient).GUID;
                audio.GetService(ref clientId, out var service);
                capture = (IAudioCaptureClient)service;

                audio.Start();
                while (!_stop)
                {
                    // The timeout lets _stop be noticed within about 100 ms even when no event
                    // arrives.
                    wake.WaitOne(100);
                    // One wake can cover several packets, so they are drained until the next size
                    // reads 0.
                    while (!_stop)
                    {
                        capture.GetNextPacketSize(out var frames);
                        if (frames == 0)
                        {
                            break;
                        }
                        // Exactly the frames received are released after copying, and the data
                        // pointer isn't used after ReleaseBuffer.
                        capture.GetBuffer(out var data, out var got, out var flags, out _, out _);
                        Append(data, (int)got, (flags & BufferFlagsSilent) != 0);
                        capture.ReleaseBuffer(got);
                    }
                }
                audio.Stop();
            }
        }
        catch (Exception ex)
        {
            // From here on Read returns zeros, since nothing updates _lastSound again.
            Failed = true;
            BravoTra.Diagnostics.AppLog.Warn("Couldn't hear the sound for the equalizer's levels: " + ex.Message);
        }
        finally
        {
            if (capture is not null)
            {
                Marshal.ReleaseComObject(capture);
            }
            if (audio is not null)
            {
                Marshal.ReleaseComObject(audio);
            }
            if (format != nint.Zero)
            {
                Marshal.FreeHGlobal(format);
            }
        }
    }

    /// <summary>
    /// Called only from the capture thread; the shared lock keeps Read from copying a half-written
    /// stretch.
    /// </summary>
    private void Append(nint data, int frames, bool silent)
    {
        lock (_lock)
        {
            // Each frame holds two 16-bit channels, left first; the two are
            // averaged into one.
            for (var i = 0; i < frames; i++)
            {
                var sample = 0f;
                if (!silent)
                {
                    var left = Marshal.ReadInt16(data, i * 4);
                    var right = Marshal.ReadInt16(data, i * 4 + 2);
                    // Dividing the sum by 65536 averages the two channels and scales to about
                    // -1..1. Left and right both 32767 give 65534 / 65536 ≈ 0.99997, and both
                    // -32768 give exactly -1.
                    sample = (left + right) / 65536f;
                }
                _ring[_write] = sample;
                _write = (_write + 1) % Keep;
            }
            // Silence written is still something being played, and it is what
            // turns the bars gray.
            if (frames > 0)
            {
                _lastSound = Environment.TickCount64;
            }
        }
    }

    // Windows hands the sound back on its own thread, so this waits.
    private static IAudioClient Activate()
    {
        // variant points at loopbackParams, so both are freed only after the wait for Windows'
        // answer.
        var loopbackParams = Marshal.AllocHGlobal(sizeof(int) * 3);
        var variant = Marshal.AllocHGlobal(6 * sizeof(int));

        try
        {
            // Everything under this process.
            Marshal.WriteInt32(loopbackParams, 0, 1);
            Marshal.WriteInt32(loopbackParams, 4, Environment.ProcessId);
            Marshal.WriteInt32(loopbackParams, 8, 0);

            // All 24 bytes are zeroed so the parts of the variant not written below stay empty.
            for (var i = 0; i < 6 * sizeof(int); i += sizeof(int))
            {
                Marshal.WriteInt32(variant, i, 0);
            }
            Marshal.WriteInt16(variant, 0, 65);                       // VT_BLOB
            Marshal.WriteInt32(variant, 8, sizeof(int) * 3);          // the blob's size
            Marshal.WriteIntPtr(variant, 16, loopbackParams);

            var completion = new Completion();
            Marshal.ThrowExceptionForHR(ActivateAudioInterfaceAsync(
                "VAD\\Process_Loopback",
                typeof(IAudioClient).GUID,
                variant,
                completion,
                out var operation));
            // The 5 s bound turns a missing answer into a TimeoutException, reported through
            // Failed, rather than a hung thread.
            if (!completion.Finished.Wait(TimeSpan.FromSeconds(5)))
            {
                throw new TimeoutException("Windows didn't answer.");
            }

            operation.GetActivateResult(out var result, out var interfaceObject);
            Marshal.ThrowExceptionForHR(result);
            return (IAudioClient)interfaceObject;
        }
        finally
        {
            Marshal.FreeHGlobal(variant);
            Marshal.FreeHGlobal(loopbackParams);
        }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true)]
    private static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        nint activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// IAgileObject lets Windows call ActivateCompleted from its own thread without marshaling back
    /// to the capture thread.
    /// </summary>
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public ManualResetEventSlim Finished { get; } = new();

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation) => Finished.Set();
    }

    [ComImport]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    /// <summary>
    /// Members stay in the interface's slot order, unused ones included, since COM calls go by
    /// position.
    /// </summary>
    [ComImport]
    [Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        void Initialize(int shareMode, int streamFlags, long bufferDuration, long periodicity,
            nint format, nint audioSessionGuid);
        void GetBufferSize(out uint frames);
        void GetStreamLatency(out long latency);
        void GetCurrentPadding(out uint frames);
        void IsFormatSupported(int shareMode, nint format, out nint closestMatch);
        void GetMixFormat(out nint format);
        void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        void Start();
        void Stop();
        void Reset();
        void SetEventHandle(nint eventHandle);
        void GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport]
    [Guid("C8ADBD64-E71E-48A0-A4DE-185C395CD317")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        void GetBuffer(out nint data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        void ReleaseBuffer(uint frames);
        void GetNextPacketSize(out uint frames);
    }

    public void Dispose()
    {
        // The capture loop checks _stop at least every 100 ms, so the one-second join normally
        // finishes.
        _stop = true;
        _thread.Join(1000);
    }
}
