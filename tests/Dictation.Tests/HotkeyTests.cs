using LorveTor.Core.Hotkeys;
using LorveTor.Hotkeys.Linux;
using Xunit;

namespace Dictation.Tests;

[Collection("desktop")]
public class HotkeyTests
{
    private static async Task<List<bool>> PressAsync(string mode, params string[] xdotoolSteps)
    {
        using var service = new LinuxHotkeyService();
        var events = new List<bool>();
        await service.RegisterPushToTalkHotkeyAsync("Ctrl+Shift+F8", (down, _) =>
        {
            lock (events) events.Add(down);
            return Task.CompletedTask;
        }, new PushToTalkHotkeyOptions { Mode = mode });
        Assert.True(service.IsPushToTalkRegistered);

        foreach (var step in xdotoolSteps)
        {
            TestSupport.Run("xdotool", step);
            await Task.Delay(300);
        }

        await service.UnregisterAllAsync();
        lock (events) return [.. events];
    }

    [Fact]
    public async Task Hold_reports_press_and_release_and_toggle_alternates_on_each_press()
    {
        Assert.Equal([true, false], await PressAsync("hold", "keydown ctrl+shift+F8", "keyup ctrl+shift+F8"));
        Assert.Equal([true, false], await PressAsync("toggle", "key ctrl+shift+F8", "key ctrl+shift+F8"));
    }

    [Fact]
    public async Task Registration_without_a_display_fails_with_HotkeyRegistrationException()
    {
        // Xlib reads the process environment, which Environment.SetEnvironmentVariable leaves alone.
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        setenv("DISPLAY", ":9876", 1);
        try
        {
            using var service = new LinuxHotkeyService();
            await Assert.ThrowsAsync<HotkeyRegistrationException>(() =>
                service.RegisterPushToTalkHotkeyAsync("Ctrl+Shift+F8", (_, _) => Task.CompletedTask));
        }
        finally
        {
            if (display is null) unsetenv("DISPLAY"); else setenv("DISPLAY", display, 1);
        }
    }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int unsetenv(string name);
}
