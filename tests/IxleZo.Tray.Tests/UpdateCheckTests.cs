using Avalonia.Headless.XUnit;
using IxleZo.Services;
using IxleZo.Updates;
using IxleZo.ViewModels;
using Xunit;

namespace IxleZo.Tray.Tests;

public class UpdateCheckTests
{
    private static (UpdatesModule Module, string Dir) Module(string? feed)
    {
        var dir = TestShell.TempDirectory();
        var shell = new TestShell(dir);
        if (feed is not null)
        {
            var config = Path.Combine(dir, UpdatesModule.ConfigFileName);
            File.WriteAllText(config, $$"""{ "updateChannel": "test", "velopackFeedUrl": "{{feed}}" }""");
            shell.ConfigFiles[UpdatesModule.ConfigFileName] = config;
        }

        var module = new UpdatesModule();
        module.Start(shell);
        return (module, dir);
    }

    [AvaloniaFact]
    public async Task Check_for_updates_reads_the_local_feed()
    {
        var feed = TestShell.TempDirectory();
        File.WriteAllText(Path.Combine(feed, "releases.test.json"), """
            { "Assets": [ { "PackageId": "IxleZo", "Version": "9.1.0", "Type": "Full",
                            "FileName": "IxleZo-9.1.0-full.nupkg", "SHA1": "00", "SHA256": "00", "Size": 1 } ] }
            """);
        var (module, dir) = Module(feed);
        var vm = new DictationSettingsViewModel(AppIdentity.Current, new DictationController(dir), new AppUpdateCoordinator(dir, module));
        Assert.True(vm.CanUpdate);

        await vm.UpdateActionCommand.ExecuteAsync(null);
        await TestShell.WaitUntil(() => vm.UpdateStatus.Contains("9.1.0"));

        Assert.StartsWith("Version 9.1.0 is on the feed", vm.UpdateStatus);
        Assert.Equal("Check for updates", vm.UpdateActionText);
    }

    [AvaloniaFact]
    public async Task Without_a_feed_nothing_is_checked_and_a_broken_feed_says_the_check_failed()
    {
        var (none, noneDir) = Module(null);
        var unconfigured = new AppUpdateCoordinator(noneDir, none);
        Assert.False(unconfigured.CanCheck);
        Assert.Equal("Updates are not configured.", unconfigured.Status);

        var brokenFeed = TestShell.TempDirectory();
        File.WriteAllText(Path.Combine(brokenFeed, "releases.test.json"), "{ not json");
        var (broken, brokenDir) = Module(brokenFeed);
        var failing = new AppUpdateCoordinator(brokenDir, broken);
        await failing.CheckAsync();
        Assert.StartsWith("Update check failed", failing.Status);
        Assert.False(failing.UpdateAvailable);
    }
}
