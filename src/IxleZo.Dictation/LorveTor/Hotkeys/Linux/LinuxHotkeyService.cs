/*
 * Registers global hotkeys on an X11 display and turns their key events into calls on a shared
 * HotkeyBindingState. Public methods parse the chord on the caller's thread. Invoke then queues a
 * closure for one background thread, started by the first Invoke, which owns the display. Each
 * loop that thread runs queued commands, reads pending X events, polls the keymap for missed
 * releases and sleeps 20 ms. Grabs live in _grabs, each with a role ("send", "ptt" or "capture")
 * and a Down flag, and only that thread touches them or the display. Dispose posts a stop flag and
 * waits up to two seconds.
 */
using System.Runtime.InteropServices;
using IxleZo.Dictation.Diagnostics;
using LorveTor.Core.Abstractions;
using LorveTor.Core.Hotkeys;

namespace LorveTor.Hotkeys.Linux;

/// <summary>
/// X11 <see cref="IHotkeyService"/>. Global hotkeys on X11 are "grabs": the X server forwards a
/// matching key event to this client instead of the focused window. Wayland has no such
/// mechanism, so on a Wayland session (no X11 display) registration fails.
///
/// All X11 traffic happens on one dedicated thread because Xlib is not thread-safe; other threads
/// enqueue commands and wait.
/// </summary>
public sealed class LinuxHotkeyService : IHotkeyService
{
    private const int KeyPress = 2;
    private const int KeyRelease = 3;
    private const string WaylandHint =
        "Global hotkeys need an X11 display (DISPLAY). A Wayland-only session cannot register a system-wide shortcut.";

    private readonly HotkeyBindingState _state = new();
    private readonly object _commandsGate = new();
    private readonly Queue<Action> _commands = new();
    private readonly List<Grab> _grabs = new();
    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// Kept in a field so the delegate handed to XSetErrorHandler stays reachable and is not
    /// collected while Xlib holds its pointer.
    /// </summary>
    private readonly XErrorProc _errorProc;
    private Thread? _thread;
    private nint _display;
    private nint _root;
    /// <summary>
    /// Written by OnXError on the hotkey thread. AddGrab clears it, syncs, then reads it to learn
    /// whether any of its grabs failed.
    /// </summary>
    private int _xError;
    private Exception? _startError;
    private bool _disposed;
    private volatile bool _stop;

    public LinuxHotkeyService()
    {
        _errorProc = OnXError;
    }

    public bool IsPushToTalkRegistered => _state.IsPushToTalkRegistered;
    public string? RegisteredPushToTalkChord => _state.PushToTalkChord;

    public Task RequestStopPushToTalk() => _state.RequestStop();

    public Task RegisterSendProblemHotkeyAsync(string chord, Func<CancellationToken, Task> handler, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var parsed = HotkeyChord.Parse(chord);
        // Parse errors throw on the caller's thread. Errors inside the queued action, such as a
        // failed grab, fault the returned task instead.
        return Invoke(() =>
        {
            // Registering again replaces the previous send grab instead of adding a second one.
            RemoveRole("send");
            AddGrab(parsed, "send", hold: false, lowLevelToggle: false);
            _state.BindSendProblem(parsed.Display, handler);
        });
    }

