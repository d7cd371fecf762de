/*
 * Turns a server JSON report into typed blocks and lays them out. NativeRepDoc's constructor reads
 * the blocks and theme through lenient helpers that return a default instead of throwing on
 * missing or wrongly typed fields. AddChunk then appends table rows to a chosen block.
 * NativeRepLayout estimates text widths, works out each block's height, stacks blocks down the
 * page, and wraps runs of blocks that share a card number in card rectangles. Hit rebuilds the
 * same geometry to map a click inside a block to a key, a row to expand, or an action. Table
 * heights depend on row count, so layout must be redone after each chunk.
 */
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopWin;

/* NativeRepDoc is the report document the server sends: typed blocks, no HTML.
   NativeRepLayout measures and places the blocks. */
public sealed class NativeRepDoc
{
    /* --- the document. Unknown kind => zero height. Missing field => default. --- */
    public string Id = "", Screen = "", St = "", Title = "", Q = "", Ph = "";
    public bool Search;
    public int Seq;
    public readonly List<NRBlock> Blocks = new();
    /// <summary>
    /// Summed afresh on every read; AddChunk only adds rows to table blocks.
    /// </summary>
    public int RowCount => Blocks.Sum(b => b.Rows.Count);
    /// <summary>
    /// ChunksIn goes up once for every accepted chunk, even one with no rows.
    /// </summary>
    public int ChunksExpected, ChunksIn, N;

    /* --- resolved theme --- */
    public Color Bg = Color.White, Fg = Color.Black, Mute = Color.Gray;
    public Color Line = Color.Gainsboro, Head = Color.Gray, Acc = Color.FromArgb(57, 181, 74), Card = Color.White;
    public bool Dark;

    /* --- JSON read helpers: a type-confused node is a default, not a crash --- */
    static string Str(JsonNode? n, string d = "")
    {
        // A non-string node gives back its JSON text, so a numeric 5 reads as "5"; any exception
        // gives the default.
        try { return n == null ? d : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString(); } catch { return d; }
    }

    static double Num(JsonNode? n, double d = 0)
    {
        // A JSON string such as "5" is not converted to a number and yields the default d.
        try { return n == null ? d : n.GetValue<double>(); } catch { return d; }
    }

    static float F(JsonNode? n, float d = 0f) { return (float)Num(n, d); }

    static bool Bool(JsonNode? n)
    {
        // Only JSON true or a non-zero number counts as true; the string "true" is false.
        try { return n == null ? false : n.GetValueKind() == JsonValueKind.True || (n.GetValueKind() == JsonValueKind.Number && n.GetValue<double>() != 0); } catch { return false; }
    }

