/*
 * The "check for updates on startup" choice, kept as a small JSON file in the app data folder.
 * With no file, or one that cannot be read, the check is on.
 */
using System.IO;
using System.Text.Json;

namespace IxleZo.Services;

public static class UpdateCheckPreference
{
    public const string FileName = "update-preferences.json";

    public static bool Load(string appDataDirectory)
    {
        var path = Path.Combine(appDataDirectory, FileName);
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            return !json.RootElement.TryGetProperty("checkOnStartup", out var value) || value.ValueKind != JsonValueKind.False;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    public static void Save(string appDataDirectory, bool checkOnStartup)
    {
        Directory.CreateDirectory(appDataDirectory);
        File.WriteAllText(Path.Combine(appDataDirectory, FileName),
            JsonSerializer.Serialize(new Dictionary<string, bool> { ["checkOnStartup"] = checkOnStartup }));
    }
}
