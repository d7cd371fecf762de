/*
 * Keeps the push-to-talk, send-problem and capture handlers and their chords behind one lock, and
 * turns hotkey events into handler calls. The Bind methods store a handler and its chord. The On*
 * methods and RequestStop copy the handler under the lock and work out the key state there, then
 * start the handler on the thread pool through Task.Run rather than running it inline.
 * Push-to-talk must be cleared before it can be bound again, while the other two bindings are
 * simply replaced. Handler failures are logged and swallowed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using IxleZo.Dictation.Diagnostics;

namespace LorveTor.Core.Hotkeys;

/// <summary>
/// Push-to-talk, send-problem and capture hotkey bindings.
/// </summary>
internal sealed class HotkeyBindingState
{
    /// <summary>
    /// Guards every field below; each member reads or writes them only inside this lock.
    /// </summary>
    private readonly object _gate = new();
    private Func<bool, CancellationToken, Task>? _pushToTalk;
    private Func<CancellationToken, Task>? _sendProblem;
    private Func<CancellationToken, Task>? _capture;
    private string? _pushToTalkChord;
    private string? _sendProblemChord;
    private string? _captureChord;
    /// <summary>
    /// Only "hold", in any case, selects hold behaviour in OnLowLevel and RequestStop, and any
    /// other value acts as toggle. ClearPushToTalk leaves this value unchanged.
    /// </summary>
    private string _mode = "toggle";
    /// <summary>
    /// Current toggle state. It is reset to false whenever push-to-talk is bound or cleared, so a
    /// new binding starts released.
    /// </summary>
    private bool _toggleActive;

    public bool IsPushToTalkRegistered
    {
        get
        {
            lock (_gate)
                return _pushToTalkChord is not null;
        }
    }

    public string? PushToTalkChord
    {
        get
        {
            lock (_gate)
                return _pushToTalkChord;
        }
    }

    public string? SendProblemChord
    {
        get
        {
            lock (_gate)
                return _sendProblemChord;
        }
    }

    public string? CaptureChord
    {
        get
        {
            lock (_gate)
                return _captureChord;
        }
    }

    public void BindPushToTalk(string chord, string mode, Func<bool, CancellationToken, Task> handler)
    {
        lock (_gate)
        {
            // Binding again without calling ClearPushToTalk first throws, so a second push-to-talk
            // chord cannot silently replace the first.
            if (_pushToTalkChord is not null)
                throw new HotkeyRegistrationException("A push-to-talk hotkey is already registered.");

            _pushToTalk = handler;
            _pushToTalkChord = chord;
            _mode = mode;
            _toggleActive = false;
        }
    }

    public void ClearPushToTalk()
    {
        lock (_gate)
        {
            _pushToTalk = null;
            _pushToTalkChord = null;
            _toggleActive = false;
        }
    }

    public void BindSendProblem(string chord, Func<CancellationToken, Task> handler)
    {
        lock (_gate)
        {
            _sendProblem = handler;
            _sendProblemChord = chord;
        }
    }

    public void ClearSendProblem()
    {
        lock (_gate)
        {
            _sendProblem = null;
            _sendProblemChord = null;
        }
    }

    public void BindCapture(string chord, Func<CancellationToken, Task> handler)
    {
        lock (_gate)
        {
            _capture = handler;
            _captureChord = chord;
        }
    }

    public void ClearCapture()
    {
        lock (_gate)
        {
            _capture = null;
            _captureChord = null;
        }
    }

    /// <summary>
    /// Flips the toggle on every press, whatever the mode, because this path reports presses only:
    /// the first press sends keyDown true and the second sends false.
    /// </summary>
    public void OnSystemHotkeyPressed()
    {
        Func<bool, CancellationToken, Task>? handler;
        bool keyDown;
        lock (_gate)
        {
            handler = _pushToTalk;
            if (handler is null)
                return;

            _toggleActive = !_toggleActive;
            keyDown = _toggleActive;
        }

        Dispatch(handler, keyDown);
    }

    /// <summary>
    /// In hold mode a press sends keyDown true and a release sends false. In toggle mode releases
    /// are ignored and each press flips the state, as in OnSystemHotkeyPressed.
    /// </summary>
    public void OnLowLevel(bool pressed)
    {
        Func<bool, CancellationToken, Task>? handler;
        bool keyDown;
        lock (_gate)
        {
            handler = _pushToTalk;
            if (handler is null)
                return;

            if (string.Equals(_mode, "hold", StringComparison.OrdinalIgnoreCase))
            {
                keyDown = pressed;
            }
            else
            {
                if (!pressed)
                    return;

                _toggleActive = !_toggleActive;
                keyDown = _toggleActive;
            }
        }

        Dispatch(handler, keyDown);
    }

    /// <summary>Signals push-to-talk release in hold mode or while a toggle is active.</summary>
    public Task RequestStop()
    {
        Func<bool, CancellationToken, Task>? handler;
        lock (_gate)
        {
            handler = _pushToTalk;
            if (handler is null)
                return Task.CompletedTask;

            // In hold mode a release is sent even if the key is not currently down.
            if (string.Equals(_mode, "hold", StringComparison.OrdinalIgnoreCase))
                return Dispatch(handler, keyDown: false);

            // In toggle mode a release is sent only while the toggle is on. The state is cleared
            // first, so the next press sends keyDown true again.
            if (_toggleActive)
            {
                _toggleActive = false;
                return Dispatch(handler, keyDown: false);
            }
        }

        // The toggle is already off, so there is nothing to stop.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The handler is read under the lock and invoked outside it; an unbound action does nothing.
    /// </summary>
    public void OnSendProblem()
    {
        DispatchAction(CopySendProblem());
    }

    public void OnCapture()
    {
        DispatchAction(CopyCapture());
    }

    private Func<CancellationToken, Task>? CopySendProblem()
    {
        lock (_gate)
            return _sendProblem;
    }

    private Func<CancellationToken, Task>? CopyCapture()
    {
        lock (_gate)
            return _capture;
    }

    /// <summary>
    /// Runs the handler on the thread pool with no cancellation. Exceptions are logged instead of
    /// faulting the returned task, which RequestStop hands back to its callers to await.
    /// </summary>
    private static Task Dispatch(
        Func<bool, CancellationToken, Task> handler,
        bool keyDown) =>
        Task.Run(async () =>
        {
            try
            {
                await handler(keyDown, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DictationFileLog.Warning("Hotkey service: PTT handler failed keyDown={0}: {1}", keyDown, ex.Message);
            }
        });

    private static void DispatchAction(Func<CancellationToken, Task>? handler)
    {
        if (handler is null)
            return;

        // The task is discarded, so failures show up only in the log.
        _ = Task.Run(async () =>
        {
            try
            {
                await handler(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                DictationFileLog.Warning("Hotkey service: hotkey handler failed: {0}", ex.Message);
            }
        });
    }
}
