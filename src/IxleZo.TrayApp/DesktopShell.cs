using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using IxleZo.Abstractions;
using IxleZo.Services;
using IxleZo.ViewModels;

namespace IxleZo;

sealed class DesktopShell : IDesktopShell
{
    private readonly Application _application;
    private readonly Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime _desktop;
    private readonly Window _window;
    private readonly IAccountSession? _session;
    private readonly DictationController _dictation;
    private bool _showRequested;

    public DesktopShell(
        Application application,
        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop,
        Window window,
        AppIdentity identity,
        ISecureStore secureStore,
        DictationController dictation,
        IAccountSession session)
    {
        _application = application;
        _desktop = desktop;
        _window = window;
        _dictation = dictation;
        _session = session;
        DisplayName = identity.DisplayName;
        SecureStore = secureStore;
        _dictation.ListeningChanged += (_, _) => NotifyStateChanged();
        _dictation.FocusSettings = () => PostToUi(BringSettingsToFront);

        _window.Activated += (_, _) =>
            Dispatcher.UIThread.Post(SyncSettingsGate, DispatcherPriority.Background);
        _window.Deactivated += (_, _) => SyncSettingsGate();
        _window.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty ||
                e.Property == WindowBase.IsActiveProperty ||
                e.Property == InputElement.IsKeyboardFocusWithinProperty)
            {
                SyncSettingsGate();
            }
        };
        SyncSettingsGate();
    }

    public string DisplayName { get; }
    public ISecureStore SecureStore { get; }
    public bool ExitRequested { get; private set; }
    public bool IsAuthenticated => _session?.IsAuthenticated ?? false;
    public bool IsDictationEnabled => _dictation.IsEnabled;
    public bool IsListening => _dictation.IsListening;
    public string? AccountEmail => _session?.Email;
    public event EventHandler? StateChanged;
    public Application Application => _application;

    public void NotifyStateChanged()
        => StateChanged?.Invoke(this, EventArgs.Empty);

    private void SyncSettingsGate()
    {
        var settingsVisible = _window.IsVisible;
        var settingsFocused = settingsVisible &&
                              (_window.IsActive || _window.IsKeyboardFocusWithin);
        _dictation.SetSettingsFocus(settingsVisible, settingsFocused);
    }

    public void SetDictationEnabled(bool enabled) => _dictation.SetEnabled(enabled);
    public void StopListening() => _dictation.StopListening();

    public async void ShowSettings()
    {
        try
        {
            await _dictation.StopListeningAsync();
        }
        catch (Exception)
        {
            // ignore
        }

        if (Dispatcher.UIThread.CheckAccess())
            ShowMainWindow();
        else
            Dispatcher.UIThread.Post(ShowMainWindow);
    }

    public void SignOut()
    {
        _session?.SignOutAsync();
    }

    public void OpenAccountPage()
    {
        _session?.OpenAccountPage();
    }

    public void ShowMainWindow()
    {
        if (!IsAuthenticated) return;
        _showRequested = true;
        _window.Opacity = 1;
        if (_window.DataContext is DictationSettingsViewModel vm)
            vm.RefreshMicrophones();
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Show();
        _window.Activate();
    }

    private void BringSettingsToFront()
    {
        if (!IsAuthenticated || !_window.IsVisible)
            return;
        if (_window.WindowState == WindowState.Minimized)
            _window.WindowState = WindowState.Normal;
        _window.Topmost = true;
        _window.Activate();
        _window.Topmost = false;
    }

    internal void HideStartupWindow()
    {
        if (_showRequested) return;
        _window.Hide();
    }

    public void HideMainWindow()
    {
        _window.Hide();
    }

    public void Exit()
    {
        ExitRequested = true;
        _desktop.Shutdown();
    }

    public Stream OpenBrandingIcon()
    {
        return AssetLoader.Open(new Uri("avares://IxleZo/Assets/branding/app.ico"));
    }

    public void OpenBrowser(string url)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        });
    }

    public void PostToUi(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (Dispatcher.UIThread.CheckAccess())
            action();
        else
            Dispatcher.UIThread.Post(action);
    }

    public string? FindConfigPath(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        foreach (var root in new[]
                 {
                     AppContext.BaseDirectory,
                     Directory.GetCurrentDirectory(),
                 })
        {
            var dir = root;
            for (var i = 0; i < 12 && !string.IsNullOrWhiteSpace(dir); i++)
            {
                var candidate = Path.Combine(dir, fileName);
                if (File.Exists(candidate))
                    return candidate;
                var nested = Path.Combine(dir, "Desktop", fileName);
                if (File.Exists(nested))
                    return nested;
                dir = Directory.GetParent(dir)?.FullName ?? string.Empty;
            }
        }

        return null;
    }

    public void ShowNotification(string title, string body, string? url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        PostToUi(() =>
        {
            if (_window.WindowState == WindowState.Minimized || !_window.IsVisible)
                ShowMainWindow();
            if (_window.DataContext is DictationSettingsViewModel vm)
                vm.StatusMessage = string.IsNullOrWhiteSpace(body) ? title : $"{title} — {body}";
        });
    }
}
