/*
 * Manages a local cache of Whisper GGML model files. It resolves manifest entries (defaults plus
 * optional overrides) to file paths, downloads files that are missing or fail verification, and
 * deletes cached files. EnsureModelAsync first checks the file without locking, then takes a
 * static per-path SemaphoreSlim and checks again; only then does it download to a ".part" file
 * through the download source, verify it, and move it into place. Download progress passes through
 * a Progress<double> into the per-path WhisperDownloadProgressHub, which forwards it to every
 * caller waiting on that file. DeleteAllCachedModels takes the same gates, so a deletion waits for
 * any in-flight download of those paths.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using LorveTor.Core.Abstractions;
using LorveTor.Core.Models;

namespace LorveTor.Core.Repositories;

/// <summary>
/// Whisper GGML cache repository; downloads manifest-pinned bins when missing.
/// </summary>
public sealed class WhisperGgmlModelRepository : IModelRepository
{
    /// <summary>
    /// Keyed by the full final path, and shared by every repository instance in the process; a
    /// ".part" file is mapped to its final path's gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> EnsureGates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lets CreateDefault return one shared instance per root.
    /// </summary>
    private static readonly ConcurrentDictionary<string, WhisperGgmlModelRepository> DefaultInstances =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Read at each CreateDefault call that has no override, so changing it affects later calls
    /// only.
    /// </summary>
    public static string DefaultCacheRoot { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ReadAppId(),
        "whisper",
        "models");

    private readonly string _cacheRoot;
    private readonly IWhisperModelDownloadSource _downloadSource;
    private readonly IReadOnlyDictionary<string, WhisperGgmlModelEntry>? _manifestOverrides;

    public WhisperGgmlModelRepository(
        string cacheRoot,
        IWhisperModelDownloadSource? downloadSource = null,
        IReadOnlyDictionary<string, WhisperGgmlModelEntry>? manifestOverrides = null)
    {
        if (string.IsNullOrWhiteSpace(cacheRoot))
        {
            throw new ArgumentException("Cache root is required.", nameof(cacheRoot));
        }

        // Normalized so that gate and hub keys built from this root match those built by other
        // instances using a different spelling of the same directory.
        _cacheRoot = Path.GetFullPath(cacheRoot);
        _downloadSource = downloadSource ?? new HttpWhisperModelDownloadSource();
        _manifestOverrides = manifestOverrides;
    }

    private static string ReadAppId()
    {
        string? appId = typeof(WhisperGgmlModelRepository).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "AppId", StringComparison.Ordinal))
            ?.Value;
        if (!string.IsNullOrWhiteSpace(appId))
        {
            return appId;
        }

        // Fallback used when the assembly carries no non-blank "AppId" metadata.
        return "IxleZo";
    }

    public static WhisperGgmlModelRepository CreateDefault(string? cacheRootOverride = null)
    {
        string root = string.IsNullOrWhiteSpace(cacheRootOverride)
            ? DefaultCacheRoot
            : Path.GetFullPath(cacheRootOverride);

        // Instances created here use the HTTP download source and no manifest overrides.
        return DefaultInstances.GetOrAdd(root, static root =>
            new WhisperGgmlModelRepository(root));
    }

    public Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Default and override IDs are merged, deduplicated case-insensitively and sorted;
        // Distinct keeps the first occurrence, so for "Base" and "base" the default entry's
        // spelling wins.
        IEnumerable<string> ids = _manifestOverrides is null
            ? WhisperGgmlModelManifest.DefaultEntries.Select(static e => e.ModelId)
            : WhisperGgmlModelManifest.DefaultEntries.Select(static e => e.ModelId).Concat(_manifestOverrides.Keys);

        string[] result = ids
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(static id => id, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return Task.FromResult<IReadOnlyList<string>>(result);
    }

    public string ResolveModelPath(string modelId)
    {
        // Only the path is computed; the file may not exist yet.
        WhisperGgmlModelEntry entry = WhisperGgmlModelManifest.GetRequired(modelId, _manifestOverrides);
        return Path.Combine(_cacheRoot, entry.FileName);
    }

    public int DeleteAllCachedModels()
    {
        if (!Directory.Exists(_cacheRoot))
        {
            return 0;
        }

        // Both finished files and leftover partial downloads are matched.
        string[] paths = new[] { "ggml-*.bin", "ggml-*.bin.part" }
            .SelectMany(pattern => Directory.EnumerateFiles(_cacheRoot, pattern))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Serialize against concurrent EnsureModelAsync for the same cache path (bin and .part).
        SemaphoreSlim[] gates = WhisperGgmlModelManifest.DefaultEntries
            .Select(entry => Path.Combine(_cacheRoot, entry.FileName))
            .Concat(paths.Select(GetDestinationPathForGate))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(GetEnsureGate)
            .ToArray();

        // Every gate is taken before any file is deleted, and the waits block the calling thread
        // rather than awaiting.
        foreach (SemaphoreSlim gate in gates)
        {
            gate.Wait();
        }

        try
        {
            int deleted = 0;
            foreach (string path in paths)
            {
                try
                {
                    // A file that vanishes or cannot be deleted is not counted, so the result can
                    // be lower than paths.Length.
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        deleted++;
                    }
                }
                catch
                {
                    // Best effort per file; caller still gets a count of files removed.
                }
            }

            return deleted;
        }
        finally
        {
            foreach (SemaphoreSlim gate in gates)
            {
                gate.Release();
            }
        }
    }

    public async Task<string> EnsureModelAsync(
        string modelId,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        WhisperGgmlModelEntry entry = WhisperGgmlModelManifest.GetRequired(modelId, _manifestOverrides);
        string destinationPath = Path.Combine(_cacheRoot, entry.FileName);

        WhisperDownloadProgressHub hub = WhisperDownloadProgressHub.ForPath(destinationPath);
        using IDisposable subscription = hub.Subscribe(progress);

        // A valid cached file returns here; when a SHA-256 is pinned, this check still reads the
        // whole file.
        if (File.Exists(destinationPath) && TryVerifyChecksum(destinationPath, entry, out _))
        {
            hub.Report(1);
            return destinationPath;
        }

        // Skip the gate for everything except a real download / re-download. Concurrent first-launch
        // Base + Tiny ensures must not serialize disk checksums on 3 GiB Large-v3 behind each other.
        SemaphoreSlim gate = GetEnsureGate(destinationPath);
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A download finished by another caller while this one waited is found here, so the
            // file is not fetched twice.
            if (File.Exists(destinationPath) && TryVerifyChecksum(destinationPath, entry, out _))
            {
                hub.Report(1);
                return destinationPath;
            }

            Directory.CreateDirectory(_cacheRoot);

            // Any file still present at this point failed verification, so it is removed before a
            // fresh download; a stale ".part" is cleared as well.
            if (File.Exists(destinationPath))
            {
                TryDeleteFile(destinationPath);
            }

            string partialPath = destinationPath + ".part";
            TryDeleteFile(partialPath);

            // Progress<T> posts each report asynchronously, to the synchronization context current
            // here or to the thread pool, so hub updates can lag behind the download.
            var progressReporter = new Progress<double>(hub.Report);
            await _downloadSource.DownloadAsync(
                    entry.ModelId,
                    entry.DownloadUrls,
                    partialPath,
                    progressReporter,
                    ct)
                .ConfigureAwait(false);

            // The partial file is verified before the move, so this method places only a file that
            // passed the check at the final path.
            if (!TryVerifyChecksum(partialPath, entry, out string checksumError))
            {
                TryDeleteFile(partialPath);
                throw new ModelRepositoryException(checksumError);
            }

            bool replaceExistingDestination = true;
            // Overwrites any file that appeared at the destination in the meantime.
            File.Move(partialPath, destinationPath, replaceExistingDestination);

            hub.Report(1);
            return destinationPath;
        }
        finally
        {
            // Released on every path, including failure and cancellation; a ".part" left by a
            // failed download is deleted by the next call before it downloads.
            gate.Release();
        }
    }

    private static SemaphoreSlim GetEnsureGate(string destinationPath) =>
        EnsureGates.GetOrAdd(Path.GetFullPath(destinationPath), _ => new SemaphoreSlim(1, 1));

    private static string GetDestinationPathForGate(string filePath)
    {
        string full = Path.GetFullPath(filePath);
        // For example, "…\ggml-base.bin.part" becomes "…\ggml-base.bin", so a partial file shares
        // its final file's gate.
        return full.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
            ? full[..^".part".Length]
            : full;
    }

    private static bool TryVerifyChecksum(
        string filePath,
        WhisperGgmlModelEntry entry,
        out string errorMessage)
    {
        // A pinned hash is compared case-insensitively; without one, the only check is a minimum
        // size of 1024 bytes, so a 512-byte response fails.
        if (!string.IsNullOrWhiteSpace(entry.Sha256Hex))
        {
            string actual = ComputeSha256Hex(filePath);
            if (!string.Equals(actual, entry.Sha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                errorMessage =
                    $"Whisper model '{entry.ModelId}' failed SHA256 verification (expected {entry.Sha256Hex}, got {actual}).";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        long length = new FileInfo(filePath).Length;
        if (length < 1024)
        {
            errorMessage = $"Whisper model '{entry.ModelId}' download looks truncated ({length} bytes).";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    private static string ComputeSha256Hex(string filePath)
    {
        using FileStream stream = File.OpenRead(filePath);
        byte[] hash = SHA256.HashData(stream);
        // The output is lowercase hex, which matches error messages that use the manifest's
        // format; the comparison itself ignores case.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort cleanup.
        }
    }
}
