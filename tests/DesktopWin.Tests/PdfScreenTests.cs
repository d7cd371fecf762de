// The PDF screens: the review window the page opens with dtNativePdf (generation 1) and the PDF
// screen of the dtNatWin1743 "pdf" channel (generation 2), each driven as the page and the user
// would, on a two-page PDF made here. Points in the replies are in view units (PDF points of the
// page as turned).
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace DesktopWin.Tests;

public class PdfScreenTests
{
    /// <summary>Two pages, each a line of words, a line and a square of drawn lines.</summary>
    static string TwoPages()
    {
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<int>();
        foreach (var t in new[] { "Sheet one HELLO", "Sheet two WORLD" })
        {
            var st = $"BT /F1 24 Tf 72 700 Td ({t}) Tj ET 2 w 72 600 m 300 600 l S 72 400 m 72 200 l 272 200 l 272 400 l h S";
            objs.Add($"<< /Length {st.Length} >>\nstream\n{st}\nendstream");
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents {objs.Count} 0 R /Resources << /Font << /F1 3 0 R >> >> >>");
            kids.Add(objs.Count);
        }
        objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count 2 >>";
        var sb = new StringBuilder("%PDF-1.4\n");
        var at = new List<int>();
        for (int i = 0; i < objs.Count; i++) { at.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in at) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Convert.ToBase64String(Encoding.ASCII.GetBytes(sb.ToString()));
    }

    static readonly object[] Rect = { new { id = "m1", k = "rect", pts = new[] { new[] { 100.0, 100 }, new[] { 200.0, 160 } } } };
    static readonly object NoSnap = new { snap = false };

    /// <summary>The result of the reply keyed key = id, once it is there.</summary>
    static JsonElement Reply(Shell s, string key, string id)
    {
        JsonElement r = default;
        Shell.Until(() =>
        {
            foreach (var l in s.Log.Split('\n'))
                if (l.StartsWith("post ") && l.Contains($"\"{key}\":\"{id}\""))
                {
                    var o = JsonDocument.Parse(l[5..]).RootElement;
                    if (o.TryGetProperty("error", out var e)) throw new Exception(e.GetString());
                    r = o.GetProperty("result").Clone(); return true;
                }
            return false;
        }, "the reply " + id);
        return r;
    }

    /// <summary>Opens the review window on the test PDF; its window id.</summary>
    static string Review(Shell s, int rot = -1, object[]? marks = null)
    {
        s.Open();
        s.Post(new { dtNativePdf = new { id = "np1", pdf = TwoPages(), name = "Plan", page = 1, rot, author = "Tess", marks = marks ?? Rect, ui1712 = NoSnap } });
        var w = s.Window("Plan");
        Thread.Sleep(1500);
        return w;
    }

    /// <summary>The window's middle, relative to the window.</summary>
    static (int X, int Y) Middle(Shell s, string w)
    {
        var g = s.X("getwindowgeometry", w).Split('\n').First(l => l.Contains("Geometry:")).Split(':')[1].Trim().Split('x');
        return (int.Parse(g[0]) / 2, int.Parse(g[1]) / 2);
    }

    static void Drag(Shell s, string w, int x1, int y1, int x2, int y2)
    {
        s.X("mousemove", "--window", w, x1.ToString(), y1.ToString(), "mousedown", "1");
        s.X("mousemove", "--window", w, ((x1 + x2) / 2).ToString(), ((y1 + y2) / 2).ToString());
        s.X("mousemove", "--window", w, x2.ToString(), y2.ToString(), "mouseup", "1");
        Thread.Sleep(300);
    }

    static void Click(Shell s, string w, double x, double y, int n = 1)
    {
        s.X("mousemove", "--window", w, ((int)x).ToString(), ((int)y).ToString(), "click", "--repeat", n.ToString(), "--delay", "60", "1");
        Thread.Sleep(400);
    }

    static double[] P(JsonElement pt) => new[] { pt[0].GetDouble(), pt[1].GetDouble() };

