/*
 * Holds the app's display name, app id and reverse-DNS bundle id. They are either read once from
 * the assembly's AssemblyMetadata attributes into Current, or derived from a display name and an
 * organisation. FromDisplayName builds both ids with Slug, while ReadCurrent falls back to the
 * placeholder constants separately for each key.
 */
using System.Reflection;
using System.Text;

namespace IxleZo.Services;

/// <summary>
/// The identity the built app runs under.
/// The name, app id and bundle id are read back from assembly metadata.
/// </summary>
public sealed record AppIdentity(
    string DisplayName,
    string AppId,
    string ReverseDns)
{
    /// <summary>
    /// ReadMeta returns these for any key whose metadata is absent, empty or whitespace.
    /// </summary>
    public const string PlaceholderDisplayName = "IxleZo";
    public const string PlaceholderAppId = "IxleZo";
    public const string PlaceholderReverseDns = "com.customer.ixlezo";

    /// <summary>The identity read from this assembly's metadata, with placeholder fallback.</summary>
    public static AppIdentity Current { get; } = ReadCurrent();

    /// <summary>
    /// Derives the lower-cased, punctuation-free app id and the reverse-DNS bundle id
    /// from a display name.
    /// </summary>
    public static AppIdentity FromDisplayName(string displayName, string orgSlug)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);
        ArgumentException.ThrowIfNullOrWhiteSpace(orgSlug);

        var appId = Slug(displayName);
        var org = Slug(orgSlug);
        // Slug can empty a non-blank input, for example "!!!" gives "", so this check is still
        // needed after the whitespace guards.
        if (appId.Length == 0 || org.Length == 0)
            throw new ArgumentException("Display name and organisation must contain letters or digits.");

        return new AppIdentity(displayName.Trim(), appId, $"com.{org}.{appId}");
    }

    /// <summary>
    /// Keeps only ASCII letters and digits, lower-cased, so "My App 2!" becomes "myapp2"; accented
    /// and other non-ASCII letters are dropped.
    /// </summary>
    public static string Slug(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
            if (char.IsAsciiLetterOrDigit(c))
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    private static AppIdentity ReadCurrent()
    {
        var metadata = typeof(AppIdentity).Assembly
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>();

        return new AppIdentity(
            ReadMeta(metadata, "AppDisplayName", PlaceholderDisplayName),
            ReadMeta(metadata, "AppId", PlaceholderAppId),
            ReadMeta(metadata, "AppReverseDns", PlaceholderReverseDns));
    }

    private static string ReadMeta(
        IEnumerable<System.Reflection.AssemblyMetadataAttribute> attrs,
        string key, string fallback)
    {
        // If a key appears more than once, the first match wins; keys compare case-sensitively.
        var value = attrs.FirstOrDefault(a => string.Equals(a.Key, key, StringComparison.Ordinal))?.Value;
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
