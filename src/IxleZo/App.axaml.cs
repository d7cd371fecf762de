/*
 * Starts the Avalonia desktop application and wires it to a dependency-injection container.
 * Initialize applies the saved UI culture, sets ReactiveUI's main-thread scheduler, builds the
 * services, loads XAML and caches the brand properties, then hooks a process-wide handler that
 * logs and reports crashes. OnFrameworkInitializationCompleted later resolves the main view model
 * from the same provider and opens the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using IxleZo.Models.Settings;
using IxleZo.Services.BrandProperties;
using IxleZo.Services.MMLoggerService;
using IxleZo.Services.SettingsManagerService;
using IxleZo.ViewModels;
using IxleZo.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Reflection;

namespace IxleZo;

public partial class App : Application
{
    private ServiceProvider _serviceProvider;
    private ILogger<App> _appLogger;
    private Avalonia.Controls.Window _mainWindow;
    private AppSettings _appSettings;
    public static IBrandProperties BrandProperties { get; private set; }
    private IMMLoggerService _mMLoggerService;
    private static Action<object> amo;

    private string _httpUserAgent;
    public override void Initialize()
    {
        AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
        _httpUserAgent = $"{assemblyName.Name}/{assemblyName.Version}";
        // Culture is set before XAML and resources load, so they are loaded under the chosen
        // culture.
        SetupUICulture();
        ReactiveUI.RxApp.MainThreadScheduler = Tools.AvaloniaScheduler.Instance;
        InitializeServices();
        LoadXamlAndResources(this);
        // The provider and logger service are used here, so InitializeServices must run first.
        BrandProperties = _serviceProvider.GetService<IBrandProperties>();
        _mMLoggerService.GetLogWebServiceLocation();

        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        _appLogger.LogCritical((Exception)e.ExceptionObject, "Error in CurrentDomain_UnhandledException");
        // The process ends when this handler returns, so the report is sent before it does.
        System.Threading.Tasks.Task.Run(() => _mMLoggerService.SendExeption((Exception)e.ExceptionObject)).Wait(TimeSpan.FromSeconds(10));
    }

    public override void OnFrameworkInitializationCompleted()
    {
        IApplicationLifetime lifetime = ApplicationLifetime;
        // Only the classic desktop lifetime gets a main window; other lifetimes skip it.
        if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // GetRequiredService throws if MainWindowVM is not registered, instead of returning
            // null.
            var mainWindowVM = _serviceProvider.GetRequiredService<MainWindowVM>();
            desktop.MainWindow = new MainWindow()
            {
                DataContext = mainWindowVM
            };
            _mainWindow = desktop.MainWindow;

            desktop.MainWindow.Opened += ((sender, e) =>
           {
           });
        }
        base.OnFrameworkInitializationCompleted();
    }

    private void SetupUICulture()
    {
        SettingsM sm = SettingsManagerService.GeSettingsModel();
        // A null or blank setting keeps the system UI culture; an unknown culture name makes
        // GetCultureInfo throw.
        if (!string.IsNullOrWhiteSpace(sm.SelectedCulture))
        {
            CultureInfo c = CultureInfo.GetCultureInfo(sm.SelectedCulture);
            CultureInfo.CurrentUICulture = c;
            // Setting the default as well makes threads started later use the same UI culture.
            CultureInfo.DefaultThreadCurrentUICulture = c;
        }
    }
}
