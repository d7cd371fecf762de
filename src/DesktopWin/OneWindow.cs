/*
 * The one-window lock where a named mutex does not reach other processes (Mono on Linux keeps
 * named mutexes inside one process): an exclusive flock on a file in the data folder, held until
 * this process ends. On Windows the named mutex in Program does the job and this always agrees.
 */
using System.Runtime.InteropServices;

namespace DesktopWin;

internal static class OneWindow
{
    static FileStream? held;

    [DllImport("libc", SetLastError = true)]
    static extern int flock(int fd, int operation);
    const int LOCK_EX = 2, LOCK_NB = 4;

    /// <summary>True when this process holds (or now takes) the lock named by the file; false when another process holds it.</summary>
    public static bool Take(string file)
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) return true;
        if (held != null) return true;
        var fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        if (flock((int)fs.SafeFileHandle.DangerousGetHandle(), LOCK_EX | LOCK_NB) != 0) { fs.Dispose(); return false; }
        held = fs;
        return true;
    }
}
