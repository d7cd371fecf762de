/*
 * Records the microphone on Windows with NAudio's WasapiCapture in the device's native format and
 * converts to mono 16 kHz Int16 LE only when a snapshot or stop asks for it. Each StartAsync
 * creates a new WasapiCapture and subscribes OnDataAvailable, which appends raw bytes to _buffer
 * under _gate and reports peaks to the level meter. StopAndGetPcm16LeAsync stops and disposes that
 * capture, so a session needs a fresh start.
 */
using Dictation.Audio.Windows.Internal;
using Dictation.Core.Audio;
using Dictation.Core.Ports;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Dictation.Audio.Windows;

/// <summary>Captures microphone PCM via WASAPI (NAudio) and produces mono 16 kHz Int16 LE for the ASR engine.</summary>
public sealed class WasapiAudioCapture : IAudioCapture, IAsyncDisposable
{
    /// <summary>
    /// Null or whitespace selects the default communications endpoint in CreateCapture.
    /// </summary>
    private readonly string? _deviceId;
    /// <summary>
    /// Null when no session is active; a failed StartRecording leaves the instance here until the
    /// next start disposes it.
    /// </summary>
    private WasapiCapture? _capture;
    private bool _isCapturing;
    private bool _disposed;
    private readonly object _gate = new();
    /// <summary>
    /// Holds raw bytes in the capture's native format; conversion happens in PcmResampler.
    /// </summary>
    private readonly MemoryStream _buffer = new();
    private readonly InputLevelMeter _levelMeter = new();

    public WasapiAudioCapture(string? deviceId = null)
    {
        _deviceId = deviceId;
        _levelMeter.LevelChanged += level => InputLevelChanged?.Invoke(level);
    }

    public string CaptureId => "wasapi-v1";

    public int SampleRate => PcmResampler.TargetSampleRate;

    public event Action<float>? InputLevelChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();

        lock (_gate)
        {
            // Thrown outside the try, so it reaches the caller unwrapped.
            if (_isCapturing)
                throw new InvalidOperationException("Capture is already in progress.");

            try
            {
                _capture?.Dispose();
                _capture = CreateCapture(_deviceId);
                // The handler is attached before recording starts; early data blocks on _gate and
                // is kept once _isCapturing is set.
                _capture.DataAvailable += OnDataAvailable;
                _buffer.SetLength(0);
                _buffer.Position = 0;
                _capture.StartRecording();
                _isCapturing = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure here, including an unknown or inactive device from CreateCapture,
                // surfaces as AudioCaptureException with the original as inner exception.
                throw new AudioCaptureException("Failed to start microphone capture.", ex);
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
            if (!_isCapturing || _capture is null)
                throw new InvalidOperationException("Capture was not started.");

            // Format and bytes are read under one lock so they match; each snapshot resamples the
            // whole recording so far.
            var sourceFormat = _capture.WaveFormat;
            var snapshot = _buffer.ToArray();
            if (snapshot.Length == 0)
                return Task.FromResult(Array.Empty<byte>());

            return Task.FromResult(PcmResampler.ToMonoPcm16Le(sourceFormat, snapshot));
        }
    }

    public Task<byte[]> StopAndGetPcm16LeAsync(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        ct.ThrowIfCancellationRequested();

        byte[] result;
        lock (_gate)
        {
            if (!_isCapturing || _capture is null)
                throw new InvalidOperationException("Capture was not started.");

            try
            {
                var sourceFormat = _capture.WaveFormat;
                // The format is read before stopping so the conversion uses the format the bytes
                // were recorded in.
                _capture.StopRecording();
                _capture.DataAvailable -= OnDataAvailable;
                _isCapturing = false;

                var rawPcm = _buffer.ToArray();
                _buffer.SetLength(0);
                _buffer.Position = 0;

                result = rawPcm.Length == 0
                    ? Array.Empty<byte>()
                    : PcmResampler.ToMonoPcm16Le(sourceFormat, rawPcm);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not InvalidOperationException)
            {
                _isCapturing = false;
                throw new AudioCaptureException("Failed to stop microphone capture.", ex);
            }
            finally
            {
                // Runs on success and failure, so every stop leaves _capture null and the next
                // start builds a new one.
                _capture.Dispose();
                _capture = null;
            }
        }

        _levelMeter.Reset();
        return Task.FromResult(result);
    }

    public ValueTask DisposeAsync()
    {
        lock (_gate)
        {
            if (_disposed)
                return ValueTask.CompletedTask;

            _disposed = true;

            // Stop errors are swallowed so teardown still disposes the capture and buffer.
            if (_isCapturing && _capture is not null)
            {
                try
                {
                    _capture.StopRecording();
                }
                catch
                {
                    // ignored during teardown
                }

                _isCapturing = false;
            }

            if (_capture is not null)
            {
                _capture.DataAvailable -= OnDataAvailable;
                _capture.Dispose();
                _capture = null;
            }

            _buffer.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs args)
    {
        // Empty callbacks return before taking the lock.
        if (args.BytesRecorded <= 0)
            return;

        var peak = 0f;
        lock (_gate)
        {
            // Data arriving before start completes, or after stop or dispose, is dropped.
            if (!_isCapturing || _capture is null)
                return;

            _buffer.Write(args.Buffer, 0, args.BytesRecorded);
            // The peak uses the native format, because these bytes are not converted yet.
            peak = WaveBufferPeak.FromBuffer(_capture.WaveFormat, args.Buffer, args.BytesRecorded);
        }

        // The meter is updated outside the lock so its listeners never run while _gate is held.
        _levelMeter.ObservePeak(peak);
    }

    private static WasapiCapture CreateCapture(string? deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        MMDevice device;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            // The default endpoint is the one assigned the Communications role, not the Console or
            // Multimedia role.
            device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
        }
        else
        {
            device = enumerator.GetDevice(deviceId);
            if (device.State != DeviceState.Active)
                throw new AudioCaptureException($"Microphone '{deviceId}' is not available.");
        }

        return new WasapiCapture(device);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(WasapiAudioCapture));
    }
}