    /// <summary>Enter puts the window's changes on the sheet; the reply to the page.</summary>
    static JsonElement Done(Shell s, string w)
    {
        s.Keys("Plan", "Return");
        return Reply(s, "dtNativePdfBack", "np1");
    }

    [Fact]
    public void A_drawn_markup_is_undone_redone_and_sent_back()
    {
        using var s = new Shell();
        var w = Review(s);
        var (x, y) = Middle(s, w);
        s.Keys("Plan", "r");
        Drag(s, w, x + 40, y - 60, x + 140, y + 20);
        s.Keys("Plan", "ctrl+z", "ctrl+y");
        var r = Done(s, w);
        var m = Assert.Single(r.GetProperty("marks").EnumerateArray());
        Assert.Equal("rect", m.GetProperty("k").GetString());
        Assert.Equal("Tess", m.GetProperty("author").GetString());
        Assert.Empty(r.GetProperty("changed").EnumerateArray());
        Assert.Empty(r.GetProperty("deleted").EnumerateArray());
        Assert.Equal(2, r.GetProperty("stats").GetProperty("pages").GetInt32());
    }

    [Fact]
    public void Markups_are_copied_pasted_duplicated_and_deleted()
    {
        using var s = new Shell();
        var w = Review(s);
        s.Keys("Plan", "ctrl+a", "ctrl+c", "Delete", "ctrl+shift+v", "ctrl+d");
        var r = Done(s, w);
        Assert.Equal("m1", Assert.Single(r.GetProperty("deleted").EnumerateArray()).GetString());
        var marks = r.GetProperty("marks").EnumerateArray().ToList();
        Assert.Equal(2, marks.Count);
        var pasted = marks.Single(m => m.GetProperty("how1712").GetString() == "pastein");
        Assert.Equal("m1", pasted.GetProperty("from1712").GetString());
        Assert.Equal(100, P(pasted.GetProperty("pts")[0])[0]);
        // The duplicate stands 20 across and 20 down from the copy it was made from.
        var dup = marks.Single(m => m.GetProperty("how1712").GetString() == "dup");
        Assert.Equal(pasted.GetProperty("nid1712").GetString(), dup.GetProperty("from1712").GetString());
        Assert.Equal(new[] { 120.0, 120 }, P(dup.GetProperty("pts")[0]));
    }

    [Fact]
    public void A_markup_whose_slope_lacks_its_numbers_is_duplicated_and_sent_back()
    {
        using var s = new Shell();
        var w = Review(s, marks: new object[] { new { id = "m1", k = "len", pts = new[] { new[] { 100.0, 100 }, new[] { 200.0, 100 } }, slope1570 = new { kind = "rise" } } });
        s.Keys("Plan", "ctrl+a", "ctrl+d");
        var dup = Assert.Single(Done(s, w).GetProperty("marks").EnumerateArray());
        Assert.Equal("rise", dup.GetProperty("slope1570").GetProperty("kind").GetString());
    }

    [Fact]
    public void The_view_zooms_and_pans_and_markups_stay_on_the_sheets_own_page()
    {
        using var s = new Shell();
        var w = Review(s);
        var (x, y) = Middle(s, w);
        s.Keys("Plan", "r");
        Drag(s, w, x + 40, y - 60, x + 140, y);
        s.Keys("Plan", "ctrl+equal");                 // zoom in by 1.25 about the middle
        Drag(s, w, x + 40, y - 60, x + 140, y);
        s.Keys("Plan", "Right");                      // pan 60 screen pixels
        Drag(s, w, x + 40, y - 60, x + 140, y);
        s.Keys("Plan", "Next");                       // page 2: markups go on page 1 only
        Drag(s, w, x + 40, y - 60, x + 140, y);
        s.Keys("Plan", "Prior");
        var marks = Done(s, w).GetProperty("marks").EnumerateArray().Select(m => m.GetProperty("pts")).ToList();
        Assert.Equal(3, marks.Count);
        double W(JsonElement p) => P(p[1])[0] - P(p[0])[0];
        Assert.Equal(1.25, W(marks[0]) / W(marks[1]), 2);
        double z = 100 / W(marks[1]);
        Assert.Equal(60 / z, P(marks[2][0])[0] - P(marks[1][0])[0], 1);
    }

