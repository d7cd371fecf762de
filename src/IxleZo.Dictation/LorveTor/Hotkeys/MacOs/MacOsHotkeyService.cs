/*
 * Registers global keyboard shortcuts on macOS and does all native registration on one background
 * thread that runs a CoreFoundation run loop. Each public Register or Unregister method parses the
 * chord on the caller's thread. It then passes a closure to Invoke, which starts the thread on
 * first use, queues the closure under a lock and returns a task that completes when the closure
 * has run. A repeating run-loop timer drains that queue, so the id dictionaries and the tap fields
 * are changed only inside queued commands. Carbon presses reach OnCarbonEvent, which looks up an
 * action by hot key id. Raw key events reach OnTap and HandleTap, which turn a matching press and
 * release into OnLowLevel(true) and OnLowLevel(false).
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using IxleZo.Dictation.Diagnostics;
using LorveTor.Core.Abstractions;
using LorveTor.Core.Hotkeys;

namespace LorveTor.Hotkeys.MacOs;

/// <summary>
/// macOS global hotkeys. Send Problem and capture use Carbon <c>RegisterEventHotKey</c>, which
/// reports key presses only. Push-to-talk in hold mode, or with low-level capture, watches raw
/// key events in a listen-only <c>CGEventTap</c> and compares the OS-reported modifier flags
/// exactly, so extra modifiers do not match. A held chord is released on key-up of its key or
/// as soon as its modifiers stop matching.
/// </summary>
public sealed class MacOsHotkeyService : IHotkeyService
{
    private const uint KeyboardClass = 1801812322; // 'keyb'
    private const uint HotKeyPressed = 5;          // kEventHotKeyPressed
    private const uint Signature = 1111639124;     // 'BBDi'

    private const string AccessibilityHint =
        "Allow LORNEREX Dictation under System Settings → Privacy & Security → Accessibility, then turn dictation off and on.";

    /// <summary>
    /// Static because the native callbacks get zero as their user data and have no other way to
    /// reach an instance. The most recently constructed instance wins, and Dispose clears the field
    /// only while it still points at that instance.
    /// </summary>
    private static MacOsHotkeyService? _current;

    private readonly HotkeyBindingState _state = new();
    /// <summary>
    /// Guards _commands. Any thread may enqueue, and only Drain on the hotkey thread dequeues.
    /// </summary>
    private readonly object _commandsGate = new();
    private readonly Queue<Action> _commands = new();
    /// <summary>
    /// Both dictionaries are keyed by ids from _nextId and are filled and emptied together by
    /// RegisterCarbon and ClearCarbon. One holds the native hot key reference and the other holds
    /// the action to run on a press.
    /// </summary>
    private readonly Dictionary<uint, nint> _carbonHotkeys = new();
    private readonly Dictionary<uint, Action> _carbonActions = new();
    /// <summary>
    /// ThreadMain sets this once the run loop is ready or startup has failed, and EnsureStarted
    /// waits on it.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// The delegates are kept in fields so they live as long as the service. Native code holds only
    /// function pointers to them, so a collected delegate would leave those pointers invalid.
    /// </summary>
    private readonly EventHandlerProc _eventHandler;
    private readonly TimerProc _timerProc;
    private readonly TapProc _tapProc;

    private Thread? _thread;
    private nint _runLoop;
    private nint _defaultMode;
    /// <summary>
    /// Starts at 1 so that 0 can mean "nothing registered" in the id fields and in ClearCarbon.
    /// </summary>
    private uint _nextId = 1;
    private uint _sendProblemId;
    private uint _captureId;

    // Push-to-talk over the event tap.
    private nint _tap;
    /// <summary>
    /// _pttUsesTap records which route push-to-talk took, so unregistering tears down that route.
    /// _chordDown makes each reported press produce exactly one release. A null _watched makes
    /// HandleTap ignore every event.
    /// </summary>
    private nint _tapSource;
    private uint _pttCarbonId;
    private bool _pttUsesTap;
    private bool _chordDown;
    private HotkeyChord? _watched;

    /// <summary>
    /// Written by ThreadMain when setup throws. EnsureStarted rethrows it wrapped on every later
    /// call.
    /// </summary>
    private Exception? _startError;
    private bool _disposed;

    public MacOsHotkeyService()
    {
        _eventHandler = OnCarbonEvent;
        _timerProc = OnTimer;
        _tapProc = OnTap;
        _current = this;
    }

    public bool IsPushToTalkRegistered => _state.IsPushToTalkRegistered;

    public string? RegisteredPushToTalkChord => _state.PushToTalkChord;

    public Task RequestStopPushToTalk() => _state.RequestStop();

    public Task RegisterSendProblemHotkeyAsync(
        string chord,
        Func<CancellationToken, Task> handler,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The chord is parsed before Invoke, so a parse exception is thrown directly by this
        // method and the hotkey thread is not started.
        var parsed = HotkeyChord.Parse(chord);
        return Invoke(() =>
        {
            // The previous Carbon hot key is released first, so registering again replaces it,
            // including with the same chord.
            ClearCarbon(ref _sendProblemId);
            var id = RegisterCarbon(parsed, _state.OnSendProblem);
            _sendProblemId = id;
            _state.BindSendProblem(parsed.Display, handler);
        });
    }

    public Task RegisterPushToTalkHotkeyAsync(
        string chord,
        Func<bool, CancellationToken, Task> handler,
        PushToTalkHotkeyOptions? options = null,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        options ??= new PushToTalkHotkeyOptions();
        var parsed = HotkeyChord.Parse(chord);
        // Matching ignores case. Mode "hold" forces low-level capture whatever CaptureMethod says.
        // "toggle" with "systemGlobalHotkey" uses Carbon, and "toggle" with "lowLevel" uses the
        // tap. Any other mode, including null, is rejected below.
        var hold = string.Equals(options.Mode, "hold", StringComparison.OrdinalIgnoreCase);
        var lowLevel = hold || string.Equals(options.CaptureMethod, "lowLevel", StringComparison.OrdinalIgnoreCase);
        if (!hold && !string.Equals(options.Mode, "toggle", StringComparison.OrdinalIgnoreCase))
        {
            throw new HotkeyRegistrationException($"Unsupported PTT mode '{options.Mode}'.");
        }

        if (!lowLevel && !string.Equals(options.CaptureMethod, "systemGlobalHotkey", StringComparison.OrdinalIgnoreCase))
        {
            throw new HotkeyRegistrationException($"Unsupported PTT capture method '{options.CaptureMethod}'.");
        }

        return Invoke(() =>
        {
            // Unlike Send Problem and capture, push-to-talk is not replaced on a second
            // registration. The caller must unregister it first.
            if (_state.IsPushToTalkRegistered)
            {
                throw new HotkeyRegistrationException("A push-to-talk hotkey is already registered.");
            }

            if (lowLevel)
            {
                InstallTap(parsed);
                _pttUsesTap = true;
            }
            else
            {
                _pttCarbonId = RegisterCarbon(parsed, _state.OnSystemHotkeyPressed);
                _pttUsesTap = false;
            }

            _state.BindPushToTalk(parsed.Display, hold ? "hold" : "toggle", handler);
            DictationFileLog.Info("Hotkey service: macOS PTT registered chord={0} hold={1}", parsed.Display, hold);
        });
    }

    public Task UnregisterPushToTalkHotkeyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // When nothing is registered and the thread was never started, this returns at once
        // without starting the thread. Otherwise the closure runs even if nothing is registered,
        // and ClearCarbon with id 0 does nothing.
        if (!_state.IsPushToTalkRegistered && _thread is null)
        {
            return Task.CompletedTask;
        }

        return Invoke(() =>
        {
            if (_pttUsesTap)
            {
                RemoveTap();
            }
            else
            {
                ClearCarbon(ref _pttCarbonId);
            }

            // Resets to the released state so the next registration starts without a chord marked
            // as held.
            _pttUsesTap = false;
            _chordDown = false;
            _watched = null;
            _state.ClearPushToTalk();
        });
    }

    public Task UnregisterSendProblemHotkeyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Invoke(() =>
        {
            ClearCarbon(ref _sendProblemId);
            _state.ClearSendProblem();
        });
    }

    public Task RegisterCaptureHotkeyAsync(
        string chord,
        Func<CancellationToken, Task> handler,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var parsed = HotkeyChord.Parse(chord);
        return Invoke(() =>
        {
            ClearCarbon(ref _captureId);
            _captureId = RegisterCarbon(parsed, _state.OnCapture);
            _state.BindCapture(parsed.Display, handler);
        });
    }

    public Task UnregisterCaptureHotkeyAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Invoke(() =>
        {
            ClearCarbon(ref _captureId);
            _state.ClearCapture();
        });
    }

    /// <summary>
    /// The three removals run one after another, and each waits until its queued closure has run on
    /// the hotkey thread.
    /// </summary>
    public async Task UnregisterAllAsync(CancellationToken ct = default)
    {
        await UnregisterSendProblemHotkeyAsync(ct).ConfigureAwait(false);
        await UnregisterCaptureHotkeyAsync(ct).ConfigureAwait(false);
        await UnregisterPushToTalkHotkeyAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stopping the run loop makes CFRunLoopRun in ThreadMain return so the thread can end. Join
    /// waits at most two seconds for that.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_runLoop != nint.Zero)
        {
            CFRunLoopStop(_runLoop);
        }

        _thread?.Join(TimeSpan.FromSeconds(2));
        _ready.Dispose();
        if (ReferenceEquals(_current, this))
        {
            _current = null;
        }
    }

    /// <summary>
    /// MacKeyCodes turns the chord into a key code and Carbon modifier mask. The id travels inside
    /// EventHotKeyId with Signature, so OnCarbonEvent gets it back on each press. The id is taken
    /// before the native call, so a failed attempt still uses up an id and ids are never reused.
    /// </summary>
    private uint RegisterCarbon(HotkeyChord chord, Action onPress)
    {
        if (!MacKeyCodes.TryGet(chord, out var keyCode, out var modifiers))
        {
            throw new HotkeyRegistrationException($"Unsupported key '{chord.Key}' on macOS.");
        }

        var id = _nextId++;
        var eventId = new EventHotKeyId { Signature = Signature, Id = id };
        var status = RegisterEventHotKey(keyCode, modifiers, eventId, GetEventDispatcherTarget(), 0, out var reference);
        if (status != 0 || reference == nint.Zero)
        {
            throw new HotkeyRegistrationException(
                $"Could not register {chord.Display} (OSStatus {status}). {AccessibilityHint}");
        }

        _carbonHotkeys[id] = reference;
        _carbonActions[id] = onPress;
        return id;
    }

    /// <summary>
    /// Takes the id by ref so the caller's field is set back to 0. Calls with 0 return at once, so
    /// calling it again is a no-op.
    /// </summary>
    private void ClearCarbon(ref uint id)
    {
        if (id == 0)
        {
            return;
        }

        if (_carbonHotkeys.Remove(id, out var reference) && reference != nint.Zero)
        {
            UnregisterEventHotKey(reference);
        }

        _carbonActions.Remove(id);
        id = 0;
    }

    /// <summary>
    /// The key code is looked up only to reject unmapped keys at registration. Without this check,
    /// such a chord would just never match in HandleTap.
    /// </summary>
    private void InstallTap(HotkeyChord chord)
    {
        if (!MacKeyCodes.TryGet(chord, out _, out _))
        {
            throw new HotkeyRegistrationException($"Unsupported key '{chord.Key}' on macOS.");
        }

        _watched = chord;
        _chordDown = false;
        if (_tap != nint.Zero)
        {
            // The tap only needs to know which chord to look for.
            return;
        }

        const uint listenOnly = 1;
        const uint sessionTap = 1;
        // Bits 10 and 11 are the same type numbers HandleTap compares against for key down and key
        // up. Flags-changed events are what let releasing a modifier alone end a held chord.
        const ulong eventMask = (1UL << 10) | (1UL << 11) | (1UL << 12); // keyDown | keyUp | flagsChanged
        // A listen-only tap cannot change events. OnTap hands every event back unchanged.
        _tap = CGEventTapCreate(sessionTap, 0, listenOnly, eventMask, _tapProc, nint.Zero);
        if (_tap == nint.Zero)
        {
            throw new HotkeyRegistrationException(
                "Could not listen for the shortcut. Allow LORNEREX Dictation under System Settings → Privacy & Security → Accessibility, then turn dictation off and on.");
        }

        _tapSource = CFMachPortCreateRunLoopSource(nint.Zero, _tap, 0);
        // InstallTap runs only inside a queued command, so the current run loop is the hotkey
        // thread's loop, and tap callbacks run on that thread.
        CFRunLoopAddSource(CFRunLoopGetCurrent(), _tapSource, DefaultMode());
        CGEventTapEnable(_tap, true);
    }

    private void RemoveTap()
    {
        if (_tap != nint.Zero)
        {
            CGEventTapEnable(_tap, false);
            CFRelease(_tap);
            _tap = nint.Zero;
        }

        if (_tapSource != nint.Zero)
        {
            // Like InstallTap, this relies on running on the hotkey thread, so that
            // CFRunLoopGetCurrent returns the loop the source was added to.
            CFRunLoopRemoveSource(CFRunLoopGetCurrent(), _tapSource, DefaultMode());
            CFRelease(_tapSource);
            _tapSource = nint.Zero;
        }
    }

    /// <summary>
    /// Always returns 0. An action runs only when the hot key id can be read and is still in
    /// _carbonActions, so presses for ids cleared by ClearCarbon are dropped. The buffer size 8 is
    /// the size of EventHotKeyId, two 32-bit fields.
    /// </summary>
    private static int OnCarbonEvent(nint next, nint eventRef, nint userData)
    {
        var service = _current;
        if (service is null)
        {
            return 0;
        }

        if (GetEventParameter(eventRef, DirectObject, TypeEventHotKeyId, nint.Zero, 8, nint.Zero, out var hotKey) == 0
            && service._carbonActions.TryGetValue(hotKey.Id, out var action))
        {
            action();
        }

        return 0;
    }

    /// <summary>
    /// Exceptions from HandleTap are logged here and do not reach the native caller.
    /// </summary>
    private static nint OnTap(nint proxy, int type, nint eventRef, nint userInfo)
    {
        try
        {
            _current?.HandleTap(type, eventRef);
        }
        catch (Exception ex)
        {
            DictationFileLog.Warning("Hotkey service: macOS event tap failed: {0}", ex.Message);
        }

        return eventRef;
    }

    private void HandleTap(int type, nint eventRef)
    {
        // The system sends these negative types when it switches the tap off. Turning it back on
        // keeps hold mode working after a timeout.
        const int disabledByTimeout = -2;
        const int disabledByUser = -1;
        const int keyDown = 10;
        const int keyUp = 11;
        const uint keyCodeField = 9;

        if (type is disabledByTimeout or disabledByUser)
        {
            if (_tap != nint.Zero)
            {
                CGEventTapEnable(_tap, true);
            }

            return;
        }

        var watched = _watched;
        if (watched is null)
        {
            return;
        }

        // Field 9 holds the key code, which is cut down to ushort to compare with the mapped code.
        var keyCode = (ushort)CGEventGetIntegerValueField(eventRef, keyCodeField);
        var modifiersMatch = ModifiersMatch(CGEventGetFlags(eventRef), watched);
        var matchesKey = MacKeyCodes.TryGet(watched, out var watchedCode, out _) && keyCode == watchedCode;

        // Take a chord of Control and Shift on some key. Key down with exactly those flags reports
        // a press. Auto-repeat key downs then skip the first branch and, with the modifiers still
        // matching, change nothing. The press is released by letting go of Shift, which sends a
        // flags-changed event with only Control, by adding Command, or by key up of the key.
        if (type == keyDown && matchesKey && modifiersMatch && !_chordDown)
        {
            _chordDown = true;
            _state.OnLowLevel(true);
        }
        else if (_chordDown && ((type == keyUp && matchesKey) || !modifiersMatch))
        {
            _chordDown = false;
            _state.OnLowLevel(false);
        }
    }

    /// <summary>
    /// Each of the four bits must equal the chord's flag in both directions, so an extra held
    /// modifier fails the match. The chord's Windows flag is checked against the command bit. Bits
    /// outside these four are not examined.
    /// </summary>
    private static bool ModifiersMatch(ulong flags, HotkeyChord chord)
    {
        const ulong shift = 1UL << 17;
        const ulong control = 1UL << 18;
        const ulong alternate = 1UL << 19;
        const ulong command = 1UL << 20;

        return ((flags & shift) != 0) == chord.Shift &&
               ((flags & control) != 0) == chord.Control &&
               ((flags & alternate) != 0) == chord.Alt &&
               ((flags & command) != 0) == chord.Windows;
    }

    /// <summary>
    /// The first call starts the thread and waits up to two seconds for it to signal. Later calls
    /// wait on the already-set event, which returns at once, and rethrow any stored startup error.
    /// If the first wait times out, _thread stays set, so later calls take the waiting path.
    /// </summary>
    private void EnsureStarted()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_thread is not null)
        {
            _ready.Wait(TimeSpan.FromSeconds(2));
            if (_startError is not null)
            {
                throw new HotkeyRegistrationException(_startError.Message, _startError);
            }

            return;
        }

        _thread = new Thread(ThreadMain)
        {
            IsBackground = true,
            Name = "LORNEREX Dictation Hotkeys",
        };
        _thread.Start();
        if (!_ready.Wait(TimeSpan.FromSeconds(2)))
        {
            throw new HotkeyRegistrationException("The macOS hotkey thread did not start.");
        }

        if (_startError is not null)
        {
            throw new HotkeyRegistrationException(_startError.Message, _startError);
        }
    }

    /// <summary>
    /// The Carbon handler is installed before the loop starts. The timer first fires now and then
    /// every DrainInterval. _runLoop is assigned before _ready is set, so any Post after
    /// EnsureStarted can wake the loop. CFRunLoopRun blocks until Dispose stops the loop.
    /// </summary>
    private void ThreadMain()
    {
        try
        {
            var types = new[]
            {
                new EventTypeSpec { EventClass = KeyboardClass, EventKind = HotKeyPressed },
            };
            var status = InstallEventHandler(
                GetEventDispatcherTarget(), _eventHandler, (uint)types.Length, types, nint.Zero, out _);
            if (status != 0)
            {
                throw new HotkeyRegistrationException($"Could not install the macOS hotkey handler (OSStatus {status}).");
            }

            _runLoop = CFRunLoopGetCurrent();
            var timer = CFRunLoopTimerCreate(
                nint.Zero, CFAbsoluteTimeGetCurrent(), DrainInterval, 0, 0, _timerProc, nint.Zero);
            CFRunLoopAddTimer(_runLoop, timer, DefaultMode());
            _ready.Set();
            CFRunLoopRun();
        }
        catch (Exception ex)
        {
            // Setting _ready here too means waiters see the error instead of waiting out their
            // timeout.
            _startError = ex;
            _ready.Set();
        }
    }

    /// <summary>
    /// The timer callback is static and so reaches the instance through _current. It runs on the
    /// hotkey thread and drains the command queue there.
    /// </summary>
    private static void OnTimer(nint timer, nint info) => _current?.Drain();

    private Task Invoke(Action action)
    {
        EnsureStarted();
        // RunContinuationsAsynchronously keeps callers' await continuations from running inline on
        // the hotkey thread inside Drain.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                action();
                done.TrySetResult();
            }
            catch (Exception ex)
            {
                // A failure is passed to the returned task and never thrown out of Drain, so the
                // commands after it still run.
                done.TrySetException(ex);
            }
        });
        return done.Task;
    }

    private void Post(Action action)
    {
        lock (_commandsGate)
        {
            _commands.Enqueue(action);
        }

        // A command posted before _runLoop is set is still picked up when the timer fires.
        if (_runLoop != nint.Zero)
        {
            CFRunLoopWakeUp(_runLoop);
        }
    }

    /// <summary>
    /// Each command is dequeued under the lock but run outside it, so a running command can Post
    /// without blocking on the lock. The loop runs until the queue is empty, including commands
    /// added while it runs.
    /// </summary>
    private void Drain()
    {
        while (true)
        {
            Action? next;
            lock (_commandsGate)
            {
                if (!_commands.TryDequeue(out next))
                {
                    break;
                }
            }

            next();
        }
    }

    /// <summary>
    /// The mode name is created once, cached, and reused for every source and timer this class adds
    /// or removes.
    /// </summary>
    private nint DefaultMode()
    {
        if (_defaultMode == nint.Zero)
        {
            _defaultMode = CFStringCreateWithCString(nint.Zero, "kCFRunLoopDefaultMode", Utf8);
        }

        return _defaultMode;
    }

    // ---- Carbon ----

    private const string Carbon = "/System/Library/Frameworks/Carbon.framework/Carbon";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint DirectObject = 757935405; // '----'
    private const uint TypeEventHotKeyId = 1751869796; // 'hkid'
    private const uint Utf8 = 0x08000100; // kCFStringEncodingUTF8
    /// <summary>
    /// In seconds, so a queued command waits at most about 50 ms for the next drain unless the run
    /// loop wakes earlier.
    /// </summary>
    private const double DrainInterval = 0.05;

    [DllImport(Carbon)]
    private static extern int RegisterEventHotKey(uint keyCode, uint modifiers, EventHotKeyId hotKeyId, nint target, uint options, out nint hotKey);

    [DllImport(Carbon)]
    private static extern int UnregisterEventHotKey(nint hotKey);

    [DllImport(Carbon)]
    private static extern int InstallEventHandler(nint target, EventHandlerProc handler, uint typeCount, EventTypeSpec[] types, nint userData, out nint handlerRef);

    [DllImport(Carbon)]
    private static extern nint GetEventDispatcherTarget();

    [DllImport(Carbon)]
    private static extern int GetEventParameter(nint eventRef, uint name, uint desiredType, nint actualType, uint bufferSize, nint actualSize, out EventHotKeyId data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EventHandlerProc(nint next, nint eventRef, nint userData);

    /// <summary>
    /// Two 32-bit fields in this order, 8 bytes in all, matching the buffer size that OnCarbonEvent
    /// passes to GetEventParameter.
    /// </summary>
    private struct EventHotKeyId
    {
        public uint Signature;
        public uint Id;
    }

    private struct EventTypeSpec
    {
        public uint EventClass;
        public uint EventKind;
    }

    // ---- CoreGraphics event tap ----

    [DllImport(CoreGraphics)]
    private static extern nint CGEventTapCreate(uint tap, uint place, uint options, ulong events, TapProc callback, nint userInfo);

    [DllImport(CoreGraphics)]
    private static extern void CGEventTapEnable(nint tap, bool enable);

    [DllImport(CoreGraphics)]
    private static extern long CGEventGetIntegerValueField(nint eventRef, uint field);

    [DllImport(CoreGraphics)]
    private static extern ulong CGEventGetFlags(nint eventRef);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint TapProc(nint proxy, int type, nint eventRef, nint userInfo);

    // ---- CoreFoundation run loop ----

    [DllImport(CoreFoundation)]
    private static extern nint CFMachPortCreateRunLoopSource(nint allocator, nint port, nint order);

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopAddSource(nint loop, nint source, nint mode);

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopRemoveSource(nint loop, nint source, nint mode);

    [DllImport(CoreFoundation)]
    private static extern nint CFRunLoopTimerCreate(nint allocator, double fireDate, double interval, uint flags, nint order, TimerProc callback, nint context);

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopAddTimer(nint loop, nint timer, nint mode);

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopRun();

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopStop(nint loop);

    [DllImport(CoreFoundation)]
    private static extern nint CFRunLoopGetCurrent();

    [DllImport(CoreFoundation)]
    private static extern void CFRunLoopWakeUp(nint loop);

    [DllImport(CoreFoundation)]
    private static extern double CFAbsoluteTimeGetCurrent();

    [DllImport(CoreFoundation)]
    private static extern nint CFStringCreateWithCString(
        nint allocator, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint encoding);

    [DllImport(CoreFoundation)]
    private static extern void CFRelease(nint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void TimerProc(nint timer, nint info);
}
