/*
 * Provides one shared progress broadcaster per full file path, held in a static dictionary with
 * case-insensitive keys, so every caller ensuring the same file sees a single download's progress.
 * Subscribe adds a listener and returns a disposable that removes it. Report stores the latest
 * value and forwards it to a copy of the current listeners outside the lock. The stored value
 * drops back to 0 when the last listener leaves, or when a subscriber arrives with no download in
 * progress. A subscriber that joins mid-download is sent the latest value immediately.
 */
using System.Collections.Concurrent;
using System.IO;

namespace LorveTor.Core.Repositories;

/// <summary>
/// Per-cache-path broadcaster. One download per model file; callers can pass their own
/// <see cref="IProgress{T}"/> on <see cref="WhisperGgmlModelRepository.EnsureModelAsync"/>.
/// </summary>
internal sealed class WhisperDownloadProgressHub
{
    private static readonly ConcurrentDictionary<string, WhisperDownloadProgressHub> Hubs =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly object _gate = new();
    private readonly List<IProgress<double>> _listeners = [];
    private double _last;

    /// <summary>
    /// The path is normalized first, so relative and absolute spellings of the same file share one
    /// hub.
    /// </summary>
    public static WhisperDownloadProgressHub ForPath(string destinationPath) =>
        Hubs.GetOrAdd(Path.GetFullPath(destinationPath), _ => new WhisperDownloadProgressHub());

    public IDisposable Subscribe(IProgress<double>? progress)
    {
        if (progress is null)
        {
            // A null progress is never registered; the shared do-nothing disposable keeps the
            // caller's using block uniform.
            return NoopDisposable.Instance;
        }

        lock (_gate)
        {
            // Both conditions are required: with an existing listener and a stored 0.4, the
            // newcomer receives 0.4 at once; otherwise any stale value is reset to 0.
            bool midDownload = _listeners.Count > 0 && _last > 0;
            if (!midDownload)
            {
                _last = 0;
            }

            _listeners.Add(progress);

            if (midDownload)
            {
                progress.Report(_last);
            }
        }

        return new Subscription(this, progress);
    }

    public void Report(double value)
    {
        value = Math.Clamp(value, 0, 1);
        IProgress<double>[] snapshot;
        lock (_gate)
        {
            _last = value;
            // Listeners are invoked on a copy outside the lock, so a callback that subscribes or
            // disposes does not change the list being enumerated or block other reporters.
            snapshot = _listeners.Count == 0 ? [] : _listeners.ToArray();
        }

        foreach (IProgress<double> p in snapshot)
        {
            try
            {
                p.Report(value);
            }
            catch
            {
                // A progress observer throwing must not kill the download.
            }
        }
    }

    private void Unsubscribe(IProgress<double> progress)
    {
        lock (_gate)
        {
            // List.Remove drops one matching entry, so a progress object subscribed twice stays
            // registered until both subscriptions are disposed.
            _listeners.Remove(progress);
            if (_listeners.Count == 0)
            {
                _last = 0;
            }
        }
    }

    private sealed class NoopDisposable : IDisposable
    {
        public static readonly NoopDisposable Instance = new();

        public void Dispose()
        {
        }
    }

    private sealed class Subscription(WhisperDownloadProgressHub hub, IProgress<double> progress)
        : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Only the first Dispose unsubscribes, even when it races with another thread;
            // repeated disposal cannot remove a second registration of the same progress object.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            hub.Unsubscribe(progress);
        }
    }
}
