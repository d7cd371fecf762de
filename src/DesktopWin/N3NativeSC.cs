/*
 * Reads a scaffold JSON object into sheets of circles, labels and polylines with their grids,
 * colours and part counts, dropping malformed items. It then works on a sheet's geometry: bounding
 * box, a fit into a viewport with y flipped, and hit testing in screen pixels. SCDelta renames the
 * part ids of an existing scene across an update, moves stored positions onto the new ids and
 * builds the new scene. It also counts draw calls and formats bay labels.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace DesktopWin;

// Scaffold drawing sheets: grids, circles, labels and polylines in model mm.
internal sealed class SCItem
{
    /// <summary>
    /// Each item is exactly one of a circle, a label or a polyline, chosen by the constructor
    /// below.
    /// </summary>
    public bool Closed;
    /// <summary>
    /// Centre x, centre y and radius in model mm.
    /// </summary>
    public double[]? Circle;
    public string? Text;
    /// <summary>
    /// Label anchor x and y; H is at least 1.
    /// </summary>
    public double[]? At;
    public double H;
    public double Rot;
    public string K = "";
    public string Id = "";
    public List<double[]> Pts = [];
    /// <summary>
    /// Always at least 1.
    /// </summary>
    public int N = 1;
}

internal sealed class SCGrid
{
    /// <summary>
    /// Zb and Zt give the y of the grid's lower and upper corners in Box.
    /// </summary>
    public double Zb;
    public double Zt;
    public string Name = "";
    public List<double> Xs = [];
    public List<double> Bays = [];
    public List<double> Lifts = [];
    public List<double> Decks = [];
}

internal sealed class SCSheet
{
    public SCGrid? Grid;
    public string Name = "";
    public string Kind = "plan";
    public List<SCItem> Items = [];
}

internal sealed class SCScaff
{
    public int Comps;
    public int Bays;
    public int Lifts;
    public int Fits;
    public JsonObject? Edit;
    public string Name = "Scaffold";
    public bool Dark = true;
    public List<SCSheet> Sheets = [];
    public Dictionary<string, int> Colours = [];
    public List<(string, int)> Counts = [];

    /// <summary>
    /// Missing or non-numeric values read as 0.
    /// </summary>
    static double D(JsonNode? x) => N3J.Num(x) ?? 0;

    /// <summary>
    /// Anything but an array gives an empty list; non-numeric entries become 0 rather than being
    /// skipped, so x,y pairs stay aligned.
    /// </summary>
    static List<double> L(JsonNode? x)
    {
        List<double> list = [];
        if (x is JsonArray arr)
            foreach (JsonNode? v in arr) list.Add(D(v));
        return list;
    }

    // "#rrggbb" → 0xrrggbb; anything else is no colour
    public static int? Hex(string? s)
    {
        // "#1a2b3c" gives 0x1A2B3C (1715004); the wrong length or a missing '#' gives null.
        if (string.IsNullOrEmpty(s) || s[0] != '#' || s.Length != 7) return null;
        return int.TryParse(s.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v) ? v : null;
    }

    static SCGrid? Grid(JsonNode? g) => g is JsonObject o
        ? new SCGrid { Name = N3J.Str(o["name"]) ?? "", Xs = L(o["xs"]), Bays = L(o["bays"]), Lifts = L(o["lifts"]), Decks = L(o["decks"]), Zb = D(o["zb"]), Zt = D(o["zt"]) }
        : null;

    public SCScaff(JsonNode? o)
    {
        // Throws N3Error when the object has no "scaff" object.
        if (o?["scaff"] is not JsonObject s) throw new N3Error("no scaffold");
        Name = N3J.Str(s["name"]) ?? "Scaffold";
        Comps = (int)D(s["comps"]);
        Bays = (int)D(s["bays"]);
        Lifts = (int)D(s["lifts"]);
        Fits = (int)D(s["fits"]);
        Dark = N3J.Bool(s["dark"]) ?? true;
        Edit = s["edit"] as JsonObject;
        // Colours with an unreadable hex string are dropped, not defaulted.
        if (s["colours"] is JsonObject colours)
            foreach (KeyValuePair<string, JsonNode?> kv in colours)
                if (Hex(N3J.Str(kv.Value)) is int colour) Colours[kv.Key] = colour;
        if (s["counts"] is JsonObject counts)
            Counts = counts.Select(kv => (kv.Key, (int)D(kv.Value))).OrderByDescending(x => x.Item2).ToList();
        if (s["sheets"] is JsonArray sheets)
            foreach (JsonNode? sn in sheets)
            {
                SCSheet sheet = new() { Name = N3J.Str(sn?["name"]) ?? "Sheet", Kind = N3J.Str(sn?["kind"]) ?? "plan", Grid = Grid(sn?["grid"]) };
                if (sn?["items"] is JsonArray items)
                    foreach (JsonNode? p in items)
                    {
                        // N is clamped so a missing or zero "n" gives 1.
                        SCItem item = new() { K = N3J.Str(p?["k"]) ?? "", Id = N3J.Str(p?["id"]) ?? "", N = Math.Max(1, (int)D(p?["n"])) };
                        // Precedence: an "o" array of three or more is a circle, else a string "t"
                        // is a label, else a polyline; an item failing its own check is dropped.
                        if (p?["o"] is JsonArray circle && circle.Count >= 3)
                        {
                            item.Circle = [D(circle[0]), D(circle[1]), D(circle[2])];
                            sheet.Items.Add(item);
                        }
                        else if (N3J.Str(p?["t"]) is string text)
                        {
                            List<double> at = L(p?["at"]);
                            // A label needs at least two anchor numbers and non-empty text.
                            if (at.Count >= 2 && text.Length != 0)
                            {
                                item.Text = text;
                                item.At = [at[0], at[1]];
                                item.H = Math.Max(1, D(p?["h"]));
                                item.Rot = D(p?["r"]);
                                sheet.Items.Add(item);
                            }
                        }
                        else
                        {
                            List<double> pts = L(p?["p"]);
                            // At least four numbers, that is two points, make a line.
                            if (pts.Count >= 4)
                            {
                                // A trailing odd number is ignored: [0,0,10,0,10] gives two
                                // points.
                                for (int k = 0; k + 1 < pts.Count; k += 2)
                                    item.Pts.Add([pts[k], pts[k + 1]]);
                                item.Closed = D(p?["c"]) != 0;
                                sheet.Items.Add(item);
                            }
                        }
                    }
                Sheets.Add(sheet);
            }
    }

    /// <summary>
    /// Rounds to whole mm using banker's rounding: 2.5 gives "2", 3.5 gives "4".
    /// </summary>
    public static string Mm(double v) => ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Pl(1, "bay") gives "1 bay"; Pl(1200, "component") gives "1,200 components", with the
    /// separator from the current culture.
    /// </summary>
    static string Pl(int n, string w) => $"{n:N0} {w}{(n == 1 ? "" : "s")}";

    /// <summary>
    /// The window's memory growth is clamped at 0, so memory that has shrunk since the first
    /// reading shows +0.
    /// </summary>
    public string Status(double ms, int memNow, int memBefore) =>
        $"{Pl(Comps, "component")} · {Pl(Bays, "bay")} · {Pl(Lifts, "lift")} · Frame {ms.ToString("0.0", CultureInfo.InvariantCulture)} ms · this window +{Math.Max(0, memNow - memBefore):N0} MB (whole program {memNow:N0} MB)";

    // x0, y0, x1, y1 over every item and the grid's outer lines; null for an empty sheet
    public static (double, double, double, double)? Box(SCSheet sh)
    {
        // Bounds start inverted, so the first Grow sets all four sides; if nothing grows, X0 stays
        // infinite and null is returned.
        Bounds b = new() { X0 = double.PositiveInfinity, Y0 = double.PositiveInfinity, X1 = double.NegativeInfinity, Y1 = double.NegativeInfinity };
        foreach (SCItem item in sh.Items)
        {
            if (item.Circle != null) Grow(item.Circle[0], item.Circle[1], item.Circle[2], ref b);
            // A label counts as a square of half-side H around its anchor, whatever its text
            // length.
            if (item.At != null) Grow(item.At[0], item.At[1], item.H, ref b);
            foreach (double[] p in item.Pts) Grow(p[0], p[1], 0, ref b);
        }
        // The grid adds only two corners, (first x, Zb) and (last x, Zt); bays, lifts and decks do
        // not widen the box.
        if (sh.Grid is { } g && g.Xs.Count > 0)
        {
            Grow(g.Xs[0], g.Zb, 0, ref b);
            Grow(g.Xs[^1], g.Zt, 0, ref b);
        }
        if (!double.IsFinite(b.X0)) return null;
        return (b.X0, b.Y0, b.X1, b.Y1);
    }

    // scale, origin x, origin y — y grows upwards on the sheet, downwards on screen
    public static (double, double, double) Fit(SCSheet sh, double w, double h, double m, double foot)
    {
        // An empty sheet gets scale 1 with the origin at the viewport centre.
        if (Box(sh) is not { } box) return (1, w / 2, h / 2);
        double bw = Math.Max(1, box.Item3 - box.Item1);
        double bh = Math.Max(1, box.Item4 - box.Item2);
        // The smaller axis fit wins: w=800, h=600, m=20, foot=40 and a 1000 by 500 box give
        // min(0.76, 1.04) = 0.76; the 1e-5 floor keeps the scale positive when margins exceed the
        // viewport.
        double s = Math.Max(1e-5, Math.Min((w - 2 * m) / bw, (h - 2 * m - foot) / bh));
        // Continuing the example: ox = 20 and oy = (560 + 380) / 2 = 470, so model y 0 maps to
        // screen y 470 and y 500 maps to 90, centred above the footer.
        return (s, (w - bw * s) / 2 - box.Item1 * s, (h - foot + bh * s) / 2 + box.Item2 * s);
    }

    // the nearest identified circle or line within tol screen pixels; labels never hit
    public static string? ItemAt(SCSheet sh, double s, double ox, double oy, double px, double py, double tol)
    {
        // Distance to the nearest point of segment a–b: the projection is clamped to 0..1, and a
        // zero-length segment measures to a.
        static double Seg(double x, double y, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((x - ax) * dx + (y - ay) * dy) / len2)) : 0;
            return Math.Sqrt(Math.Pow(x - (ax + t * dx), 2) + Math.Pow(y - (ay + t * dy), 2));
        }
        string? best = null;
        // Starting at tol means only items strictly within tol pixels can hit.
        double bestD = tol;
        foreach (SCItem item in sh.Items)
        {
            if (item.Id.Length == 0 || item.Text != null) continue;
            double d = double.PositiveInfinity;
            if (item.Circle != null)
            {
                double cx = ox + item.Circle[0] * s;
                double cy = oy - item.Circle[1] * s;
                // Distance is measured from the circle's edge, with the radius at least 2.5 px; a
                // point inside gives a negative value and beats nearby lines.
                d = Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) - Math.Max(2.5, item.Circle[2] * s);
            }
            else
            {
                // Model to screen, with y flipped exactly as in Fit.
                List<(double, double)> pts = item.Pts.Select(p => (ox + p[0] * s, oy - p[1] * s)).ToList();
                for (int k = 0; k + 1 < pts.Count; k++)
                    d = Math.Min(d, Seg(px, py, pts[k].Item1, pts[k].Item2, pts[k + 1].Item1, pts[k + 1].Item2));
                if (item.Closed && pts.Count > 2)
                    d = Math.Min(d, Seg(px, py, pts[^1].Item1, pts[^1].Item2, pts[0].Item1, pts[0].Item2));
            }
            // Strict < keeps the earlier item on equal distances.
            if (d < bestD) { bestD = d; best = item.Id; }
        }
        return best;
    }

    static void Grow(double x, double y, double r, ref Bounds b)
    {
        b.X0 = Math.Min(b.X0, x - r);
        b.Y0 = Math.Min(b.Y0, y - r);
        b.X1 = Math.Max(b.X1, x + r);
        b.Y1 = Math.Max(b.Y1, y + r);
    }

    struct Bounds
    {
        public double X0;
        public double Y0;
        public double X1;
        public double Y1;
    }
}

// Carries a scene's parts across an edit: renamed parts take their new id,
// parts still in the order keep theirs, the rest are marked gone.
internal static class SCDelta
{
    /// <summary>
    /// Prefix for dropped parts; the part index is appended, so each gets a distinct id that the
    /// StartsWith test below recognises.
    /// </summary>
    const string Gone = "\u0001gone";

    /// <summary>
    /// Rewrites the ids of b's parts in place before building the new scene from b and o, so the
    /// new scene sees the renamed ids.
    /// </summary>
    public static N3Scene Apply(N3Scene b, JsonNode? o, Dictionary<string, int[]>? at)
    {
        if (o?["meta"] is not JsonObject meta || meta["parts"] is not JsonArray parts)
            throw new N3Error("no parts");
        Dictionary<string, string> ren = [];
        if (meta["ren"] is JsonArray renames)
            foreach (JsonNode? entry in renames)
                if (entry is JsonArray pair && pair.Count >= 2 && N3J.Str(pair[0]) is string from && N3J.Str(pair[1]) is string into)
                    ren[from] = into;
        HashSet<string> ids = [];
        foreach (JsonNode? p in parts) ids.Add(N3J.Str(p?["id"]) ?? "");
        HashSet<string> targets = new(ren.Values);
        HashSet<string> kept = [];
        if (meta["order"] is JsonArray order)
            foreach (JsonNode? x in order)
            {
                string id = N3J.Str(x) ?? "";
                // Kept ids are order entries that are neither in the incoming parts nor rename
                // targets: with order [a,b,c], parts [c] and rename x→b, only a is kept.
                if (!ids.Contains(id) && !targets.Contains(id)) kept.Add(id);
            }
        Dictionary<string, int[]> moved = [];
        for (int i = 0; i < b.Parts.Count; i++)
        {
            N3Part part = b.Parts[i];
            string old = part.Id;
            // Rename wins over kept; anything else becomes gone. In the example, old a keeps a,
            // old x becomes b and old c becomes gone, since c arrives anew.
            part.Id = ren.TryGetValue(old, out string? renamed) ? renamed : kept.Contains(old) ? old : Gone + i.ToString();
            if (at != null && at.TryGetValue(old, out int[]? pos) && !part.Id.StartsWith(Gone, StringComparison.Ordinal))
                moved[part.Id] = pos;
        }
        N3Scene scene = new(b, o);
        if (at != null)
        {
            // The position map is rebuilt: positions carried to surviving ids first, then the
            // incoming parts' own positions override them.
            at.Clear();
            foreach (KeyValuePair<string, int[]> kv in moved) at[kv.Key] = kv.Value;
            Read(parts, at);
        }
        return scene;
    }

    /// <summary>
    /// Parts without a string id or without two "at" values are skipped; coordinates are truncated
    /// to int, and non-numbers become 0.
    /// </summary>
    public static void Read(JsonArray? parts, Dictionary<string, int[]> at)
    {
        if (parts == null) return;
        foreach (JsonNode? p in parts)
        {
            if (N3J.Str(p?["id"]) is not string id) continue;
            if (p?["at"] is JsonArray xy && xy.Count >= 2)
                at[id] = [(int)(N3J.Num(xy[0]) ?? 0), (int)(N3J.Num(xy[1]) ?? 0)];
        }
    }

    // draw calls: one per visible part, or one per colour run when batched
    public static int Calls(N3Scene s)
    {
        // Unbatched, every drawn part that is not a ghost costs one call.
        if (!s.Batch) return s.Parts.Count(p => p.Drawn && !p.Ghost);
        // Batched, the visible parts go to N3Scene.Runs keyed by their colour values and A, and
        // the number of runs it returns is the call count.
        return N3Scene.Runs(s.Parts.Where(p => p.Drawn && !p.Ghost).ToList(),
            p => string.Join<float>(",", p.Col) + "|" + p.A.ToString(), false).Count;
    }

    /// <summary>
    /// i is zero-based and L in mm: BayText(0, 2572, …) gives "Bay 1: 2.572 m", and 1500 gives "1.5
    /// m"; taken out wins over corner.
    /// </summary>
    public static string BayText(int i, double L, bool outB, bool corner) =>
        $"Bay {i + 1}: {(L / 1000).ToString("0.###", CultureInfo.InvariantCulture)} m{(outB ? " (taken out)" : corner ? " (corner)" : "")}";
}
