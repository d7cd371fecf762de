/*
 * Chooses the platform builder at runtime, testing Windows, then macOS, then Linux, and returns
 * the first match's bundle. Any other operating system gets an unavailable bundle and a logged
 * warning instead of an exception.
 */
using System;
using Dictation.Core.Ports;
using Dictation.Core.Services;
using DictationUiLib.Hosting;
using LorveTor.Core.Settings;

namespace DictationUiLib.Services;

/// <summary>
/// Wires the production dictation stack for the current platform (PTT + focus injection).
/// </summary>
internal static class PlatformDictationBackend
{
    public static DictationBackendBundle Create(
        DictationSettings settings,
        IDictationExperimentHost? host)
    {
        // A null host is replaced here, so the platform builders' own null checks on host never
        // fail when reached through this method.
        host ??= new DefaultDictationExperimentHost();
        // Process and config diagnostics are logged before dispatch, so they are written even when
        // no platform matches.
        DictationDiagnostics.LogProcessContext("backend-create");
        DictationDiagnostics.LogConfig(settings, "backend-create");

        if (OperatingSystem.IsWindows())
        {
            DictationUiLog.Info("Dictation backend factory: Windows");
            return WindowsDictationBackend.Create(settings, host);
        }

        if (OperatingSystem.IsMacOS())
        {
            DictationUiLog.Info("Dictation backend factory: macOS");
            return MacDictationBackend.Create(settings, host);
        }

        if (OperatingSystem.IsLinux())
        {
            DictationUiLog.Info("Dictation backend factory: Linux");
            return LinuxDictationBackend.Create(settings, host);
        }

        DictationUiLog.Warning("Dictation backend factory: unavailable on this operating system");
        return UnavailableDictationBackend.Create();
    }
}
