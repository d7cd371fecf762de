using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using IxleZo.Abstractions;
using IxleZo.PortalAuth;
using IxleZo.Services;
using IxleZo.ViewModels;
using IxleZo.Views;
using Xunit;

namespace IxleZo.Tray.Tests;

public class HomeScreenTests
{
    [AvaloniaFact]
    public void Home_shows_identity_api_and_module_status_with_their_actions()
    {
        var dir = TestShell.TempDirectory();
        var shell = new TestShell(dir);
        var config = Path.Combine(dir, PortalAuthModule.ConfigFileName);
        File.WriteAllText(config, """{ "portalUrl": "http://127.0.0.1:9/" }""");
        shell.ConfigFiles[PortalAuthModule.ConfigFileName] = config;
        var modules = AppModules.Create();
        var session = modules.OfType<PortalAuthModule>().Single();
        foreach (var module in modules.OfType<IDesktopShellContributor>())
            module.Start(shell);

        var window = new Window { Content = new HomeView { DataContext = new HomeViewModel(AppIdentity.Current, modules, session) } };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

        Assert.Contains("IxleZo", texts);
        Assert.Contains("Not signed in", texts);
        Assert.Contains("http://127.0.0.1:9", texts);
        Assert.Contains("Update channel", texts);
        Assert.Contains("not configured", texts);
        var account = window.GetVisualDescendants().OfType<Button>().Single();
        Assert.Contains("Open account page", account.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.False(account.IsEnabled);
    }
}
