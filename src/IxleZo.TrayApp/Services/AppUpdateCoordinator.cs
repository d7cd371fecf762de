/*
 * Runs the app's update check, download and install through an optional update client and exposes
 * status text and flags for a UI that listens to Changed. CheckAsync, DownloadAsync and
 * InstallAsync each wait on a single-slot semaphore, so they run one at a time. Each sets IsBusy
 * while working, then clears it, publishes and releases the gate in its finally block. A check
 * records whether an update exists and keeps its status line, which a later download reuses.
 */
using IxleZo.Abstractions;

namespace IxleZo.Services;

public sealed class AppUpdateCoordinator
{
    private readonly string _appDataDirectory;
    private readonly IAppUpdateClient? _client;
    private readonly string _fallbackVersion;
    /// <summary>
    /// Only the three async operations take this gate; Refresh never waits on it and just returns
    /// while IsBusy is set.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _checkOnStartup;
    /// <summary>
    /// Holds the status text of the last probe that found an update and is empty otherwise;
    /// DownloadAsync puts it before its success message.
    /// </summary>
    private string _readyStatus = string.Empty;

    public AppUpdateCoordinator(string appDataDirectory, IAppUpdateClient? client)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDataDirectory);
        _appDataDirectory = appDataDirectory;
        _client = client;
        // Shown as the current version when a probe leaves CurrentVersion blank.
        _fallbackVersion = AppRuntime.Detect().Version;
        _checkOnStartup = UpdateCheckPreference.Load(appDataDirectory);
        // Sets CanCheck and, when there is no client or no feed, an explanatory status; with a
        // configured feed Status stays empty until a check.
        ApplyFeedState();
    }

    public string Status { get; private set; } = string.Empty;

    public event EventHandler? Changed;

    public bool CheckOnStartup
    {
        get => _checkOnStartup;
        set
        {
            // Skips the save when the value is unchanged, so repeated sets write nothing.
            if (_checkOnStartup == value) return;
            _checkOnStartup = value;
            UpdateCheckPreference.Save(_appDataDirectory, value);
        }
    }

    public bool UpdateAvailable { get; private set; }

    public bool IsBusy { get; private set; }

    public bool CanCheck { get; private set; }

    public void Refresh()
    {
        // Returns without changing state or raising Changed while an operation is running.
        if (IsBusy) return;
        ApplyFeedState();
        Publish();
    }

    public async Task ApplyStartupPolicyAsync(CancellationToken cancellationToken = default)
    {
        // CanCheck is false while busy, so the policy does nothing if an operation is already
        // running.
        if (!CheckOnStartup || !CanCheck) return;
        await CheckAsync(cancellationToken).ConfigureAwait(false);
        if (UpdateAvailable)
            await DownloadAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DownloadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Even this early return goes through finally, so Changed still fires and the gate is
            // released.
            if (_client is null || !_client.HasFeed || !UpdateAvailable) return;
            IsBusy = true;
            Status = "Downloading update…";
            Publish();
            // Progress<int> posts reports to the captured context or the thread pool, so some can
            // arrive after the await returns; this flag, read and set under progressGate, drops
            // those late reports so they can't overwrite the final status.
            var downloadFinished = false;
            var progressGate = new object();
            var progress = new Progress<int>(percent =>
            {
                lock (progressGate)
                {
                    if (downloadFinished) return;
                    Status = $"Downloading update… {percent}%";
                }
                Publish();
            });
            var result = await _client.DownloadPendingAsync(progress, cancellationToken).ConfigureAwait(false);
            lock (progressGate)
            {
                downloadFinished = true;
                // A result starting with "downloaded" counts as success; any other result string
                // is shown as the status. For example, a ready status of "Update found: 2.1 (you
                // are on 2.0)." becomes that text followed by " It will install the next time you
                // start the app."
                if (result.StartsWith("downloaded", StringComparison.Ordinal))
                {
                    UpdateAvailable = true;
                    var ready = string.IsNullOrWhiteSpace(_readyStatus)
                        ? "Update downloaded."
                        : _readyStatus;
                    Status = ready + " It will install the next time you start the app.";
                }
                else
                    Status = result;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // UpdateAvailable is left unchanged here, so a failed download can be retried;
            // cancellation is rethrown above, but finally still runs.
            Status = string.IsNullOrWhiteSpace(ex.Message) ? "Update download failed." : ex.Message;
        }
        finally
        {
            IsBusy = false;
            Publish();
            _gate.Release();
        }
    }

    public async Task CheckAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Without a client or feed the check returns early and ApplyFeedState supplies the
            // explanatory status.
            if (_client is null || !_client.HasFeed)
            {
                UpdateAvailable = false;
                ApplyFeedState();
                return;
            }
            IsBusy = true;
            Status = "Checking for updates…";
            Publish();
            var probe = await _client.ProbeAsync(cancellationToken).ConfigureAwait(false);
            ApplyProbe(probe);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A failed check clears availability, so ApplyStartupPolicyAsync won't go on to
            // download.
            UpdateAvailable = false;
            Status = string.IsNullOrWhiteSpace(ex.Message) ? "Update check failed." : ex.Message;
        }
        finally
        {
            IsBusy = false;
            Publish();
            _gate.Release();
        }
    }

    public async Task InstallAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_client is null || !_client.HasFeed || !UpdateAvailable) return;
            IsBusy = true;
            Status = "Downloading update…";
            Publish();
            var installFinished = false;
            var progressGate = new object();
            var progress = new Progress<int>(percent =>
            {
                lock (progressGate)
                {
                    if (installFinished) return;
                    Status = $"Downloading update… {percent}%";
                }
                Publish();
            });
            var result = await _client.InstallPendingAsync(progress, cancellationToken).ConfigureAwait(false);
            lock (progressGate)
            {
                installFinished = true;
                // A result starting with "applying" shows the restart message; any other result
                // string is shown as the status.
                if (result.StartsWith("applying", StringComparison.Ordinal))
                    Status = "Installing update and restarting…";
                else
                    Status = result;
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Status = string.IsNullOrWhiteSpace(ex.Message) ? "Update install failed." : ex.Message;
        }
        finally
        {
            IsBusy = false;
            Publish();
            _gate.Release();
        }
    }

    private void ApplyFeedState()
    {
        CanCheck = (_client?.HasFeed ?? false) && !IsBusy;
        // When a client with a feed exists, Status is left as it was.
        if (_client is null)
            Status = "Updates are not included in this build.";
        else if (!_client.HasFeed)
            Status = "Updates are not configured.";
    }

    private void ApplyProbe(AppUpdateProbe probe)
    {
        UpdateAvailable = probe.Kind == AppUpdateProbeKind.Available;
        // For example, an empty CurrentVersion with an UpToDate probe gives "No update found. You
        // are on " plus the detected runtime version.
        var current = string.IsNullOrWhiteSpace(probe.CurrentVersion) ? _fallbackVersion : probe.CurrentVersion;
        Status = probe.Kind switch
        {
            AppUpdateProbeKind.NotConfigured => "Updates are not configured.",
            AppUpdateProbeKind.NotInstalled => probe.Status,
            AppUpdateProbeKind.UpToDate => "No update found. You are on " + current + ".",
            AppUpdateProbeKind.Available => string.IsNullOrWhiteSpace(probe.AvailableVersion)
                ? "Update found. You are on " + current + "."
                : $"Update found: {probe.AvailableVersion} (you are on {current}).",
            _ => Fail()
        };
        // Only statuses from Available probes are kept for DownloadAsync.
        _readyStatus = UpdateAvailable ? Status : string.Empty;
        // Handles every other probe kind, using the probe's own status when present.
        string Fail() => string.IsNullOrWhiteSpace(probe.Status) ? "Update check failed." : probe.Status;
    }

    private void Publish()
    {
        // Recomputed before each Changed event, so listeners see a CanCheck value that matches
        // IsBusy.
        CanCheck = (_client?.HasFeed ?? false) && !IsBusy;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
