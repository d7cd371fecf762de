/*
 * Reading the 3D messages' JSON: each helper gives null when the node is missing or of another
 * kind, so callers choose their own defaults with ??.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopWin;

public static class N3J
{
    /// <summary>Numbers shown to the user are written culture-free.</summary>
    public static readonly CultureInfo CV = CultureInfo.InvariantCulture;
    public static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    public static double? Num(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.GetValueKind() == JsonValueKind.Number) return v.GetValue<double>();
        if (v.GetValueKind() == JsonValueKind.String && double.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
        return null;
    }
    public static bool? Bool(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null } : null;
    /// <summary>[x, y, z] (or {x, y, z}) as a V3; anything shorter or not numeric gives null.</summary>
    public static V3? Vec(this JsonNode? n)
    {
        if (n is JsonArray a && a.Count >= 3 && Num(a[0]) is double x && Num(a[1]) is double y && Num(a[2]) is double z) return new V3(x, y, z);
        if (n is JsonObject o && Num(o["x"]) is double ox && Num(o["y"]) is double oy && Num(o["z"]) is double oz) return new V3(ox, oy, oz);
        return null;
    }
    /// <summary>A colour as three 0..1 floats: from [r, g, b] (0..1, or 0..255 when any is above 1) or "#rrggbb"; else d.</summary>
    public static float[] Col3(JsonNode? n, float[] d)
    {
        if (n is JsonArray a && a.Count >= 3 && Num(a[0]) is double r && Num(a[1]) is double g && Num(a[2]) is double b)
        {
            var k = r > 1 || g > 1 || b > 1 ? 255.0 : 1.0;
            return new[] { (float)(r / k), (float)(g / k), (float)(b / k) };
        }
        if (Col(n) is int c) return new[] { ((c >> 16) & 255) / 255f, ((c >> 8) & 255) / 255f, (c & 255) / 255f };
        return d;
    }
    /// <summary>"#rgb" or "#rrggbb" (or a number) as 0xRRGGBB; else null.</summary>
    static int? Col(JsonNode? n)
    {
        if (Num(n) is double d && Str(n) == null) return (int)d & 0xFFFFFF;
        var s = Str(n)?.Trim().TrimStart('#');
        if (s == null) return null;
        if (s.Length == 3) s = string.Concat(s.Select(ch => new string(ch, 2)));
        return s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}

/// <summary>The same readers in extension form (<c>node.Num()</c>), as the sheet and edit panels call them.</summary>
public static class N3JExt
{
    public static string? Str(this JsonNode? n) => N3J.Str(n);
    public static double? Num(this JsonNode? n) => N3J.Num(n);
    public static bool? Bool(this JsonNode? n) => N3J.Bool(n);
}
