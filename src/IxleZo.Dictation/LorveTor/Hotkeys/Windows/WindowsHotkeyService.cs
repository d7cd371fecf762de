/*
 * Registers up to three global hotkeys (push-to-talk, send-problem and capture) and runs their
 * async handlers on the thread pool when pressed. Send-problem, capture and toggle push-to-talk on
 * the system hotkey path share one lazily created message window, each tracked by the id it
 * returns. Hold push-to-talk, and toggle with the low-level capture method, go through a keyboard
 * hook instead. All fields are guarded by _gate, and unregistration snapshots the window and ids
 * under the lock, then calls into them after releasing it. Only one push-to-talk chord can be
 * registered until it is unregistered.
 */
using LorveTor.Hotkeys.Windows.Internal;
using LorveTor.Core.Abstractions;
using LorveTor.Core.Hotkeys;

namespace LorveTor.Hotkeys.Windows;

public sealed class WindowsHotkeyService : IHotkeyService, IDisposable
{
    /// <summary>
    /// Guards every field below, because press callbacks read the same handlers and toggle state
    /// that the public methods change.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Created by the first send-problem, capture or system-hotkey PTT registration and shared by
    /// all three; only Dispose releases it.
    /// </summary>
    private Internal.Win32HotkeyMessageWindow? _hotkeyWindow;
    /// <summary>
    /// Created by the first low-level PTT registration and reused by later ones. Unregistration
    /// keeps it and only Dispose releases it.
    /// </summary>
    private Internal.Win32LowLevelKeyboardHook? _lowLevelHook;
    private Func<bool, CancellationToken, Task>? _pushToTalkHandler;
    private Func<CancellationToken, Task>? _sendProblemHandler;
    private Func<CancellationToken, Task>? _captureHandler;
    /// <summary>
    /// Non-null exactly while a push-to-talk hotkey is registered; both register paths check it to
    /// refuse a second one.
    /// </summary>
    private string? _registeredChord;
    private string? _registeredSendProblemChord;
    private string? _registeredCaptureChord;
    /// <summary>
    /// Holds hold or toggle as given, in any letter case, so every read uses a case-insensitive
    /// comparison.
    /// </summary>
    private string _pushToTalkMode = "toggle";
    /// <summary>
    /// Current on/off state in toggle mode, flipped on each press and sent to the handler as
    /// keyDown. Every registration and unregistration resets it to false.
    /// </summary>
    private bool _toggleActive;
    /// <summary>
    /// Ids returned by the shared window's Register, kept so that registration can be removed
    /// later; 0 when none is held.
    /// </summary>
    private int _sendProblemHotkeyId;
    private int _pttHotkeyId;
    private int _captureHotkeyId;

    public bool IsPushToTalkRegistered
    {
        get
        {
            lock (_gate)
            {
                return _registeredChord != null;
            }
        }
    }

    public string? RegisteredPushToTalkChord
    {
        get
        {
            lock (_gate)
            {
                return _registeredChord;
            }
        }
    }

