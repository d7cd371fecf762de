/*
 * Builds a list model from JSON: the constructor reads the header fields, tabs, columns, stats,
 * theme and look, then each AddChunk call appends rows and counts the chunk. Each row records its
 * arrival position, which Order uses to break sort ties after filtering by a lowercase substring
 * match. Missing or wrongly typed JSON values fall back to empty strings, zeros, false or default
 * colours rather than throwing. NJLook reads an optional bounds spec into floats, colours and
 * fonts, and gives null when its height is not above 8.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopWin;

// A native list window's model: the rows, tabs, columns and theme that Jobs hands over,
// sequenced by `seq` and delivered in chunks of rows.
public sealed class NJPill
{
    public string T = "";
    /// <summary>
    /// Set in AddChunk: Bg is transparent when no background was sent, and Fg stays Color.Empty
    /// when no foreground was sent.
    /// </summary>
    public Color Bg, Fg;
    public bool HasBg, Sub;
}

public sealed class NJCell
{
    public string T = "";
    /// <summary>
    /// V holds a value only when HasV is set; a missing or non-numeric v leaves both at their
    /// defaults.
    /// </summary>
    public double V;
    public bool HasV;
    /// <summary>
    /// A non-empty S, like a pill marked Sub, makes TwoLine choose the two-line layout.
    /// </summary>
    public string S = "";
    public List<NJPill> P = new();
}

public sealed class NJRow
{
    public string Id = "";
    public NJCell[] Cells = Array.Empty<NJCell>();
    public string H = "";   // lowercase haystack
    public int Web;         // source order, for the unsorted / tie-broken paint
}

public sealed class NJTab { public string K = "", Label = ""; public int N; public bool On; }
public sealed class NJCol { public string Label = ""; public bool Num; }

public sealed class NativeJobsList
{
    public string Id = "", Title = "", Sub = "", Hint = "", Q = "", Ph = "", Sort = "", St = "";
    /// <summary>
    /// ChunksIn goes up once per AddChunk call, even for a chunk without rows; ChunksExpected comes
    /// from the header's chunks value.
    /// </summary>
    public int Seq, ChunksExpected, ChunksIn, N;
    public string EmptyT = "", EmptyS = "";
    public readonly List<NJTab> Tabs = new();
    public readonly List<NJCol> Cols = new();
    public readonly List<NJRow> Rows = new();
    public readonly List<string[]> Stats = new(), Totals = new(), Acts = new();
    public Color Bg = Color.White, Fg = Color.Black, Mute = Color.Gray, Line = Color.Gainsboro,
                 Head = Color.Gray, Acc = Color.FromArgb(57, 181, 74), Card = Color.White;
    public bool Dark;
    public string Font = "";
    // The chosen look, as sent; null when none was sent.
    public JsonObject? Look;

    private static string Str(JsonNode? n, string d = "")
    {
        // A string value comes back unquoted; any other kind comes back as its JSON text, so the
        // number 12 gives "12"; a failure gives d.
        try { return n is null ? d : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString(); }
        catch { return d; }
    }
    /// <summary>
    /// Reads any JSON number as a double and truncates toward zero, so 2.9 gives 2 and -1.5 gives
    /// -1; a string or boolean throws inside and gives 0.
    /// </summary>
    private static int Int(JsonNode? n) { try { return n is null ? 0 : (int)n.GetValue<double>(); } catch { return 0; } }
    /// <summary>
    /// Only a JSON true counts; the number 1 or the string "true" throws inside and gives false.
    /// </summary>
    private static bool Bool(JsonNode? n) { try { return n is not null && n.GetValue<bool>(); } catch { return false; } }
    /// <summary>
    /// An absent or empty value keeps d; any non-empty text goes through Css, so unparseable text
    /// gives gray rather than d.
    /// </summary>
    private static Color Col(JsonNode? n, Color d) { var s = Str(n); return s.Length > 0 ? Css(s) : d; }

    // Parses a CSS hex or rgb()/rgba() colour into a GDI+ Color.
    // Unparseable input gives a neutral gray.
    public static Color Css(string? str)
    {
        // Lowercasing lets RGB( and uppercase hex take the same branches as their lowercase forms;
        // null or empty input ends at the gray fallback.
        var t = (str ?? "").Trim().ToLowerInvariant();
        if (t.StartsWith("#"))
        {
            var h = t.Substring(1);
            // Three-digit shorthand doubles each digit, so #abc becomes aabbcc.
            if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
            // The six digits form one int whose bytes are red, green and blue, e.g. 39b54a gives
            // 57, 181, 74; any other length or a non-hex digit falls through to the rgb test and
            // then to gray.
            if (h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hx))
                return Color.FromArgb(255, (hx >> 16) & 255, (hx >> 8) & 255, hx & 255);
        }
        var o = t.IndexOf('(');
        var e = t.LastIndexOf(')');
        if (t.StartsWith("rgb") && o >= 0 && e > o)
        {
            // Commas, spaces and slashes all separate values, so rgb(1, 2, 3) and rgb(1 2 3 / 0.5)
            // parse alike; a token that is not a plain number, such as 50%, becomes 0.
            var parts = t.Substring(o + 1, e - o - 1)
                       .Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0)
                       .ToArray();
            // Alpha defaults to 1 and is scaled by 255, so rgba(10,20,30,0.5) gives alpha 128 once
            // 127.5 is rounded; every channel is clamped, so 300 becomes 255. Fewer than three
            // numbers fall through to gray.
            if (parts.Length >= 3)
                return Color.FromArgb(C((parts.Length > 3 ? parts[3] : 1.0) * 255),
                                      C(parts[0]), C(parts[1]), C(parts[2]));
        }
        int C(double x) => (int)Math.Round(Math.Max(0, Math.Min(255, x)));
        return Color.FromArgb(255, 153, 153, 153);
    }

    /// <summary>
    /// Every key is optional; a missing one keeps the field's declared default, and a null array
    /// entry still adds an entry of empty strings.
    /// </summary>
    public NativeJobsList(JsonNode o)
    {
        Id = Str(o["id"]); Seq = Int(o["seq"]);
        Title = Str(o["title"]); Sub = Str(o["sub"]); Hint = Str(o["hint"]);
        Q = Str(o["q"]); Ph = Str(o["ph"]); Sort = Str(o["sort"]); St = Str(o["st"]);
        ChunksExpected = Int(o["chunks"]); N = Int(o["n"]);
        if (o["stats"] is JsonArray sa) foreach (var e in sa) Stats.Add(new[] { Str(e?["v"]), Str(e?["l"]) });
        if (o["totals"] is JsonArray tot) foreach (var e in tot) Totals.Add(new[] { Str(e?["v"]), Str(e?["l"]) });
        if (o["acts"] is JsonArray aa) foreach (var e in aa) Acts.Add(new[] { Str(e?["k"]), Str(e?["label"]) });
        if (o["tabs"] is JsonArray ta) foreach (var e in ta) Tabs.Add(new NJTab { K = Str(e?["k"]), Label = Str(e?["label"]), N = Int(e?["n"]), On = Bool(e?["on"]) });
        if (o["cols"] is JsonArray ca) foreach (var e in ca) Cols.Add(new NJCol { Label = Str(e?["label"]), Num = Bool(e?["num"]) });
        if (o["empty"] is JsonObject em) { EmptyT = Str(em["t"]); EmptyS = Str(em["s"]); }
        // The deep copy detaches Look from o's tree, so later changes to o do not reach it and it
        // can be attached to another parent.
        if (o["look"] is JsonObject lo) Look = (JsonObject)lo.DeepClone();
        // Each colour keeps its current value when the theme omits it, while Dark and Font are
        // overwritten whenever a theme object is present.
        if (o["theme"] is JsonObject th)
        {
            Bg = Col(th["bg"], Bg); Fg = Col(th["fg"], Fg); Mute = Col(th["mute"], Mute);
            Line = Col(th["line"], Line); Head = Col(th["head"], Head); Acc = Col(th["acc"], Acc); Card = Col(th["card"], Card);
            Dark = Bool(th["dark"]); Font = Str(th["font"]);
        }
    }

    /// <summary>
    /// Rows are appended after those already held, with no check of seq or ids, so a chunk
    /// delivered twice adds its rows twice.
    /// </summary>
    public void AddChunk(JsonNode o)
    {
        if (o["rows"] is JsonArray rs) foreach (var r in rs)
        {
            if (r is null) continue;
            // Web is the index the row takes in Rows, so the first row of a second chunk after 50
            // rows gets 50; H is lowercased once here so Order can match it with an ordinal
            // compare.
            var row = new NJRow { Id = Str(r["id"]), H = Str(r["h"]).ToLowerInvariant(), Web = Rows.Count };
            var cells = new List<NJCell>();
            if (r["cells"] is JsonArray cs2) foreach (var c in cs2)
            {
                var cell = new NJCell { T = Str(c?["t"]), S = Str(c?["s"]) };
                // A v that is not a number is skipped and leaves HasV false, so the cell sorts as
                // text.
                try { if (c?["v"] is not null) { cell.V = c!["v"]!.GetValue<double>(); cell.HasV = true; } } catch { }
                if (c?["p"] is JsonArray ps) foreach (var p in ps)
                {
                    var bgs = Str(p?["bg"]);
                    // Sub accepts the number 1 as well as true, since Bool alone gives false for a
                    // number.
                    var pill = new NJPill { T = Str(p?["t"]), Sub = Int(p?["sub"]) == 1 || Bool(p?["sub"]), HasBg = bgs.Length > 0 };
                    pill.Bg = pill.HasBg ? Css(bgs) : Color.Transparent;
                    var fgs = Str(p?["fg"]);
                    pill.Fg = fgs.Length > 0 ? Css(fgs) : Color.Empty;
                    cell.P.Add(pill);
                }
                cells.Add(cell);
            }
            row.Cells = cells.ToArray();
            Rows.Add(row);
        }
        ChunksIn++;
    }
}

// Filtering, sorting and the status line of the native list window.
public static class NativeJobsOrder
{
    // True when any cell carries a sub line and the two-line layout applies.
    public static bool TwoLine(IList<NJRow> rows)
    {
        // Stops at the first cell with a sub text or a sub pill; an empty list gives false.
        foreach (var r in rows)
            foreach (var d in r.Cells)
                if (d.S.Length > 0 || d.P.Any(p => p.Sub)) return true;
        return false;
    }

    /// <summary>
    /// Returns indices into rows in display order rather than the rows themselves; sorting runs
    /// only for a non-negative col and a non-zero dir, whose sign sets the direction.
    /// </summary>
    public static int[] Order(IList<NJRow> rows, int col, int dir, string q)
    {
        var qq = (q ?? "").Trim().ToLowerInvariant();
        var idx = new List<int>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
            if (qq.Length == 0 || rows[i].H.Contains(qq, StringComparison.Ordinal)) idx.Add(i);
        if (col >= 0 && dir != 0)
        {
            // List.Sort is not stable, so equal keys fall back to Web to keep arrival order.
            idx.Sort((a, b) =>
            {
                // A row with fewer cells than col has no cell there and compares as empty text.
                var ca = col < rows[a].Cells.Length ? rows[a].Cells[col] : null;
                var cb = col < rows[b].Cells.Length ? rows[b].Cells[col] : null;
                int r;
                // With all cells present and dir -1, values 3 and 7 and the text n/a order as 7,
                // 3, n/a: the numbers flip, but the number-before-text result does not.
                if (ca != null && cb != null && ca.HasV && cb.HasV) r = ca.V.CompareTo(cb.V);
                else if ((ca != null && ca.HasV) != (cb != null && cb.HasV)) r = ca != null && ca.HasV ? -1 : 1;
                else r = string.CompareOrdinal((ca?.T ?? "").ToLowerInvariant(), (cb?.T ?? "").ToLowerInvariant());
                // A cell with a number stays ahead of one without in either direction;
                // ties keep source order.
                if (r != 0 && (ca != null && ca.HasV) == (cb != null && cb.HasV)) r *= dir;
                if (r == 0) return rows[a].Web.CompareTo(rows[b].Web);
                return r;
            });
        }
        return idx.ToArray();
    }

    /// <summary>
    /// Memory growth is floored at 0, so a drop since memBeforeMB reads +0 MB; frame time always
    /// prints with one decimal and a dot, so 16.66 gives 16.7.
    /// </summary>
    public static string Status(int shown, int all, double frameMs, int memMB, int memBeforeMB)
    {
        var one = all == 1;
        // Counts use the current culture's digit grouping: all rows shown gives "1 row" or "1,234
        // rows", otherwise "12 of 1,234 rows".
        var head = shown == all ? $"{all:N0} row{(one ? "" : "s")}" : $"{shown:N0} of {all:N0} rows";
        return $"{head} · frame {frameMs.ToString("0.0", CultureInfo.InvariantCulture)} ms · this window +{Math.Max(0, memMB - memBeforeMB)} MB (whole program {memMB} MB)";
    }
}

// The bounds spec Jobs may send for the list region: geometry, colours, laid-out columns
// and fonts. A colour or font that is not sent stays unset, so the paint keeps its own.
internal sealed class NJLook
{
    public sealed class ColL { public float X, W, Pl, Pr; }   // laid-out column
    public sealed class FontL { public float Px; public int W; public Color C; public bool HasC; }

    public float Top, H, Gap, X, W, R, Bw;
    public Color Bg, Line;                                    // parsed from the spec's CSS values
    public bool HasBg, HasLine;
    public readonly List<ColL> Cols = new();
    public ColL Menu = new();
    /// <summary>
    /// Each font stays null when the spec has no object for it.
    /// </summary>
    public FontL? First, Main, Sub, Pill;

    /// <summary>
    /// A missing or non-numeric value reads as 0.
    /// </summary>
    private static float N(JsonNode? n) { try { return n is null ? 0f : (float)n.GetValue<double>(); } catch { return 0f; } }
    /// <summary>
    /// ToString gives a JSON string's text without quotes; an absent node gives empty text.
    /// </summary>
    private static string S(JsonNode? n) { try { return n?.ToString() ?? ""; } catch { return ""; } }
    private static ColL Col(JsonNode? c) => new() { X = N(c?["x"]), W = N(c?["w"]), Pl = N(c?["pl"]), Pr = N(c?["pr"]) };
    private static FontL? Fnt(JsonNode? f)
    {
        if (f is not JsonObject fo) return null;
        var c = S(fo["c"]);
        // Size is floored at 8, so a missing or smaller px gives 8; the weight is truncated to int
        // and is 0 when absent.
        return new FontL { Px = Math.Max(8f, N(fo["px"])), W = (int)N(fo["w"]), HasC = c.Length > 0,
                           C = c.Length > 0 ? NativeJobsList.Css(c) : Color.Empty };
    }
    /// <summary>
    /// Null input gives null, as does an object whose h is missing or not above 8.
    /// </summary>
    public static NJLook? From(JsonObject? o)
    {
        if (o is null) return null;
        var l = new NJLook { Top = N(o["top"]), H = N(o["h"]), Gap = N(o["gap"]), X = N(o["x"]), W = N(o["w"]),
                             R = N(o["r"]), Bw = N(o["bw"]) };
        if (!(l.H > 8)) return null;                          // not a bounds object at all
        var bg = S(o["bg"]); l.HasBg = bg.Length > 0; if (l.HasBg) l.Bg = NativeJobsList.Css(bg);
        var ln = S(o["line"]); l.HasLine = ln.Length > 0; if (l.HasLine) l.Line = NativeJobsList.Css(ln);
        if (o["cols"] is JsonArray ca) foreach (var c in ca) l.Cols.Add(Col(c));
        // Menu is always replaced, so a spec without menu gives a column of zeros.
        l.Menu = Col(o["menu"]);
        var fonts = o["f"];
        l.First = Fnt(fonts?["first"]); l.Main = Fnt(fonts?["main"]);
        l.Sub = Fnt(fonts?["sub"]); l.Pill = Fnt(fonts?["pill"]);
        return l;
    }

    // The spec's font weight and size where it set them, else the given defaults; scaled by px.
    public static Font Of(FontL? f, float d, int dw, float px)
        => NativePdfFonts.Font(f is { W: > 0 } ? f.W : dw, (f?.Px ?? d) * px);
}
