namespace LorveTor.Core.Abstractions;

/// <summary>Local cache of speech models: list, locate, download when missing, delete.</summary>
public interface IModelRepository
{
    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken ct = default);
    string ResolveModelPath(string modelId);
    Task<string> EnsureModelAsync(string modelId, IProgress<double>? progress = null, CancellationToken ct = default);
    int DeleteAllCachedModels();
}
