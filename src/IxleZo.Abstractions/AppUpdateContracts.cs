using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.Abstractions;

/// <summary>
/// How a probe against the update feed ended. Failed and NotConfigured are
/// deliberately different -- a configured-but-unreachable feed failed, it does not
/// just lack one. Operators need to tell those apart.
/// </summary>
public enum AppUpdateProbeKind
{
    /// <summary>No feed is set. There is nothing to update against.</summary>
    NotConfigured,

    NotInstalled,

    /// <summary>Probed, nothing newer.</summary>
    UpToDate,

    /// <summary>Probed, a newer build exists.</summary>
    Available,

    /// <summary>The feed is configured but the probe itself failed.</summary>
    Failed,
}

public interface IAppUpdateClient
{
    /// <summary>True when an update feed address is configured at all.</summary>
    bool HasFeed { get; }

    /// <summary>
    /// Ask whether a newer build is published.
    /// </summary>
    Task<AppUpdateProbe> ProbeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Download the pending update and stop. Returns the path downloaded to.
    /// </summary>
    Task<string> DownloadPendingAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Download and install the pending update. Returns the path downloaded to.
    /// </summary>
    Task<string> InstallPendingAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);
}