    /* --- CSS → Color: 6-hex, 3-hex shorthand and rgb()/rgba();
        anything else neutral gray, never thrown. --- */
    public static Color Css(string str)
    {
        string s = (str ?? "").Trim().ToLowerInvariant();
        if (s.StartsWith("#"))
        {
            string h = s.Substring(1);
            // Shorthand is doubled digit by digit, so "#abc" becomes "aabbcc".
            if (h.Length == 3) h = string.Concat(h[0], h[0], h[1], h[1], h[2], h[2]);
            int v;
            // The packed value splits into bytes: "#39b54a" gives 57, 181, 74, with alpha always
            // 255. Eight-digit hex fails here and ends up gray.
            if (h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255);
        }
        int lp = s.IndexOf('('), rp = s.LastIndexOf(')');
        if (s.StartsWith("rgb") && lp >= 0 && rp > lp)
        {
            // Splitting on comma, space and slash accepts both "rgb(1,2,3)" and "rgb(1 2 3 /
            // 0.5)"; a part that does not parse, such as "50%", becomes 0.
            double[] vs = s.Substring(lp + 1, rp - lp - 1).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries).Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0).ToArray();
            // Alpha is a fraction scaled to 255, so rgba(0,0,0,0.5) gives Math.Round(127.5) = 128;
            // every channel is clamped to 0..255.
            if (vs.Length >= 3) return Color.FromArgb(C((vs.Length > 3 ? vs[3] : 1) * 255), C(vs[0]), C(vs[1]), C(vs[2]));
        }
        int C(double x) { return (int)Math.Round(Math.Max(0, Math.Min(255, x))); }
        return Color.FromArgb(255, 153, 153, 153);
    }

    static bool Col(JsonNode? n, out Color c)
    {
        string s = Str(n, "");
        // An empty or missing value gives Color.Empty and false, so the caller's Has flag stays
        // false. Any non-empty text returns true, even when Css falls back to gray.
        c = s.Length > 0 ? Css(s) : Color.Empty;
        return s.Length > 0;
    }

    /* --- typed actions: buttons, checks and selects --- */
    static NRAct Act(JsonNode? a)
    {
        // HasOn tells an absent "on" apart from an explicit false.
        NRAct x = new NRAct { K = Str(a?["k"]), Label = Str(a?["label"]), On = Bool(a?["on"]), HasOn = a?["on"] != null, Check = Bool(a?["check"]), Dis = Bool(a?["dis"]) };
        // Each option is stored as a {value, text} pair; SelText relies on that order.
        if (a?["sel"] is JsonObject sel) { x.Sel = true; x.Value = Str(sel["value"]); if (sel["opts"] is JsonArray opts) foreach (var o in opts) x.Opts.Add(new[] { Str(o?["v"]), Str(o?["t"]) }); }
        return x;
    }

    /* --- cells and the shape language --- */
    static NRCell Cell(JsonNode? c)
    {
        NRCell x = new NRCell { T = Str(c?["t"]), S = Str(c?["s"]) };
        x.HasBg = Col(c?["bg"], out x.Bg);
        if (c?["p"] is JsonArray pills) foreach (var p in pills)
            {
                NRPill k = new NRPill { T = Str(p?["t"]), Tt = Str(p?["tt"]) };
                k.HasBg = Col(p?["bg"], out k.Bg);
                k.HasFg = Col(p?["fg"], out k.Fg);
                x.P.Add(k);
            }
        return x;
    }

    static NRShape Shape(JsonNode? s)
    {
        string e = Str(s?["e"]);
        // The element type is the first character of "e", or '?' when empty; font size defaults to
        // 11.
        NRShape x = new NRShape { E = e.Length > 0 ? e[0] : '?', X = F(s?["x"]), Y = F(s?["y"]), W = F(s?["w"]), H = F(s?["h"]), Rx = F(s?["rx"]), X2 = F(s?["x2"]), Y2 = F(s?["y2"]), R = F(s?["r"]), Fs = F(s?["fs"], 11f), Sw = F(s?["sw"]), Close = Bool(s?["close"]), Bold = Bool(s?["b"]), T = Str(s?["t"]) };
        // For a line, the start point comes from x1/y1 instead of x/y; the end stays in X2/Y2.
        if (x.E == 'l') { x.X = F(s?["x1"]); x.Y = F(s?["y1"]); }
        string a = Str(s?["a"]);
        x.A = a.Length > 0 ? a[0] : 's';
        if (s?["pts"] is JsonArray pts) x.Pts = pts.Select(n => (float)Num(n)).ToArray();
        // Zero and negative dash lengths are dropped, so the array can end up empty.
        if (s?["d"] is JsonArray d) x.Dash = d.Select(n => (float)Num(n)).Where(v => v > 0).ToArray();
        x.HasF = Col(s?["f"], out x.F);
        x.HasS = Col(s?["s"], out x.S);
        return x;
    }

    /* --- build from the document's JsonNode --- */
    public NativeRepDoc(JsonNode o)
    {
        Id = Str(o["id"]);
        // Casting to int truncates fractions, so 2.9 becomes 2.
        Seq = (int)Num(o["seq"], 0);
        Screen = Str(o["screen"]);
        St = Str(o["st"]);
        Title = Str(o["title"]);
        Q = Str(o["q"]);
        Ph = Str(o["ph"]);
        Search = Bool(o["search"]);
        ChunksExpected = (int)Num(o["chunks"], 0);
        N = (int)Num(o["n"], 0);
        if (o["blocks"] is JsonArray arr) foreach (var n in arr)
            {
                // Null entries are skipped, so a Blocks index can differ from the JSON array
                // position; AddChunk's "b" indexes Blocks.
                if (n == null) continue;
                // Cd defaults to -1, which Lay treats as outside any card; the heading level
                // defaults to 3.
                NRBlock b = new NRBlock { Kind = Str(n["kind"]), Cd = (int)Num(n["cd"], -1), Lv = (int)Num(n["lv"], 3), T = Str(n["t"]), S = Str(n["s"]), K = Str(n["k"]), M = Bool(n["m"]), B = Bool(n["b"]), Empty = Str(n["empty"]), N = (int)Num(n["n"], 0), VW = F(n["w"]), VH = F(n["h"]), Label = Str(n["label"]) };
                if (n["acts"] is JsonArray acts) foreach (var a in acts) b.Acts.Add(Act(a));
                if (n["items"] is JsonArray items) foreach (var i in items)
                    {
                        // W is -1 when "w" is absent, so absence differs from an explicit 0.
                        NRItem it = new NRItem { N = Str(i?["n"]), S = Str(i?["s"]), V = Str(i?["v"]), T = Str(i?["t"]), W = i?["w"] == null ? -1 : Num(i["w"], -1), On = Bool(i?["on"]) };
                        //a tile's 'k' is its label; elsewhere 'k' is the item's key
                        if (b.Kind == "tiles") it.Label = Str(i?["k"]); else it.Key = Str(i?["k"]);
                        it.HasC = Col(i?["c"], out it.C); it.HasBg = Col(i?["bg"], out it.Bg); it.HasFg = Col(i?["fg"], out it.Fg);
                        b.Items.Add(it);
                    }
                if (n["sh"] is JsonArray sh) foreach (var s in sh) b.Sh.Add(Shape(s));
                // Hit rectangles are kept in the chart's own units; Hit converts clicks into them.
                if (n["hits"] is JsonArray hits) foreach (var h in hits) b.Hits.Add(new NRHit { K = Str(h?["k"]), T = Str(h?["t"]), On = Bool(h?["on"]), R = new RectangleF(F(h?["x"]), F(h?["y"]), F(h?["w"]), F(h?["h"])) });
                if (n["cols"] is JsonArray cols) foreach (var c in cols) b.Cols.Add(new NRCol { Label = Str(c?["label"]), Num = Bool(c?["num"]) });
                if (n["foot"] is JsonArray foot) b.Foot = foot.Select(Cell).ToArray();
                Blocks.Add(b);
            }
        if (o["theme"] is JsonObject th)
        {
            Color c;
            // Each theme colour replaces its default only when the key holds non-empty text.
            if (Col(th["bg"], out c)) Bg = c; if (Col(th["fg"], out c)) Fg = c; if (Col(th["mute"], out c)) Mute = c;
            if (Col(th["line"], out c)) Line = c; if (Col(th["head"], out c)) Head = c; if (Col(th["acc"], out c)) Acc = c; if (Col(th["card"], out c)) Card = c;
            Dark = Bool(th["dark"]);
        }
    }

    /* --- a table chunk: rows land in the table block named by 'b' --- */
    public void AddChunk(JsonNode o)
    {
        // "b" is an index into Blocks; a missing one reads as -1 and is rejected.
        int b = (int)Num(o["b"], -1);
        // The check runs before any row is added, so a rejected chunk leaves the document
        // unchanged and ChunksIn is not incremented.
        if (b < 0 || b >= Blocks.Count || Blocks[b].Kind != "table") throw new InvalidOperationException("no such table");
        if (o["rows"] is JsonArray rows) foreach (var n in rows)
            {
                if (n == null) continue;
                NRRow r = new NRRow { Id = Str(n["id"]), Open = Bool(n["open"]), M = Bool(n["m"]) };
                r.HasBg = Col(n["bg"], out r.Bg);
                if (n["cells"] is JsonArray cs) r.Cells = cs.Select(Cell).ToArray();
                Blocks[b].Rows.Add(r);
            }
        ChunksIn++;
    }
}

