/*
 * The tray app's composition root. On framework start it makes the per-user data folder, the
 * modules, the secure store, the account session, the update coordinator, the dictation controller
 * and the main window, joins them in a DesktopShell and starts each module on it. The main window
 * starts shown but transparent; the splash covers the first seconds, then the window hides unless
 * something asked to show it. Startup update policy runs last.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using IxleZo.Abstractions;
using IxleZo.Dictation;
using IxleZo.Services;
using IxleZo.ViewModels;
using IxleZo.Views;

namespace IxleZo;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>The running shell; null until the desktop start has run.</summary>
    internal DesktopShell? Shell { get; private set; }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            Start(desktop);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The per-user data folder: the platform's application-data folder plus the app id.</summary>
    public static string DataDirectory(AppIdentity identity) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolderOption.Create), identity.AppId);

    internal void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var identity = AppIdentity.Current;
        var dataDirectory = DataDirectory(identity);
        Directory.CreateDirectory(dataDirectory);
        DictationRuntime.ConfigurePaths(dataDirectory);

        var modules = AppModules.Create();
        var secureStore = new FileSecureStore(dataDirectory);
        var capability = secureStore.Probe();
        var session = modules.OfType<IAccountSession>().First();
        var updates = new AppUpdateCoordinator(dataDirectory, modules.OfType<IAppUpdateClient>().FirstOrDefault());
        var dictation = new DictationController(dataDirectory);
        var settings = new DictationSettingsViewModel(identity, dictation, updates);

        var window = new MainWindow { DataContext = settings, Opacity = 0 };
        window.Home.DataContext = new HomeViewModel(identity, modules, session);
        window.Info.DataContext = new SettingsViewModel(identity, capability, modules);

        var shell = new DesktopShell(this, desktop, window, identity, secureStore, dictation, session);
        Shell = shell;
        desktop.MainWindow = window;
        var contributors = modules.OfType<IDesktopShellContributor>().ToList();
        foreach (var contributor in contributors)
            contributor.Start(shell);
        updates.Refresh();

        window.Closing += (_, e) =>
        {
            if (shell.ExitRequested || !contributors.Any(c => c.HideMainWindowOnClose)) return;
            e.Cancel = true;
            shell.HideMainWindow();
        };
        window.Closed += (_, _) =>
        {
            if (!shell.ExitRequested) shell.Exit();
        };
        // Dictation stays off while nobody is signed in (the sign-in gate says so).
        session.Changed += (_, _) =>
        {
            shell.NotifyStateChanged();
            _ = session.IsAuthenticated ? dictation.StartAsync() : dictation.SuspendAsync();
        };
        dictation.Changed += (_, _) => shell.NotifyStateChanged();
        window.Show();

        var splash = new SplashWindow(identity.DisplayName, AppRuntime.Detect().VersionLabel);
        var timer = new DispatcherTimer { Interval = SplashWindow.DisplayTime };
        void EndSplash()
        {
            timer.Stop();
            if (!splash.IsVisible) return;
            splash.Close();
            shell.HideStartupWindow();
        }
        timer.Tick += (_, _) => EndSplash();
        splash.DismissRequested += (_, _) => EndSplash();
        splash.Show();
        timer.Start();

        _ = updates.ApplyStartupPolicyAsync();
    }
}
