/*
 * Runs push-to-talk dictation. A key-down records the focused window, shows the listening
 * indicator, waits for the model with download progress if needed, then starts capture. A key-up
 * stops capture, checks hold length and mic level, and injects the transcript after restoring
 * focus. A semaphore makes presses and releases run one at a time. A release that arrives during
 * the model wait skips the semaphore: it raises a cancel flag and cancels the wait token, because
 * the key-down call holds the semaphore for the whole wait. Peak level, capture start tick and
 * inject target are per-session state, reset when a session begins and ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dictation.Core.Ports;
using Dictation.Core.Services;
using DictationUiLib.Controls;

namespace DictationUiLib.Services;

/// <summary>
/// Push-to-talk on the dictation graph supplied by the host app; focus injection via the coordinator.
/// </summary>
public sealed class DictationProductionCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Called on every push-to-talk event, so a different instance returned later is used.
    /// Subscriptions move to it by reference comparison in AttachPartialTranscriptHandler.
    /// </summary>
    private readonly Func<IDictationService> _getService;
    private readonly Func<ITextInjector> _getFocusInjector;
    private readonly IListeningIndicator _listeningIndicator;
    /// <summary>
    /// Lets only one key-down or key-up run inside the gated section at a time.
    /// </summary>
    private readonly SemaphoreSlim _pttGate = new(1, 1);
    /// <summary>
    /// The service whose partial-transcript and input-level events are subscribed; null when
    /// nothing is subscribed.
    /// </summary>
    private IDictationService? _partialTranscriptSource;
    /// <summary>
    /// Highest input level seen in the current session. It is reset at session start and feeds the
    /// low-mic checks on release.
    /// </summary>
    private float _peakLevel;
    /// <summary>
    /// Environment.TickCount64 at the moment capture began listening. Zero means capture never
    /// started, and the release path then uses a zero duration.
    /// </summary>
    private long _captureStartedTickMs;
    /// <summary>
    /// An int used as a flag through Interlocked, 1 meaning true. It is set only while the model
    /// wait is running.
    /// </summary>
    private int _waitingForModel;
    /// <summary>
    /// Set to 1 by a release during the model wait. The key-down path reads it after the wait to
    /// abort capture.
    /// </summary>
    private int _cancelBeforeCapture;
    /// <summary>
    /// Replaced for each model wait. An early release or disposal cancels it.
    /// </summary>
    private CancellationTokenSource? _modelWaitCts;
    /// <summary>
    /// Focus snapshot taken when listening starts. It is consumed by restore or cleared when the UI
    /// ends.
    /// </summary>
    private DictationFocusTarget _injectTarget;

    /// <summary>Displayed on the listening pill while speaking.</summary>
    public string StopHint { get; set; } = string.Empty;

    public DictationProductionCoordinator(
        Func<IDictationService> getService,
        Func<ITextInjector> getFocusInjector)
    {
        _getService = getService;
        _getFocusInjector = getFocusInjector;
        // The indicator is created and owned here and disposed in DisposeAsync.
        _listeningIndicator = ListeningIndicatorFactory.Create();
    }

    public event Action<string>? StatusChanged;

    public event Action<bool>? ListeningChanged;

    public async Task OnPushToTalkAsync(bool keyDown, CancellationToken ct = default)
    {
        // This check runs before the gate, so a release is not blocked behind a key-down that is
        // still waiting for the model.
        if (!keyDown && Interlocked.CompareExchange(ref _waitingForModel, 0, 0) == 1)
        {
            // The flag is set before cancelling. If EnsureReadyAsync finishes without seeing the
            // cancellation, the flag check after the wait still aborts capture.
            Interlocked.Exchange(ref _cancelBeforeCapture, 1);
            try
            {
                // Cancel throws if the source was already disposed. The failure is ignored because
                // the flag alone prevents capture.
                _modelWaitCts?.Cancel();
            }
            catch
            {
                // Best effort.
            }

            DictationUiLog.Info(
                "Dictation production: PTT released while waiting for model — cancel pending capture");
            DetachPartialTranscriptHandler();
            await _listeningIndicator.ShowStoppingAsync().ConfigureAwait(false);
            // The key-down call still holding the gate unwinds on its own, through its
            // cancellation catch or the flag check after the wait.
            await EndListeningUiAsync(restoreInjectTarget: true).ConfigureAwait(false);
            StatusChanged?.Invoke("Model still downloading — press push-to-talk again when it is ready.");
            return;
        }

        // If the token cancels while waiting here, the exception leaves before the try, so Release
        // is never called for a gate that was not acquired.
        await _pttGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            IDictationService service = _getService();
            DictationUiLog.Info(
                $"Dictation production: PTT keyDown={keyDown} alreadyListening={service.IsListening} ready={service.IsReady}");

            if (keyDown)
            {
                // A second key-down while capture is active does nothing.
                if (service.IsListening)
                {
                    DictationUiLog.Info("Dictation production: PTT down ignored — already listening");
                    return;
                }

                await BeginCaptureSessionAsync(service, ct).ConfigureAwait(false);
            }
            else
            {
                await EndCaptureSessionAsync(service, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the UI is torn down without restoring focus, and the inject target
            // is cleared.
            DetachPartialTranscriptHandler();
            await EndListeningUiAsync(restoreInjectTarget: false).ConfigureAwait(false);
            DictationUiLog.Info("Dictation production: PTT cancelled");
        }
        catch (Exception ex)
        {
            DictationUiLog.Warning($"Dictation production: PTT failed keyDown={keyDown}: {ex.Message}");
            // Any other failure gets the same teardown and reports the exception message as
            // status.
            DetachPartialTranscriptHandler();
            await EndListeningUiAsync(restoreInjectTarget: false).ConfigureAwait(false);
            StatusChanged?.Invoke(ex.Message);
        }
        finally
        {
            _pttGate.Release();
        }
    }

    private async Task BeginCaptureSessionAsync(IDictationService service, CancellationToken ct)
    {
        _peakLevel = 0f;
        _captureStartedTickMs = 0;
        Interlocked.Exchange(ref _cancelBeforeCapture, 0);
        // Subscribes before the indicator appears, so level and partial updates reach it from the
        // start of the session.
        AttachPartialTranscriptHandler(service);
        await BeginListeningUiAsync().ConfigureAwait(false);
        DictationUiLog.Info("Dictation production: listening UI started");

        // The flag is raised only around the wait. That is the window in which a release takes the
        // bypass path in OnPushToTalkAsync.
        Interlocked.Exchange(ref _waitingForModel, 1);
        try
        {
            await EnsureModelReadyWithOverlayAsync(service, ct).ConfigureAwait(false);
        }
        finally
        {
            // Cleared in finally, so a failed or cancelled wait does not leave later releases
            // taking the bypass path.
            Interlocked.Exchange(ref _waitingForModel, 0);
        }

        // The user let go while the model was loading. The model is now ready, but capture is
        // skipped and the original focus is restored.
        if (Interlocked.CompareExchange(ref _cancelBeforeCapture, 0, 0) == 1)
        {
            DictationUiLog.Info(
                "Dictation production: capture aborted after model wait (user released early)");
            DetachPartialTranscriptHandler();
            await EndListeningUiAsync(restoreInjectTarget: true).ConfigureAwait(false);
            StatusChanged?.Invoke("Model ready — press push-to-talk again to dictate.");
            return;
        }

        DictationUiLog.Info("Dictation production: HandlePushToTalkAsync keyDown=True");
        await service.HandlePushToTalkAsync(true, ct).ConfigureAwait(false);
        // The start tick is recorded only if the service actually began listening. Otherwise it
        // stays zero.
        if (service.IsListening)
            _captureStartedTickMs = Environment.TickCount64;
        DictationUiLog.Info(
            $"Dictation production: HandlePushToTalkAsync completed keyDown=True listening={service.IsListening} error={service.LastError ?? "(none)"}");
    }

    private async Task EndCaptureSessionAsync(IDictationService service, CancellationToken ct)
    {
        // Release after a capture that never started, whether it failed or was aborted, just
        // cleans up and restores focus.
        if (!service.IsListening)
        {
            DictationUiLog.Info("Dictation production: PTT release ignored — capture was never active");
            _captureStartedTickMs = 0;
            DetachPartialTranscriptHandler();
            await EndListeningUiAsync(restoreInjectTarget: true).ConfigureAwait(false);
            return;
        }

        // Example: with a start tick of 10000 and a current tick of 10350, the duration is 350 ms.
        var captureDuration = _captureStartedTickMs == 0
            ? TimeSpan.Zero
            : TimeSpan.FromMilliseconds(Environment.TickCount64 - _captureStartedTickMs);
        // A hold shorter than the minimum still stops the service, but its transcript is discarded
        // below.
        var releaseTooSoon =
            captureDuration < DictationTranscriptQuality.MinHoldBeforeAcceptRelease;
        if (releaseTooSoon)
        {
            DictationUiLog.Info(
                $"Dictation production: short hold {captureDuration.TotalMilliseconds:F0}ms — stop listening without paste");
        }

        DictationUiLog.Info("Dictation production: HandlePushToTalkAsync keyDown=False");
        // Detaches before stopping, so partials or levels arriving during the stop neither change
        // the indicator nor raise the peak.
        DetachPartialTranscriptHandler();
        await _listeningIndicator.ShowStoppingAsync().ConfigureAwait(false);
        await service.HandlePushToTalkAsync(false, ct).ConfigureAwait(false);
        _captureStartedTickMs = 0;
        DictationUiLog.Info(
            $"Dictation production: HandlePushToTalkAsync completed keyDown=False listening={service.IsListening} error={service.LastError ?? "(none)"}");
        var transcript = service.LastTranscript;
        DictationUiLog.Info(
            $"Dictation production: transcript len={transcript?.Length ?? 0} peakLevel={_peakLevel:F3} durationMs={captureDuration.TotalMilliseconds:F0} error={service.LastError ?? "(none)"}");

        // A short hold ends here: the UI is hidden and focus is restored, with no paste and no
        // low-mic checks.
        if (releaseTooSoon)
        {
            await EndListeningUiAsync(restoreInjectTarget: true).ConfigureAwait(false);
            DictationUiLog.Info("Dictation production: listening UI ended");
            return;
        }

        // This check also takes the duration into account. The else branch logs cases where the
        // level and transcript alone would warn but the duration rules it out.
        var warnLowMic = DictationTranscriptQuality.ShouldShowLowMicWarning(
            _peakLevel,
            transcript,
            captureDuration);
        if (warnLowMic)
        {
            DictationUiLog.Warning(
                $"Dictation production: low mic warning peak={_peakLevel:F3} durationMs={captureDuration.TotalMilliseconds:F0}");
        }
        else if (DictationTranscriptQuality.ShouldWarnLowMic(_peakLevel, transcript))
        {
            DictationUiLog.Info(
                $"Dictation production: low mic condition suppressed (short capture durationMs={captureDuration.TotalMilliseconds:F0})");
        }

        // A non-blank transcript wins over any error. Focus is restored first so the injector
        // sends text to the window captured at key-down.
        if (!string.IsNullOrWhiteSpace(transcript))
        {
            await RestoreInjectTargetAsync().ConfigureAwait(false);
            await InjectIntoFocusedAppAsync(transcript, ct).ConfigureAwait(false);
        }
        else if (!string.IsNullOrWhiteSpace(service.LastError))
        {
            DictationUiLog.Warning($"Dictation production: PTT released with no transcript error={service.LastError}");
            StatusChanged?.Invoke(service.LastError!);
        }
        else if (!warnLowMic)
        {
            DictationUiLog.Info("Dictation production: PTT released with empty transcript");
        }

        // No restore here: the paste path already consumed the target, and other paths simply
        // clear it.
        await EndListeningUiAsync(restoreInjectTarget: false).ConfigureAwait(false);
        DictationUiLog.Info("Dictation production: listening UI ended");

        if (warnLowMic)
        {
            StatusChanged?.Invoke(
                "No clear speech and mic level stayed low — check the selected microphone.");
            // Not awaited. The warning appears after the indicator is hidden, and its task is
            // discarded.
            _listeningIndicator.ShowWarningAsync(
                "No clear speech and mic level stayed low — check the selected microphone.",
                TimeSpan.FromSeconds(1.5));
        }
    }

    private async Task EnsureModelReadyWithOverlayAsync(IDictationService service, CancellationToken ct)
    {
        // When the model is already loaded, no download status or progress is shown.
        if (service.IsReady)
        {
            await _listeningIndicator.UpdateStatusAsync("Listening…").ConfigureAwait(false);
            return;
        }

        DictationUiLog.Info("Dictation production: model not ready — showing download status on overlay");
        StatusChanged?.Invoke("Downloading Whisper model…");
        await _listeningIndicator.UpdateStatusAsync("Downloading model…", 0d).ConfigureAwait(false);

        _modelWaitCts?.Dispose();
        _modelWaitCts = new CancellationTokenSource();
        // Either the caller's token or an early release ends the wait. The linked source is
        // disposed when this method returns.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _modelWaitCts.Token);

        // Captured by the callback to drop repeats. For example, p=0.424 rounds to 42; a later
        // 0.421 is also 42 and is skipped; 0.426 gives 43 and is reported.
        var lastReported = -1;
        var progress = new Progress<double>(p =>
        {
            if (linked.IsCancellationRequested)
                return;

            var percent = (int)Math.Clamp(Math.Round(p * 100d), 0, 100);
            if (percent == lastReported)
                return;

            lastReported = percent;
            var label = percent >= 100 ? "Model ready…" : $"Downloading model… {percent}%";
            StatusChanged?.Invoke(label);
            // The indicator receives the raw fraction p, not the rounded percent. Its task is not
            // awaited.
            _ = _listeningIndicator.UpdateStatusAsync(label, p);
        });

        try
        {
            await service.EnsureReadyAsync(linked.Token, progress).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            DictationUiLog.Info("Dictation production: model ensure cancelled");
            // Rethrown so OnPushToTalkAsync's cancellation catch tears down the UI.
            throw;
        }

        // A release may have raised the flag even though the wait completed. In that case the
        // "Listening" status is skipped.
        if (Interlocked.CompareExchange(ref _cancelBeforeCapture, 0, 0) == 1)
            return;

        await _listeningIndicator.UpdateStatusAsync("Listening…").ConfigureAwait(false);
        StatusChanged?.Invoke("Dictation ready — listening.");
        DictationUiLog.Info("Dictation production: model ensure completed — listening");
    }

    private void AttachPartialTranscriptHandler(IDictationService service)
    {
        // Returns early when already subscribed to this instance, which prevents double
        // subscription.
        if (ReferenceEquals(_partialTranscriptSource, service))
            return;

        // Moves the subscriptions off any previous service first.
        DetachPartialTranscriptHandler();
        _partialTranscriptSource = service;
        service.PartialTranscriptChanged += OnPartialTranscriptChanged;
        service.InputLevelChanged += OnInputLevelChanged;
    }

    private void DetachPartialTranscriptHandler()
    {
        if (_partialTranscriptSource is null)
            return;

        _partialTranscriptSource.PartialTranscriptChanged -= OnPartialTranscriptChanged;
        _partialTranscriptSource.InputLevelChanged -= OnInputLevelChanged;
        _partialTranscriptSource = null;
    }

    private void OnPartialTranscriptChanged(string partial)
    {
        // Fire-and-forget update of the indicator text.
        _ = _listeningIndicator.UpdatePartialTranscriptAsync(partial);
    }

    private void OnInputLevelChanged(float level01)
    {
        // Records the maximum level seen, so a single loud moment counts toward the low-mic
        // decision.
        if (level01 > _peakLevel)
            _peakLevel = level01;

        _ = _listeningIndicator.UpdateInputLevelAsync(level01);
    }

    private async Task InjectIntoFocusedAppAsync(string text, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;

        try
        {
            DictationUiLog.Info($"Dictation production: inject foreground={_injectTarget.Describe()}");
            // The injector is fetched on each call rather than stored.
            var injector = _getFocusInjector();
            await injector.InjectAsync(text, ct).ConfigureAwait(false);
            StatusChanged?.Invoke($"Injected {text.Length} characters into the focused application.");
            DictationUiLog.Info($"Dictation production: inject completed chars={text.Length}");
        }
        catch (Exception ex)
        {
            // Errors are reported as status and not rethrown, so the caller still ends the
            // listening UI.
            DictationUiLog.Warning($"Dictation production: inject failed: {ex.Message}");
            StatusChanged?.Invoke($"Inject failed: {ex.Message}");
        }
    }

    private async Task BeginListeningUiAsync()
    {
        // The focus snapshot is taken before the indicator is shown.
        _injectTarget = DictationFocus.Capture();
        DictationUiLog.Info($"Dictation production: PTT start injectTarget={_injectTarget.Describe()}");
        await _listeningIndicator.ShowAsync(StopHint).ConfigureAwait(false);
        ListeningChanged?.Invoke(true);
        DictationUiLog.Info("Dictation production: listening indicator visible");
    }

    public Task WarnSettingsOpenAsync()
    {
        return _listeningIndicator.ShowWarningAsync(
            "Close Settings to start listening.",
            TimeSpan.FromSeconds(1.5));
    }

    private async Task EndListeningUiAsync(bool restoreInjectTarget = false)
    {
        await _listeningIndicator.HideAsync().ConfigureAwait(false);
        ListeningChanged?.Invoke(false);
        DictationUiLog.Info("Dictation production: listening indicator dismissed");

        // The target is either restored now or discarded, so it never carries over to the next
        // session.
        if (restoreInjectTarget)
            await RestoreInjectTargetAsync().ConfigureAwait(false);
        else
            _injectTarget = default;
    }

    private async Task RestoreInjectTargetAsync()
    {
        // An invalid snapshot is cleared without any restore attempt.
        if (!_injectTarget.IsValid)
        {
            _injectTarget = default;
            return;
        }

        var restored = DictationFocus.TryRestore(_injectTarget);
        DictationUiLog.Info(
            $"Dictation production: restore focus target={_injectTarget.Describe()} restored={restored}");
        // Cleared, so each snapshot is restored at most once.
        _injectTarget = default;
        // The 50 ms pause after the focus change runs before the caller continues; on the paste
        // path that is just before injection.
        await Task.Delay(50).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Teardown order: unsubscribe, cancel any model wait, hide and dispose the indicator, and
        // finally dispose the gate.
        DetachPartialTranscriptHandler();
        try { _modelWaitCts?.Cancel(); } catch { }
        _modelWaitCts?.Dispose();
        _modelWaitCts = null;
        await _listeningIndicator.HideAsync().ConfigureAwait(false);
        _listeningIndicator.Dispose();
        _pttGate.Dispose();
    }

    public void DisposeSync()
    {
        try
        {
            // Blocks the calling thread until async disposal finishes. Failures are logged rather
            // than thrown.
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            DictationUiLog.Warning($"Dictation production: dispose failed: {ex.Message}");
        }
    }
}