    [Fact]
    public void A_turned_sheet_lies_on_its_side_and_find_shows_the_words_on_their_page()
    {
        using var s = new Shell();
        var w = Review(s, rot: 90);
        // The drawing between the toolbars and the status line: the page's white is wider than tall.
        var (x, y) = Middle(s, w);
        var (wx, wy) = Pos(s, w);
        var page = Shot(s, $"-crop {Math.Min(2 * x, 1280 - wx)}x{2 * y - 100}+{wx}+{wy + 70} +repage -fuzz 3% -fill black +opaque white -trim -format %w,%h");
        var wh = page.Split(',').Select(int.Parse).ToArray();
        Assert.True(wh[0] > wh[1], "a landscape page: " + page);
        // Wide enough for the find box to be on its toolbar rather than in the overflow.
        s.X("windowsize", w, "1900", (2 * y).ToString());
        Thread.Sleep(800);
        s.Keys("Plan", "ctrl+f");
        s.X("type", "WORLD");
        s.Keys("Plan", "Return");
        Thread.Sleep(1500);
        // The words found are shaded orange over the white page.
        Assert.True(double.Parse(Shot(s, "-fuzz 8% -fill red -opaque rgb(255,205,145) -fill black +opaque red -format %[fx:mean.r]")) > 0.0001);
    }

    static (int X, int Y) Pos(Shell s, string w)
    {
        var p = s.X("getwindowgeometry", w).Split('\n').First(l => l.Contains("Position:")).Split(':')[1].Trim().Split(' ')[0].Split(',');
        return (int.Parse(p[0]), int.Parse(p[1]));
    }

    /// <summary>A screenshot of the display, measured by ImageMagick's convert with the arguments given.</summary>
    internal static string Shot(Shell s, string measure)
    {
        var png = Path.Combine(s.Root, "shot.png");
        Run("import", $"-window root {png}", s.Display);
        return Run("convert", png + " " + measure + " info:", s.Display).Trim();
    }

    static string Run(string file, string args, string display)
    {
        var si = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, UseShellExecute = false };
        si.Environment["DISPLAY"] = display;
        using var p = Process.Start(si)!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    [Fact]
    public void The_drawing_ops_name_moves_lines_and_closes_as_pdfium_gives_them()
    {
        using var s = new Shell();
        var pdf = Path.Combine(s.Home, "t.pdf");
        File.WriteAllBytes(pdf, Convert.FromBase64String(TwoPages()));
        var w = s.Start(new[] { "--pdf-worker", Path.Combine(s.Root, "cache") }, drain: false);
        w.StandardInput.WriteLine("open " + pdf);
        var id = w.StandardOutput.ReadLine()!.Split(' ')[1];
        w.StandardOutput.ReadLine();
        w.StandardInput.WriteLine($"ops {id} 1");
        Assert.Equal("ok", w.StandardOutput.ReadLine());
        var b = File.ReadAllBytes(Directory.GetFiles(Path.Combine(s.Root, "cache"), "ops-1.bin", SearchOption.AllDirectories).Single());
        int paths = BitConverter.ToInt32(b, 4), ops = BitConverter.ToInt32(b, 8);
        // "72 600 m 300 600 l S", then the square closed with h: 1 move, 2 line, 4 close.
        Assert.Equal(new byte[] { 1, 2, 1, 2, 2, 2, 2, 4 }, b[(24 + paths * 24)..(24 + paths * 24 + ops)]);
    }

    // ---- generation 2: the "pdf" channel ----

    static int rq;
    internal static JsonElement Step(Shell s, object o)
    {
        var id = "p" + Interlocked.Increment(ref rq);
        s.Post(new { dtNatWin1743 = new { ch = "pdf", o }, rq = id });
        return Reply(s, "dtNatWin1743Back", id);
    }

