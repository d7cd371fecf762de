/*
 * Captures the running version, OS description and runtime identifier, and formats the version as
 * a short label. The version prefers the informational version, then the assembly version, then
 * "0.0.0", with any "+" suffix removed.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace IxleZo.Services;

/// <summary>The version and platform the app is running on.</summary>
public sealed record AppRuntime(
    string Version,
    string OsDescription,
    string Rid)
{
    public static AppRuntime Detect()
    {
        var assembly = typeof(App).Assembly;
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        var version = informational
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";

        // "1.2.3+abc123" -> "1.2.3"
        var plus = version.IndexOf('+', StringComparison.Ordinal);
        if (plus >= 0)
            version = version[..plus];

        return new AppRuntime(
            version,
            RuntimeInformation.OSDescription,
            RuntimeInformation.RuntimeIdentifier);
    }

    /// <summary>"v1.0 build 13" — the short form of the version.</summary>
    public string VersionLabel
    {
        get
        {
            // For example, "1.0.13" gives "v1.0 build 13" and "2" gives "v2.0 build 0".
            var parts = Version.Split('.');
            var major = Part(parts, 0);
            var minor = Part(parts, 1);
            var build = Part(parts, 2);
            return $"v{major}.{minor} build {build}";
        }
    }

    /// <summary>
    /// Takes the leading digits of one dot-separated part, so "3-beta" gives "3"; a missing or
    /// empty part, or one not starting with a digit, gives "0".
    /// </summary>
    private static string Part(string[] parts, int index)
    {
        if (index >= parts.Length || parts[index].Length == 0) return "0";
        var raw = parts[index];
        var digits = 0;
        while (digits < raw.Length && char.IsDigit(raw[digits])) digits++;
        return digits == 0 ? "0" : raw[..digits];
    }
}
