/*
 * Records the microphone on macOS through an AudioQueue that is asked to deliver 16 kHz mono
 * packed signed 16-bit samples, so the stored bytes are already in the output format. StartAsync
 * builds the queue while holding _gate, optionally points it at a chosen device, primes it with
 * buffers and starts it. OnInput runs on a CoreAudio thread: it copies each filled buffer into
 * _buffer under the same lock, reports the peak to the level meter and hands the buffer back to
 * the queue. Snapshots return a copy of the bytes so far, while stop and dispose halt the queue,
 * dispose it and free the GCHandle.
 */
using System.Runtime.InteropServices;
using Dictation.Core.Audio;
using Dictation.Core.Ports;

namespace Dictation.Audio.MacOs;

/// <summary>Captures microphone PCM via AudioToolbox AudioQueue and produces mono
/// 16 kHz Int16 LE for the ASR engine. Buffers arrive on a CoreAudio thread.</summary>
public sealed class MacAudioCapture : IAudioCapture, IAsyncDisposable
{
    /// <summary>
    /// Three buffers stay queued so the device can fill one while a filled one is being copied out.
    /// </summary>
    private const int Buffers = 3;
    /// <summary>
    /// At 16 kHz mono Int16 (32,000 bytes per second), 8192 bytes is 4096 samples, about 256 ms per
    /// callback.
    /// </summary>
    private const int BufferBytes = 8192;

    private const string AudioToolbox = "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>
    /// Null means the queue keeps the system default input, because SetDevice is only called for a
    /// non-null id.
    /// </summary>
    private readonly string? _deviceId;
    /// <summary>
    /// Holding the delegate in a field keeps it reachable for as long as the native queue may call
    /// through its function pointer.
    /// </summary>
    private readonly AudioQueueInputCallback _callback;
    /// <summary>
    /// Allocated on each start and released by ReleaseQueue, where the IsAllocated check prevents a
    /// double free.
    /// </summary>
    private GCHandle _self;
    private IntPtr _queue;
    private bool _isCapturing;
    private bool _disposed;
    /// <summary>
    /// Guards _isCapturing, _queue and _buffer against concurrent use by callers and the CoreAudio
    /// callback thread.
    /// </summary>
    private readonly object _gate = new();
    private readonly MemoryStream _buffer = new();
    private readonly InputLevelMeter _levelMeter = new();

    public MacAudioCapture(string? deviceId = null)
    {
        // Blank or whitespace ids are treated like null, meaning the default device.
        _deviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        _callback = OnInput;
        // The lambda reads InputLevelChanged when it fires, so subscribers added after
        // construction still receive levels.
        _levelMeter.LevelChanged += level => InputLevelChanged?.Invoke(level);
    }

    public string CaptureId => "coreaudio-v1";

    public int SampleRate => Pcm16LeConverter.TargetSampleRate;

    public event Action<float>? InputLevelChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();

        if (!OperatingSystem.IsMacOS())
            throw new AudioCaptureException("CoreAudio capture is only available on macOS.");

