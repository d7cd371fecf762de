using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using LorveTor.Core.Settings;

namespace DictationUiLib.Services;

public static class DictationDiagnostics
{
    public static void LogProcessContext(string reason)
    {
        var entryAssembly = Assembly.GetEntryAssembly();
        var informational = entryAssembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var fileVersion = TryGetFileVersion(entryAssembly?.Location);
        var display = FirstNonEmpty(informational, fileVersion, entryAssembly?.GetName().Version?.ToString()) ?? "(unknown)";

        string? processPath = null;
        try
        {
            processPath = Environment.ProcessPath;
        }
        catch
        {
            processPath = null;
        }

#if WINDOWS
        var isWindows = true;
#else
        var isWindows = false;
#endif
#if MACOS
        var isMac = true;
#else
        var isMac = false;
#endif
#if LINUX
        var isLinux = true;
#else
        var isLinux = false;
#endif

        DictationUiLog.Info(
            "Dictation diagnostics: {0} version={1} processPath={2} baseDir={3} os={4} arch={5} WINDOWS={6} MACOS={7} LINUX={8} rid={9}",
            reason,
            display,
            processPath ?? "(null)",
            AppContext.BaseDirectory,
            RuntimeInformation.OSDescription,
            RuntimeInformation.OSArchitecture,
            isWindows ? "yes" : "no",
            isMac ? "yes" : "no",
            isLinux ? "yes" : "no",
            RuntimeInformation.RuntimeIdentifier);
    }

    public static void LogConfig(DictationSettings settings, string reason)
    {
        ArgumentNullException.ThrowIfNull(settings);

        DictationUiLog.Info(
            "Dictation config: {0} enabled={1} pttKey={2} mode={3} capture={4} mic={5} lang={6} tier={7} model={8}",
            reason,
            settings.Enabled,
            settings.PushToTalkKey,
            settings.PushToTalkMode,
            settings.PushToTalkCaptureMethod,
            string.IsNullOrWhiteSpace(settings.MicrophoneDeviceId) ? "(default)" : settings.MicrophoneDeviceId,
            settings.BaseLanguage,
            settings.WhisperModelTier,
            settings.WhisperModel);
    }

    private static string? TryGetFileVersion(string? assemblyPath)
    {
        if (string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath))
        {
            return null;
        }

        try
        {
            return FileVersionInfo.GetVersionInfo(assemblyPath).ProductVersion;
        }
        catch
        {
            return null;
        }
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}
