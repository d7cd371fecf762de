/*
 * The shell's update client over Velopack. Start reads the channel and feed from
 * "updatechannel.json" (found by the shell); the feed may be a URL or a local folder holding
 * releases.{channel}.json and its packages. A copy that Velopack did not install still reads the
 * feed and says what it found, but it cannot download or install: that needs an installed copy.
 * (Velopack knows where it is installed only after VelopackApp.Build().Run() in Main.)
 */
using IxleZo.Abstractions;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace IxleZo.Updates;

public sealed class UpdatesModule : IAppModule, IDesktopShellContributor, IAppUpdateClient, IHomeStatusContributor
{
    public const string ConfigFileName = "updatechannel.json";

    private UpdateChannelConfig _config = UpdateChannelConfig.Empty;
    private UpdateManager? _manager;
    private UpdateInfo? _pending;

    public string Name => "Updates";
    public bool HideMainWindowOnClose => false;
    public bool HasFeed => _config.HasFeed;
    public string Label => "Update channel";
    public string Value => HasFeed ? _config.UpdateChannel : "not configured";
    public event EventHandler? Changed;

    public void Start(IDesktopShell shell)
    {
        _config = UpdateChannelConfig.TryRead(shell.FindConfigPath(ConfigFileName) ?? string.Empty);
        _manager = null;
        _pending = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task<AppUpdateProbe> ProbeAsync(CancellationToken cancellationToken = default)
    {
        if (!HasFeed)
            return new AppUpdateProbe(AppUpdateProbeKind.NotConfigured, string.Empty, string.Empty, "Updates are not configured.");

        try
        {
            if (!VelopackLocator.IsCurrentSet || !Manager().IsInstalled)
                return await ProbeFeedOnlyAsync(Source(), cancellationToken);
            var manager = Manager();

            var current = manager.CurrentVersion?.ToString() ?? string.Empty;
            _pending = await manager.CheckForUpdatesAsync();
            return _pending is null
                ? new AppUpdateProbe(AppUpdateProbeKind.UpToDate, current, string.Empty, "Up to date.")
                : new AppUpdateProbe(AppUpdateProbeKind.Available, current,
                    _pending.TargetFullRelease.Version.ToString(), "Update available.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            return new AppUpdateProbe(AppUpdateProbeKind.Failed, string.Empty, string.Empty, "Update check failed: " + ex.Message);
        }
    }

    public async Task<string> DownloadPendingAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        if (_pending is null || !VelopackLocator.IsCurrentSet || !Manager().IsInstalled)
            return "No update is ready to download.";
        var manager = Manager();
        await manager.DownloadUpdatesAsync(_pending, p => progress?.Report(p), cancellationToken);
        return "downloaded " + _pending.TargetFullRelease.Version;
    }

    public async Task<string> InstallPendingAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        var result = await DownloadPendingAsync(progress, cancellationToken);
        if (!result.StartsWith("downloaded", StringComparison.Ordinal))
            return result;
        Manager().ApplyUpdatesAndRestart(_pending!.TargetFullRelease);
        return "applying " + _pending.TargetFullRelease.Version;
    }

    private UpdateManager Manager() =>
        _manager ??= new UpdateManager(Source(), new UpdateOptions { ExplicitChannel = _config.UpdateChannel });

    private IUpdateSource Source() =>
        Directory.Exists(_config.VelopackFeedUrl)
            ? new SimpleFileSource(new DirectoryInfo(_config.VelopackFeedUrl))
            : new SimpleWebSource(_config.VelopackFeedUrl);

    /// <summary>
    /// For a copy Velopack did not install: reads the feed and compares its newest full release
    /// with this build's version, but reports NotInstalled, since only an installed copy can update.
    /// </summary>
    private async Task<AppUpdateProbe> ProbeFeedOnlyAsync(IUpdateSource source, CancellationToken cancellationToken)
    {
        var appId = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "IxleZo";
        var feed = await source.GetReleaseFeed(Velopack.Logging.NullVelopackLogger.Instance, appId, _config.UpdateChannel);
        cancellationToken.ThrowIfCancellationRequested();
        var current = CurrentBuildVersion();
        var newest = feed.Assets
            .Where(a => a.Type == VelopackAssetType.Full)
            .Select(a => a.Version)
            .OrderByDescending(v => v)
            .FirstOrDefault();
        var found = newest is null
            ? "The feed has no release"
            : newest > current ? $"Version {newest} is on the feed" : $"No newer version on the feed (newest {newest})";
        return new AppUpdateProbe(AppUpdateProbeKind.NotInstalled, current.ToString(), newest?.ToString() ?? string.Empty,
            found + "; this copy was not installed by the installer, so it cannot update itself.");
    }

    private static SemanticVersion CurrentBuildVersion()
    {
        var informational = System.Reflection.Assembly.GetEntryAssembly()?
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion;
        return SemanticVersion.TryParse(informational?.Split('+')[0] ?? string.Empty, out var version)
            ? version
            : new SemanticVersion(0, 0, 0);
    }
}