        lock (_gate)
        {
            if (_isCapturing)
                throw new InvalidOperationException("Capture is already in progress.");

            try
            {
                _self = GCHandle.Alloc(this);
                // One 16-bit channel gives 2 bytes per frame, and one frame per packet gives 2
                // bytes per packet.
                var format = new AudioStreamBasicDescription
                {
                    SampleRate = SampleRate,
                    FormatId = MacCaptureDevices.FourCc("lpcm"),
                    FormatFlags = 0x0C, // kAudioFormatFlagIsSignedInteger | kAudioFormatFlagIsPacked
                    BytesPerPacket = 2,
                    FramesPerPacket = 1,
                    BytesPerFrame = 2,
                    ChannelsPerFrame = 1,
                    BitsPerChannel = 16
                };

                // Null run loop arguments make AudioQueue invoke the callback on its own internal
                // thread.
                var status = AudioQueueNewInput(ref format, _callback, GCHandle.ToIntPtr(_self),
                    IntPtr.Zero, IntPtr.Zero, 0, out _queue);
                if (status != 0 || _queue == IntPtr.Zero)
                    throw new AudioCaptureException($"Could not open the microphone (OSStatus {status}).");

                if (_deviceId is not null)
                    SetDevice(_queue, _deviceId);

                // The queue records only into buffers that have been enqueued, so they must be
                // supplied before AudioQueueStart.
                for (var i = 0; i < Buffers; i++)
                {
                    status = AudioQueueAllocateBuffer(_queue, (uint)BufferBytes, out var audioBuffer);
                    if (status != 0)
                        throw new AudioCaptureException($"Could not allocate a microphone buffer (OSStatus {status}).");
                    AudioQueueEnqueueBuffer(_queue, audioBuffer, 0, IntPtr.Zero);
                }

                _buffer.SetLength(0);
                status = AudioQueueStart(_queue, IntPtr.Zero);
                if (status != 0)
                    throw new AudioCaptureException(
                        $"Could not start the microphone (OSStatus {status}). Allow microphone access for LORNEREX Dictation in System Settings.");

                // Set only after a successful start; a callback that arrives earlier blocks on
                // _gate and then finds the flag already true.
                _isCapturing = true;
            }
            catch
            {
                // Any failure disposes the partly built queue and frees the handle, so a later
                // StartAsync starts from nothing.
                ReleaseQueue();
                throw;
            }
        }

