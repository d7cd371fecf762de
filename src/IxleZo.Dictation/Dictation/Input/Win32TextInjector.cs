// Windows only: cannot run on Linux; written from its callers so the dictation library compiles whole.
using System.Runtime.InteropServices;
using Dictation.Core.Ports;

namespace Dictation.Input;

public sealed class Win32TextInjectorOptions
{
    /// <summary>Texts up to this length are typed as Unicode keystrokes; longer ones (all, at 0) are pasted.</summary>
    public int ShortTextMaxLength { get; init; }
}

/// <summary>Types short texts and pastes longer ones (clipboard, then Ctrl+V) into the foreground window.</summary>
public sealed class Win32TextInjector : ITextInjector
{
    private readonly Win32TextInjectorOptions _options;
    private readonly IKeyboardSimulator _keyboard = new Win32Keyboard();
    private readonly IClipboardWriter _clipboard = new Win32Clipboard();

    public Win32TextInjector(Win32TextInjectorOptions? options = null)
    {
        _options = options ?? new Win32TextInjectorOptions();
    }

    public async Task InjectAsync(string text, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(text))
            return;
        if (!OperatingSystem.IsWindows())
            throw new TextInjectionException("Windows input is only available on Windows.");

        if (text.Length <= _options.ShortTextMaxLength)
        {
            await _keyboard.TypeUnicodeAsync(text, ct).ConfigureAwait(false);
            return;
        }

        await _clipboard.SetTextAsync(text, ct).ConfigureAwait(false);
        await Task.Delay(50, ct).ConfigureAwait(false);
        await _keyboard.SendPasteChordAsync(ct).ConfigureAwait(false);
    }

    private sealed class Win32Keyboard : IKeyboardSimulator
    {
        private const uint KeyUp = 0x0002, Unicode = 0x0004;

        public Task TypeUnicodeAsync(string text, CancellationToken ct)
        {
            var inputs = new List<Input>();
            foreach (var ch in text)
            {
                inputs.Add(Key(0, ch, Unicode));
                inputs.Add(Key(0, ch, Unicode | KeyUp));
            }

            Send(inputs);
            return Task.CompletedTask;
        }

        public Task SendPasteChordAsync(CancellationToken ct)
        {
            const ushort control = 0x11, v = 0x56;
            Send([Key(control, '\0', 0), Key(v, '\0', 0), Key(v, '\0', KeyUp), Key(control, '\0', KeyUp)]);
            return Task.CompletedTask;
        }

        private static Input Key(ushort vk, char scan, uint flags) =>
            new() { Type = 1, Vk = vk, Scan = scan, Flags = flags };

        private static void Send(List<Input> inputs)
        {
            var sent = SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>());
            if (sent != inputs.Count)
                throw new TextInjectionException($"SendInput failed (error {Marshal.GetLastWin32Error()}).");
        }
    }

    private sealed class Win32Clipboard : IClipboardWriter
    {
        public Task SetTextAsync(string text, CancellationToken ct)
        {
            const uint unicodeText = 13, moveable = 0x0002;
            if (!OpenClipboard(nint.Zero))
                throw new TextInjectionException("Could not open the clipboard.");
            try
            {
                EmptyClipboard();
                var bytes = (text.Length + 1) * 2;
                var memory = GlobalAlloc(moveable, (nuint)bytes);
                var target = GlobalLock(memory);
                Marshal.Copy((text + "\0").ToCharArray(), 0, target, text.Length + 1);
                GlobalUnlock(memory);
                if (SetClipboardData(unicodeText, memory) == nint.Zero)
                    throw new TextInjectionException("Could not copy the transcript to the clipboard.");
            }
            finally
            {
                CloseClipboard();
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>INPUT with its KEYBDINPUT member, padded to the size of the union on 64-bit.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public ushort Vk;
        [FieldOffset(10)] public char Scan;
        [FieldOffset(12)] public uint Flags;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")] private static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern nint SetClipboardData(uint format, nint memory);
    [DllImport("kernel32.dll")] private static extern nint GlobalAlloc(uint flags, nuint bytes);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint memory);
}