/* --- the layout engine: inputs are the block's fields, the width and the
   scale; the result is where each box is and how tall the document is. --- */
public static class NativeRepLayout
{
    /// <summary>
    /// Sizes are unscaled; every use multiplies by the scale k.
    /// </summary>
    public const float Pad = 16, CardPad = 14, Gap = 10, CardGap = 14, CtlH = 28, FlowGap = 6;
    public const float TileW = 170, TileH = 72, BarH = 28, LineH = 18, HeadH = 30, RowH1 = 32, RowH2 = 44, ChartMaxH = 300;

    /* Estimated text width for wrapping. */
    public static float TextW(string s, float size) { return (s ?? "").Length * size * 0.55f; }
    /// <summary>
    /// At least one line, and the width is clamped to 1 to avoid dividing by zero: 200 characters
    /// at 13 (1430) in width 300 give Ceiling(4.77) = 5.
    /// </summary>
    public static int Lines(string s, float size, float w) { return Math.Max(1, (int)Math.Ceiling(TextW(s, size) / Math.Max(1, w))); }

    public static float ActW(NRAct a, float w, float k)
    {
        // Widths are computed unscaled, floored at 40, then scaled, and capped at w, which is
        // already scaled. A "Save" button gives 28.6 + 24 = 52.6 times k.
        float tw = a.Check ? TextW(a.Label, 13) + 28 : a.Sel ? TextW(a.Label + ": " + SelText(a), 13) + 34 : TextW(a.Label, 13) + 24;
        return Math.Min(w, Math.Max(40, tw) * k);
    }

