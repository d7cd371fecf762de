using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using IxleZo.Tray;
using Xunit;

namespace IxleZo.Tray.Tests;

public class TrayMenuTests
{
    [AvaloniaFact]
    public void Menu_items_drive_the_shell_and_the_menu_follows_its_state()
    {
        var shell = new TestShell(TestShell.TempDirectory()) { IsAuthenticated = true, AccountEmail = "demo@ixlezo.local" };
        new TrayModule().Start(shell);
        var icon = TrayIcon.GetIcons(Application.Current!)!.Single();
        NativeMenuItem Item(string header) => icon.Menu!.Items.OfType<NativeMenuItem>().Single(i => (string?)i.Header == header);
        void Click(string header)
        {
            ((INativeMenuItemExporterEventsImplBridge)Item(header)).RaiseClicked();
            Dispatcher.UIThread.RunJobs();
        }

        Assert.True(icon.IsVisible);
        Assert.Equal("IxleZo", icon.ToolTipText);
        Click("On");
        Click("Settings");
        Click("demo@ixlezo.local");
        Click("Logout");
        Click("Exit");
        Assert.Equal(new[] { "SetDictationEnabled(True)", "ShowMainWindow", "ShowMainWindow", "SignOut", "Exit" }, shell.Calls);

        shell.IsListening = true;
        shell.RaiseStateChanged();
        Dispatcher.UIThread.RunJobs();
        Click("Stop listening");
        Assert.Equal("StopListening", shell.Calls.Last());
        Assert.DoesNotContain(icon.Menu!.Items, i => i is NativeMenuItem { Header: "On" });

        shell.IsAuthenticated = false;
        shell.RaiseStateChanged();
        Dispatcher.UIThread.RunJobs();
        Assert.False(icon.IsVisible);
    }
}
