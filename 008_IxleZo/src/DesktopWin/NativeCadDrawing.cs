/*
 * One drawing as the page hands it to the native CAD window: a "begin" message with its header
 * (id, name, whether it may be edited, its layers and the current one, the space shown) and then
 * "chunk" messages of entities, in the NCEnt model NativeCadGeo works on:
 *   begin: { id, name, edit, stage3, space, cur, dark, layers: [{ id, name, color: "#rrggbb", on }] }
 *   chunk: { ents: [{ id, t, v: [...], l, s, just, closed }] }
 * An "update" with delta: true carries only changed entities (and del: [ids]) for Merge.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;

namespace DesktopWin;

public sealed class NativeCadDrawing
{
    public readonly string Id, Name, Space;
    public readonly bool Edit, Stage3, Dark, IsDelta;
    public int Cur;
    public int Mem0;
    public readonly long T0 = Stopwatch.GetTimestamp();
    public readonly List<NCLayer> Layers = new();
    public readonly List<NCEnt> Ents = new();
    /// <summary>Ids a delta removes.</summary>
    public readonly List<int> Del = new();
    /// <summary>The entities the drawing holds in all (the header's count until every chunk is in).</summary>
    public int Total => Math.Max(total, Ents.Count);
    int total;
    public int ItemCount => Ents.Count;
    public bool SpaceIsLayout => Space.Length > 0 && !Space.Equals("Model", StringComparison.OrdinalIgnoreCase);

    public NativeCadDrawing(JsonNode o, int mem0)
    {
        Mem0 = mem0;
        Id = N3J.Str(o?["id"]) ?? "";
        Name = N3J.Str(o?["name"]) ?? "Drawing";
        Space = N3J.Str(o?["space"]) ?? "Model";
        Edit = N3J.Bool(o?["edit"]) ?? false;
        Stage3 = N3J.Bool(o?["stage3"]) ?? false;
        Dark = N3J.Bool(o?["dark"]) ?? true;
        IsDelta = N3J.Bool(o?["delta"]) ?? false;
        Cur = (int)(N3J.Num(o?["cur"]) ?? 0);
        total = (int)(N3J.Num(o?["total"]) ?? 0);
        foreach (var l in o?["layers"] as JsonArray ?? new JsonArray())
            Layers.Add(new NCLayer { Id = N3J.Str(l?["id"]) ?? "", Name = N3J.Str(l?["name"]) ?? "", Color = ParseColor(N3J.Str(l?["color"])), On = N3J.Bool(l?["on"]) ?? true });
        if (Layers.Count == 0) Layers.Add(new NCLayer { Id = "0", Name = "0", Color = Color.White, On = true });
        foreach (var d in o?["del"] as JsonArray ?? new JsonArray()) if (N3J.Num(d) is double di) Del.Add((int)di);
        AddChunk(o);
    }

    /// <summary>"#rrggbb" (or "#rgb") as a colour; anything else is white, the usual colour 7.</summary>
    public static Color ParseColor(string? s)
    {
        var c = NativeNestData.ParseColor(s ?? "");
        return s != null && s.StartsWith("#") ? c : Color.White;
    }

    public static NCEnt Ent(JsonNode? e) => new()
    {
        Ent = (int)(N3J.Num(e?["id"]) ?? -1), T = (int)(N3J.Num(e?["t"]) ?? 0),
        V = (e?["v"] as JsonArray ?? new JsonArray()).Select(x => N3J.Num(x) ?? 0).ToArray(),
        L = (int)(N3J.Num(e?["l"]) ?? 0), S = N3J.Str(e?["s"]) ?? "", Just = N3J.Str(e?["just"]) ?? "",
        Closed = N3J.Bool(e?["closed"]) ?? false,
    };

    public static JsonObject Json(NCEnt e)
    {
        var o = new JsonObject { ["id"] = e.Ent, ["t"] = e.T, ["v"] = new JsonArray(e.V.Select(x => (JsonNode)Math.Round(x, 6)).ToArray()), ["l"] = e.L };
        if (e.T == 5) { o["s"] = e.S; o["just"] = e.Just; }
        if (e.Closed) o["closed"] = true;
        return o;
    }

    public void AddChunk(JsonNode? o)
    {
        foreach (var e in o?["ents"] as JsonArray ?? new JsonArray())
        {
            var n = Ent(e);
            if (n.T < 1 || n.T > 5) continue;
            NativeCadGeo.Box(n);
            Ents.Add(n);
        }
    }

    /// <summary>Every chunk is in: entities without an id get the next free ones.</summary>
    public void Finish()
    {
        int next = Ents.Count == 0 ? 1 : Ents.Max(e => e.Ent) + 1;
        foreach (var e in Ents) if (e.Ent < 0) e.Ent = next++;
    }

    /// <summary>A delta over the drawing on screen: its entities replace those of the same id, new ones are added,
    /// Del's go. Null when the delta doesn't fit (another drawing, or another set of layers).</summary>
    public static NativeCadDrawing? Merge(NativeCadDrawing? cur, NativeCadDrawing d)
    {
        if (cur == null || (d.Id.Length > 0 && d.Id != cur.Id) || (d.Layers.Count > 1 && d.Layers.Count != cur.Layers.Count)) return null;
        var m = new NativeCadDrawing(new JsonObject { ["id"] = cur.Id, ["name"] = cur.Name, ["space"] = cur.Space, ["edit"] = cur.Edit, ["stage3"] = cur.Stage3, ["dark"] = cur.Dark, ["cur"] = d.Cur }, cur.Mem0);
        m.Layers.Clear(); m.Layers.AddRange(cur.Layers);
        var by = d.Ents.Where(e => e.Ent >= 0).GroupBy(e => e.Ent).ToDictionary(g => g.Key, g => g.Last());
        foreach (var e in cur.Ents)
        {
            if (d.Del.Contains(e.Ent)) continue;
            if (by.Remove(e.Ent, out var n)) m.Ents.Add(n); else m.Ents.Add(e);
        }
        m.Ents.AddRange(d.Ents.Where(e => e.Ent < 0 || by.ContainsKey(e.Ent)));
        m.Finish();
        return m;
    }

    /// <summary>Two decimals, invariant: 1234.5 gives "1234.50".</summary>
    public static string F2(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}