    /* a select shows its selected option's text, or the raw value when no option matches */
    public static string SelText(NRAct a)
    {
        string[] o = a.Opts.FirstOrDefault(x => x[0] == a.Value);
        return o == null ? a.Value : o[1];
    }

    /* Flow wrap — one code path for controls and legends. */
    public static List<RectangleF> Flow(IList<float> ws, float w, float lineH, float k)
    {
        List<RectangleF> r = new();
        float x = 0, y = 0;
        foreach (float wd in ws)
        {
            // A line breaks only when an item would pass w and is not first on its line, so an
            // over-wide item gets a line to itself. With w = 100 and widths 60, 60, the second
            // item wraps to y = lineH + 6k.
            if (x > 0 && x + wd > w) { x = 0; y += lineH + FlowGap * k; }
            r.Add(new RectangleF(x, y, wd, lineH));
            x += wd + FlowGap * k;
        }
        return r;
    }

    /// <summary>
    /// The bottom of the lowest rectangle; 0 when there are no items.
    /// </summary>
    public static float FlowH(List<RectangleF> f) { return f.Count == 0 ? 0 : f.Max(r => r.Bottom); }

    public static List<RectangleF> ActsFlow(NRBlock b, float w, float k)
    { return Flow(b.Acts.Select(a => ActW(a, w, k)).ToList(), w, CtlH * k, k); }

    public static List<RectangleF> LegFlow(NRBlock b, float w, float k)
    { return Flow(b.Items.Select(i => Math.Min(w, (TextW(i.T, 12) + 22) * k)).ToList(), w, LineH * k, k); }

    /* tiles per row: as many as fit the width, at least one */
    public static int TilesPer(NRBlock b, float w, float k)
    { return Math.Max(1, Math.Min(b.Items.Count, (int)Math.Floor((w + Gap * k) / (TileW * k + Gap * k)))); }

    /* chart fit: the smaller of the width ratio and the height-cap ratio */
    public static float ChartScale(NRBlock b, float w, float k)
    {
        if (b.VW <= 0 || b.VH <= 0) return 1f;
        // For VW 600, VH 400, w 300, k 1: min(0.5, 0.75) = 0.5, so the chart is drawn 200 high. A
        // missing view size leaves the scale at 1.
        return Math.Min(w / b.VW, ChartMaxH * k / b.VH);
    }

