// Windows only: cannot run on Linux; written from its callers so the dictation library compiles whole.
using System.Runtime.InteropServices;
using LorveTor.Core.Hotkeys;

namespace LorveTor.Hotkeys.Windows.Internal;

/// <summary>
/// WH_KEYBOARD_LL hook on its own message-loop thread; reports each change of the watched
/// chord's pressed state (true on press, false on release).
/// </summary>
internal sealed class Win32LowLevelKeyboardHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const uint WmQuit = 0x0012;
    private readonly HookProc _proc;
    private HotkeyChord? _chord;
    private Action<bool>? _onChanged;
    private bool _pressed;
    private Thread? _thread;
    private uint _threadId;

    public Win32LowLevelKeyboardHook()
    {
        _proc = OnKey;
    }

    public void Register(HotkeyChord chord, Action<bool> onChanged)
    {
        _chord = chord;
        _onChanged = onChanged;
        _pressed = false;
        if (_thread is not null)
            return;

        var ready = new ManualResetEventSlim();
        Exception? error = null;
        _thread = new Thread(() =>
        {
            _threadId = GetCurrentThreadId();
            var hook = SetWindowsHookEx(WhKeyboardLl, _proc, GetModuleHandle(null), 0);
            if (hook == nint.Zero)
                error = new HotkeyRegistrationException($"Could not install the keyboard hook (error {Marshal.GetLastWin32Error()}).");
            ready.Set();
            if (hook == nint.Zero)
                return;
            while (GetMessage(out _, nint.Zero, 0, 0) > 0)
            {
            }

            UnhookWindowsHookEx(hook);
        }) { IsBackground = true, Name = "Dictation Win32 Keyboard Hook" };
        _thread.Start();
        ready.Wait();
        if (error is not null)
        {
            _thread = null;
            throw error;
        }
    }

    public void Unregister()
    {
        _chord = null;
        _onChanged = null;
        _pressed = false;
    }

    public void Dispose()
    {
        Unregister();
        if (_thread is null)
            return;
        PostThreadMessage(_threadId, WmQuit, nint.Zero, nint.Zero);
        _thread.Join(TimeSpan.FromSeconds(2));
        _thread = null;
    }

    private nint OnKey(int code, nint wParam, nint lParam)
    {
        var chord = _chord;
        if (code >= 0 && chord is not null)
        {
            var vk = (uint)Marshal.ReadInt32(lParam);
            var message = (int)wParam;
            var isDown = message is 0x0100 or 0x0104; // WM_KEYDOWN, WM_SYSKEYDOWN
            var pressed = ChordStateEvaluator.IsChordPressed(chord, vk, isDown);
            if (pressed != _pressed)
            {
                _pressed = pressed;
                var onChanged = _onChanged;
                ThreadPool.QueueUserWorkItem(_ => onChanged?.Invoke(pressed));
            }
        }

        return CallNextHookEx(nint.Zero, code, wParam, lParam);
    }

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, HookProc proc, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out Win32Message msg, nint hWnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}

/// <summary>user32 key-state query used by <see cref="ChordStateEvaluator"/>.</summary>
internal static class NativeLowLevelKeyboard
{
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int virtualKey);
}
