using LorveTor.Core.Models;

namespace LorveTor.Core.Settings;

/// <summary>
/// Languages and model tiers offered in settings, and the manifest model a tier and language
/// resolve to: English uses the English-only build of a tier (e.g. <c>base.en</c>), every other
/// language the multilingual one (e.g. <c>base</c>).
/// </summary>
public static class WhisperModelCatalog
{
    public const string AutoLanguage = "auto";
    public const string DefaultTier = "base";

    public sealed record Entry(string Id, string Label);

    public static IReadOnlyList<Entry> Languages { get; } =
    [
        new("en", "English"),
        new(AutoLanguage, "Detect automatically"),
        new("de", "German"),
        new("fr", "French"),
        new("es", "Spanish"),
        new("it", "Italian"),
        new("pt", "Portuguese"),
        new("nl", "Dutch"),
        new("pl", "Polish"),
        new("ru", "Russian"),
        new("uk", "Ukrainian"),
        new("ja", "Japanese"),
        new("zh", "Chinese"),
    ];

    public static IReadOnlyList<Entry> ModelTiers { get; } =
    [
        new("tiny", "Tiny (fastest)"),
        new("base", "Base (balanced)"),
        new("small", "Small (more accurate)"),
        new("medium", "Medium (most accurate, slow)"),
    ];

    /// <summary>Sets <see cref="DictationSettings.WhisperModel"/> from the tier and the language.</summary>
    public static void SyncResolvedModel(DictationSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var tier = ModelTiers.Any(t => string.Equals(t.Id, settings.WhisperModelTier, StringComparison.OrdinalIgnoreCase))
            ? settings.WhisperModelTier.ToLowerInvariant()
            : DefaultTier;
        var model = IsEnglish(settings.BaseLanguage) ? tier + ".en" : tier;
        settings.WhisperModel = WhisperGgmlModelManifest.DefaultEntries
            .Any(e => string.Equals(e.ModelId, model, StringComparison.OrdinalIgnoreCase)) ? model : tier;
    }

    /// <summary>Language code for Whisper; null lets Whisper detect the language.</summary>
    public static string? ResolveWhisperLanguageHint(string? baseLanguage) =>
        string.IsNullOrWhiteSpace(baseLanguage) || string.Equals(baseLanguage, AutoLanguage, StringComparison.OrdinalIgnoreCase)
            ? null
            : baseLanguage.Trim().ToLowerInvariant();

    public static string DescribeResolvedModel(string? baseLanguage, string? model)
    {
        var language = Languages.FirstOrDefault(l => string.Equals(l.Id, baseLanguage, StringComparison.OrdinalIgnoreCase))?.Label
            ?? baseLanguage ?? AutoLanguage;
        return model is not null && model.EndsWith(".en", StringComparison.OrdinalIgnoreCase)
            ? $"{language}: English-only model '{model}'."
            : $"{language}: multilingual model '{model}'.";
    }

    private static bool IsEnglish(string? language) =>
        string.Equals(language, "en", StringComparison.OrdinalIgnoreCase);
}