    /* two-line rows when any cell has a subtitle */
    public static bool TwoLine(NRBlock b) { return b.Rows.Any(r => r.Cells.Any(c => c.S.Length > 0)); }

    public static float RowH(NRBlock b, float k) { return (TwoLine(b) ? RowH2 : RowH1) * k; }

    /* a header line is reserved only when some column has a label */
    public static float TableHeadH(NRBlock b, float k)
    { return b.Cols.Any(c => c.Label.Length > 0) ? HeadH * k : 0f; }

    public static float TitleH(NRBlock b, float k) { return (b.Lv <= 1 ? 30 : b.Lv == 2 ? 26 : 22) * k; }

    public static float BlockH(NRBlock b, float w, float k)
    {
        switch (b.Kind)
        {
            case "h":
                {
                    float h = TitleH(b, k);
                    // Wrapping is counted in unscaled width w/k because Lines measures in unscaled
                    // font sizes.
                    if (b.S.Length > 0) h += Lines(b.S, 12.5f, w / k) * LineH * k;
                    if (b.Acts.Count > 0) h += 4 * k + FlowH(ActsFlow(b, w, k));
                    return h;
                }
            case "p": return Lines(b.T, 13, w / k) * LineH * k + 2 * k;
            case "ctl": return FlowH(ActsFlow(b, w, k));
            case "tiles":
                {
                    // Ceiling division; no items gives 0 rows and height 0.
                    int per = TilesPer(b, w, k), rows = (b.Items.Count + per - 1) / per;
                    return rows * TileH * k + Math.Max(0, rows - 1) * Gap * k;
                }
            case "bars": return b.Items.Count * BarH * k;
            case "leg": return FlowH(LegFlow(b, w, k));
            case "chart": return b.VH * ChartScale(b, w, k);
            case "table":
                {
                    float th = TableHeadH(b, k);
                    // Header, then one height per row, then a footer row only when rows exist; an
                    // empty table still reserves one row. With 3 one-line rows, labelled columns,
                    // a footer and k = 1: 30 + 96 + 32 = 158.
                    return th + Math.Max(b.Rows.Count, 0) * RowH(b, k) + (b.Foot != null && b.Rows.Count > 0 ? RowH1 * k : 0f) + (b.Rows.Count == 0 ? RowH1 * k : 0f);
                }
            default: return 0;
        }
    }

    /* The box list: for every block, its rect. */
    public sealed class Box { public int B; public RectangleF R; }

    /* cards: one per consecutive run of blocks sharing a non-negative 'Cd' */
    public static List<Box> Lay(NativeRepDoc d, float w, float k, out List<RectangleF> cards, out float height)
    {
        List<Box> list = new();
        List<RectangleF> cs = new();
        cards = cs;
        float y = 12 * k;
        int cd = -1;
        // Content width leaves 32k of margin but never drops below 60k.
        float cardTop = 0, cw = Math.Max(60 * k, w - RowH1 * k);
        void Close()
        {
            if (cd >= 0)
            {
                // y already carries the last block's trailing Gap, so that gap is swapped for
                // bottom padding before the card rectangle is closed, then CardPad more is added
                // below it.
                y += CardPad * k - Gap * k;
                cs.Add(new RectangleF(Pad * k, cardTop, cw, y - cardTop));
                y += CardPad * k;
            }
        }
        for (int i = 0; i < d.Blocks.Count; i++)
        {
            NRBlock b = d.Blocks[i];
            // Any change of Cd closes the open card, so the same Cd appearing in two separate runs
            // makes two cards.
            if (b.Cd != cd)
            {
                Close();
                cd = b.Cd;
                if (cd >= 0) { cardTop = y; y += CardPad * k; }
            }
            // Inside a card, blocks are inset by 30k (Pad plus CardPad) and lose 28k of width,
            // CardPad on each side.
            float x = cd >= 0 ? HeadH * k : Pad * k;
            float bw = cd >= 0 ? cw - 28 * k : cw;
            float h = BlockH(b, bw, k);
            list.Add(new Box { B = i, R = new RectangleF(x, y, bw, h) });
            y += h + Gap * k;
        }
        Close();
        // Total height adds a 12k bottom margin to match the top margin.
        height = y + 12 * k;
        return list;
    }

