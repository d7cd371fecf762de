/*
 * The shell's one dictation front: it owns the dictation settings (kept as JSON in the app data
 * folder), registers the push-to-talk hotkey while dictation is on, and hands each press to the
 * production coordinator over a backend made from the current settings. A press while Settings has
 * focus does not listen: it warns and brings Settings forward. The model the settings name is
 * downloaded when dictation is turned on, or when asked, with its progress reported here.
 * Events may fire off the UI thread.
 */
using System.IO;
using System.Text.Json;
using DictationUiLib.Services;
using IxleZo.Dictation;
using LorveTor.Core.Abstractions;
using LorveTor.Core.Hotkeys;
using LorveTor.Core.Settings;

namespace IxleZo.Services;

public sealed class DictationController
{
    public const string SettingsFileName = "dictation-settings.json";

    private readonly string _settingsPath;
    private readonly IHotkeyService _hotkeys;
    private readonly IModelRepository _models;
    private readonly DictationProductionCoordinator _coordinator;
    private readonly SemaphoreSlim _applyGate = new(1, 1);
    private readonly object _backendGate = new();
    private DictationBackendBundle? _backend;
    private CancellationTokenSource? _downloadCts;
    private string? _modelDownloadMessage;
    private bool _settingsFocused;

    public DictationController(string appDataDirectory)
    {
        _settingsPath = Path.Combine(appDataDirectory, SettingsFileName);
        Settings = Load(_settingsPath);
        _hotkeys = DictationRuntime.CreateHotkeyService();
        _models = DictationRuntime.CreateModelRepository();
        _coordinator = DictationRuntime.CreateCoordinator(() => Backend().Service, () => Backend().FocusInjector);
        _coordinator.StatusChanged += message =>
        {
            StatusMessage = message;
            Changed?.Invoke(this, EventArgs.Empty);
        };
        _coordinator.ListeningChanged += listening =>
        {
            IsListening = listening;
            ListeningChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? ListeningChanged;
    public event EventHandler? Changed;
    public event EventHandler? DownloadProgressChanged;

    /// <summary>Brings the Settings window forward; the shell sets it.</summary>
    public Action? FocusSettings { get; set; }

    public DictationSettings Settings { get; private set; }
    public bool IsEnabled => Settings.Enabled;
    public bool IsListening { get; private set; }
    public string? StatusMessage { get; private set; }
    public bool IsModelDownloading { get; private set; }
    /// <summary>Dropped once the model file is there, however it came (a press fetches it too).</summary>
    public string? ModelDownloadMessage
    {
        get => IsModelDownloading || !File.Exists(_models.ResolveModelPath(Settings.WhisperModel)) ? _modelDownloadMessage : null;
        private set => _modelDownloadMessage = value;
    }
    public double ModelDownloadFraction { get; private set; }

    /// <summary>Registers the hotkey when the stored settings have dictation on.</summary>
    public Task StartAsync() => IsEnabled ? ApplyAsync(Settings) : Task.CompletedTask;

    /// <summary>Drops the hotkey without changing the settings (while nobody is signed in).</summary>
    public async Task SuspendAsync()
    {
        try
        {
            await _hotkeys.UnregisterPushToTalkHotkeyAsync();
        }
        catch (Exception)
        {
            // Nothing was registered.
        }
    }

    public async void SetEnabled(bool enabled)
    {
        if (enabled == IsEnabled) return;
        var next = Copy(Settings);
        next.Enabled = enabled;
        await ApplyAsync(next);
    }

    public async Task ApplyAsync(DictationSettings settings)
    {
        await _applyGate.WaitAsync();
        try
        {
            WhisperModelCatalog.SyncResolvedModel(settings);
            var previous = Settings;
            Settings = settings;
            Save();
            if (previous.WhisperModel != settings.WhisperModel || previous.MicrophoneDeviceId != settings.MicrophoneDeviceId ||
                previous.BaseLanguage != settings.BaseLanguage)
                await DropBackendAsync();

            try
            {
                await _hotkeys.UnregisterPushToTalkHotkeyAsync();
                if (!settings.Enabled)
                {
                    StatusMessage = "Dictation is off.";
                    return;
                }

                await _hotkeys.RegisterPushToTalkHotkeyAsync(settings.PushToTalkKey, OnPushToTalkAsync,
                    new PushToTalkHotkeyOptions { Mode = settings.PushToTalkMode, CaptureMethod = settings.PushToTalkCaptureMethod });
                _coordinator.StopHint = settings.PushToTalkKey;
                StatusMessage = $"Dictation is on — press {settings.PushToTalkKey} to dictate.";
            }
            catch (Exception ex)
            {
                StatusMessage = settings.Enabled
                    ? "The push-to-talk hotkey could not be registered: " + ex.Message
                    : "Dictation is off.";
            }

            if (settings.Enabled && !File.Exists(_models.ResolveModelPath(settings.WhisperModel)))
                _ = EnsureModelAsync(null);
        }
        finally
        {
            _applyGate.Release();
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetSettingsFocus(bool visible, bool focused) => _settingsFocused = visible && focused;

    public void StopListening() => _ = StopListeningAsync();

    public Task StopListeningAsync() => IsListening ? _hotkeys.RequestStopPushToTalk() : Task.CompletedTask;

    public async Task EnsureModelAsync(IProgress<double>? progress)
    {
        if (IsModelDownloading) return;
        _downloadCts = new CancellationTokenSource();
        IsModelDownloading = true;
        ModelDownloadFraction = 0;
        ModelDownloadMessage = "Downloading Whisper model…";
        DownloadProgressChanged?.Invoke(this, EventArgs.Empty);
        var report = new Progress<double>(fraction =>
        {
            ModelDownloadFraction = fraction;
            ModelDownloadMessage = $"Downloading Whisper model… {(int)Math.Round(fraction * 100)}%";
            progress?.Report(fraction);
            DownloadProgressChanged?.Invoke(this, EventArgs.Empty);
        });
        try
        {
            await _models.EnsureModelAsync(Settings.WhisperModel, report, _downloadCts.Token);
            ModelDownloadFraction = 1;
            ModelDownloadMessage = null;
        }
        catch (OperationCanceledException)
        {
            ModelDownloadMessage = null;
        }
        catch (Exception ex)
        {
            ModelDownloadMessage = "Model download failed: " + ex.Message;
            StatusMessage = ModelDownloadMessage;
        }
        finally
        {
            IsModelDownloading = false;
            DownloadProgressChanged?.Invoke(this, EventArgs.Empty);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Turns dictation off and deletes every cached model file.</summary>
    public async Task RemoveCachedModelsAsync()
    {
        _downloadCts?.Cancel();
        var off = Copy(Settings);
        off.Enabled = false;
        await ApplyAsync(off);
        await DropBackendAsync();
        var deleted = await Task.Run(_models.DeleteAllCachedModels);
        ModelDownloadMessage = null;
        ModelDownloadFraction = 0;
        StatusMessage = $"Deleted {deleted} cached model file(s). Dictation is off.";
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private Task OnPushToTalkAsync(bool keyDown, CancellationToken ct)
    {
        if (keyDown && _settingsFocused)
        {
            FocusSettings?.Invoke();
            return _coordinator.WarnSettingsOpenAsync();
        }

        return _coordinator.OnPushToTalkAsync(keyDown, ct);
    }

    private DictationBackendBundle Backend()
    {
        lock (_backendGate)
            return _backend ??= DictationRuntime.CreateBackend(Copy(Settings));
    }

    private async Task DropBackendAsync()
    {
        DictationBackendBundle? old;
        lock (_backendGate)
        {
            old = _backend;
            _backend = null;
        }

        if (old is not null)
            await old.DisposeAsync();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(Settings));
    }

    private static DictationSettings Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<DictationSettings>(File.ReadAllText(path)) ?? new DictationSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new DictationSettings();
        }
    }

    private static DictationSettings Copy(DictationSettings settings) =>
        JsonSerializer.Deserialize<DictationSettings>(JsonSerializer.Serialize(settings))!;
}
