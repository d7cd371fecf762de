/*
 * Turns a JSON settings text into an immutable channel-and-feed record. TryRead checks the path
 * and hands the file text to Parse, which reads two string properties under camelCase or
 * PascalCase keys. Blank paths, missing files, blank text and malformed JSON all yield the shared
 * Empty instance.
 */
using System;
using System.IO;
using System.Text.Json;

namespace IxleZo.Updates;

/// <summary>Update channel + optional Velopack feed URL, read from a JSON file.</summary>
public sealed record UpdateChannelConfig(string UpdateChannel, string VelopackFeedUrl)
{
  public const string DefaultChannel = "test";

  public static UpdateChannelConfig Empty { get; } = new(DefaultChannel, string.Empty);

  public static UpdateChannelConfig Parse(string json)
  {
    if (string.IsNullOrWhiteSpace(json))
      return Empty;

    using var doc = JsonDocument.Parse(json);
    var root = doc.RootElement;
    // The camelCase key wins, and a non-string value counts as absent, so {"updateChannel": 1,
    // "UpdateChannel": "LIVE"} gives "live".
    var channel = NormalizeChannel(GetString(root, "updateChannel") ?? GetString(root, "UpdateChannel"));
    var feed = (GetString(root, "velopackFeedUrl") ?? GetString(root, "VelopackFeedUrl") ?? string.Empty).Trim();
    return new UpdateChannelConfig(channel, feed);
  }

  public static UpdateChannelConfig TryRead(string path)
  {
    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
      return Empty;

    try
    {
      return Parse(File.ReadAllText(path));
    }
    catch (JsonException)
    {
      return Empty;
    }
  }

  public static string NormalizeChannel(string? channel)
  {
    // Case and surrounding spaces are ignored, so " Live " maps to "live"; null or any other text
    // gives the default.
    if (string.Equals(channel?.Trim(), "live", StringComparison.OrdinalIgnoreCase))
      return "live";
    return DefaultChannel;
  }

  public bool HasFeed => !string.IsNullOrWhiteSpace(VelopackFeedUrl);

  private static string? GetString(JsonElement el, string name)
  {
    if (!el.TryGetProperty(name, out var prop) || prop.ValueKind != JsonValueKind.String)
      return null;
    return prop.GetString();
  }
}