    /* per-column widths: numeric columns 1, the first text column 1.7, others 1.3, scaled to the width */
    public static float[] ColWidths(NRBlock b, float w)
    {
        int n = b.Cols.Count;
        float[] r = new float[n];
        if (n == 0) return r;
        // Weighting example: columns text, text, numeric give 1.7, 1.3, 1, total 4, so at w = 400
        // the widths are 170, 130, 100.
        float tot = 0; for (int i = 0; i < n; i++) { r[i] = b.Cols[i].Num ? 1 : (i == 0 ? 1.7f : 1.3f); tot += r[i]; }
        for (int i = 0; i < n; i++) r[i] = r[i] / tot * w;
        return r;
    }

    /* Hit testing against the same layout: a block or control's key,
       else a table row to expand, else nothing. */
    public static (string rpc, string zoom, NRAct act) Hit(NRBlock b, RectangleF r, float x, float y, float k)
    {
        switch (b.Kind)
        {
            case "h":
                {
                    float th = TitleH(b, k);
                    // x and y are relative to the block's top-left corner. The heading key is hit
                    // only inside the title band.
                    if (b.K.Length > 0 && y < th) return (b.K, null, null);
                    if (b.Acts.Count > 0)
                    {
                        // The action row's top is worked out the same way BlockH stacks it, so the
                        // flow rectangles line up with what was drawn.
                        float top = th + (b.S.Length > 0 ? Lines(b.S, 12.5f, r.Width / k) * LineH * k : 0f) + 4 * k;
                        List<RectangleF> fl = ActsFlow(b, r.Width, k);
                        for (int i = 0; i < fl.Count; i++) if (fl[i].Contains(x, y - top)) return (b.Acts[i].K, null, b.Acts[i]);
                    }
                    break;
                }
            case "ctl":
                {
                    List<RectangleF> fl = ActsFlow(b, r.Width, k);
                    for (int i = 0; i < fl.Count; i++) if (fl[i].Contains(x, y)) return (b.Acts[i].K, null, b.Acts[i]);
                    break;
                }
            case "bars":
                {
                    // A negative y gives a negative index and is rejected; bars without a Key are
                    // not clickable.
                    int i = (int)Math.Floor(y / (BarH * k));
                    if (i >= 0 && i < b.Items.Count && b.Items[i].Key.Length > 0) return (b.Items[i].Key, null, null);
                    break;
                }
            case "chart":
                {
                    /* hits are declared in document units; the click arrives in screen pixels — invert the draw scale */
                    float s = ChartScale(b, r.Width, k), px = x / s, py = y / s;
                    for (int i = b.Hits.Count - 1; i >= 0; i--) if (b.Hits[i].R.Contains(px, py)) return (b.Hits[i].K, null, null); /* later entries over earlier */
                    break;
                }
            case "table":
                {
                    float ch = TableHeadH(b, k), rh = RowH(b, k);
                    // A click on the header row returns nothing.
                    if (y < ch) return (null, null, null);
                    // Clicks on the footer or on the empty-table row give an index past Rows.Count
                    // and fall through to nothing.
                    int i = (int)Math.Floor((y - ch) / rh);
                    // Only rows marked Open return their Id, in the zoom slot.
                    if (i >= 0 && i < b.Rows.Count && b.Rows[i].Open) return (null, b.Rows[i].Id, null);
                    break;
                }
        }
        return (null, null, null);
    }

    /* the status line for a view */
    public static string Status(int rows, int blocks, double frameMs, int memMB, int memBeforeMB)
    { return $"{rows:N0} row{(rows == 1 ? "" : "s")} · {blocks:N0} part{(blocks == 1 ? "" : "s")} · frame {frameMs.ToString("0.0", CultureInfo.InvariantCulture)} ms · this view +{Math.Max(0, memMB - memBeforeMB)} MB (whole program {memMB} MB)"; }
}
