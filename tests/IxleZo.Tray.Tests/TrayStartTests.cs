using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using IxleZo.ViewModels;
using IxleZo.Views;
using Xunit;

namespace IxleZo.Tray.Tests;

public class TrayStartTests
{
    [AvaloniaFact]
    public async Task Start_shows_the_splash_over_the_settings_window_and_a_click_leaves_the_sign_in_gate()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestShell.TempDirectory());
        var lifetime = new ClassicDesktopStyleApplicationLifetime();

        ((App)Application.Current!).Start(lifetime);

        var splash = TestShell.OpenWindows.OfType<SplashWindow>().Single();
        var main = Assert.IsType<MainWindow>(lifetime.MainWindow);
        Assert.IsType<DictationSettingsViewModel>(main.DataContext);
        Assert.Contains(splash.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "v1.0 build 0");
        Assert.True(main.IsVisible);
        Assert.Equal(0, main.Opacity);

        splash.MouseDown(new Point(20, 20), MouseButton.Left);
        await TestShell.WaitUntil(() => TestShell.OpenWindows.Any(w => w.GetType().Name == "SignInGateWindow"));

        Assert.False(splash.IsVisible);
        Assert.False(main.IsVisible);
        Assert.Contains(TestShell.OpenWindows, w => w.GetType().Name == "SignInGateWindow");
    }
}
