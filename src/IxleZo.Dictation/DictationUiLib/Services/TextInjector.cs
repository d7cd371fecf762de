/*
 * Records which window had focus before dictation and later tries to bring it back, dispatching to
 * a per-OS helper. On Windows the target holds a window handle with a pid of zero, while the macOS
 * and Linux helpers build their own targets. TryRestore uses only the pid on macOS and only the
 * handle on Linux. On other systems Capture returns a default target, which is invalid, so
 * TryRestore returns false without calling any helper.
 */
namespace DictationUiLib.Services;

internal readonly struct DictationFocusTarget
{
    public DictationFocusTarget(nint window, int pid, string? description)
    {
        Window = window;
        Pid = pid;
        Description = description;
    }

    public nint Window { get; }
    public int Pid { get; }
    public string? Description { get; }

    public bool IsValid => Window != nint.Zero || Pid > 0;

    public string Describe() => string.IsNullOrEmpty(Description) ? "(none)" : Description!;
}

internal static class DictationFocus
{
    public static DictationFocusTarget Capture()
    {
        if (OperatingSystem.IsWindows())
        {
            return new DictationFocusTarget(Win32ForegroundWindow.GetHandle(), 0, Win32ForegroundWindow.Describe());
        }

        if (OperatingSystem.IsMacOS())
        {
            return MacForegroundWindow.Capture();
        }

        if (OperatingSystem.IsLinux())
        {
            return LinuxForegroundWindow.Capture();
        }

        return default;
    }

    public static bool TryRestore(DictationFocusTarget target)
    {
        if (!target.IsValid)
        {
            return false;
        }

        if (OperatingSystem.IsWindows())
        {
            return Win32ForegroundWindow.TryActivate(target.Window);
        }

        if (OperatingSystem.IsMacOS())
        {
            return MacForegroundWindow.TryActivate(target.Pid);
        }

        if (OperatingSystem.IsLinux())
        {
            return LinuxForegroundWindow.TryActivate(target.Window);
        }

        return false;
    }
}
