using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using IxleZo.Abstractions;
using IxleZo.Services;

namespace IxleZo.Tray.Tests;

/// <summary>
/// The shell as the modules see it, for driving one module on its own: it records what the
/// module asks of it, keeps secrets in the app's own FileSecureStore, and answers config paths
/// from a dictionary.
/// </summary>
internal sealed class TestShell : IDesktopShell
{
    public TestShell(string dataDirectory) => SecureStore = new FileSecureStore(dataDirectory);

    public List<string> Calls { get; } = new();
    public Dictionary<string, string> ConfigFiles { get; } = new();
    public Func<string, Task>? Browser { get; set; }

    public string DisplayName => "IxleZo";
    public ISecureStore SecureStore { get; }
    public bool IsAuthenticated { get; set; }
    public bool IsDictationEnabled { get; set; }
    public bool IsListening { get; set; }
    public string? AccountEmail { get; set; }
    public event EventHandler? StateChanged;

    public void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
    public void ShowMainWindow() => Calls.Add(nameof(ShowMainWindow));
    public void HideMainWindow() => Calls.Add(nameof(HideMainWindow));
    public void Exit() => Calls.Add(nameof(Exit));
    public Stream? OpenBrandingIcon() => null;
    public void OpenBrowser(string url) => _ = Browser?.Invoke(url);
    public void PostToUi(Action action) => Dispatcher.UIThread.Post(action);
    public string? FindConfigPath(string fileName) => ConfigFiles.GetValueOrDefault(fileName);
    public void ShowNotification(string title, string body, string? url) => Calls.Add(nameof(ShowNotification));
    public void SetDictationEnabled(bool enabled) => Calls.Add($"{nameof(SetDictationEnabled)}({enabled})");
    public void StopListening() => Calls.Add(nameof(StopListening));
    public void ShowSettings() => Calls.Add(nameof(ShowSettings));
    public void SignOut() => Calls.Add(nameof(SignOut));
    public void OpenAccountPage() => Calls.Add(nameof(OpenAccountPage));

    public static string TempDirectory()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ixlezo-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static readonly List<Window> Open = new();

    static TestShell()
    {
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => Open.Add((Window)sender!));
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (sender, _) => Open.Remove((Window)sender!));
    }

    /// <summary>The windows open now, whoever opened them.</summary>
    public static IReadOnlyList<Window> OpenWindows => Open;

    /// <summary>Clicks a button the way a user does, so its Command runs as well as its Click handlers.</summary>
    public static void Press(Button button) =>
        ((IInvokeProvider)ControlAutomationPeer.CreatePeerForElement(button)).Invoke();

    /// <summary>Runs the UI thread's jobs until the condition holds or the time (ten seconds) passes.</summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }

        Dispatcher.UIThread.RunJobs();
    }
}
