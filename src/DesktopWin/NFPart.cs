/*
 * Reads a bent part and any pending unfolding edit out of a JSON tree into plain objects, then
 * turns those objects into text and geometry for the dialog. NFPart's constructor does all the
 * reading up front and calls NFEdit.Read for the edit, so later members only work on filled
 * fields. NFMeasure snaps a pointer to an NFPart's holes, corners, edges and bend lines, and
 * reports hole clearances in part millimetres, with y along the part and x across it. NFEdit also
 * builds the small edit objects sent back and parses numbers typed into the panel.
 */
using System.Text.Json.Nodes;
using static DesktopWin.N3J;

namespace DesktopWin;

/// <summary>An unfolding edit, exactly as snb.js sends and Node puts it back.</summary>
sealed class NFEdit
{
    public int Rev, Undo, Redo;
    public string Step = "draw";
    public List<NFEBend> Bends = new();
    public string Blank = "", Dev = "", Kg = "", K = "", RiTxt = "", RiAuto = "", V = "", BaSrc = "";
    public double? Ri;
    public List<string> Issues = new();
    public List<NFOStep> Order = new();
    public bool HandOrder;

    public static NFEdit Read(JsonNode? e)
    {
        // Null is the only signal that no edit is on: anything other than an object whose "on" is
        // exactly true yields no edit at all.
        if (e is not JsonObject o || Bool(o["on"]) != true) return null;
        var q = new NFEdit
        {
            Rev = (int)D(o["rev"]), Undo = (int)D(o["undo"]), Redo = (int)D(o["redo"]),
            Step = S(o["step"]), Ri = Num(o["ri"]),
        };
        var f = o["figs"] as JsonObject;
        if (f != null)
        {
            q.Blank = S(f["blank"]); q.Dev = S(f["dev"]); q.Kg = S(f["kg"]);
            q.K = S(f["K"]); q.RiTxt = S(f["ri"]); q.RiAuto = S(f["riAuto"]);
            q.V = S(f["V"]); q.BaSrc = S(f["baSrc"]);
            if (f["issues"] is JsonArray ia) foreach (var s in ia) q.Issues.Add(S(s));
        }
        // Per-bend figures live in a separate array that is matched to "bends" by position only,
        // so bend k takes figs[k]; a shorter or missing figure array leaves those bends' Ba, Ri, K
        // and Defl as empty strings.
        var figs = f?["bends"] as JsonArray;
        if (o["bends"] is JsonArray ba)
            for (var k = 0; k < ba.Count; k++)
            {
                var b = ba[k]; var r = figs != null && k < figs.Count ? figs[k] : null;
                // An empty or missing kind falls back to "fold", and a missing "up" counts as
                // upward.
                var kind = S(b?["kind"]);
                q.Bends.Add(new NFEBend
                {
                    I = (int)D(b?["i"]), Ang = D(b?["ang"]), Up = Bool(b?["up"]) ?? true,
                    Kind = kind.Length > 0 ? kind : "fold", R = Num(b?["r"]),
                    Ba = S(r?["ba"]), Ri = S(r?["ri"]), K = S(r?["K"]), Defl = S(r?["defl"]),
                });
            }
        // A missing "si" becomes -1, and a missing "ok" counts as true, so only an explicit false
        // marks a step as not allowed.
        if (o["order"] is JsonObject ord)
        {
            q.HandOrder = Bool(ord["hand"]) ?? false;
            if (ord["steps"] is JsonArray st)
                foreach (var t in st)
                    q.Order.Add(new NFOStep
                    {
                        I = (int)D(t?["i"]), B = (int)D(t?["b"]), Si = (int)(Num(t?["si"]) ?? -1),
                        Flat = Bool(t?["flat"]) ?? false, Ok = Bool(t?["ok"]) ?? true,
                        CanUp = Bool(t?["up"]) ?? false, CanDown = Bool(t?["down"]) ?? false,
                    });
        }
        return q;
        static double D(JsonNode n) => Num(n) ?? 0;
        static string S(JsonNode u) => Str(u) ?? "";
    }