        _levelMeter.Reset();
        return Task.CompletedTask;
    }

    public Task<byte[]> GetAccumulatedPcm16LeSnapshotAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();

        lock (_gate)
        {
            if (!_isCapturing)
                throw new InvalidOperationException("Capture was not started.");

            // ToArray copies, so capture keeps appending while the caller owns the snapshot.
            return Task.FromResult(_buffer.ToArray());
        }
    }

    public Task<byte[]> StopAndGetPcm16LeAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();

        byte[] result;
        lock (_gate)
        {
            if (!_isCapturing)
                throw new InvalidOperationException("Capture was not started.");

            // Cleared before stopping so callbacks still waiting on _gate drop their data instead
            // of writing after the result is taken.
            _isCapturing = false;
            // An immediate stop (1) halts recording synchronously rather than letting queued
            // buffers drain.
            if (_queue != IntPtr.Zero)
                AudioQueueStop(_queue, 1);

            result = _buffer.ToArray();
            _buffer.SetLength(0);
            // The queue is disposed on every stop, so each StartAsync builds a new one.
            ReleaseQueue();
        }

        _levelMeter.Reset();
        return Task.FromResult(result);
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            // Repeated calls return at once; later public calls throw through ThrowIfDisposed.
            if (_disposed)
                return ValueTask.CompletedTask;

            _disposed = true;
            _isCapturing = false;
            if (_queue != IntPtr.Zero)
                AudioQueueStop(_queue, 1);
            ReleaseQueue();
            _buffer.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>Runs on a CoreAudio thread: copy samples out, re-enqueue, never throw.</summary>
    private void OnInput(IntPtr userData, IntPtr queue, IntPtr buffer, IntPtr startTime,
        uint numPackets, IntPtr packetDescs)
    {
        try
        {
            if (buffer == IntPtr.Zero)
                return;

            // Only the leading header fields are read; AudioDataByteSize is how much of the buffer
            // this callback filled.
            var header = Marshal.PtrToStructure<AudioQueueBufferHeader>(buffer);
            if (header.AudioDataByteSize > 0 && header.AudioData != IntPtr.Zero)
            {
                // The samples are copied into managed memory because the native buffer is handed
                // back to the queue in finally.
                var bytes = new byte[(int)header.AudioDataByteSize];
                Marshal.Copy(header.AudioData, bytes, 0, bytes.Length);
                float peak;
                lock (_gate)
                {
                    // Data is kept only while capturing, but the peak is still computed and
                    // reported.
                    if (_isCapturing)
                        _buffer.Write(bytes, 0, bytes.Length);
                    peak = PcmInputLevel.PeakFromPcm16Le(bytes);
                }
                _levelMeter.ObservePeak(peak);
            }
        }
        catch
        {
            // Never propagate exceptions out of a CoreAudio callback.
        }
        finally
        {
            // Re-enqueueing in finally keeps the buffer cycling even when copying or metering
            // threw.
            if (queue != IntPtr.Zero && buffer != IntPtr.Zero)
                AudioQueueEnqueueBuffer(queue, buffer, 0, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Creates a CFString from the device id and sets it as the queue's current device; the
    /// property value is the CFString pointer itself, so its size is IntPtr.Size.
    /// </summary>
    private static void SetDevice(IntPtr queue, string deviceId)
    {
        var uid = CFStringCreateWithCString(IntPtr.Zero, deviceId, 0x08000100u); // kCFStringEncodingUTF8
        if (uid == IntPtr.Zero)
            throw new AudioCaptureException($"Microphone '{deviceId}' is not available.");

        try
        {
            var status = AudioQueueSetProperty(queue,
                MacCaptureDevices.FourCc("aqcd"), // kAudioQueueProperty_CurrentDevice
                ref uid, (uint)IntPtr.Size);
            if (status != 0)
                throw new AudioCaptureException($"Microphone '{deviceId}' is not available (OSStatus {status}).");
        }
        finally
        {
            // The string created here is released whether or not the property call succeeded.
            CFRelease(uid);
        }
    }

    /// <summary>
    /// Every caller holds _gate; the immediate dispose (1) tears the queue down synchronously.
    /// </summary>
    private void ReleaseQueue()
    {
        if (_queue != IntPtr.Zero)
        {
            AudioQueueDispose(_queue, 1);
            _queue = IntPtr.Zero;
        }

        if (_self.IsAllocated)
            _self.Free();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(MacAudioCapture));
    }

    /// <summary>
    /// Each AudioToolbox function returns an OSStatus, where 0 means success.
    /// </summary>
    [DllImport(AudioToolbox)]
    private static extern int AudioQueueNewInput(ref AudioStreamBasicDescription format, AudioQueueInputCallback callback,
        IntPtr userData, IntPtr callbackRunLoop, IntPtr callbackRunLoopMode, uint flags, out IntPtr queue);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueAllocateBuffer(IntPtr queue, uint bufferBytes, out IntPtr buffer);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueEnqueueBuffer(IntPtr queue, IntPtr buffer, uint packetDescriptions, IntPtr packetDescs);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueStart(IntPtr queue, IntPtr startTime);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueStop(IntPtr queue, int immediate);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueDispose(IntPtr queue, int immediate);

    [DllImport(AudioToolbox)]
    private static extern int AudioQueueSetProperty(IntPtr queue, uint propertyId, ref IntPtr data, uint size);

    [DllImport(CoreFoundation, CharSet = CharSet.Unicode)]
    private static extern IntPtr CFStringCreateWithCString(IntPtr allocator,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(IntPtr value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void AudioQueueInputCallback(IntPtr userData, IntPtr queue, IntPtr buffer, IntPtr startTime,
        uint numPackets, IntPtr packetDescs);

    /// <summary>
    /// Mirrors the leading fields of the native queue buffer in their order, so PtrToStructure can
    /// read the data pointer and filled size.
    /// </summary>
    private struct AudioQueueBufferHeader
    {
        public uint AudioDataBytesCapacity;
        public IntPtr AudioData;
        public uint AudioDataByteSize;
        public IntPtr UserData;
    }

    /// <summary>
    /// Field order mirrors the native stream description; the trailing Reserved field makes the
    /// layout 40 bytes.
    /// </summary>
    private struct AudioStreamBasicDescription
    {
        public double SampleRate;
        public uint FormatId;
        public uint FormatFlags;
        public uint BytesPerPacket;
        public uint FramesPerPacket;
        public uint BytesPerFrame;
        public uint ChannelsPerFrame;
        public uint BitsPerChannel;
        public uint Reserved;
    }
}
