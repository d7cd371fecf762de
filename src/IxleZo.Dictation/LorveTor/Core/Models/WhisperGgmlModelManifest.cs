/*
 * Lists the built-in Whisper GGML models and resolves a model id to its entry, with optional
 * per-id replacement entries. Each default entry pairs an id with a file name of the form
 * ggml-{id}.bin and one download URL under DefaultDownloadBaseUrl. For example, "base.en" maps to
 * ggml-base.en.bin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorveTor.Core.Models;

public static class WhisperGgmlModelManifest
{
    public const string RepositoryId = "whisper-ggml-v1";
    public const string DefaultDownloadBaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main";

    public static IReadOnlyList<WhisperGgmlModelEntry> DefaultEntries { get; } = CreateDefaultEntries();

    public static WhisperGgmlModelEntry GetRequired(
        string modelId,
        IReadOnlyDictionary<string, WhisperGgmlModelEntry>? overrides = null)
    {
        // Overrides win over defaults. Their key matching follows the dictionary's own comparer,
        // while the default lookup below ignores case.
        if (overrides is not null && overrides.TryGetValue(modelId, out var overridden))
            return overridden;

        foreach (var entry in DefaultEntries)
        {
            if (string.Equals(entry.ModelId, modelId, StringComparison.OrdinalIgnoreCase))
                return entry;
        }

        // Ids found neither in the overrides nor among the eight defaults throw here.
        throw new ArgumentException($"Unknown Whisper model id '{modelId}'.", nameof(modelId));
    }

    public static string GetFileName(string modelId) => $"ggml-{modelId}.bin";

    private static IReadOnlyList<WhisperGgmlModelEntry> CreateDefaultEntries() =>
    [
        .. new[] { "tiny", "tiny.en", "base", "base.en", "small", "small.en", "medium", "medium.en" }
            .Select(id => new WhisperGgmlModelEntry(
                id,
                GetFileName(id),
                [BuildDownloadUrl(id)],
                null))
    ];

    private static string BuildDownloadUrl(string modelId) =>
        $"{DefaultDownloadBaseUrl}/{GetFileName(modelId)}";
}
