using System.Globalization;
using System.IO.Compression;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using DesktopCoreLib.Services.FileInfoService;
using DesktopCoreLib.Services.FilterDateServices;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.LoggerManager;
using DesktopCoreLib.Services.PluginsDownloader;
using DesktopCoreLib.Services.PluginsDownloader.Extensions;
using DesktopCoreLib.Services.ProcessService;
using DesktopCoreLib.Services.TimeService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NLog.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxleZo.Libs.Tests;

public class CoreLibTests
{
    private static string Lang(params (string Name, string Value)[] data) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<root>\n" +
        string.Concat(data.Select(d => $"  <data name=\"{d.Name}\" xml:space=\"preserve\"><value>{d.Value}</value></data>\n")) +
        "</root>";

    [Fact]
    public void Lookups_take_the_UI_language_then_the_default_language_then_the_key()
    {
        var dir = Directory.CreateTempSubdirectory("libs-loc-").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "Localization"));
        File.WriteAllText(Path.Combine(dir, "Localization", "de.lang"), Lang(("Save", "Speichern"), ("Empty", " ")));
        File.WriteAllText(Path.Combine(dir, "Localization", "en.lang"), Lang(("Save", "Save"), ("Close", "Close"), ("Empty", "Nothing"), ("Count", "{0} files")));

        var (culture, cwd) = (CultureInfo.DefaultThreadCurrentUICulture, Environment.CurrentDirectory);
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("de");
        Environment.CurrentDirectory = dir;
        ILocalizationService ls;
        try { ls = new LocalizationService("en"); }
        finally { (CultureInfo.DefaultThreadCurrentUICulture, Environment.CurrentDirectory) = (culture, cwd); }

        Assert.Equal("de", ls.GetLang());
        Assert.Equal("Speichern", ls["Save"]);
        Assert.Equal("Close", ls.Loc("Close"));
        Assert.Equal("Nothing", ls.Localize("Empty"));
        Assert.Equal("3 files", ls.Localize("Count", 3));
        Assert.Equal("NoSuchKey", ls["NoSuchKey"]);
    }

    private static (DateTime?, DateTime?) Range(DateTime? from, DateTime? to) => (from, to);

    [Fact]
    public void Filter_dates_span_the_named_days()
    {
        var dates = new FilterDateServices(new TimeService());
        var today = DateTime.Today;

        Assert.Equal(Range(today, today.AddDays(1).AddSeconds(-1)), dates.GetFilterDates("today"));
        Assert.Equal(Range(today.AddDays(-1), today.AddSeconds(-1)), dates.GetFilterDates("yesterday"));
        Assert.Equal(Range(today.AddDays(1), null), dates.GetFilterDates("future"));
        Assert.Equal(Range(null, null), dates.GetFilterDates("clear"));
        Assert.Equal(dates.GetFilterDates("today"), dates.GetFilterDates("no such range"));
    }

    private sealed class LogFields(string folder) : ILoggerManagerFields
    {
        public string NlogConfigFile => Path.Combine(folder, "nlog.config");
        public string LogFilesFolder => folder;
        public string ArchiveFileName => "logs.zip";
        public string LoggerRuleName => "main";
        public int OlderDate => -30;
    }

    [Fact]
    public void Logs_are_listed_zipped_and_relevelled()
    {
        var folder = Directory.CreateTempSubdirectory("libs-logs-").FullName;
        var fields = new LogFields(folder);
        File.WriteAllText(fields.NlogConfigFile, """
            <nlog>
              <targets><target name="file" type="File" fileName="${var:none}" /></targets>
              <rules><logger ruleName="main" name="*" minlevel="Info" writeTo="file" /></rules>
            </nlog>
            """);
        foreach (var name in new[] { "20261217.log", "20261218.log", "other.log", "20261218.txt" })
            File.WriteAllText(Path.Combine(folder, name), name);
        NLog.LogManager.Configuration = new XmlLoggingConfiguration(fields.NlogConfigFile);
        var manager = new LoggerManager(NullLogger<LoggerManager>.Instance, new LocalizationService(), new ProcessService(), fields);

        var logs = manager.GetLogFiles().ToList();
        Assert.Equal(new[] { "20261217.log", "20261218.log" }, logs.Select(l => l.Name).Order());

        var zip = Path.Combine(folder, "export", "logs.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        manager.ExportLogFiles(logs, zip);
        using (var archive = ZipFile.OpenRead(zip))
            Assert.Equal(new[] { "20261217.log", "20261218.log" }, archive.Entries.Select(e => e.Name).Order());
        Assert.True(TestEnvironment.WasOpened(Path.GetDirectoryName(zip)!));

        Assert.Equal(NLog.LogLevel.Info, manager.GetCurrentMinLogLevel());
        manager.EditLogLevel(NLog.LogLevel.Debug);
        Assert.Equal(NLog.LogLevel.Debug, manager.GetCurrentMinLogLevel());
        Assert.Contains("minlevel=\"Debug\"", File.ReadAllText(fields.NlogConfigFile));

        manager.DeleteLogFiles(logs.Take(1));
        Assert.Equal(new[] { "20261218.log" }, manager.GetLogFiles().Select(l => l.Name));
    }

    private static void Publish(string feed, string version, string appVersion, string content)
    {
        var dir = Directory.CreateDirectory(Path.Combine(feed, "maps", version)).FullName;
        File.WriteAllText(Path.Combine(dir, "mapmessageversion"), appVersion);
        var source = Directory.CreateTempSubdirectory("libs-plugin-src-").FullName;
        File.WriteAllText(Path.Combine(source, "plugin.txt"), content);
        ZipFile.CreateFromDirectory(source, Path.Combine(dir, "maps.zip"));
    }

    [Fact]
    public async Task Plugins_are_fetched_from_the_feed_for_the_app_version_and_unpacked()
    {
        var feed = Directory.CreateTempSubdirectory("libs-feed-").FullName;
        Publish(feed, "1.0", "4.0", "plugin 1.0");
        Publish(feed, "2.0", "9.0", "plugin 2.0");
        var plugins = Directory.CreateTempSubdirectory("libs-plugins-").FullName;
        using var server = new LocalFeed(feed);
        var services = new ServiceCollection();
        services.AddPluginDownloader(server.Url, plugins);
        var downloader = services.BuildServiceProvider().GetRequiredService<IPluginDownloadService>();

        await downloader.DownloadPluginsAsync(new[] { new Plugin { Name = "Maps", EnabledPlugin = true } }, new Version(5, 0), "host", ".zip");

        var folder = Path.Combine(plugins, "host", "maps");
        Assert.Equal("plugin 1.0", File.ReadAllText(Path.Combine(folder, "plugin.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "maps.zip")));

        await downloader.DownloadPluginsAsync(new[] { new Plugin { Name = "Maps", EnabledPlugin = false } }, new Version(5, 0), "host", ".zip");
        Assert.False(Directory.Exists(folder));
    }
}