    // ---- the edits, as edit-apply.mjs takes them ---------------------------
    public static JsonObject Op(string op, params (string, JsonNode)[] a)
    {
        // Pairs are written in order after "op", so a repeated key keeps its last value, and a key
        // named "op" would replace the operation.
        var o = new JsonObject { ["op"] = op };
        foreach (var (k, v) in a) o[k] = v;
        return o;
    }
    public static JsonObject Ang(int i, double a) => Op("ang", ("i", i), ("a", a));
    public static JsonObject Dir(int i, bool up) => Op("dir", ("i", i), ("up", up));
    /// <summary>
    /// A null radius is still sent, as a JSON null under "r", rather than left out.
    /// </summary>
    public static JsonObject Radius(double? r) => Op("ri", ("r", r is { } v ? JsonValue.Create(v) : null));
    public static JsonObject Bump(int i, double r) => Op("bump", ("i", i), ("r", r));
    public static JsonObject Order1(int si, int d) => Op("order", ("si", si), ("d", d));

    /// <summary>A number typed in the panel, or null to leave it alone.
    /// Accepts 90, 90.5, 90° and comma decimals; rejects text.</summary>
    public static double? Typed(string s)
    {
        // Commas always become decimal points, so "90,5°" parses as 90.5; surrounding spaces and a
        // trailing degree sign go before parsing, so " 90 ° " reads as 90.
        s = (s ?? "").Trim().Replace(',', '.').TrimEnd('°').Trim();
        // NumberStyles.Float also takes exponents such as "1e2", while NaN and the infinities are
        // turned away by the IsFinite check, and empty input fails to parse and gives null.
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v)
            ? v : null;
    }
}

/// <summary>A working picture in snb.js brakePic's shape:
/// polygons of page millimetres in named marker colours,
/// drawn under the part.</summary>
sealed class NFBrakePic
{
    /// <summary>
    /// Each polygon pairs a colour name, empty when the source has none, with its points as
    /// two-number arrays.
    /// </summary>
    public List<(string C, List<double[]> P)> Polys = new();
    public bool Ok = true;
    public string Why = "";
}

/// <summary>
/// Hole and Bend stay -1 unless the snap landed on a hole centre or a bend line; they then hold the
/// hole's index in Holes and the bend's I.
/// </summary>
sealed class NFSnap { public double X, Y; public string Kind = ""; public int Hole = -1, Bend = -1; }

/// <summary>Measuring in part millimetres, like snb.js: snap to what you point
/// at, say where it is from the end you brake it from, and say how high it
/// stands against the bend (SheetMetal::distance_norm).</summary>
static class NFMeasure
{
    public static string F(double v)
    {
        // Adds half and floors, so halves always round up: 16.35 gives 16.4, 16.25 gives 16.3, and
        // -0.06 gives -0.1.
        var r = Math.Floor(v * 10 + 0.5) / 10;
        if (r == 0) r = 0; // -0.0 reads as 0
        return r == Math.Floor(r) ? ((long)r).ToString(CV) : r.ToString("0.0", CV);
    }

