// Windows only: cannot run on Linux; written from its callers so the dictation library compiles whole.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using LorveTor.Core.Hotkeys;

namespace LorveTor.Hotkeys.Windows.Internal;

/// <summary>
/// RegisterHotKey on a dedicated thread that pumps its own message queue; each WM_HOTKEY runs the
/// action registered under its id on the thread pool.
/// </summary>
internal sealed class Win32HotkeyMessageWindow : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private readonly BlockingCollection<Action> _commands = new();
    private readonly Dictionary<int, Action> _actions = new();
    private readonly Thread _thread;
    private volatile bool _stop;
    private int _nextId = 0x0100;

    public Win32HotkeyMessageWindow()
    {
        _thread = new Thread(Pump) { IsBackground = true, Name = "Dictation Win32 Hotkeys" };
        _thread.Start();
    }

    public int Register(HotkeyChord chord, Action onPressed)
    {
        var id = Interlocked.Increment(ref _nextId);
        var vk = VirtualKeyMapper.ToVirtualKey(chord.Key);
        var modifiers = VirtualKeyMapper.ToModifiers(chord) | ModNoRepeat;
        Run(() =>
        {
            if (!RegisterHotKey(nint.Zero, id, modifiers, vk))
                throw new HotkeyRegistrationException(
                    $"Could not register {chord.Display} (error {Marshal.GetLastWin32Error()}). Another application may own that shortcut.");
            _actions[id] = onPressed;
        });
        return id;
    }

    public void Unregister(int id)
    {
        if (id == 0 || _stop)
            return;
        Run(() =>
        {
            if (_actions.Remove(id))
                UnregisterHotKey(nint.Zero, id);
        });
    }

    public void Dispose()
    {
        if (_stop)
            return;
        Run(() =>
        {
            foreach (var id in _actions.Keys)
                UnregisterHotKey(nint.Zero, id);
            _actions.Clear();
            _stop = true;
        });
        _thread.Join(TimeSpan.FromSeconds(2));
    }

    private void Run(Action action)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _commands.Add(() =>
        {
            try { action(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    private void Pump()
    {
        while (!_stop)
        {
            while (_commands.TryTake(out var command))
                command();
            while (PeekMessage(out var msg, nint.Zero, 0, 0, 1 /* PM_REMOVE */))
            {
                if (msg.Message == WmHotkey && _actions.TryGetValue((int)msg.WParam, out var action))
                    ThreadPool.QueueUserWorkItem(_ => action());
            }

            Thread.Sleep(10);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Win32Message msg, nint hWnd, uint filterMin, uint filterMax, uint remove);
}

/// <summary>The user32 MSG structure.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Win32Message
{
    public nint Hwnd;
    public uint Message;
    public nint WParam;
    public nint LParam;
    public uint Time;
    public int X, Y;
}
