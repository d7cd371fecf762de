namespace LorveTor.Core.Repositories;

/// <summary>Fetches one model file to <paramref name="destinationPath"/>, reporting 0..1 progress.</summary>
public interface IWhisperModelDownloadSource
{
    Task DownloadAsync(
        string modelId,
        IReadOnlyList<string> downloadUrls,
        string destinationPath,
        IProgress<double>? progress,
        CancellationToken ct);
}
