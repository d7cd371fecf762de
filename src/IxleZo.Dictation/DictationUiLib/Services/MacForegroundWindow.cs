// macOS only: cannot run on Linux; written from its callers so the dictation library compiles whole.
using Dictation.Input;

namespace DictationUiLib.Services;

/// <summary>The frontmost application (by pid) and re-activating it.</summary>
internal static class MacForegroundWindow
{
    public static DictationFocusTarget Capture()
    {
        var pid = MacObjC.FrontmostPid();
        return pid > 0 ? new DictationFocusTarget(nint.Zero, pid, $"{MacObjC.FrontmostName()} (pid {pid})") : default;
    }

    public static bool TryActivate(int pid) => pid > 0 && MacObjC.Activate(pid);
}