    /// <summary>
    /// Every edit the screen handed the page since the last call: the batches it sends by itself
    /// ("edit" messages) and what a flush returns, as one object.
    /// </summary>
    static JsonObject Edits(Shell s)
    {
        var all = new JsonObject { ["marks"] = new JsonArray(), ["changed"] = new JsonArray(), ["deleted"] = new JsonArray() };
        void Take(JsonNode? r)
        {
            if (r == null) return;
            foreach (var k in new[] { "marks", "changed", "deleted" })
                foreach (var n in r[k]?.AsArray() ?? new JsonArray()) all[k]!.AsArray().Add(n?.DeepClone());
            if (r["cal"] != null) { all["cal"] = r["cal"]!.DeepClone(); all["calBy"] = r["calBy"]?.DeepClone(); }
        }
        var flushed = Step(s, new { op = "flush" });
        var lines = s.Log.Split('\n');
        const string edit = "fromNative(";
        seen.TryGetValue(s.Root, out var from);
        for (int i = from; i < lines.Length; i++)
            if (lines[i].StartsWith("script ") && lines[i].Contains("\"op\":\"edit\"") && lines[i].IndexOf(edit) is var at and >= 0)
                Take(JsonNode.Parse(lines[i][(at + edit.Length)..lines[i].LastIndexOf(')')])?["r"]);
        seen[s.Root] = lines.Length;
        Take(JsonNode.Parse(flushed.GetRawText()));
        return all;
    }
    static readonly Dictionary<string, int> seen = new();

    static object Set(string tool) => new { name = "Set A", tool, sheet = new { id = "s1" }, beam = new { sheets = new[] { new { id = "s1" }, new { id = "s2" } } } };

    internal static string Screen(Shell s, object[]? marks = null)
    {
        s.Open();
        var r = Step(s, new { op = "open", set = Set("select"), sheet = new { key = "k1", pdf = TwoPages(), page = 1, author = "Tess" }, req = new { marks = marks ?? Rect, cal = 1 } });
        Assert.True(r.GetProperty("ok").GetBoolean());
        Thread.Sleep(1500);
        return s.Window("Driven Takeoff");
    }

    [Fact]
    public void The_pdf_channel_opens_turns_sheets_finds_steps_aside_and_closes()
    {
        using var s = new Shell();
        Screen(s);
        // Nothing is filled, so the No fill button beside the swatches shows as on.
        Assert.True(double.Parse(Shot(s, "-crop 16x30+104+126 +repage -fuzz 10% -fill white -opaque rgb(57,181,74) -fill black +opaque white -format %[fx:mean*w*h]")) > 0);
        var st = Step(s, new { op = "state" });
        Assert.True(st.GetProperty("open").GetBoolean() && st.GetProperty("up").GetBoolean());
        Assert.Equal(1, st.GetProperty("marks").GetInt32());
        Assert.True(Step(s, new { op = "find", hits = new[] { new[] { 40, 80, 200, 110 } }, box = new[] { 40, 80, 200, 110 } }).GetProperty("ok").GetBoolean());
        Assert.Equal("s2", Step(s, new { op = "sheet", key = "k1", id = "s2", page = 2, req = new { } }).GetProperty("sheet").GetString());
        Assert.False(Step(s, new { op = "sheet", key = "other", id = "s2" }).GetProperty("ok").GetBoolean());
        Step(s, new { op = "set", set = Set("rect"), req = new { marks = new[] { new { id = "m9", k = "line", pts = new[] { new[] { 50.0, 50 }, new[] { 300.0, 300 } } } } } });
        st = Step(s, new { op = "state" });
        Assert.Equal("rect", st.GetProperty("tool").GetString());
        Assert.Equal(1, st.GetProperty("marks").GetInt32());
        Assert.False(Step(s, new { op = "aside" }).TryGetProperty("shown", out _));
        Assert.True(Step(s, new { op = "back" }).GetProperty("shown").GetBoolean());
        Assert.Equal(JsonValueKind.Object, Step(s, new { op = "flush" }).ValueKind);
        Step(s, new { op = "close" });
        Assert.False(Step(s, new { op = "state" }).GetProperty("open").GetBoolean());
    }

