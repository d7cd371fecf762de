/*
 * Immutable record with value equality describing one model download; Sha256Hex is null when
 * omitted.
 */
using System.Collections.Generic;

namespace LorveTor.Core.Models;

public sealed record WhisperGgmlModelEntry(
    string ModelId,
    string FileName,
    IReadOnlyList<string> DownloadUrls,
    string? Sha256Hex = null);
