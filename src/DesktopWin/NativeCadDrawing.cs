/*
 * One drawing as the page hands it to the native CAD window: a "begin" message with its header
 * (id, name, whether it may be edited, its layers and the current one, the space shown) and then
 * "chunk" messages of entities, in the NCEnt model NativeCadGeo works on:
 *   begin: { id, name, edit, stage3, space, cur, dark, layers: [{ id, name, color: "#rrggbb", on }] }
 *   chunk: { ents: [{ id, t, v: [...], l, s, just, closed }] }
 * An "update" with delta: true carries only changed entities (and del: [ids]) for Merge.
 * Generation 2 (Cad1745Model) reads the same drawing, from the rules' scene ({ meta, chunks }), as
 * painted items: Finish also lays each entity out as an NCItem over Pool (polyline points, circle
 * and arc figures), Texts and one NCStyle per layer.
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

    public NativeCadDrawing(JsonNode o) : this(o, 0) { }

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
        Lay();
    }

    // ---- generation 2: the painted items ----

    public NCItem[] Items = Array.Empty<NCItem>();
    public double[] Pool = Array.Empty<double>();
    public readonly List<NCText> Texts = new();
    public readonly List<NCStyle> Styles = new();
    /// <summary>The rules' id of an item's entity (its number, as the state's sel and hov give it).</summary>
    public string EntId(int ent) => ent.ToString(CultureInfo.InvariantCulture);

    /// <summary>Each entity as one item: lines and polylines as points (arcs of a polyline in 10° steps),
    /// circles as centre and radius, arcs with their start and sweep, text in Texts.</summary>
    void Lay()
    {
        Styles.Clear(); Texts.Clear();
        foreach (var l in Layers) Styles.Add(new NCStyle { Color = l.Color, Lw = 1 });
        var pool = new List<double>(); Items = new NCItem[Ents.Count];
        for (int i = 0; i < Ents.Count; i++)
        {
            var e = Ents[i];
            var it = new NCItem { Ent = e.Ent, Layer = e.L, Style = Math.Max(0, e.L), Off = pool.Count, Closed = e.Closed, X0 = e.X0, Y0 = e.Y0, X1 = e.X1, Y1 = e.Y1 };
            if (e.T == NET.Circle || e.T == NET.Arc)
            {
                it.Kind = e.T == NET.Circle ? NIKind.Circ : NIKind.Arc;
                pool.AddRange(e.V.Take(3));
                if (e.T == NET.Arc) { pool.Add(e.V[3]); pool.Add(NativeCadGeo.Sweep(e.V[3], e.V[4])); }
            }
            else if (e.T == NET.Text) { it.Kind = NIKind.Text; it.Off = Texts.Count; Texts.Add(new NCText { X = e.V[0], Y = e.V[1], H = e.V[2], Rot = e.V.Length > 3 ? e.V[3] : 0, Wf = e.V.Length > 4 ? e.V[4] : 1, S = e.S, Just = e.Just }); }
            else
            {
                it.Kind = NIKind.Poly;
                foreach (var s in NativeCadGeo.Segs(e))
                {
                    if (s.T == 0) { if (pool.Count == it.Off) { pool.Add(s.Ax); pool.Add(s.Ay); } pool.Add(s.Bx); pool.Add(s.By); continue; }
                    var sw = NativeCadGeo.Sweep(s.A0, s.A1); int n = Math.Max(2, (int)Math.Ceiling(sw / 10));
                    for (int k = 0; k <= n; k++)
                    {
                        if (k == 0 && pool.Count > it.Off) continue;
                        var a = s.Rev ? s.A0 + sw * (n - k) / n : s.A0 + sw * k / n;
                        NativeCadGeo.OnC(s.Cx, s.Cy, s.R, a, out var x, out var y); pool.Add(x); pool.Add(y);
                    }
                }
                it.Closed = false;   // a closed polyline's segments already return to its start
            }
            it.N = it.Kind == NIKind.Poly ? (pool.Count - it.Off) / 2 : 1;
            Items[i] = it;
        }
        Pool = pool.ToArray();
    }

    /// <summary>A regenerated scene republished into this drawing, so the canvas on it stays.</summary>
    public void TakeFrom(NativeCadDrawing n)
    {
        Layers.Clear(); Layers.AddRange(n.Layers);
        Ents.Clear(); Ents.AddRange(n.Ents);
        Cur = n.Cur; total = n.total;
        Items = n.Items; Pool = n.Pool;
        Texts.Clear(); Texts.AddRange(n.Texts);
        Styles.Clear(); Styles.AddRange(n.Styles);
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

/// <summary>The entity kinds of NCEnt.T (NativeCadGeo's entity model).</summary>
internal static class NET { public const int Line = 1, Circle = 2, Arc = 3, Poly = 4, Text = 5; }

/// <summary>The kinds of a painted NCItem.</summary>
internal static class NIKind { public const byte Poly = 0, Arc = 1, Circ = 2, Text = 3; }