    [Fact]
    public void The_tool_chooser_of_a_bar_never_laid_out_lists_its_tools_and_hides_one_unticked()
    {
        using var s = new Shell();
        Screen(s);
        s.X("mousemove", "891", "204", "click", "1");                           // the first bar's grip
        Thread.Sleep(1000);
        s.X("mousemove", "1000", "334", "click", "1");                          // Choose and order the tools…
        Thread.Sleep(1500);
        s.X("mousemove", "505", "250", "click", "1");                           // its second tool, Pan
        Shell.Until(() => s.Log.Contains("\\u0022hide\\u0022:[\\u0022pan\\u0022]"), "the unticked tool told to the page");
    }

    [Fact]
    public void A_click_picks_a_line_only_near_it_and_its_words_are_edited_in_place()
    {
        using var s = new Shell();
        var w = Screen(s);
        var (x, y) = Middle(s, w);
        // Where view units fall on the screen: from a rectangle drawn across a blank part.
        Step(s, new { op = "set", set = Set("rect"), req = new { ui1712 = NoSnap } });
        Drag(s, w, x + 40, y - 60, x + 140, y);
        var pts = Edits(s)["marks"]![0]!["pts"]!;
        double z = 100 / ((double)pts[1]![0]! - (double)pts[0]![0]!), ox = x + 40 - (double)pts[0]![0]! * z, oy = y - 60 - (double)pts[0]![1]! * z;
        (double, double) At(double vx, double vy) => (ox + vx * z, oy + vy * z);
        var line = new { id = "L", k = "line", pts = new[] { new[] { 380.0, 260 }, new[] { 480.0, 360 } } };
        var text = new { id = "T", k = "text", text = "Note", fs = 14.0, pts = new[] { new[] { 320.0, 450 } } };
        Step(s, new { op = "set", set = Set("select"), req = new { marks = new object[] { line, text } } });
        // Inside the line's box but 35 units off it: nothing is picked, so Delete takes nothing.
        var (fx, fy) = At(455, 285);
        Click(s, w, fx, fy);
        s.X("key", "Delete");
        Assert.Empty(Edits(s)["deleted"]!.AsArray());
        var (lx, ly) = At(431, 309);
        Click(s, w, lx, ly);
        s.X("key", "Delete");
        Assert.Equal("L", (string?)Assert.Single(Edits(s)["deleted"]!.AsArray()));
        var (tx, ty) = At(330, 445);
        Click(s, w, tx, ty, 2);
        s.X("type", "Hi ");
        s.X("key", "ctrl+Return");
        var ch = Assert.Single(Edits(s)["changed"]!.AsArray())!;
        Assert.Equal("T", (string?)ch["id"]);
        Assert.Equal("Hi", (string?)ch["text"]);
    }

    [Fact]
    public void Calibrating_sets_the_scale_from_a_known_length()
    {
        using var s = new Shell();
        var w = Screen(s);
        var (x, y) = Middle(s, w);
        Step(s, new { op = "set", set = Set("cal"), req = new { ui1712 = NoSnap } });
        Click(s, w, x + 40, y - 60);
        Click(s, w, x + 140, y - 10);
        s.Keys("How long is that?", "1", "0", "0", "0", "Return");
        // The length tool is taken up: the same two points measure what was just calibrated.
        Click(s, w, x + 40, y - 60);
        Click(s, w, x + 140, y - 10);
        var r = Edits(s);
        var m = Assert.Single(r["marks"]!.AsArray())!;
        Assert.Equal("len", (string?)m["k"]);
        var pts = m["pts"]!;
        double len = Math.Sqrt(Math.Pow((double)pts[1]![0]! - (double)pts[0]![0]!, 2) + Math.Pow((double)pts[1]![1]! - (double)pts[0]![1]!, 2));
        Assert.Equal(1000 / len, (double)r["cal"]!, 6);
        Assert.Equal("measured", (string?)r["calBy"]);
    }
}
