// Windows only: cannot run on Linux; written from its callers so the dictation library compiles whole.
using System.Runtime.InteropServices;
using System.Text;

namespace DictationUiLib.Services;

/// <summary>The foreground window handle and title, and bringing that window back to the front.</summary>
internal static class Win32ForegroundWindow
{
    public static nint GetHandle() => GetForegroundWindow();

    public static string Describe()
    {
        var handle = GetForegroundWindow();
        var title = new StringBuilder(256);
        GetWindowText(handle, title, title.Capacity);
        return $"hwnd:0x{handle:x} \"{title}\"";
    }

    public static bool TryActivate(nint window) => window != nint.Zero && SetForegroundWindow(window);

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint window, StringBuilder text, int max);
}
