/*
 * Backs the dictation settings window by binding choice lists and status text to a shared
 * dictation controller and an update coordinator. The constructor fills the choice lists, loads
 * the stored settings and then subscribes to the controller and update events. Each later change
 * to a bound selection or the push-to-talk key builds a fresh settings object in Commit and hands
 * it to the controller. Controller events post back to the UI thread, where the view model reloads
 * itself. The `_loading` flag keeps those reloads from being committed back to the controller.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxleZo.Services;
using DictationUiLib.Models;
using DictationUiLib.Services;
using LorveTor.Core.Repositories;
using LorveTor.Core.Settings;

namespace IxleZo.ViewModels;

public sealed partial class DictationSettingsViewModel : ObservableObject
{
    private readonly DictationController _dictation;
    private readonly AppUpdateCoordinator _updates;
    /// <summary>
    /// Starts true so that the values the constructor loads do not reach Commit or SetEnabled. It
    /// is raised again whenever the view model itself rewrites selections.
    /// </summary>
    private bool _loading = true;

    [ObservableProperty]
    private DictationSettingChoice? _selectedPushToTalkMode;

    [ObservableProperty]
    private DictationSettingChoice? _selectedCaptureMethod;

    [ObservableProperty]
    private DictationSettingChoice? _selectedLanguage;

    [ObservableProperty]
    private DictationSettingChoice? _selectedModelTier;

    [ObservableProperty]
    private DictationSettingChoice? _selectedMicrophone;

    /// <summary>
    /// Percentage from 0 to 100, made by multiplying the controller's 0–1 download fraction by 100.
    /// </summary>
    [ObservableProperty]
    private double _modelEnsureProgress;

    [ObservableProperty]
    private bool _isEnsuringModel;

    [ObservableProperty]
    private bool _isDeletingModels;

    [ObservableProperty]
    private bool _dictationEnabled;

    [ObservableProperty]
    private bool _checkForUpdatesOnStartup;

    [ObservableProperty]
    private bool _canUpdate;

    [ObservableProperty]
    private string _pushToTalkKey = string.Empty;

    [ObservableProperty]
    private string _resolvedModel = string.Empty;

    [ObservableProperty]
    private string _resolvedModelExplanation = string.Empty;

    [ObservableProperty]
    private string _modelOnDiskStatus = string.Empty;

    [ObservableProperty]
    private string _resolvedModelPath = string.Empty;

    [ObservableProperty]
    private string _modelCachePath = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _modelEnsureMessage = string.Empty;

    [ObservableProperty]
    private string _updateStatus = string.Empty;

    [ObservableProperty]
    private string _updateActionText = "Check for updates";

    [ObservableProperty]
    private bool _isDeleteModelsConfirmOpen;

    public DictationSettingsViewModel(
        AppIdentity identity,
        DictationController dictation,
        AppUpdateCoordinator updates)
    {
        _dictation = dictation;
        _updates = updates;
        Title = identity.DisplayName;
        VersionText = $"{identity.DisplayName} {AppRuntime.Detect().VersionLabel}";

        PushToTalkModes = new ObservableCollection<DictationSettingChoice>(
            new[]
            {
                new DictationSettingChoice("toggle", "Toggle (press to start/stop)"),
                new DictationSettingChoice("hold", "Hold (press and hold)")
            });

        CaptureMethods = new ObservableCollection<DictationSettingChoice>(
            new[]
            {
                new DictationSettingChoice("systemGlobalHotkey", "Global system hotkey (RegisterHotKey)"),
                new DictationSettingChoice("lowLevel", "Low level (keyboard hook)")
            });

        Languages = new ObservableCollection<DictationSettingChoice>(
            WhisperModelCatalog.Languages.Select(language => new DictationSettingChoice(language.Id, language.Label)));

        ModelTiers = new ObservableCollection<DictationSettingChoice>(
            WhisperModelCatalog.ModelTiers.Select(tier => new DictationSettingChoice(tier.Id, tier.Label)));

        // On macOS devices are never enumerated here. The fixed default choices are used instead.
        if (OperatingSystem.IsMacOS())
        {
            Microphones = new ObservableCollection<DictationSettingChoice>(MicrophoneDeviceChoices.DefaultChoices);
        }
        else
        {
            // If device enumeration throws, the list falls back to the default choices so the
            // window still opens.
            try
            {
                Microphones = new ObservableCollection<DictationSettingChoice>(MicrophoneDeviceChoices.ListDevices());
            }
            catch
            {
                Microphones = new ObservableCollection<DictationSettingChoice>(MicrophoneDeviceChoices.DefaultChoices);
            }
        }

        // Runs while `_loading` is still true, so the change handlers this triggers return early
        // and nothing is written back.
        LoadFrom(dictation.Settings);
        StatusMessage = dictation.StatusMessage ?? string.Empty;
        CheckForUpdatesOnStartup = updates.CheckOnStartup;
        SyncFromUpdates();

        // Controller and updater events may be raised off the UI thread. Post queues each refresh
        // onto the Avalonia UI thread before bound properties are touched.
        _dictation.Changed += (_, _) => Dispatcher.UIThread.Post(RefreshFromController);
        _dictation.DownloadProgressChanged += (_, _) => Dispatcher.UIThread.Post(ApplyDownloadProgress);
        updates.Changed += (_, _) => Dispatcher.UIThread.Post(SyncFromUpdates);
        _loading = false;
    }

    public string Title { get; }

    public string VersionText { get; }

    public ObservableCollection<DictationSettingChoice> PushToTalkModes { get; }

    public ObservableCollection<DictationSettingChoice> CaptureMethods { get; }

    public ObservableCollection<DictationSettingChoice> Languages { get; }

    public ObservableCollection<DictationSettingChoice> ModelTiers { get; }

    public ObservableCollection<DictationSettingChoice> Microphones { get; }

    /// <summary>
    /// False only for the "hold" mode, compared case-insensitively. A null mode or "toggle" gives
    /// true.
    /// </summary>
    public bool IsCaptureEnabled =>
        !string.Equals(SelectedPushToTalkMode?.Id, "hold", StringComparison.OrdinalIgnoreCase);

    [RelayCommand]
    private async Task EnsureModelAsync()
    {
        // Guard against re-entry while a download started here or by the controller is still
        // running.
        if (IsEnsuringModel)
        {
            return;
        }

        IsEnsuringModel = true;
        ModelEnsureProgress = 0;
        try
        {
            // The callback receives a 0–1 fraction. For example, 0.456 becomes 45.6, rounds to 46
            // and shows "Downloading… 46%". Progress<T> runs the callback on the synchronization
            // context captured when it is created.
            var progress = new Progress<double>(value =>
            {
                ModelEnsureProgress = value * 100d;
                var percent = (int)Math.Round(ModelEnsureProgress);
                ModelEnsureMessage = percent >= 100
                    ? "Downloaded 100% — model ready"
                    : $"Downloading… {percent}%";
            });
            await _dictation.EnsureModelAsync(progress);
        }
        finally
        {
            // Runs even if EnsureModelAsync throws, so the busy flag is cleared and the status is
            // recomputed from disk.
            IsEnsuringModel = false;
            RefreshModelStatus();
        }
    }

    [RelayCommand]
    private async Task UpdateActionAsync()
    {
        if (!CanUpdate)
        {
            return;
        }

        // One button serves both actions: it installs when an update is known, otherwise it
        // checks. This matches the UpdateActionText set in SyncFromUpdates.
        if (_updates.UpdateAvailable)
        {
            await _updates.InstallAsync();
            return;
        }

        await _updates.CheckAsync();
    }

    [RelayCommand]
    private void RequestDeleteModels()
    {
        if (IsDeletingModels)
        {
            return;
        }

        // Only opens the confirmation. Deletion happens in RemoveCachedModelsAsync once the user
        // confirms.
        IsDeleteModelsConfirmOpen = true;
    }

    [RelayCommand]
    private void CancelDeleteModels() => IsDeleteModelsConfirmOpen = false;

    [RelayCommand]
    private async Task RemoveCachedModelsAsync()
    {
        if (IsDeletingModels)
        {
            return;
        }

        IsDeleteModelsConfirmOpen = false;
        IsDeletingModels = true;
        ModelEnsureProgress = 0;
        // The same text goes to both status lines because the controller disables dictation while
        // it deletes.
        ModelEnsureMessage = "Disabling Dictation and deleting cached models…";
        StatusMessage = ModelEnsureMessage;
        try
        {
            await _dictation.RemoveCachedModelsAsync();
        }
        finally
        {
            // Cleared in finally so a failed delete does not leave the delete command blocked.
            IsDeletingModels = false;
            RefreshModelStatus();
        }
    }

    public void RefreshMicrophones()
    {
        IReadOnlyList<DictationSettingChoice> choices;
        try
        {
            choices = MicrophoneDeviceChoices.ListDevices();
        }
        catch
        {
            choices = MicrophoneDeviceChoices.DefaultChoices;
        }

        // An empty id means nothing is selected. Find then returns null and the first device is
        // chosen.
        var selectedId = SelectedMicrophone?.Id ?? string.Empty;
        // Clearing and refilling the list can change the selection. With `_loading` set, neither
        // that change nor the reselection below is committed.
        _loading = true;
        Microphones.Clear();
        foreach (var choice in choices)
        {
            Microphones.Add(choice);
        }

        SelectedMicrophone = Find(Microphones, selectedId) ?? Microphones.FirstOrDefault();
        _loading = false;
    }

    private void Commit()
    {
        if (_loading)
        {
            return;
        }

        // Enabled is read from the controller, not from DictationEnabled, because the enabled
        // toggle goes through SetEnabled. Null selections fall back to fixed defaults. A blank key
        // such as "  " becomes the platform default, while " F9 " is trimmed to "F9".
        var settings = new DictationSettings
        {
            Enabled = _dictation.IsEnabled,
            PushToTalkKey = string.IsNullOrWhiteSpace(PushToTalkKey)
                ? HotkeyPlatformDefaults.PushToTalkKey
                : PushToTalkKey.Trim(),
            PushToTalkMode = SelectedPushToTalkMode?.Id ?? "toggle",
            PushToTalkCaptureMethod = SelectedCaptureMethod?.Id ?? "systemGlobalHotkey",
            BaseLanguage = SelectedLanguage?.Id ?? "en",
            WhisperModelTier = SelectedModelTier?.Id ?? "base",
            MicrophoneDeviceId = string.IsNullOrWhiteSpace(SelectedMicrophone?.Id)
                ? null
                : SelectedMicrophone!.Id
        };
        // RefreshResolved reads settings.WhisperModel, so the catalog sync runs first.
        WhisperModelCatalog.SyncResolvedModel(settings);
        RefreshResolved(settings);
        // The returned task is not awaited, so Commit returns before the controller has applied
        // the settings.
        _dictation.ApplyAsync(settings);
    }

    private void RefreshFromController()
    {
        // Reloading under `_loading` keeps the controller's own settings from being committed
        // straight back to it.
        _loading = true;
        LoadFrom(_dictation.Settings);
        _loading = false;
        ApplyDownloadProgress();
        // While dictation is enabled and a download runs, ApplyDownloadProgress owns
        // StatusMessage. Otherwise a non-blank controller message is copied here.
        if (!_dictation.IsEnabled || !_dictation.IsModelDownloading)
        {
            if (!string.IsNullOrWhiteSpace(_dictation.StatusMessage))
            {
                StatusMessage = _dictation.StatusMessage;
            }
        }
    }

    private void ApplyDownloadProgress()
    {
        // Mirrors the controller, so downloads started outside this view also disable the download
        // command.
        IsEnsuringModel = _dictation.IsModelDownloading;
        var message = _dictation.ModelDownloadMessage;

        // Idle with no message means nothing is in progress, so the status is worked out from disk
        // instead.
        if (!_dictation.IsModelDownloading && string.IsNullOrWhiteSpace(message))
        {
            ModelEnsureProgress = 0;
            RefreshModelStatus();
            return;
        }

        ModelEnsureProgress = _dictation.ModelDownloadFraction * 100d;
        if (!string.IsNullOrWhiteSpace(message))
        {
            ModelEnsureMessage = message;
            if (_dictation.IsEnabled)
            {
                StatusMessage = message;
            }
        }
    }

    private void LoadFrom(DictationSettings settings)
    {
        PushToTalkKey = settings.PushToTalkKey;
        DictationEnabled = settings.Enabled;
        SelectedPushToTalkMode = Find(PushToTalkModes, settings.PushToTalkMode);
        SelectedCaptureMethod = Find(CaptureMethods, settings.PushToTalkCaptureMethod);
        SelectedLanguage = Find(Languages, settings.BaseLanguage);
        SelectedModelTier = Find(ModelTiers, settings.WhisperModelTier);
        // If the stored device is no longer listed, the first entry is selected.
        SelectedMicrophone = Find(Microphones, settings.MicrophoneDeviceId ?? string.Empty)
            ?? Microphones.FirstOrDefault();
        RefreshResolved(settings);
    }

    private void RefreshResolved(DictationSettings settings)
    {
        ResolvedModel = settings.WhisperModel;
        ResolvedModelExplanation = WhisperModelCatalog.DescribeResolvedModel(
            settings.BaseLanguage,
            settings.WhisperModel);
        RefreshModelStatus(settings.WhisperModel);
    }

    private void RefreshModelStatus(string? modelId = null)
    {
        // With no argument, the status is computed for the model currently shown.
        modelId ??= ResolvedModel;
        var repository = WhisperGgmlModelRepository.CreateDefault();
        ResolvedModelPath = repository.ResolveModelPath(modelId);
        ModelCachePath = WhisperGgmlModelRepository.DefaultCacheRoot;
        var onDisk = System.IO.File.Exists(ResolvedModelPath);
        ModelOnDiskStatus = onDisk ? "On disk" : "Not on disk";

        // Only the path and on-disk text are refreshed while a download runs. Progress is left to
        // ApplyDownloadProgress.
        if (_dictation.IsModelDownloading)
        {
            return;
        }

        // Precedence is: running download first, then a controller message such as an error or a
        // final message, then the file on disk, then not downloaded.
        if (!string.IsNullOrWhiteSpace(_dictation.ModelDownloadMessage))
        {
            ModelEnsureProgress = _dictation.ModelDownloadFraction * 100d;
            ModelEnsureMessage = _dictation.ModelDownloadMessage;
            return;
        }

        if (onDisk)
        {
            ModelEnsureProgress = 100;
            ModelEnsureMessage = "Downloaded 100% — model ready";
            return;
        }

        ModelEnsureProgress = 0;
        ModelEnsureMessage = "Not downloaded yet — downloads automatically when Dictation is enabled";
    }

    private void SyncFromUpdates()
    {
        UpdateStatus = _updates.Status;
        UpdateActionText = _updates.UpdateAvailable ? "Install" : "Check for updates";
        CanUpdate = _updates.CanCheck;
    }

    /// <summary>
    /// Matches ids case-insensitively and returns null when no choice matches.
    /// </summary>
    private static DictationSettingChoice? Find(
        System.Collections.Generic.IEnumerable<DictationSettingChoice> choices,
        string id) =>
        choices.FirstOrDefault(choice => string.Equals(choice.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Each setting handler below calls Commit, which does nothing while `_loading` is set.
    /// </summary>
    partial void OnPushToTalkKeyChanged(string value) => Commit();

    partial void OnSelectedPushToTalkModeChanged(DictationSettingChoice? value)
    {
        // IsCaptureEnabled is computed from the mode, so the binding has to be told it changed.
        OnPropertyChanged(nameof(IsCaptureEnabled));
        Commit();
    }

    partial void OnSelectedCaptureMethodChanged(DictationSettingChoice? value) => Commit();

    partial void OnSelectedLanguageChanged(DictationSettingChoice? value) => Commit();

    partial void OnSelectedModelTierChanged(DictationSettingChoice? value) => Commit();

    partial void OnSelectedMicrophoneChanged(DictationSettingChoice? value) => Commit();

    /// <summary>
    /// Enabling is sent straight to the controller rather than through Commit. The change is
    /// skipped during loads so that reloading does not toggle dictation.
    /// </summary>
    partial void OnDictationEnabledChanged(bool value)
    {
        if (_loading)
        {
            return;
        }

        _dictation.SetEnabled(value);
    }

    /// <summary>
    /// Also skipped while loading, so the initial value read from the updater is not written back.
    /// </summary>
    partial void OnCheckForUpdatesOnStartupChanged(bool value)
    {
        if (_loading)
        {
            return;
        }

        _updates.CheckOnStartup = value;
    }
}
