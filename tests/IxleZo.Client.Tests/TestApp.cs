using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Dialogs;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IxleZo.ViewModels;
using IxleZo.Views;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(IxleZo.Client.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace IxleZo.Client.Tests;

/// <summary>
/// The client as its App starts it, headless, on a fresh copy of the stand-ins' seed and with the
/// user's settings in a folder of its own.
/// </summary>
public static class TestApp
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "ixlezo-client-tests-" + Environment.ProcessId);

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("IXLEZO_STANDIN_STORE", Path.Combine(Home, "store", "store.json"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.CurrentDirectory = AppContext.BaseDirectory;
        // The file pickers are Avalonia's own, as the client gets them on Linux without GTK 3 or a file chooser portal.
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseManagedSystemDialogs();
    }

    public static IServiceProvider Services => ((App)Application.Current!).Services;

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    private static MainWindow? _window;
    private static Application? _windowApp;

    /// <summary>
    /// The main window with its view model, opened once for the application that all tests share
    /// (as the user's one running client) and loaded (the first load of the start).
    /// </summary>
    public static async Task<MainWindow> MainWindow()
    {
        if (_window == null || _windowApp != Application.Current)
        {
            _windowApp = Application.Current;
            _window = new MainWindow { DataContext = Get<MainWindowVM>() };
            _window.Show();
            var vm = Get<MainWindowVM>();
            // The first load has ended when the list and the progress have stayed settled for a second.
            var progress = (Services.ProgressBarService.ProgressBarService)vm.ProgressHelper;
            var settled = Stopwatch.StartNew();
            await WaitUntil(() =>
            {
                if (vm.TasksVM.Tasks.Count == 0 || progress.IsActive || vm.TasksVM.IsLoading)
                    settled.Restart();
                return settled.ElapsedMilliseconds > 1000;
            }, 30000);
        }
        return _window;
    }

    public static async Task WaitUntil(Func<bool> condition, int timeoutMs = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("The condition was not met in time.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Answers the next message box that opens by pressing its button with the given text.
    /// </summary>
    public static void AnswerNextDialog(string buttonText)
    {
        IDisposable? subscription = null;
        subscription = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, e) =>
        {
            if (sender is not Window window || window is MainWindow)
                return;
            subscription?.Dispose();
            Dispatcher.UIThread.Post(() =>
            {
                var button = window.GetVisualDescendants().OfType<Button>()
                    .First(b => (b.Content as string ?? b.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault()?.Text) == buttonText);
                button.Command?.Execute(button.CommandParameter);
                button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            });
        });
    }
}

/// <summary>
/// The App's services as a window of the desktop sees them: headless there is no desktop lifetime, so
/// the windows' owner (IViewsService) is the main window, and the dialogs are opened over it (or answered by
/// the given dialogs).
/// </summary>
internal sealed class Desktop(Window main, IxleZo.Services.DialogOpenService.IDialogOpenService? answered = null) : IServiceProvider, IxleZo.Services.ViewsService.IViewsService
{
    private IxleZo.Services.DialogOpenService.DialogOpenService? _dialogs;
    public Window GetCurrentOwner(bool needActivate = true) => main;
    public IxleZo.Services.DialogOpenService.DialogOpenService Dialogs =>
        _dialogs ??= new(TestApp.Get<DesktopCoreLib.Services.LocalizationService.ILocalizationService>(), this);
    public object? GetService(Type type) =>
        type == typeof(IxleZo.Services.ViewsService.IViewsService) ? this
        : type == typeof(IxleZo.Services.DialogOpenService.IDialogOpenService) ? answered ?? Dialogs
        : TestApp.Services.GetService(type);
}

/// <summary>Answers the named methods of an interface with the given values, others with null.</summary>
public class Answers<T> : DispatchProxy where T : class
{
    private Dictionary<string, object?> _values = new();

    public static T With(Dictionary<string, object?> values)
    {
        var proxy = Create<T, Answers<T>>();
        ((Answers<T>)(object)proxy)._values = values;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
        targetMethod != null && _values.TryGetValue(targetMethod.Name, out var value) ? value : null;
}
