/*
 * Streams a model file over HTTP to a given path, trying each URL in the supplied list in order
 * until one attempt completes. DownloadAsync walks the list and hands each URL to
 * DownloadFromUrlAsync. A failure other than cancellation is remembered and the next URL is tried,
 * while cancellation propagates at once. DownloadFromUrlAsync copies the response body in chunks
 * and reports a 0–1 progress fraction, based on Content-Length when it is known and on a rising
 * estimate when it is not.
 */
using System.Net.Http;

namespace LorveTor.Core.Repositories;

/// <summary>
/// Downloads GGML bins via <see cref="HttpClient"/>, trying each configured URL in turn.
/// </summary>
public sealed class HttpWhisperModelDownloadSource : IWhisperModelDownloadSource
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Without a supplied client, each instance creates its own HttpClient.
    /// </summary>
    public HttpWhisperModelDownloadSource(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    public async Task DownloadAsync(
        string modelId,
        IReadOnlyList<string> downloadUrls,
        string destinationPath,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        if (downloadUrls.Count == 0)
        {
            throw new ModelRepositoryException($"No download URLs configured for model '{modelId}'.");
        }

        // Only the most recent failure is kept, so the final exception's inner error describes the
        // last URL tried.
        Exception? lastEx = null;
        foreach (string url in downloadUrls)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await DownloadFromUrlAsync(url, destinationPath, progress, ct).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                // Rethrown instead of recorded, so a cancelled call stops rather than falling
                // through to the next URL.
                throw;
            }
            catch (Exception ex)
            {
                lastEx = ex;
            }
        }

        // Reached only after every URL has thrown.
        throw new ModelRepositoryException(
            $"Failed to download Whisper model '{modelId}' from {downloadUrls.Count} URL(s).",
            lastEx ?? new InvalidOperationException("No download attempt succeeded."));
    }

    private async Task DownloadFromUrlAsync(
        string url,
        string destinationPath,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        using HttpResponseMessage response = await _httpClient
            .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // This exception is caught by DownloadAsync like any other failure, which moves on to the
        // next URL.
        if (!response.IsSuccessStatusCode)
        {
            throw new ModelRepositoryException(
                $"Whisper model download failed with HTTP {(int)response.StatusCode} for {url}.");
        }

        long? totalBytes = response.Content.Headers.ContentLength;
        await using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // File.Create truncates any existing file, so each URL attempt starts from an empty
        // destination.
        await using FileStream destination = File.Create(destinationPath);

        var buffer = new byte[81_920];
        long readTotal = 0;
        int lastReportedBucket = -1;

        while (true)
        {
            int read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read <= 0)
            {
                break;
            }

            await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            readTotal += read;

            // With unknown length the estimate only approaches 0.95: after 32 MiB it is 0.95 × (1
            // − e⁻¹) ≈ 0.60, and after 96 MiB it is about 0.90.
            double progressValue;
            // The pattern excludes both a missing length and a zero length.
            if (totalBytes is > 0)
            {
                progressValue = (double)readTotal / totalBytes.Value;
            }
            else
            {
                // Unknown content length (chunked encoding): estimate up to ~95%,
                // then snap to 1.0 on completion.
                progressValue = 0.95 * (1 - Math.Exp(-(readTotal / (double)(32L * 1024 * 1024))));
            }

            // Reports happen only when the whole-percent bucket changes, so 0.421 and 0.428 both
            // fall in bucket 42 and only the first is sent; the clamp to 0.99 keeps a too-small
            // Content-Length from reporting completion early.
            int progressBucket = (int)(progressValue * 100);
            if (progressBucket != lastReportedBucket)
            {
                lastReportedBucket = progressBucket;
                progress?.Report(Math.Clamp(progressValue, 0d, 0.99d));
            }
        }

        // Only this final report reaches 1, after the stream has ended, in either branch.
        progress?.Report(1);
    }
}