    public Task RegisterPushToTalkHotkeyAsync(
        string chord, Func<bool, CancellationToken, Task> handler,
        PushToTalkHotkeyOptions? options = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        options ??= new PushToTalkHotkeyOptions();
        var parsed = HotkeyChord.Parse(chord);
        // Worked cases: Mode "hold" gives hold and lowLevel, whatever CaptureMethod says. "toggle"
        // with "lowLevel" gives a lowLevelToggle grab. "toggle" with "systemGlobalHotkey" gives a
        // plain grab whose press calls OnSystemHotkeyPressed. Any other mode or method throws
        // synchronously.
        var hold = string.Equals(options.Mode, "hold", StringComparison.OrdinalIgnoreCase);
        var lowLevel = hold || string.Equals(options.CaptureMethod, "lowLevel", StringComparison.OrdinalIgnoreCase);
        if (!hold && !string.Equals(options.Mode, "toggle", StringComparison.OrdinalIgnoreCase))
            throw new HotkeyRegistrationException($"Unsupported PTT mode '{options.Mode}'.");
        if (!lowLevel && !string.Equals(options.CaptureMethod, "systemGlobalHotkey", StringComparison.OrdinalIgnoreCase))
            throw new HotkeyRegistrationException($"Unsupported PTT capture method '{options.CaptureMethod}'.");

        return Invoke(() =>
        {
            // Unlike send and capture, push-to-talk is not replaced: a second registration faults
            // the task until UnregisterPushToTalkHotkeyAsync runs.
            if (_state.IsPushToTalkRegistered)
                throw new HotkeyRegistrationException("A push-to-talk hotkey is already registered.");

            // Hold and lowLevel toggle use the same polling capture — there is no separate
            // keyboard hook layer on X11. The roles differ only in whether releasing stops.
            AddGrab(parsed, "ptt", hold: hold, lowLevelToggle: lowLevel && !hold);
            _state.BindPushToTalk(parsed.Display, hold ? "hold" : "toggle", handler);
            DictationFileLog.Info("Hotkey service: Linux PTT registered chord={0} hold={1}", parsed.Display, hold);
        });
    }

    public Task UnregisterPushToTalkHotkeyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Returns without starting the hotkey thread when no push-to-talk is registered and the
        // thread never started. The other unregister methods go through Invoke and so start the
        // thread on first use.
        if (!_state.IsPushToTalkRegistered && _thread is null)
            return Task.CompletedTask;
        return Invoke(() =>
        {
            RemoveRole("ptt");
            _state.ClearPushToTalk();
        });
    }

    public Task UnregisterSendProblemHotkeyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Invoke(() =>
        {
            RemoveRole("send");
            _state.ClearSendProblem();
        });
    }

    public Task RegisterCaptureHotkeyAsync(string chord, Func<CancellationToken, Task> handler, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var parsed = HotkeyChord.Parse(chord);
        return Invoke(() =>
        {
            RemoveRole("capture");
            AddGrab(parsed, "capture", hold: false, lowLevelToggle: false);
            _state.BindCapture(parsed.Display, handler);
        });
    }

    public Task UnregisterCaptureHotkeyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Invoke(() =>
        {
            RemoveRole("capture");
            _state.ClearCapture();
        });
    }

    /// <summary>
    /// Runs the three unregistrations in sequence, so a fault in one skips the rest.
    /// </summary>
    public async Task UnregisterAllAsync(CancellationToken ct = default)
    {
        await UnregisterSendProblemHotkeyAsync(ct).ConfigureAwait(false);
        await UnregisterCaptureHotkeyAsync(ct).ConfigureAwait(false);
        await UnregisterPushToTalkHotkeyAsync(ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // The stop flag is set on the hotkey thread, after any commands already queued. If the
        // thread never started, the action never runs and Join is skipped.
        Post(() => _stop = true);
        _thread?.Join(TimeSpan.FromSeconds(2));
        _ready.Dispose();
    }

    private void AddGrab(HotkeyChord chord, string role, bool hold, bool lowLevelToggle)
    {
        // Letters and digits map through their lowercase character and named keys through
        // X11KeySymbols; anything else is rejected before the display is used.
        if (!X11KeySymbols.TryGetKeySym(chord.Key, out var keySym))
            throw new HotkeyRegistrationException($"Unsupported key '{chord.Key}' on Linux.");
        var keyCode = XKeysymToKeycode(_display, keySym);
        // Keycode 0 means the current keyboard mapping has no key that produces this keysym.
        if (keyCode == 0)
            throw new HotkeyRegistrationException($"The display has no key code for '{chord.Key}'.");

        var modifiers = X11KeySymbols.Modifiers(chord);
        // A grab with NumLock or CapsLock pressed does not match the bare modifier mask, so the
        // same binding is also grabbed for those lock combinations — otherwise turning NumLock on
        // silently kills the hotkey.
        var variants = new[]
        {
            modifiers,
            modifiers | X11KeySymbols.LockMask,
            modifiers | X11KeySymbols.Mod2Mask,
            modifiers | X11KeySymbols.LockMask | X11KeySymbols.Mod2Mask
        };

        // Reset before grabbing so only errors from these four XGrabKey calls count. XSync waits
        // for the server's replies, which runs OnXError before the check below.
        _xError = 0;
        foreach (var variant in variants)
            XGrabKey(_display, keyCode, variant, _root, ownerEvents: 0, pointerMode: 1, keyboardMode: 1);
        XSync(_display, discard: 0);
        if (_xError != 0)
        {
            // All four variants are ungrabbed, including those that succeeded, so a failed
            // registration leaves no partial grab.
            foreach (var variant in variants)
                XUngrabKey(_display, keyCode, variant, _root);
            throw new HotkeyRegistrationException(
                $"Could not grab {chord.Display}. Another application already owns that shortcut.");
        }

        // Only the bare modifier mask is stored; HandleEvent clears the lock bits from events
        // before comparing against it.
        _grabs.Add(new Grab(keyCode, modifiers, role, hold, lowLevelToggle));
    }

    private void RemoveRole(string role)
    {
        // Walks backwards so RemoveAt never shifts an unvisited entry into the current index;
        // every grab with the role is removed.
        for (var i = _grabs.Count - 1; i >= 0; i--)
        {
            var grab = _grabs[i];
            if (!string.Equals(grab.Role, role, StringComparison.Ordinal))
                continue;
            foreach (var variant in new[] { grab.Modifiers, grab.Modifiers | X11KeySymbols.LockMask,
                                            grab.Modifiers | X11KeySymbols.Mod2Mask,
                                            grab.Modifiers | X11KeySymbols.LockMask | X11KeySymbols.Mod2Mask })
                XUngrabKey(_display, grab.KeyCode, variant, _root);
            _grabs.RemoveAt(i);
        }
        // The ungrab requests are flushed without waiting for replies, so unlike AddGrab no error
        // check follows.
        XFlush(_display);
    }

    private void HandleEvent(XEvent ev)
    {
        if (ev.Type is not (KeyPress or KeyRelease))
            return;

        // Every key event is noted, whether or not it matches a grab.
        Dictation.Input.X11UserTime.Note(ev.Time);
        // This mask keeps Shift, Lock, Control, Mod1 and Mod4, so it already drops Mod2 (NumLock),
        // and the next line drops Lock. Example: Ctrl+Shift pressed with CapsLock and NumLock on
        // reduces to Control|Shift, which matches a grab stored for Ctrl+Shift.
        var modifiers = ev.State & (X11KeySymbols.ShiftMask | X11KeySymbols.LockMask | X11KeySymbols.ControlMask
                                    | X11KeySymbols.Mod1Mask | X11KeySymbols.Mod4Mask);
        // Strip Lock and NumLock so the bare binding still matches.
        modifiers &= ~X11KeySymbols.LockMask;

        Grab? grab = null;
        foreach (var candidate in _grabs)
        {
            // The first grab with the same key code and exact mask wins.
            if (candidate.KeyCode == (int)ev.KeyCode && candidate.Modifiers == modifiers)
            {
                grab = candidate;
                break;
            }
        }
        if (grab is null)
            return;

        if (ev.Type == KeyPress)
        {
            if (grab.Down)
                return; // auto-repeat duplicates the press
            grab.Down = true;
            if (grab.Role is "ptt")
            {
                // Hold and lowLevel toggle report the press as a low-level press, while a plain
                // system-hotkey toggle reports a hotkey press.
                if (grab.Hold || grab.LowLevelToggle)
                    _state.OnLowLevel(pressed: true);
                else
                    _state.OnSystemHotkeyPressed();
            }
            else if (grab.Role is "send")
            {
                _state.OnSendProblem();
            }
            else
            {
                _state.OnCapture();
            }
        }
        else
        {
            // A release with no recorded press, for instance one PollKeyReleases already handled,
            // is ignored.
            if (!grab.Down)
                return;
            grab.Down = false;
            // Only hold mode reports releases; toggle roles ignore them.
            if (grab.Role is "ptt" && grab.Hold)
                _state.OnLowLevel(pressed: false);
        }
    }

    /// <summary>
    /// X11 key-release events can be lost or split by auto-repeat. While any grabbed key is
    /// marked down, the keyboard map is polled, and a key found up there is released.
    /// </summary>
    private void PollKeyReleases()
    {
        // Returns early so the keymap is queried only while some grab is marked down.
        var anyDown = false;
        foreach (var grab in _grabs)
        {
            if (grab.Down)
            {
                anyDown = true;
                break;
            }
        }
        if (!anyDown)
            return;

        // XQueryKeymap fills 32 bytes, one bit per keycode 0–255. For example, keycode 65 is bit 1
        // of byte 8, since 65/8 = 8 and 65%8 = 1.
        var keymap = new byte[32];
        XQueryKeymap(_display, keymap);
        foreach (var grab in _grabs)
        {
            if (!grab.Down)
                continue;
            // A clear bit means the key is up, so the grab is released as if a KeyRelease had
            // arrived, with the same hold-only callback.
            if ((keymap[grab.KeyCode / 8] & (1 << (grab.KeyCode % 8))) == 0)
            {
                grab.Down = false;
                if (grab.Role is "ptt" && grab.Hold)
                    _state.OnLowLevel(pressed: false);
            }
        }
    }

    private void EnsureStarted()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Later callers do not start another thread; they wait up to two seconds for startup and
        // rethrow any stored error. These exceptions throw synchronously out of Invoke instead of
        // faulting its task.
        if (_thread is not null)
        {
            _ready.Wait(TimeSpan.FromSeconds(2));
            if (_startError is not null)
                throw new HotkeyRegistrationException(_startError.Message, _startError);
            return;
        }

        _thread = new Thread(ThreadMain) { IsBackground = true, Name = "Dictation Hotkeys" };
        _thread.Start();
        // After a timeout the thread stays assigned, so later calls only wait again.
        if (!_ready.Wait(TimeSpan.FromSeconds(2)))
            throw new HotkeyRegistrationException("The Linux hotkey thread did not start.");
        if (_startError is not null)
            throw new HotkeyRegistrationException(_startError.Message, _startError);
    }

    private void ThreadMain()
    {
        try
        {
            // Initialize Xlib before opening the display.
            Dictation.Input.X11Lifetime.EnsureInitialized();
            // A null name makes Xlib use the DISPLAY environment variable. Zero means no X server
            // could be opened, which is reported with the Wayland hint.
            _display = XOpenDisplay(nint.Zero);
            if (_display == nint.Zero)
            {
                _startError = new HotkeyRegistrationException(WaylandHint);
                _ready.Set();
                return;
            }
            _root = XRootWindow(_display, XDefaultScreen(_display));
            // Replaces Xlib's default error handler, which ends the process on a protocol error,
            // so grab conflicts become a recorded code instead.
            XSetErrorHandler(_errorProc);
            // Without detectable autorepeat, auto-repeat delivers redundant KeyPress/KeyRelease
            // pairs that would split a held push-to-talk into several record/stop cycles.
            XkbSetDetectableAutoRepeat(_display, detectable: 1, supported: nint.Zero);
            // Signals EnsureStarted only once the display, root window, error handler and
            // autorepeat setting are in place.
            _ready.Set();

            // Each pass runs queued commands first, then all pending events, then the release
            // poll, so commands and events wait up to about 20 ms.
            while (!_stop)
            {
                Drain();
                while (XPending(_display) > 0)
                {
                    var ev = default(XEvent);
                    XNextEvent(_display, ref ev);
                    HandleEvent(ev);
                }

                PollKeyReleases();
                Thread.Sleep(20);
            }
            XCloseDisplay(_display);
            _display = nint.Zero;
        }
        catch (Exception ex)
        {
            // A missing libX11 is rewrapped with a short message. Any failure, including one
            // inside the loop, ends the thread, is stored, and sets _ready so current and later
            // EnsureStarted calls see it.
            _startError = ex is DllNotFoundException
                ? new HotkeyRegistrationException("Global hotkeys need X11 (libX11).", ex)
                : ex;
            _ready.Set();
        }
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int XErrorProc(nint display, nint errorEvent);

    private int OnXError(nint display, nint errorEvent)
    {
        // error_code sits at byte offset 32 of XErrorEvent on LP64.
        _xError = Marshal.ReadByte(errorEvent, 32);
        // Returning 0 lets Xlib continue; the error is only recorded.
        return 0;
    }

    private Task Invoke(Action action)
    {
        EnsureStarted();
        // RunContinuationsAsynchronously keeps the caller's await continuation off the hotkey
        // thread, which would otherwise stall the event loop.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try { action(); done.TrySetResult(); }
            catch (Exception ex) { done.TrySetException(ex); }
        });
        return done.Task;
    }

    private void Post(Action action)
    {
        lock (_commandsGate)
            _commands.Enqueue(action);
    }

    /// <summary>
    /// Each command is dequeued under the lock but run outside it, so a command can call Post
    /// without deadlocking. Commands posted during draining run in the same pass.
    /// </summary>
    private void Drain()
    {
        while (true)
        {
            Action action;
            lock (_commandsGate)
            {
                if (!_commands.TryDequeue(out var next))
                    break;
                action = next;
            }
            action();
        }
    }

    /// <summary>
    /// Down records whether the grabbed key is held, which removes duplicate presses and releases
    /// across HandleEvent and PollKeyReleases.
    /// </summary>
    private sealed class Grab
    {
        public Grab(int keyCode, uint modifiers, string role, bool hold, bool lowLevelToggle)
        {
            KeyCode = keyCode;
            Modifiers = modifiers;
            Role = role;
            Hold = hold;
            LowLevelToggle = lowLevelToggle;
        }

        public int KeyCode { get; }
        public uint Modifiers { get; }
        public string Role { get; }
        public bool Hold { get; }
        public bool LowLevelToggle { get; }
        public bool Down { get; set; }
    }

    /// <summary>
    /// Size matches Xlib's 192-byte XEvent union on 64-bit systems, so XNextEvent can write a whole
    /// event. Only the fields HandleEvent reads are mapped, at offsets that assume LP64.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 192)]
    private struct XEvent
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(56)] public ulong Time;
        [FieldOffset(80)] public uint State;
        [FieldOffset(84)] public uint KeyCode;
    }

    private const string X11 = "libX11.so.6";

    [DllImport(X11)] private static extern nint XOpenDisplay(nint name);
    [DllImport(X11)] private static extern int XCloseDisplay(nint display);
    [DllImport(X11)] private static extern int XDefaultScreen(nint display);
    [DllImport(X11)] private static extern nint XRootWindow(nint display, int screen);
    [DllImport(X11)] private static extern int XKeysymToKeycode(nint display, ulong keySym);
    [DllImport(X11)] private static extern int XGrabKey(nint display, int keyCode, uint modifiers, nint window,
        int ownerEvents, int pointerMode, int keyboardMode);
    [DllImport(X11)] private static extern int XUngrabKey(nint display, int keyCode, uint modifiers, nint window);
    [DllImport(X11)] private static extern int XPending(nint display);
    [DllImport(X11)] private static extern int XNextEvent(nint display, ref XEvent eventStorage);
    [DllImport(X11)] private static extern int XQueryKeymap(nint display, byte[] keys);
    [DllImport(X11)] private static extern int XFlush(nint display);
    [DllImport(X11)] private static extern int XSync(nint display, int discard);
    [DllImport(X11)] private static extern nint XSetErrorHandler(XErrorProc handler);
    [DllImport(X11)] private static extern int XkbSetDetectableAutoRepeat(nint display, int detectable, nint supported);
}
