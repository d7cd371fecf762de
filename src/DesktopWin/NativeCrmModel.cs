/*
 * Turns one streamed JSON payload into a list or board model that the layout, ordering and
 * painting code read. The constructor takes the header message: kind, page, chunk count, columns
 * or boards, empty-state text, theme and look colours. AddChunk is then called once per pushed
 * chunk, appends rows or cards and counts each chunk in ChunksIn. Every reader is lenient: a
 * missing, null or wrongly typed field yields a default instead of throwing, and every colour
 * string goes through Css. Search text H is lowercased on arrival so that a lowercased query can
 * match it ordinally.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>A coloured chip on a cell or a card line.</summary>
public sealed class NCPill
{
    public string T = "";
    public bool HasBg, HasFg;
    public Color Bg, Fg;
}

/// <summary>One cell of a Companies or Contacts row.</summary>
public sealed class NCCell
{
    public string T = "", S = "";
    public bool HasV, HasC;
    public double V;
    public Color C;
    public List<NCPill> P = new();
}

/// <summary>One Companies or Contacts row.</summary>
public sealed class NCRow
{
    public string Id = "", A = "", H = "";
    public int Tk = -1;
    public int Web;                    // the row's index in Rows, across every chunk
    public NCCell[] Cells = Array.Empty<NCCell>();
}

/// <summary>One text line of a Pipeline card.</summary>
public sealed class NCLine
{
    public string T = "";
    public bool Bold, Mono, HasFg;
    public Color Fg;
    public List<NCPill> P = new();
}

/// <summary>One Pipeline card.</summary>
public sealed class NCCard
{
    public string Id = "", A = "", H = "";
    public int B, C, Tk = -1;
    public int Web;                    // the card's index in Cards
    public Color Bg, Bd, Ab, Af;
    public bool HasBg, HasBd, HasAb, HasAf;
    public List<NCLine> Lines = new();
}

/// <summary>One column of the list.</summary>
public sealed class NCCol
{
    public string Label = "";
    public bool Num;
}

public sealed class NCBCol
{
    public string K = "", Co = "", Pipe = "", Name = "", Sum = "", N = "";
    public bool Won, Add;
}
public sealed class NCBoard
{
    public string[] H = Array.Empty<string>();
    public List<NCBCol> Cols = new();
}

/// <summary>
/// One streamed view: the payload's kind, shape and rows.
///   Companies/Contacts  Cols + Rows
///   Pipeline            Boards + Cards
/// </summary>
public sealed class NativeCrmList
{
    public string Id = "";
    public int Seq, ChunksExpected, ChunksIn, N;
    public string Kind = "list";                // list | board
    public string Pg = "", St = "", EmptyT = "", EmptyS = "";
    public bool Ticks, Dark;
    public readonly List<NCCol> Cols = new();
    public readonly List<NCRow> Rows = new();
    public readonly List<NCBoard> Boards = new();
    public readonly List<NCCard> Cards = new();
    public Color Bg = Color.White, Fg = Color.Black, Mute = Color.Gray, Line = Color.Gainsboro,
        Head = Color.Gray, Acc = Color.FromArgb(57, 181, 74), Card = Color.White;
    public string Font = "";
    public bool IsBoard => Kind == "board";

    // the columns' own colours, read from "look":
    //   col       a column's background
    //   won       a won column's background
    //   head      a header cell's text
    //   sum/add   a board column's value total; its '+ New deal'
    public Color ColBg = Color.FromArgb(241, 242, 239), WonBg = Color.FromArgb(241, 242, 239),
        HeadFg = Color.Black, SumFg = Color.Gray, AddFg = Color.Gray;

    /// <summary>
    /// A string node gives its value, and any other node gives its raw JSON text, so the number 5
    /// becomes "5"; null or a failure gives d.
    /// </summary>
    private static string Str(JsonNode? n, string d = "") { try { return n == null ? d : (n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString()); } catch { return d; } }
    /// <summary>
    /// Reads the node as a double and truncates toward zero, so 2.9 gives 2; a string or other
    /// non-number throws inside and falls back to d.
    /// </summary>
    private static int Int(JsonNode? n, int d = 0) { try { return n == null ? d : (int)n.GetValue<double>(); } catch { return d; } }
    // A flag arrives as a JSON bool or a number.
    private static bool Bool(JsonNode? n)
    {
        try
        {
            if (n == null) return false;
            if (n.GetValueKind() == JsonValueKind.True) return true;
            if (n.GetValueKind() == JsonValueKind.Number) return n.GetValue<double>() != 0;
            // A string such as "true" counts as false.
            return false;
        }
        catch { return false; }
    }
    /// <summary>
    /// An empty or missing value keeps the default d, but any non-empty text is parsed, so
    /// unreadable text becomes Css's fixed grey rather than d.
    /// </summary>
    private static Color Col(JsonNode? n, Color d) { var s = Str(n); return s.Length > 0 ? Css(s) : d; }

    // The CSS the shell writes: '#rgb', '#rrggbb' or 'rgb(r,g,b)'.
    public static Color Css(string str)
    {
        var s = (str ?? "").Trim().ToLowerInvariant();
        if (s.StartsWith("#"))
        {
            // Three hex digits double up, so '#1a3' is read as '#11aa33'; any other length or a
            // bad digit falls through to the rgb test and then the grey.
            var h = s[1..]; if (h.Length == 3) h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
            if (h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
                return Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255);
        }
        Color rgb(string ss, int i1, int i2)
        {
            // Everything between the brackets splits on commas, spaces and slashes, and a part
            // that is not a number reads as 0.
            var p = ss.Substring(i1 + 1, i2 - i1 - 1).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0).ToArray();
            // An optional fourth part is alpha from 0 to 1, and each channel is clamped to 0..255
            // and rounded: 'rgb(10, 20, 30 / 0.5)' gets alpha 128 from 127.5. Fewer than three
            // parts returns Color.Empty, which the caller treats as a miss.
            return p.Length >= 3 ? Color.FromArgb(C((p.Length > 3 ? p[3] : 1) * 255), C(p[0]), C(p[1]), C(p[2])) : Color.Empty;
            int C(double x) => (int)Math.Round(Math.Max(0, Math.Min(255, x)));
        }
        var i = s.IndexOf('('); var j = s.LastIndexOf(')');
        // Any text starting with 'rgb', including 'rgba(', takes this path.
        if (s.StartsWith("rgb") && i >= 0 && j > i) { var c = rgb(s, i, j); if (!c.IsEmpty) return c; }
        // Whatever cannot be read ends as an opaque grey, never an exception.
        return Color.FromArgb(255, 153, 153, 153);
    }

    private static List<NCPill> Pills(JsonNode? n)
    {
        var outp = new List<NCPill>();
        if (n is not JsonArray a) return outp;
        foreach (var e in a)
        {
            if (e == null) continue;
            // An absent colour leaves its Has flag false, so the painter uses the mute colour
            // instead.
            var bg = Str(e["bg"], ""); var fg = Str(e["fg"], "");
            var p = new NCPill { T = Str(e["t"], ""), HasBg = bg.Length > 0, HasFg = fg.Length > 0 };
            if (p.HasBg) p.Bg = Css(bg);
            if (p.HasFg) p.Fg = Css(fg);
            outp.Add(p);
        }
        return outp;
    }

    public NativeCrmList(JsonNode o)
    {
        // Kind defaults to "list", so only an explicit "board" makes IsBoard true.
        Id = Str(o["id"]); Seq = Int(o["seq"]); Kind = Str(o["kind"], "list");
        Pg = Str(o["pg"]); St = Str(o["st"]);
        ChunksExpected = Int(o["chunks"]); N = Int(o["n"]);
        Ticks = Bool(o["ticks"]);
        if (o["cols"] is JsonArray ca) foreach (var e in ca) Cols.Add(new NCCol { Label = Str(e?["label"]), Num = Bool(e?["num"]) });
        if (o["boards"] is JsonArray ba) foreach (var e in ba)
        {
            if (e == null) continue;
            var b = new NCBoard();
            // Empty header strings are dropped, so a board whose h holds only blanks gets no
            // header band in the layout.
            if (e["h"] is JsonArray ha) b.H = ha.Select(x => Str(x)).Where(x => x.Length > 0).ToArray();
            if (e["cols"] is JsonArray ccs) foreach (var c in ccs) b.Cols.Add(new NCBCol
            {
                K = Str(c?["k"]), Co = Str(c?["co"]), Pipe = Str(c?["pipe"]), Name = Str(c?["name"]),
                Sum = Str(c?["sum"]), N = Str(c?["n"]), Won = Bool(c?["won"]), Add = Bool(c?["add"])
            });
            Boards.Add(b);
        }
        if (o["empty"] is JsonObject em) { EmptyT = Str(em["t"]); EmptyS = Str(em["s"]); }
        if (o["theme"] is JsonObject th)
        {
            Bg = Col(th["bg"], Bg); Fg = Col(th["fg"], Fg); Mute = Col(th["mute"], Mute); Line = Col(th["line"], Line); Head = Col(th["head"], Head);
            Acc = Col(th["acc"], Acc); Card = Col(th["card"], Card);
            Dark = Bool(th["dark"]); Font = Str(th["font"]);
        }
        // Read after the theme because its fallbacks use Dark, Fg and Mute as the theme just set
        // them. Without a look object the column colours keep their light defaults even when Dark
        // is set.
        if (o["look"] is JsonObject lk)
        {
            // a dark theme's column falls back to a dark grey
            ColBg = Col(lk["col"], Dark ? Color.FromArgb(34, 38, 34) : ColBg);
            // A missing won colour copies the column colour resolved on the line above.
            WonBg = Col(lk["won"], ColBg);
            HeadFg = Col(lk["head"], Fg);
            SumFg = Col(lk["sum"], Mute);
            AddFg = Col(lk["add"], Mute);
        }
    }

    /// <summary>Adds one pushed chunk: cards on a board, rows on a list.</summary>
    public void AddChunk(JsonNode o)
    {
        // A chunk without a rows array still counts toward ChunksIn.
        if (o["rows"] is not JsonArray arr) { ChunksIn++; return; }
        foreach (var e in arr)
        {
            if (e == null) continue;
            // The list's Kind, not anything in the chunk, decides whether an element becomes a
            // card or a row.
            if (IsBoard)
            {
                // Web takes Cards.Count before the add, so it equals the card's index in Cards; a
                // null element is skipped and uses no index.
                var k = new NCCard { Id = Str(e["id"]), B = Int(e["b"]), C = Int(e["c"]),
                    A = Str(e["a"]), Tk = Int(e["tk"], -1), H = Str(e["h"]).ToLowerInvariant(),
                    Web = Cards.Count };
                // Each card colour is optional, and its Has flag records whether the payload set
                // it, because an unset Color field still holds a value.
                var kbg = Str(e["bg"]); if (kbg.Length > 0) { k.Bg = Css(kbg); k.HasBg = true; }
                var kbd = Str(e["bd"]); if (kbd.Length > 0) { k.Bd = Css(kbd); k.HasBd = true; }
                var kab = Str(e["ab"]); if (kab.Length > 0) { k.Ab = Css(kab); k.HasAb = true; }
                var kaf = Str(e["af"]); if (kaf.Length > 0) { k.Af = Css(kaf); k.HasAf = true; }
                if (e["lines"] is JsonArray la) foreach (var l in la)
                {
                    if (l == null) continue;
                    var f = Str(l["fg"]);
                    // w and m are read with Bool, so 1 or true sets bold or monospace.
                    var nl = new NCLine { T = Str(l["t"]), P = Pills(l["p"]), Bold = Bool(l["w"]), Mono = Bool(l["m"]), HasFg = f.Length > 0 };
                    if (nl.HasFg) nl.Fg = Css(f);
                    k.Lines.Add(nl);
                }
                Cards.Add(k);
                continue;
            }
            var r = new NCRow { Id = Str(e["id"]), A = Str(e["a"]), Tk = Int(e["tk"], -1), H = Str(e["h"]).ToLowerInvariant(), Web = Rows.Count };
            var cells = new List<NCCell>();
            if (e["cells"] is JsonArray ci) foreach (var c in ci)
            {
                var cell = new NCCell { T = Str(c?["t"]), S = Str(c?["s"]), P = Pills(c?["p"]) };
                // a missing value sorts last, never as 0
                try { if (c?["v"] != null) { cell.V = c["v"]!.GetValue<double>(); cell.HasV = true; } } catch { }
                var cc = Str(c?["c"]); if (cc.Length > 0) { cell.C = Css(cc); cell.HasC = true; }
                cells.Add(cell);
            }
            r.Cells = cells.ToArray();
            Rows.Add(r);
        }
        ChunksIn++;
    }
}
