using LorveTor.Core.Abstractions;
using IxleZo.Dictation.Diagnostics;
using LorveTor.Core.Repositories;
using LorveTor.Core.Settings;
using System.IO;

namespace IxleZo.Dictation;

/// <summary>
/// The dictation client's native services: hotkeys pick the implementation for the running OS,
/// and backends, coordinators and model repositories are created here.
/// </summary>
public static class DictationRuntime
{
    public static bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    /// <summary>
    /// Points the file log and the Whisper model cache at the per-user app data directory. Call
    /// once at startup, after that directory exists.
    /// </summary>
    public static void ConfigurePaths(string appDataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataDirectory);
        DictationFileLog.Directory = Path.Combine(appDataDirectory, "logs");
        WhisperGgmlModelRepository.DefaultCacheRoot = Path.Combine(appDataDirectory, "whisper", "models");
    }

    public static DictationUiLib.Services.DictationBackendBundle CreateBackend(DictationSettings settings) =>
        DictationUiLib.Services.DictationBackendFactory.Create(settings, null);

    /// <summary>
    /// Creates the production coordinator over the given dictation service and focus injector.
    /// </summary>
    public static DictationUiLib.Services.DictationProductionCoordinator CreateCoordinator(Func<global::Dictation.Core.Ports.IDictationService> getService, Func<global::Dictation.Core.Ports.ITextInjector> getFocusInjector)
        => new(getService, getFocusInjector);

    public static IHotkeyService CreateHotkeyService()
    {
        if (OperatingSystem.IsWindows())
            return new LorveTor.Hotkeys.Windows.WindowsHotkeyService();
        if (OperatingSystem.IsMacOS())
            return new LorveTor.Hotkeys.MacOs.MacOsHotkeyService();
        if (OperatingSystem.IsLinux())
            return new LorveTor.Hotkeys.Linux.LinuxHotkeyService();
        return new UnavailableHotkeyService();
    }

    /// <summary>
    /// The Whisper-model repository this client reads and manages its downloaded-model cache
    /// through.
    /// </summary>
    public static IModelRepository CreateModelRepository() => WhisperGgmlModelRepository.CreateDefault(null);

    /// <summary>Hotkeys are not available on this platform.</summary>
    private sealed class UnavailableHotkeyService : IHotkeyService
    {
        public bool IsPushToTalkRegistered => false;
        public string? RegisteredPushToTalkChord => null;

        public Task RegisterSendProblemHotkeyAsync(string chord, Func<CancellationToken, Task> handler, CancellationToken ct = default) => Task.CompletedTask;
        public Task RegisterPushToTalkHotkeyAsync(string chord, Func<bool, CancellationToken, Task> handler, LorveTor.Core.Hotkeys.PushToTalkHotkeyOptions? options = null, CancellationToken ct = default) => Task.CompletedTask;
        public Task UnregisterPushToTalkHotkeyAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task RequestStopPushToTalk() => Task.CompletedTask;
        public Task UnregisterSendProblemHotkeyAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task RegisterCaptureHotkeyAsync(string chord, Func<CancellationToken, Task> handler, CancellationToken ct = default) => Task.CompletedTask;
        public Task UnregisterCaptureHotkeyAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task UnregisterAllAsync(CancellationToken ct = default) => Task.CompletedTask;
    }
}
