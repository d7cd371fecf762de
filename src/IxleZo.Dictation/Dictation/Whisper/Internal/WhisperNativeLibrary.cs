/*
 * Loads the bundled Whisper native libraries on Linux before they are used. EnsureLoaded finds
 * runtimes/<rid> under the app base directory and binds dlopen and dlerror from libdl once. It
 * then opens each library in LoadOrder with global symbol visibility. On other operating systems
 * it returns at once. A lock and a ready flag make the work run once, after the first fully
 * successful pass; a failed pass throws and leaves the flag clear, so the next call starts over.
 */
using System.Runtime.InteropServices;
using IxleZo.Dictation.Diagnostics;

namespace Dictation.Whisper.Internal;

/// <summary>
/// Linux loader shim for Whisper.
///
/// Opens each native library of the Linux runtime directory with RTLD_NOW | RTLD_GLOBAL, in
/// dependency order, so later libraries can resolve the symbols of earlier ones. Other platforms
/// resolve the library through the ordinary probe.
/// </summary>
internal static class WhisperNativeLibrary
{
    /// <summary>
    /// Each library is opened after the ones it links against, so their symbols are already global
    /// when it is opened.
    /// </summary>
    private static readonly string[] LoadOrder =
    [
        "libggml-base-whisper.so",
        "libggml-cpu-whisper.so",
        "libggml-blas-whisper.so",
        "libggml-whisper.so",
        "libwhisper.so"
    ];

    /// <summary>
    /// Every LoadOrder entry except the BLAS library. A missing required file throws; a missing
    /// BLAS file is skipped.
    /// </summary>
    private static readonly string[] Required =
    [
        "libggml-base-whisper.so",
        "libggml-cpu-whisper.so",
        "libggml-whisper.so",
        "libwhisper.so"
    ];

    private static readonly object Gate = new();
    private static bool _ready;
    private static IntPtr _libdl;
    private static Dlopen? _dlopen;
    private static Dlerror? _dlerror;

    public static void EnsureLoaded()
    {
        if (!OperatingSystem.IsLinux())
            return;

        lock (Gate)
        {
            if (_ready)
                return;

            var dir = FindLinuxRuntimeDirectory();
            if (dir is null)
                throw new FileNotFoundException(
                    $"libwhisper.so was not found under {AppContext.BaseDirectory}runtimes.");

            EnsureDlopen();
            foreach (var name in LoadOrder)
            {
                var path = Path.Combine(dir, name);
                if (!File.Exists(path))
                {
                    if (Required.Contains(name))
                        throw new FileNotFoundException("Whisper native library was not found.", path);
                    continue;
                }

                OpenGlobal(path);
            }

            DictationFileLog.Info("Dictation: whisper native library loaded from {0}", dir);
            // Set only after every open has succeeded. Any throw above leaves it false.
            _ready = true;
        }
    }

    private static string? FindLinuxRuntimeDirectory()
    {
        // Only these three architectures map to a runtime directory; for example, X64 gives
        // <base>/runtimes/linux-x64. Any other architecture returns null, and EnsureLoaded then
        // throws FileNotFoundException.
        var rid = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "linux-x64",
            Architecture.Arm64 => "linux-arm64",
            Architecture.Arm => "linux-arm",
            _ => null
        };
        if (rid is null)
            return null;

        var dir = Path.Combine(AppContext.BaseDirectory, "runtimes", rid);
        // The directory counts only if libwhisper.so is present in it.
        return File.Exists(Path.Combine(dir, "libwhisper.so")) ? dir : null;
    }

    private static void EnsureDlopen()
    {
        // Bound at most once per process, and the libdl handle stays in _libdl without being
        // released here.
        if (_dlopen is not null)
            return;

        _libdl = NativeLibrary.Load("libdl.so.2");
        _dlopen = Marshal.GetDelegateForFunctionPointer<Dlopen>(NativeLibrary.GetExport(_libdl, "dlopen"));
        _dlerror = Marshal.GetDelegateForFunctionPointer<Dlerror>(NativeLibrary.GetExport(_libdl, "dlerror"));
    }

    // RTLD_NOW | RTLD_GLOBAL
    private const int RtldNow = 2;
    private const int RtldGlobal = 0x100;

    private static void OpenGlobal(string path)
    {
        // Clear any stale error first so dlerror() reflects this open only.
        _dlerror!();
        var handle = _dlopen!(path, RtldNow | RtldGlobal);
        if (handle != IntPtr.Zero)
            return;

        // dlerror returns null when no error is pending, hence the fallback text. When the error
        // text mentions libgomp, an install hint is added to the exception.
        var error = Marshal.PtrToStringAnsi(_dlerror!()) ?? "unknown error";
        var hint = error.Contains("libgomp", StringComparison.Ordinal)
            ? " Install the OpenMP runtime: sudo apt install libgomp1."
            : "";
        throw new InvalidOperationException($"Failed to load '{path}': {error}.{hint}");
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr Dlopen(string filename, int flags);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr Dlerror();
}