    /// <summary>
    /// Calling again replaces the handler and chord text and stores the new window id. The window
    /// is created and used inside the lock, so concurrent registrations share one window.
    /// </summary>
    public Task RegisterSendProblemHotkeyAsync(
        string chord,
        Func<CancellationToken, Task> handler,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var parsed = HotkeyChord.Parse(chord);
        MediaHotkeysLog.Info("Hotkey service: register send-problem chord={0} thread={1}", parsed.Display, Environment.CurrentManagedThreadId);
        int hotkeyId;
        lock (_gate)
        {
            _sendProblemHandler = handler;
            _registeredSendProblemChord = parsed.Display;
            hotkeyId = GetOrCreateHotkeyWindowLocked().Register(parsed, OnSendProblemHotkeyPressed);
            _sendProblemHotkeyId = hotkeyId;
        }
        MediaHotkeysLog.Info("Hotkey service: send-problem registered chord={0} id=0x{1:X} sharedWindow=True", parsed.Display, hotkeyId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Picks the path from options. Mode hold always uses the low-level hook, whatever
    /// CaptureMethod says. Mode toggle uses the hook for lowLevel and the shared window for
    /// systemGlobalHotkey. Any other mode or method throws before any state changes. Both names are
    /// compared case-insensitively, and null options fall back to the option defaults.
    /// </summary>
    public Task RegisterPushToTalkHotkeyAsync(
        string chord,
        Func<bool, CancellationToken, Task> handler,
        PushToTalkHotkeyOptions? options = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        options ??= new PushToTalkHotkeyOptions();
        var parsed = HotkeyChord.Parse(chord);
        MediaHotkeysLog.Info(
            "Hotkey service: register PTT chord={0} mode={1} capture={2} thread={3}",
            parsed.Display,
            options.Mode,
            options.CaptureMethod,
            Environment.CurrentManagedThreadId);
        if (string.Equals(options.Mode, "hold", StringComparison.OrdinalIgnoreCase))
        {
            return RegisterLowLevelPushToTalkHotkeyAsync(parsed, handler, "hold");
        }

        if (!string.Equals(options.Mode, "toggle", StringComparison.OrdinalIgnoreCase))
        {
            throw new HotkeyRegistrationException($"Unsupported PTT mode '{options.Mode}'.");
        }

        if (string.Equals(options.CaptureMethod, "lowLevel", StringComparison.OrdinalIgnoreCase))
        {
            return RegisterLowLevelPushToTalkHotkeyAsync(parsed, handler, "toggle");
        }

        if (!string.Equals(options.CaptureMethod, "systemGlobalHotkey", StringComparison.OrdinalIgnoreCase))
        {
            throw new HotkeyRegistrationException($"Unsupported PTT capture method '{options.CaptureMethod}'.");
        }

        return RegisterTogglePushToTalkHotkeyAsync(parsed, handler, options.Mode);
    }

    /// <summary>
    /// Clears the PTT state under the lock, then removes both the window registration and the hook
    /// registration outside it, because the stored state does not record which path was used.
    /// Returns early, touching neither, when nothing is registered.
    /// </summary>
    public Task UnregisterPushToTalkHotkeyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        Internal.Win32HotkeyMessageWindow? window;
        Internal.Win32LowLevelKeyboardHook? hook;
        string? chord;
        int hotkeyId;
        lock (_gate)
        {
            chord = _registeredChord;
            if (_registeredChord == null)
            {
                MediaHotkeysLog.Info("Hotkey service: unregister PTT skipped (not registered) thread={0}", Environment.CurrentManagedThreadId);
                return Task.CompletedTask;
            }

            _pushToTalkHandler = null;
            _registeredChord = null;
            _toggleActive = false;
            hotkeyId = _pttHotkeyId;
            _pttHotkeyId = 0;
            window = _hotkeyWindow;
            hook = _lowLevelHook;
        }

        MediaHotkeysLog.Info(
            "Hotkey service: unregister PTT chord={0} hotkeyId=0x{1:X} holdHook={2} thread={3}",
            chord,
            hotkeyId,
            hook != null,
            Environment.CurrentManagedThreadId);
        window?.Unregister(hotkeyId);
        hook?.Unregister();
        MediaHotkeysLog.Info("Hotkey service: unregister PTT completed");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the chord only for the log; the core method runs even when nothing is registered,
    /// passing the stored id of 0 to the window if one exists.
    /// </summary>
    public Task UnregisterSendProblemHotkeyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        string? chord;
        lock (_gate)
        {
            chord = _registeredSendProblemChord;
        }
        MediaHotkeysLog.Info("Hotkey service: unregister send-problem chord={0} thread={1}", chord ?? "(none)", Environment.CurrentManagedThreadId);
        UnregisterSendProblemHotkeyCore();
        MediaHotkeysLog.Info("Hotkey service: unregister send-problem completed");
        return Task.CompletedTask;
    }

    public Task RegisterCaptureHotkeyAsync(
        string chord,
        Func<CancellationToken, Task> handler,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var parsed = HotkeyChord.Parse(chord);
        MediaHotkeysLog.Info("Hotkey service: register capture chord={0} thread={1}", parsed.Display, Environment.CurrentManagedThreadId);
        int hotkeyId;
        lock (_gate)
        {
            _captureHandler = handler;
            _registeredCaptureChord = parsed.Display;
            hotkeyId = GetOrCreateHotkeyWindowLocked().Register(parsed, OnCaptureHotkeyPressed);
            _captureHotkeyId = hotkeyId;
        }
        MediaHotkeysLog.Info("Hotkey service: capture registered chord={0} id=0x{1:X} sharedWindow=True", parsed.Display, hotkeyId);
        return Task.CompletedTask;
    }

    public Task UnregisterCaptureHotkeyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        string? chord;
        lock (_gate)
        {
            chord = _registeredCaptureChord;
        }
        MediaHotkeysLog.Info("Hotkey service: unregister capture chord={0} thread={1}", chord ?? "(none)", Environment.CurrentManagedThreadId);
        UnregisterCaptureHotkeyCore();
        MediaHotkeysLog.Info("Hotkey service: unregister capture completed");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Send-problem and capture are removed first. The returned task comes from the PTT unregister,
    /// which is the only step here that checks ct.
    /// </summary>
    public Task UnregisterAllAsync(CancellationToken ct = default)
    {
        UnregisterSendProblemHotkeyCore();
        UnregisterCaptureHotkeyCore();
        return UnregisterPushToTalkHotkeyAsync(ct);
    }

    /// <summary>
    /// Clears all handlers and ids and releases the window and hook inside the lock, so a press
    /// callback running afterwards finds no handler and returns. Registering again afterwards
    /// creates a new window or hook.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _pushToTalkHandler = null;
            _registeredChord = null;
            _toggleActive = false;
            _sendProblemHandler = null;
            _registeredSendProblemChord = null;
            _sendProblemHotkeyId = 0;
            _captureHandler = null;
            _registeredCaptureChord = null;
            _captureHotkeyId = 0;
            _pttHotkeyId = 0;
            _hotkeyWindow?.Dispose();
            _hotkeyWindow = null;
            _lowLevelHook?.Dispose();
            _lowLevelHook = null;
        }
    }

    /// <summary>
    /// Called only while _gate is held, which makes the null check and the creation one atomic
    /// step.
    /// </summary>
    private Internal.Win32HotkeyMessageWindow GetOrCreateHotkeyWindowLocked()
    {
        if (_hotkeyWindow == null)
        {
            MediaHotkeysLog.Info("Hotkey service: creating shared hotkey message window");
            _hotkeyWindow = new Internal.Win32HotkeyMessageWindow();
        }

        return _hotkeyWindow;
    }

    /// <summary>
    /// Snapshots and clears the id under the lock, then unregisters outside it. A press arriving in
    /// between finds a null handler and logs a warning instead of dispatching.
    /// </summary>
    private void UnregisterSendProblemHotkeyCore()
    {
        Internal.Win32HotkeyMessageWindow? window;
        int hotkeyId;
        lock (_gate)
        {
            _sendProblemHandler = null;
            _registeredSendProblemChord = null;
            hotkeyId = _sendProblemHotkeyId;
            _sendProblemHotkeyId = 0;
            window = _hotkeyWindow;
        }

        window?.Unregister(hotkeyId);
    }

    private void UnregisterCaptureHotkeyCore()
    {
        Internal.Win32HotkeyMessageWindow? window;
        int hotkeyId;
        lock (_gate)
        {
            _captureHandler = null;
            _registeredCaptureChord = null;
            hotkeyId = _captureHotkeyId;
            _captureHotkeyId = 0;
            window = _hotkeyWindow;
        }

        window?.Unregister(hotkeyId);
    }

    /// <summary>
    /// The handler is copied under the lock and dispatched after it is released, so _gate is not
    /// held while the handler starts.
    /// </summary>
    private void OnSendProblemHotkeyPressed()
    {
        MediaHotkeysLog.Info("Hotkey service: send-problem hotkey pressed");
        Func<CancellationToken, Task>? handler;
        lock (_gate)
        {
            handler = _sendProblemHandler;
        }

        if (handler == null)
        {
            MediaHotkeysLog.Warning("Hotkey service: send-problem handler not registered");
            return;
        }

        MediaHotkeysLog.Info("Hotkey service: send-problem handler found, dispatching");
        DispatchSendProblemHandler(handler);
    }

    private void OnCaptureHotkeyPressed()
    {
        MediaHotkeysLog.Info("Hotkey service: capture hotkey pressed");
        Func<CancellationToken, Task>? handler;
        lock (_gate)
        {
            handler = _captureHandler;
        }

        if (handler == null)
        {
            MediaHotkeysLog.Warning("Hotkey service: capture handler not registered");
            return;
        }

        MediaHotkeysLog.Info("Hotkey service: capture handler found, dispatching");
        // Capture presses use the same fire-and-forget dispatch, so their dispatch log lines read
        // send-problem.
        DispatchSendProblemHandler(handler);
    }

    /// <summary>
    /// Runs the handler on the thread pool without awaiting it, so the press callback returns at
    /// once. The handler gets CancellationToken.None, and any exception is logged by message only
    /// and dropped.
    /// </summary>
    private static void DispatchSendProblemHandler(Func<CancellationToken, Task> handler)
    {
        Task.Run(async () =>
        {
            try
            {
                MediaHotkeysLog.Info("Hotkey service: send-problem handler dispatch begin thread={0}", Environment.CurrentManagedThreadId);
                await handler(CancellationToken.None).ConfigureAwait(false);
                MediaHotkeysLog.Info("Hotkey service: send-problem handler dispatch completed");
            }
            catch (Exception ex)
            {
                MediaHotkeysLog.Warning("Hotkey service: send-problem handler failed: {0}", ex.Message);
            }
        });
    }

    /// <summary>
    /// Throws if any PTT chord is registered, whichever path holds it. The toggle starts off, so
    /// the first press sends keyDown true.
    /// </summary>
    private Task RegisterTogglePushToTalkHotkeyAsync(
        HotkeyChord parsed,
        Func<bool, CancellationToken, Task> handler,
        string mode)
    {
        int hotkeyId;
        lock (_gate)
        {
            if (_registeredChord != null)
            {
                throw new HotkeyRegistrationException("A push-to-talk hotkey is already registered.");
            }

            _pushToTalkHandler = handler;
            _registeredChord = parsed.Display;
            _pushToTalkMode = mode;
            _toggleActive = false;
            hotkeyId = GetOrCreateHotkeyWindowLocked().Register(parsed, OnSystemHotkeyPressed);
            _pttHotkeyId = hotkeyId;
        }
        MediaHotkeysLog.Info(
            "Hotkey service: PTT registered (toggle) chord={0} id=0x{1:X} sharedWindow=True",
            parsed.Display,
            hotkeyId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the window path, the hook's Register runs after the lock is released, on the hook
    /// captured inside it, with OnLowLevelChordStateChanged as its callback.
    /// </summary>
    private Task RegisterLowLevelPushToTalkHotkeyAsync(
        HotkeyChord parsed,
        Func<bool, CancellationToken, Task> handler,
        string mode)
    {
        Win32LowLevelKeyboardHook hook;
        lock (_gate)
        {
            if (_registeredChord != null)
            {
                throw new HotkeyRegistrationException("A push-to-talk hotkey is already registered.");
            }

            _pushToTalkHandler = handler;
            _registeredChord = parsed.Display;
            _pushToTalkMode = mode;
            _toggleActive = false;
            _lowLevelHook ??= new Win32LowLevelKeyboardHook();
            hook = _lowLevelHook;
        }

        hook.Register(parsed, OnLowLevelChordStateChanged);
        MediaHotkeysLog.Info(
            "Hotkey service: PTT registered ({0}) chord={1} capture=lowLevel",
            mode,
            parsed.Display);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each press of the system hotkey flips _toggleActive and sends the new value: the first press
    /// sends true, the second false, and so on. The flip and the read happen together under the
    /// lock, so two quick presses cannot both read the same state.
    /// </summary>
    private void OnSystemHotkeyPressed()
    {
        Func<bool, CancellationToken, Task>? handler;
        var keyDown = false;
        lock (_gate)
        {
            handler = _pushToTalkHandler;
            if (handler == null)
            {
                return;
            }

            _toggleActive = !_toggleActive;
            keyDown = _toggleActive;
        }

        MediaHotkeysLog.Info("Hotkey service: PTT toggle hotkey pressed keyDown={0}", keyDown);
        DispatchPushToTalkHandler(handler, keyDown);
    }

    /// <summary>
    /// In hold mode both edges pass through as keyDown. In toggle mode releases are dropped and
    /// each press flips the state. Example in toggle: press, release, press sends true, then
    /// nothing, then false.
    /// </summary>
    private void OnLowLevelChordStateChanged(bool pressed)
    {
        Func<bool, CancellationToken, Task>? handler;
        var keyDown = false;
        lock (_gate)
        {
            handler = _pushToTalkHandler;
            if (handler == null)
            {
                return;
            }

            if (string.Equals(_pushToTalkMode, "hold", StringComparison.OrdinalIgnoreCase))
            {
                keyDown = pressed;
                MediaHotkeysLog.Info("Hotkey service: PTT hold state changed pressed={0}", pressed);
            }
            else
            {
                if (!pressed)
                {
                    return;
                }

                _toggleActive = !_toggleActive;
                keyDown = _toggleActive;
                MediaHotkeysLog.Info("Hotkey service: PTT toggle (lowLevel) pressed keyDown={0}", keyDown);
            }
        }

        DispatchPushToTalkHandler(handler, keyDown);
    }

    /// <summary>
    /// Sends keyDown false to end a session started by the hotkey. In hold mode it is always sent,
    /// even if the key is not held. In toggle mode it is sent only while active, clearing the state
    /// so the next press starts again with true. Nothing is sent when no PTT handler is registered.
    /// </summary>
    public Task RequestStopPushToTalk()
    {
        Func<bool, CancellationToken, Task>? handler;
        lock (_gate)
        {
            handler = _pushToTalkHandler;
            if (handler == null)
            {
                return Task.CompletedTask;
            }

            if (string.Equals(_pushToTalkMode, "hold", StringComparison.OrdinalIgnoreCase))
            {
                MediaHotkeysLog.Info("Hotkey service: PTT stop requested (hold release)");
            }
            else if (_toggleActive)
            {
                _toggleActive = false;
                MediaHotkeysLog.Info("Hotkey service: PTT stop requested (toggle release)");
            }
            else
            {
                return Task.CompletedTask;
            }
        }

        return DispatchPushToTalkHandler(handler, keyDown: false);
    }

    /// <summary>
    /// Unlike the send-problem dispatch, this task is returned and completes once the handler
    /// finishes. Handler exceptions are logged and swallowed, so they never fault the returned
    /// task.
    /// </summary>
    private static Task DispatchPushToTalkHandler(
        Func<bool, CancellationToken, Task> handler,
        bool keyDown)
    {
        return Task.Run(async () =>
        {
            try
            {
                await handler(keyDown, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                MediaHotkeysLog.Warning(
                    "Hotkey service: PTT handler failed keyDown={0}: {1}",
                    keyDown,
                    ex.Message);
            }
        });
    }
}