    static (double D, double X, double Y) Seg(double px, double py, double ax, double ay, double bx, double by)
    {
        var vx = bx - ax; var vy = by - ay; var l2 = vx * vx + vy * vy;
        // The projection parameter is clamped to 0..1, so points beyond either end measure to that
        // end; a zero-length segment measures to A.
        var t = l2 > 0 ? Math.Max(0, Math.Min(1, ((px - ax) * vx + (py - ay) * vy) / l2)) : 0;
        var cx = ax + vx * t; var cy = ay + vy * t;
        return (Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)), cx, cy);
    }

    static IEnumerable<List<double[]>> Loops(NFPart p)
    {
        // Loops of fewer than two points are skipped; every loop is walked as closed, with its
        // last point joined back to the first.
        if (p.Outline.Count >= 2) yield return p.Outline;
        foreach (var h in p.Inner) if (h.Count >= 2) yield return h;
    }

    /// <summary>Snap to the nearest hole, corner, edge midpoint, edge or bend line
    /// within tol; holes and corners win when two are close, so a hole's centre
    /// wins over the hole's edge.</summary>
    public static NFSnap Snap(NFPart p, double x, double y, double tol)
    {
        NFSnap best = null; var bs = double.MaxValue;
        void add(string k, double sx, double sy, int rank, int hole = -1, int bend = -1)
        {
            var d = Math.Sqrt((sx - x) * (sx - x) + (sy - y) * (sy - y));
            if (d > tol) return;
            // Each rank adds a quarter of tol to the distance, so lower ranks win close calls:
            // with tol 4, a corner 3 away and an edge right under the pointer both score 3, and
            // the strict less-than keeps whichever came first.
            var s = rank * tol * 0.25 + d;
            if (s < bs) { bs = s; best = new NFSnap { Kind = k, X = sx, Y = sy, Hole = hole, Bend = bend }; }
        }
        // Holes are offered first and corners next, so on equal scores they beat later candidates.
        for (var k = 0; k < p.Holes.Count; k++) add("hole centre", p.Holes[k][0], p.Holes[k][1], 0, k);
        foreach (var loop in Loops(p))
            for (var i = 0; i < loop.Count; i++)
            {
                var A = loop[i]; var B = loop[(i + 1) % loop.Count];
                add("corner", A[0], A[1], 0);
                add("midpoint", (A[0] + B[0]) / 2, (A[1] + B[1]) / 2, 1);
                var (_, px, py) = Seg(x, y, A[0], A[1], B[0], B[1]);
                add("edge", px, py, 3);
            }
        // Bend lines run across the part at a fixed x; the snap point takes the bend's x and the
        // pointer's y held to 0..H, and is offered only while the pointer lies within tol of the
        // blank's length.
        foreach (var bd in p.Bends) // along the part, at the bend
            if (y >= -tol && y <= p.H + tol)
                add("bend line B" + (bd.I + 1), bd.X, Math.Max(0, Math.Min(p.H, y)), 2, -1, bd.I);
        return best;
    }

    /// <summary>
    /// Gives the straight distance, then the across (x) and along (y) parts, each rounded by F.
    /// </summary>
    public static string Dist(double ax, double ay, double bx, double by)
        => $"{F(Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay)))} mm · across {F(Math.Abs(bx - ax))} " +
           $"· along {F(Math.Abs(by - ay))}";

    /// <summary>What reads off a hole: where it is from the end you brake it
    /// from, how far to the nearest edge, to the nearest bend, and whether it
    /// sits in a fold or too close to one. Pure geometry, identical to
    /// snb.js holeReport.</summary>
    public static (List<string> Lines, double[] Edge, int Bend) Hole(NFPart p, int h)
    {
        var lines = new List<string>();
        // An index out of range yields no lines, no edge point and bend -1.
        if (h < 0 || h >= p.Holes.Count) return (lines, null, -1);
        var (hx, hy, hr) = (p.Holes[h][0], p.Holes[h][1], p.Holes[h][2]);
        lines.Add($"Hole Ø{F(2 * hr)} · {F(hy)} from end A · {F(hx)} across");

        // The nearest point anywhere on the outline.
        double be = double.MaxValue; double[] ec = null;
        for (var i = 0; i < p.Outline.Count; i++)
        {
            var A = p.Outline[i]; var B = p.Outline[(i + 1) % p.Outline.Count];
            var (d, qx, qy) = Seg(hx, hy, A[0], A[1], B[0], B[1]);
            if (d < be) { be = d; ec = new[] { qx, qy }; }
        }
        // The clear figure is centre distance minus radius, so it turns negative when the hole
        // crosses the edge.
        if (ec != null) lines.Add($"To the edge: {F(be)} from its centre, {F(be - hr)} clear");

        int bi = -1; var bd2 = double.MaxValue;
        foreach (var bd in p.Bends)
        {
            // As bend lines have a fixed x, the distance to one is just the x gap; the reported
            // bend is the nearest one's I, not its index in Bends.
            var d = Math.Abs(hx - bd.X);
            if (d < bd2) { bd2 = d; bi = bd.I; }
        }
        if (bi >= 0) lines.Add($"To bend line B{bi + 1}: {F(bd2)} from its centre, {F(bd2 - hr)} clear");

        if (p.Zones != null)
            for (var i = 0; i < p.Zones.Length; i++)
            {
                var z = p.Zones[i];
                // Each zone's two numbers bound an x span, widened by Clear on both sides; the
                // hole's own x span is tested for overlap, and only the first zone hit is
                // reported.
                if (hx + hr > z[0] - p.Clear && hx - hr < z[1] + p.Clear)
                {
                    lines.Add($"In or too close to fold {i + 1}: keep its edge {F(p.Clear)} mm from the bend.");
                    break;
                }
            }
        // Checks the hole's bounding box against the 0..W by 0..H blank, not against the drawn
        // outline.
        if (hy - hr < 0 || hy + hr > p.H || hx - hr < 0 || hx + hr > p.W) lines.Add("It runs off the blank.");
        return (lines, ec, bi);
    }
}

