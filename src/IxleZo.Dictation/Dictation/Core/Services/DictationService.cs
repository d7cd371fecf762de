using Dictation.Core.Ports;
using IxleZo.Dictation.Diagnostics;

namespace Dictation.Core.Services;

/// <summary>
/// Push-to-talk state machine: key down starts the capture, key up stops it, transcribes the
/// recording and hands the text to the injector and the experiment host. While listening, the
/// audio so far is transcribed now and then to raise <see cref="PartialTranscriptChanged"/>.
/// </summary>
public sealed class DictationService : IDictationService
{
    private static readonly TimeSpan PartialInterval = TimeSpan.FromSeconds(1.5);
    private readonly DictationServiceOptions _options;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _partialCts;
    private Task? _partialLoop;
    private volatile bool _ready;
    private volatile bool _listening;

    public DictationService(DictationServiceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _options.Capture.InputLevelChanged += level => InputLevelChanged?.Invoke(level);
    }

    public event Action<string>? PartialTranscriptChanged;
    public event Action<float>? InputLevelChanged;

    public bool IsReady => _ready || _options.ModelRepository is null ||
                           File.Exists(_options.ModelRepository.ResolveModelPath(_options.WhisperModelId));

    public bool IsListening => _listening;
    public string LastTranscript { get; private set; } = string.Empty;
    public string PartialTranscript { get; private set; } = string.Empty;
    public string LastError { get; private set; } = string.Empty;

    public async Task EnsureReadyAsync(CancellationToken ct = default, IProgress<double>? progress = null)
    {
        if (_options.ModelRepository is not null)
            await _options.ModelRepository.EnsureModelAsync(_options.WhisperModelId, progress, ct).ConfigureAwait(false);
        _ready = true;
    }

    public async Task HandlePushToTalkAsync(bool keyDown, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (keyDown)
                await StartAsync(ct).ConfigureAwait(false);
            else
                await StopAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task StartAsync(CancellationToken ct)
    {
        if (_listening)
            return;

        LastError = string.Empty;
        SetPartial(string.Empty);
        try
        {
            await _options.Capture.StartAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LastError = ex.Message;
            throw;
        }

        _listening = true;
        _partialCts = new CancellationTokenSource();
        _partialLoop = PartialLoopAsync(_partialCts.Token);
        DictationFileLog.Info("Dictation service: capture started ({0})", _options.Capture.CaptureId);
    }

    private async Task StopAsync(CancellationToken ct)
    {
        if (!_listening)
            return;

        _listening = false;
        await StopPartialLoopAsync().ConfigureAwait(false);
        LastTranscript = string.Empty;
        try
        {
            var pcm = await _options.Capture.StopAndGetPcm16LeAsync(ct).ConfigureAwait(false);
            DictationFileLog.Info("Dictation service: capture stopped bytes={0}", pcm.Length);
            if (pcm.Length == 0)
                return;

            var text = await _options.SpeechToText
                .TranscribeAsync(pcm, _options.Capture.SampleRate, ct).ConfigureAwait(false);
            LastTranscript = text;
            SetPartial(text);
            if (string.IsNullOrWhiteSpace(text))
                return;

            await _options.TextInjector.InjectAsync(text, ct).ConfigureAwait(false);
            if (_options.ExperimentHost is not null)
                await _options.ExperimentHost.OnTranscriptReadyAsync(text, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LastError = ex.Message;
            DictationFileLog.Warning("Dictation service: transcription failed: {0}", ex.Message);
        }
    }

    private async Task PartialLoopAsync(CancellationToken ct)
    {
        var bytesPerSecond = _options.Capture.SampleRate * 2;
        var lastLength = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(PartialInterval, ct).ConfigureAwait(false);
                var pcm = await _options.Capture.GetAccumulatedPcm16LeSnapshotAsync(ct).ConfigureAwait(false);
                if (pcm.Length < bytesPerSecond || pcm.Length == lastLength)
                    continue;

                lastLength = pcm.Length;
                // Not cancelled midway: a Whisper run abandoned by its token keeps the native
                // decoder busy and slows the final transcription down by seconds.
                var text = await _options.SpeechToText
                    .TranscribeAsync(pcm, _options.Capture.SampleRate, CancellationToken.None).ConfigureAwait(false);
                if (!ct.IsCancellationRequested)
                    SetPartial(text);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The final transcription on release still runs; a failed preview only loses the preview.
            DictationFileLog.Warning("Dictation service: partial transcript failed: {0}", ex.Message);
        }
    }

    private async Task StopPartialLoopAsync()
    {
        var cts = _partialCts;
        var loop = _partialLoop;
        _partialCts = null;
        _partialLoop = null;
        if (cts is null)
            return;

        cts.Cancel();
        if (loop is not null)
            await loop.ConfigureAwait(false);
        cts.Dispose();
    }

    private void SetPartial(string text)
    {
        PartialTranscript = text;
        PartialTranscriptChanged?.Invoke(text);
    }
}