/// <summary>The part dialog's unfolding: the drawn blank, the held lines, the
/// coded holes, and the bend order.</summary>
sealed class NFPart
{
    public string Mark = "", MatName = "", Desc = "";
    public double T, L, Dev, Ri;
    public bool Dark = true;
    public List<double[]> Outline = new();       // (x, y) in the flat pattern, the long way along
    public List<List<double[]>> Inner = new();
    public List<double[]> Holes = new();         // x, y, r, plain millimetres
    public double W, H;
    public List<NFBend> Bends = new();
    public List<NFStep> Steps = new();
    public int? Cur;
    public NFEdit Edit;                          // the unfolding edit, if one is on
    public double[][] Zones;
    public double Clear;
    public List<NFBrakePic> Brake = new();
    public double[] BrakeFit;

    public NFPart(JsonNode o)
    {
        var part = o?["part"] as JsonObject;
        // Anything without part.flat as an object throws, so a built NFPart always has a flat
        // section behind it.
        if (part?["flat"] is not JsonObject f) throw new N3Error("no part");
        Mark = Str(part["mark"]) ?? ""; MatName = Str(part["matName"]) ?? ""; Desc = Str(part["desc"]) ?? "";
        T = D(part["t"]); L = D(part["L"]); Dev = D(part["dev"]); Ri = D(part["ri"]);
        Dark = Bool(part["dark"]) ?? true;
        W = D(f["W"]); H = D(f["H"]);
        Outline = Pts(f["outline"]);
        if (f["inner"] is JsonArray ar) foreach (var h in ar) Inner.Add(Pts(h));
        if (f["holes"] is JsonArray hs)
            foreach (var h in hs) Holes.Add(new[] { D(h?["x"]), D(h?["y"]), D(h?["dia"]) / 2 });
        if (part["bends"] is JsonArray bs)
            foreach (var b in bs)
                Bends.Add(new NFBend { I = (int)D(b?["i"]), X = D(b?["x"]), Up = Bool(b?["up"]) ?? true,
                    Label = Str(b?["label"]) ?? "", Order = (int)D(b?["order"]),
                    Kind = Str(b?["kind"]) ?? "fold" });
        if (part["seq"] is JsonObject seq)
        {
            if (seq["steps"] is JsonArray ss)
                foreach (var s in ss)
                    Steps.Add(new NFStep { B = (int)D(s?["b"]), Flat = Bool(s?["flat"]) ?? false,
                        Label = Str(s?["label"]) ?? "" });
            if (Num(seq["cur"]) is { } c) Cur = (int)c;
        }
        // An outline of under three points gives way to the full W by H rectangle, as long as both
        // sizes are positive.
        if (Outline.Count < 3 && W > 0 && H > 0)
            Outline = new List<double[]> { new double[] { 0, 0 }, new[] { W, 0 }, new[] { W, H }, new[] { 0, H } };

        Edit = NFEdit.Read(part["edit"]);

        // the keep-clear zones around the bends
        if (part["measure"] is JsonObject m)
        {
            Clear = D(m["clear"]);
            // Each zone is read as a point pair, so zones with fewer than two numbers are dropped
            // and extra numbers are ignored.
            Zones = Pts(m["zones"]).ToArray();
        }

        // the brake pictures and their fit
        if (part["brake"] is JsonObject br)
        {
            if (br["states"] is JsonArray bst)
                foreach (var s in bst)
                {
                    var P = new NFBrakePic { Ok = Bool(s?["ok"]) ?? true, Why = Str(s?["why"]) ?? "" };
                    if (s?["polys"] is JsonArray pl)
                        foreach (var pol in pl)
                            P.Polys.Add((Str(pol?["c"]) ?? "", Pts(pol?["p"])));
                    Brake.Add(P);
                }
            // The fit is kept only when it has exactly four numbers; otherwise BrakeFit stays
            // null.
            if (br["fit"] is JsonArray fit && fit.Count == 4)
                BrakeFit = [.. fit.Select(D)];
        }

        static double D(JsonNode n) => Num(n) ?? 0;
        static List<double[]> Pts(JsonNode n)
        {
            var res = new List<double[]>();
            if (n is JsonArray arr)
                foreach (var pt in arr)
                    if (pt is JsonArray xy && xy.Count >= 2) res.Add(new[] { D(xy[0]), D(xy[1]) });
            return res;
        }
    }

    /// <summary>snb.js stateId: "folded" when there is no order, else "s0"..</summary>
    public string StateId(int state)
        => Steps.Count == 0 ? "folded" : "s" + Math.Max(0, Math.Min(Steps.Count, state));

    /// <summary>snb.js stepLine: the bend its number would make, given its
    /// word for it.</summary>
    public string StepLine(int state)
        => Steps.Count == 0 ? "No bend order"
            : state > 0 ? $"{Steps[Math.Min(state, Steps.Count) - 1].Label} (of {Steps.Count})"
            : $"Flat blank (step 0 of {Steps.Count})";

    /// <summary>Which bends stand made at a stage, and which one was just made.
    /// snb.js made(): step s has made bends 1..s; the step that show() jumped to
    /// has just been made.</summary>
    public (HashSet<int> M, int Jus) Made(int state)
    {
        var m = new HashSet<int>(); var jus = -1;
        // With no bend order, every bend counts as made and none as just made.
        if (Steps.Count == 0) { foreach (var b in Bends) m.Add(b.I); return (m, -1); }
        for (var s = 0; s < Math.Min(state, Steps.Count); s++) m.Add(Steps[s].B);
        // For state 2 the first two steps' bends are made and the second step's bend is the
        // just-made one; a state past the end makes all bends but marks none as just made.
        if (state > 0 && state <= Steps.Count) jus = Steps[state - 1].B;
        return (m, jus);
    }

    /// <summary>Length to a tenth: 16 or 16.4, never 16.35.</summary>
    public static string Mm(double v)
    {
        // Math.Round rounds halves to even, so 16.25 gives 16.2 here while F gives 16.3.
        var r = Math.Round(v * 10) / 10;
        return r == Math.Round(r) ? ((long)r).ToString(CV) : r.ToString("0.0", CV);
    }

    public string Head => $"{Mark} · {Mm(T)} mm {MatName} · {Desc}";

    /// <summary>
    /// The memory growth is held at zero or above; the megabyte counts use the current culture's
    /// grouping, while the frame time uses CV.
    /// </summary>
    public string Status(double ms, int memNow, int memBefore)
        => $"{Bends.Count} bend{(Bends.Count == 1 ? "" : "s")} · {Mm(T)} mm {MatName} · " +
           $"Frame {ms.ToString("0.0", CV)} ms · this window +{Math.Max(0, memNow - memBefore):N0} MB " +
           $"(whole program {memNow:N0} MB)";

    /// <summary>Scale and offsets that fit the flat part in the frame above its foot.</summary>
    public static (double S, double X, double Y) Fit(double W, double H, double w, double h, double m, double foot)
    {
        // H sets the width in use and W the height, so the part is laid out turned a quarter; each
        // is at least 1 to keep the division finite.
        var wp = Math.Max(H, 1); var hp = Math.Max(W, 1);
        // The smaller scale wins so both directions fit, but never below 0.0001: with W 100, H
        // 400, frame 500 by 300, margin 10 and foot 40, the scales are 1.2 and 2.4, so 1.2.
        var s = Math.Max(0.0001, Math.Min((w - 2 * m) / wp, (h - 2 * m - foot) / hp));
        // Centres the part in the space above the foot; the example above gives offsets 10 and 70.
        return (s, (w - wp * s) / 2, (h - foot - hp * s) / 2);
    }
}
