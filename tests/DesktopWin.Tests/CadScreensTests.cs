// The generation-1 native screens opened by the page: 3D viewer, fold, nest, tube and scaffold.
// Each is opened with the page's own message, used with the mouse and keys, and read back from
// the answers it posts to the page (or the scripts it runs there).
using System.Text.Json;
using Xunit;

namespace DesktopWin.Tests;

public class CadScreensTests
{
    /// <summary>A scene message's "meta" parts and "bin": one box mesh per part (24 corners, 12 triangles, 24 edges).</summary>
    static (object[] Parts, string Bin) Boxes(params (string Id, string Name, string Col, float[] B)[] boxes)
    {
        var raw = new MemoryStream(); var w = new BinaryWriter(raw); var parts = new List<object>();
        foreach (var (id, name, col, b) in boxes)
        {
            float x0 = b[0], y0 = b[1], z0 = b[2], x1 = b[3], y1 = b[4], z1 = b[5];
            var faces = new (float[] N, float[][] C)[]
            {
                (new float[] { 0, 0, -1 }, new[] { new[] { x0, y0, z0 }, new[] { x1, y0, z0 }, new[] { x1, y1, z0 }, new[] { x0, y1, z0 } }),
                (new float[] { 0, 0, 1 }, new[] { new[] { x0, y0, z1 }, new[] { x1, y0, z1 }, new[] { x1, y1, z1 }, new[] { x0, y1, z1 } }),
                (new float[] { 0, -1, 0 }, new[] { new[] { x0, y0, z0 }, new[] { x1, y0, z0 }, new[] { x1, y0, z1 }, new[] { x0, y0, z1 } }),
                (new float[] { 0, 1, 0 }, new[] { new[] { x0, y1, z0 }, new[] { x1, y1, z0 }, new[] { x1, y1, z1 }, new[] { x0, y1, z1 } }),
                (new float[] { -1, 0, 0 }, new[] { new[] { x0, y0, z0 }, new[] { x0, y1, z0 }, new[] { x0, y1, z1 }, new[] { x0, y0, z1 } }),
                (new float[] { 1, 0, 0 }, new[] { new[] { x1, y0, z0 }, new[] { x1, y1, z0 }, new[] { x1, y1, z1 }, new[] { x1, y0, z1 } }),
            };
            long pos = raw.Position; foreach (var f in faces) foreach (var c in f.C) foreach (var v in c) w.Write(v);
            long nor = raw.Position; foreach (var f in faces) for (int k = 0; k < 4; k++) foreach (var v in f.N) w.Write(v);
            long idx = raw.Position; for (uint k = 0; k < 6; k++) foreach (var i in new uint[] { 0, 1, 2, 0, 2, 3 }) w.Write(k * 4 + i);
            long edge = raw.Position; foreach (var f in faces) for (int k = 0; k < 4; k++) { foreach (var v in f.C[k]) w.Write(v); foreach (var v in f.C[(k + 1) % 4]) w.Write(v); }
            parts.Add(new { id, name, col, nv = 24, ni = 36, ne = 48, pos, nor, idx, edge });
        }
        w.Flush();
        return (parts.ToArray(), Convert.ToBase64String(raw.ToArray()));
    }

    /// <summary>The reply the program posted under key = id.</summary>
    static JsonElement Reply(Shell s, string key, string id)
    {
        JsonElement r = default;
        Shell.Until(() =>
        {
            foreach (var l in s.Log.Split('\n'))
                if (l.StartsWith("post ") && l.Contains($"\"{key}\":\"{id}\""))
                { r = JsonDocument.Parse(l[5..]).RootElement.Clone(); return true; }
            return false;
        }, "the reply " + id);
        return r;
    }

    static List<JsonElement> Cams(Shell s) => s.Log.Split('\n').Where(l => l.StartsWith("post {\"dtNative3d\":{\"cam\""))
        .Select(l => JsonDocument.Parse(l[5..]).RootElement.GetProperty("dtNative3d").GetProperty("cam").Clone()).ToList();

    [Fact]
    public void The_3D_viewer_draws_orbits_zooms_picks_and_answers_the_page()
    {
        using var s = new Shell();
        s.Open();
        var (parts, bin) = Boxes(("p1", "Plate", "#8899aa", new float[] { 0, 0, 0, 400, 300, 20 }), ("p2", "Post", "#cc8844", new float[] { 50, 50, 20, 110, 110, 400 }));
        s.Post(new { dtNative3d = new { id = "t1", op = "open", meta = new { name = "Test model", parts }, bin = new[] { bin } } });
        Shell.Until(() => Cams(s).Count > 0, "the first frame");
        Thread.Sleep(1500);
        s.X("mousemove", "850", "480", "click", "1");                       // the plate, under the post
        Thread.Sleep(500);
        s.X("mousemove", "400", "600", "mousedown", "1", "mousemove", "450", "620", "mousemove", "500", "640", "mouseup", "1");
        Thread.Sleep(800);
        s.X("mousemove", "600", "400", "click", "4", "click", "4");
        Thread.Sleep(800);
        var cams = Cams(s);
        Assert.True(cams[^1].GetProperty("yaw").GetDouble() < cams[0].GetProperty("yaw").GetDouble() - 0.3, "a drag to the right turns the model");
        Assert.True(cams[^1].GetProperty("dist").GetDouble() < cams[0].GetProperty("dist").GetDouble(), "the wheel zooms in");
        s.Post(new { dtNative3d = new { id = "c1", op = "close" } });
        var r = Reply(s, "dtNative3dBack", "t1").GetProperty("result");
        Assert.Equal("p1", r.GetProperty("sel")[0].GetString());
        Assert.Equal(24, r.GetProperty("stats").GetProperty("triangles").GetInt32());
        Assert.Equal("software", r.GetProperty("stats").GetProperty("driver").GetString());
        Assert.True(r.GetProperty("stats").GetProperty("frames").GetInt32() > 0);
    }

    [Fact]
    public void The_fold_window_unfolds_a_part_and_sends_a_bend_edit()
    {
        using var s = new Shell();
        s.Open();
        var part = new
        {
            mark = "B-101", matName = "S235", desc = "Bracket", t = 2, L = 300, dev = 236.4, ri = 2,
            flat = new { W = 236.4, H = 300, holes = new[] { new { x = 40, y = 60, dia = 10 } } },
            bends = new[] { new { i = 0, x = 80, up = true, label = "B1 90° up", order = 1 }, new { i = 1, x = 160, up = false, label = "B2 90° down", order = 2 } },
            seq = new { steps = new object[] { new { b = -1, flat = true, label = "Flat blank" }, new { b = 0, label = "Bend B1" }, new { b = 1, label = "Bend B2" } }, cur = 1 },
            edit = new
            {
                on = true, rev = 1, ri = 2,
                figs = new { blank = "236.4 × 300", K = "0.33", bends = new[] { new { ba = "3.6" }, new { ba = "3.6" } } },
                bends = new[] { new { i = 0, ang = 90, up = true }, new { i = 1, ang = 90, up = false } },
            },
        };
        s.Post(new { dtNativeFold = new { op = "open", part }, rq = "f1" });
        Thread.Sleep(3000);
        s.X("mousemove", "913", "271", "click", "1", "key", "ctrl+a", "BackSpace", "BackSpace", "BackSpace", "type", "120");
        s.X("key", "Return");
        Shell.Until(() => s.Log.Contains("DT_NATFOLD2.fromNative({\"op\":\"ang\",\"i\":0,\"a\":120,\"seq\":1})"), "the bend edit sent to the page");
        // A refused angle sends nothing.
        s.X("mousemove", "913", "321", "click", "1", "key", "ctrl+a", "BackSpace", "BackSpace", "BackSpace", "type", "180");
        s.X("key", "Return");
        Thread.Sleep(800);
        Assert.DoesNotContain("\"i\":1,\"a\":180", s.Log);
        s.Post(new { dtNativeFold = new { op = "close" }, rq = "f2" });
        var r = Reply(s, "dtNativeFoldBack", "f1").GetProperty("result");
        Assert.Equal(2, r.GetProperty("stats").GetProperty("bends").GetInt32());
        Assert.Equal(3, r.GetProperty("stats").GetProperty("steps").GetInt32());
    }

    [Fact]
    public void The_nest_window_shows_the_sheets_and_reports_them()
    {
        using var s = new Shell();
        s.Open();
        static object P(string mark, int k, int w, int l, int x, int y) => new { mark, id = mark, qty = 2, k, w, l, x, y };
        s.Post(new { dtNativeNest = new { op = "begin", id = "N1", name = "Job 42 nest", totals = new { sheets = 2, pieces = 4, util = 61.5 } }, rq = "n1" });
        s.Post(new { dtNativeNest = new { op = "sheet", id = "N1", w = 1500, l = 3000, util = 0.81, parts = new[] { P("A1", 1, 800, 400, 10, 10), P("A1", 2, 800, 400, 10, 420), P("B2", 1, 600, 900, 820, 10) } }, rq = "n2" });
        s.Post(new { dtNativeNest = new { op = "sheet", id = "N1", w = 1500, l = 3000, util = 0.42, parts = new[] { P("C3", 1, 700, 700, 10, 10) } }, rq = "n3" });
        Assert.Equal(1, Reply(s, "dtNativeNestBack", "n3").GetProperty("result").GetProperty("parts").GetInt32());
        s.Post(new { dtNativeNest = new { op = "show", id = "N1" }, rq = "n4" });
        Thread.Sleep(3000);
        s.X("mousemove", "1173", "55", "click", "1");                      // Done
        var r = Reply(s, "dtNativeNestBack", "n4").GetProperty("result");
        Assert.Equal(2, r.GetProperty("stats").GetProperty("sheets").GetInt32());
        Assert.Equal(4, r.GetProperty("stats").GetProperty("parts").GetInt32());
    }

    [Fact]
    public void The_tube_window_selects_a_cut_and_sends_its_edit()
    {
        using var s = new Shell();
        s.Open();
        var (parts, bin) = Boxes(("tube", "Tube", "#9aa4ad", new float[] { 0, 0, 0, 1200, 60, 60 }), ("mk-h1", "Hole 1", "#333333", new float[] { 290, 20, 58, 310, 40, 62 }), ("mk-c1", "End cut", "#d07030", new float[] { 1190, -2, -2, 1202, 62, 62 }));
        s.Post(new
        {
            dtNativeTube = new
            {
                op = "open", id = "T1", name = "Tube T1", meta = new { name = "Tube T1", parts }, bin = new[] { bin },
                part = new { mark = "T1", profile = "SHS 60x60x3", len = 1200, qty = 4 },
                features = new[] { new { id = "h1", kind = "hole", name = "Hole 1", size = "Ø12", at = "300 mm", markers = new[] { "mk-h1" } }, new { id = "c1", kind = "cut", name = "End cut", size = "45°", at = "end", markers = new[] { "mk-c1" } } },
                edit = new { where = "tube", len = 1200, fields = new { c1 = new[] { new { k = "angle", label = "Angle", type = "num", v = 45 } } } },
            },
            rq = "t1"
        });
        Thread.Sleep(2000);
        s.Post(new { dtNativeTube = new { op = "select", pick = "c1" }, rq = "t2" });
        Assert.True(Reply(s, "dtNativeTubeBack", "t2").GetProperty("result").GetProperty("ok").GetBoolean());
        Thread.Sleep(1500);
        s.X("mousemove", "1100", "360", "click", "1", "key", "ctrl+a", "BackSpace", "BackSpace", "BackSpace", "type", "30");
        s.X("key", "Return");
        Shell.Until(() => s.Log.Contains("DT_NATTUBE2.fromNative({\"op\":\"set\",\"f\":\"c1\",\"k\":\"angle\",\"v\":30,\"seq\":1,\"id\":\"T1\"})"), "the cut edit sent to the page");
    }

    [Fact]
    public void The_scaffold_window_shows_a_layout_and_takes_its_changes()
    {
        using var s = new Shell();
        s.Open();
        var std = new List<(string, string, string, float[])>(); var items = new List<object>();
        foreach (var x in new[] { 0f, 2500f, 5000f })
            foreach (var y in new[] { 0f, 1000f })
            {
                var id = "std" + (std.Count + 1);
                std.Add((id, "Standard 4.0 m", "#b0b8c0", new[] { x - 24, y - 24, 0, x + 24, y + 24, 4000 }));
                items.Add(new { k = "std", id, o = new[] { x, y, 24 } });
            }
        var (parts, bin) = Boxes(std.ToArray());
        object Scaff(int bays) => new
        {
            name = "North wall", comps = 14, bays, lifts = 2,
            counts = new Dictionary<string, int> { ["Standard 4.0 m"] = 6, ["Ledger 2.5 m"] = 8 },
            sheets = new[] { new { name = "Plan", kind = "plan", items } },
        };
        s.Post(new { dtNativeScaff = new { op = "open", scaff = Scaff(2), meta = new { name = "North wall", parts }, bin = new[] { bin } }, rq = "s1" });
        Thread.Sleep(2000);
        s.Post(new { dtNativeScaff = new { op = "update", scaff = Scaff(3), meta = new { name = "North wall", parts = parts[..4] }, bin = new[] { bin } }, rq = "s2" });
        Assert.True(Reply(s, "dtNativeScaffBack", "s2").GetProperty("result").GetProperty("ok").GetBoolean());
        // The parts list's changes: a delta over the scene on screen.
        s.Post(new { dtNativeScaff = new { op = "parts", scaff = Scaff(3), meta = new { name = "North wall", parts = parts[..3] }, bin = new[] { bin } }, rq = "s5" });
        Assert.True(Reply(s, "dtNativeScaffBack", "s5").GetProperty("result").GetProperty("ok").GetBoolean());
        s.Post(new { dtNativeScaff = new { op = "update", scaff = new { name = "x" } }, rq = "s3" });
        Assert.Contains("couldn't be read", Reply(s, "dtNativeScaffBack", "s3").GetProperty("error").GetString());
        s.Post(new { dtNativeScaff = new { op = "close" }, rq = "s4" });
        var r = Reply(s, "dtNativeScaffBack", "s1").GetProperty("result");
        Assert.Equal(14, r.GetProperty("stats").GetProperty("components").GetInt32());
        Assert.Equal(48, r.GetProperty("stats").GetProperty("triangles").GetInt32());      // the four standards of the update
    }

    [Fact]
    public void The_D3_screen_opens_a_design_edits_a_part_and_undoes_it()
    {
        using var s = new Shell();
        s.Open();
        var design = JsonSerializer.Serialize(new
        {
            id = "d1", name = "Gate frame", mode = "simple", bodies = new object[]
            {
                new { id = "b1", kind = "plate", name = "Base plate", qty = 1, mat = "mild", pos = new[] { 0, 0, 0 }, w = 600, l = 400, t = 12 },
                new { id = "b2", kind = "section", name = "Post", qty = 2, mat = "mild", pos = new[] { 0, 0, 12 }, fam = "SHS", sec = "75x75x4", len = 1200 },
            }
        });
        object D3(string rq, object o) => new { dtNatWin1743 = new { ch = "d3", o }, rq };
        s.Post(D3("d1", new { op = "open", design, rect = new { x = 0, y = 0, w = 1200, h = 760, vw = 1200, vh = 760 } }));
        Assert.True(Reply(s, "dtNatWin1743Back", "d1").GetProperty("result").GetProperty("ok").GetBoolean());
        Thread.Sleep(2000);
        s.X("mousemove", "155", "309", "click", "1");                           // "Base plate" in the part list
        Shell.Until(() => s.Log.Contains("DT_NAT3D1744.pick([\"b1\"])"), "the pick told to the page");
        Thread.Sleep(800);
        s.X("mousemove", "960", "547", "click", "1", "key", "ctrl+a", "BackSpace", "BackSpace", "type", "3");   // its quantity
        s.X("key", "Return");
        Shell.Until(() => s.Log.Contains("\"name\":\"Base plate\",\"qty\":3"), "the edited design sent to the page");
        Thread.Sleep(800);
        s.X("mousemove", "405", "85", "click", "1");                            // undo
        Shell.Until(() => s.Log.Split('\n').Last(l => l.Contains("DT_NAT3D1744.change")).Contains("\"qty\":1,"), "the undone design");
        s.Post(D3("d2", new { op = "rect", rect = new { x = 100, y = 50, w = 900, h = 600, vw = 1200, vh = 760 } }));
        s.Post(D3("d3", new { op = "timings" }));
        var tm = Reply(s, "dtNatWin1743Back", "d3").GetProperty("result");
        Assert.Equal("software", tm.GetProperty("driver").GetString());
        Assert.True(tm.GetProperty("open").GetDouble() > 0);
        s.Post(D3("d4", new { op = "close" }));
        Assert.True(Reply(s, "dtNatWin1743Back", "d4").GetProperty("result").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void The_CAD_window_draws_snaps_offsets_fillets_and_sends_the_drawing_back()
    {
        using var s = new Shell();
        s.Open();
        s.Post(new { dtNativeCad = new { op = "begin", id = "D1", name = "Bracket.dxf", edit = true, cur = 0,
            layers = new[] { new { id = "0", name = "0", color = "#ffffff", on = true }, new { id = "CUT", name = "CUT", color = "#ff5050", on = true } } }, rq = "c1" });
        s.Post(new { dtNativeCad = new { op = "chunk", id = "D1", ents = new object[]
        {
            new { id = 1, t = 1, v = new[] { 0, 0, 200, 0 }, l = 0 }, new { id = 2, t = 1, v = new[] { 200, 0, 200, 100 }, l = 0 },
            new { id = 3, t = 2, v = new[] { 100, 50, 20 }, l = 1 }, new { id = 4, t = 4, v = new[] { 0, 0, 0, 0, 100, 0, 200, 100, 0 }, l = 0 },
            new { id = 5, t = 5, v = new[] { 10, 110, 8, 0, 1 }, l = 0, s = "BRACKET" },
        } }, rq = "c2" });
        s.Post(new { dtNativeCad = new { op = "show", id = "D1" }, rq = "c3" });
        Shell.Until(() => s.Log.Contains("\"op\":\"hello\""), "the window");
        Thread.Sleep(1500);
        // The drawing fills the view: world (0,0) is at (124,637) and (200,100) at (918,241).
        void Do(params string[] a) { s.X(a); Thread.Sleep(700); }
        Do("mousemove", "273", "55", "click", "1");                         // Line
        Do("mousemove", "127", "634", "click", "1");                        // near (0,0): snaps to the end
        Do("mousemove", "520", "400", "click", "1");
        Do("key", "Escape");
        Shell.Until(() => s.Log.Contains("\"what\":\"line\",\"add\":[{\"id\":6,\"t\":1,\"v\":[0,0,"), "the line from the snapped end");
        Do("mousemove", "992", "134", "click", "1");                        // layer CUT off
        Do("mousemove", "889", "55", "click", "1");                         // Offset: asks the distance
        Do("type", "20"); Do("key", "Return");
        Do("mousemove", "500", "637", "click", "1"); Do("mousemove", "500", "600", "click", "1");
        Shell.Until(() => s.Log.Contains("\"what\":\"offset\",\"add\":[{\"id\":7,\"t\":1,\"v\":[0,20,200,20]"), "the offset 20 above");
        Do("mousemove", "942", "55", "click", "1");                         // Fillet: asks the radius
        Do("key", "ctrl+a", "type", "30"); Do("key", "Return");
        Do("mousemove", "700", "637", "click", "1"); Do("mousemove", "918", "500", "click", "1");
        Shell.Until(() => s.Log.Contains("\"what\":\"fillet\",\"add\":[{\"id\":8,\"t\":3,\"v\":[170,30,30,270,0]"), "the fillet arc");
        Assert.Contains("\"mod\":[{\"id\":1,\"t\":1,\"v\":[0,0,170,0],\"l\":0},{\"id\":2,\"t\":1,\"v\":[200,100,200,30],\"l\":0}]", s.Log);
        // DrivenCAD's own edit comes back through did.
        s.Post(new { dtNativeCad = new { op = "did", id = "D1", add = new[] { new { id = 9, t = 2, v = new[] { 50, 50, 10 }, l = 0 } } }, rq = "c4" });
        Assert.True(Reply(s, "dtNativeCadBack", "c4").GetProperty("result").GetProperty("ok").GetBoolean());
        Do("mousemove", "1200", "55", "click", "1");                        // the toolbar's overflow
        Do("mousemove", "1164", "135", "click", "1");                       // Done
        var r = Reply(s, "dtNativeCadBack", "c3").GetProperty("result");
        Assert.Equal(9, r.GetProperty("stats").GetProperty("objects").GetInt32());   // 5 + line, offset, arc + DrivenCAD's circle
        Assert.Equal(100, r.GetProperty("view").GetProperty("x").GetDouble());
        Assert.Equal(59, r.GetProperty("view").GetProperty("y").GetDouble());
    }

    [Fact]
    public void The_CAD_window_snaps_to_a_texts_insertion_and_counts_the_objects_of_a_drawing_swapped_in()
    {
        using var s = new Shell();
        s.Open();
        object Head(string op) => new { op, id = "D1", name = "Plate.dxf", edit = true, cur = 0, layers = new[] { new { id = "0", name = "0", color = "#ffffff", on = true } } };
        object Line(int id, int y) => new { id, t = 1, v = new[] { 0, y, 200, y }, l = 0 };
        s.Post(new { dtNativeCad = Head("begin"), rq = "c1" });
        s.Post(new { dtNativeCad = new { op = "chunk", id = "D1", ents = new object[] { Line(1, 0), Line(2, 100), new { id = 3, t = 5, v = new[] { 10, 110, 8, 0, 1 }, l = 0, s = "PLATE" } } }, rq = "c2" });
        s.Post(new { dtNativeCad = new { op = "show", id = "D1" }, rq = "c3" });
        Shell.Until(() => s.Log.Contains("\"op\":\"hello\""), "the window");
        Thread.Sleep(1500);
        // A line from near the text's insertion point starts on it.
        s.X("mousemove", "273", "55", "click", "1"); Thread.Sleep(700);
        s.X("mousemove", "166", "203", "click", "1"); Thread.Sleep(700);
        s.X("mousemove", "520", "400", "click", "1"); Thread.Sleep(700);
        s.X("key", "Escape");
        Shell.Until(() => s.Log.Contains("\"what\":\"line\",\"add\":[{\"id\":4,\"t\":1,\"v\":[10,110,"), "the line from the text's insertion point");
        // A new version of the drawing, built aside and then swapped into the open window.
        s.Post(new { dtNativeCad = Head("update"), rq = "c4" });
        s.Post(new { dtNativeCad = new { op = "chunk", id = "D1", ents = new[] { Line(1, 0), Line(2, 50), Line(3, 100) } }, rq = "c5" });
        s.Post(new { dtNativeCad = new { op = "swap", id = "D1", win = "D1" }, rq = "c6" });
        Assert.True(Reply(s, "dtNativeCadBack", "c6").GetProperty("result").GetProperty("ok").GetBoolean());
        Thread.Sleep(1500);
        s.X("mousemove", "1200", "55", "click", "1"); Thread.Sleep(700);     // the toolbar's overflow
        s.X("mousemove", "1164", "135", "click", "1");                      // Done
        var r = Reply(s, "dtNativeCadBack", "c3").GetProperty("result");
        Assert.Equal(3, r.GetProperty("stats").GetProperty("objects").GetInt32());
    }

    [Fact]
    public void The_DrivenCAD_screen_draws_snaps_offsets_fillets_and_sends_the_drawing_back()
    {
        using var s = new Shell();
        s.Open();
        var d = JsonSerializer.Serialize(new
        {
            id = "D1", name = "Bracket.dxf", cur = "0",
            layers = new[] { new { id = "0", n = "0", c = "#ffffff" }, new { id = "CUT", n = "CUT", c = "#ff5050" } },
            ents = new object[]
            {
                new { id = "w1", t = "line", a = new[] { 0, 0 }, b = new[] { 200, 0 }, L = "0" }, new { id = "w2", t = "line", a = new[] { 200, 0 }, b = new[] { 200, 100 }, L = "0" },
                new { id = "w3", t = "circle", c = new[] { 100, 50 }, r = 20, L = "CUT" }, new { id = "w4", t = "arc", c = new[] { 0, 50 }, r = 30, a0 = 90, a1 = 270, L = "0" },
                new { id = "w5", t = "pline", pts = new[] { new[] { 20, 80 }, new[] { 60, 80 }, new[] { 60, 100 } }, L = "0" },
                new { id = "w6", t = "text", p = new[] { 10, 110 }, h = 8, s = "BRACKET", L = "0" },
            }
        });
        s.Post(new { dtNatWin1743 = new { ch = "cad", o = new { op = "open", d, opts = "{}" } }, rq = "k1" });
        Thread.Sleep(3000);
        // The drawing fills the view: world (0,0) is at (246,565) and (200,100) at (893,242).
        void Do(params string[] a) { s.X(a); Thread.Sleep(700); }
        Do("mousemove", "252", "84", "click", "1");                                          // Line
        Do("mousemove", "249", "562", "click", "1"); Do("mousemove", "500", "400", "click", "1");   // snaps: the end (0,0), the circle's quadrant
        Do("key", "Escape");
        Do("mousemove", "1007", "174", "click", "1");                                        // layer CUT off
        Do("mousemove", "602", "84", "click", "1"); Do("type", "20"); Do("key", "Return");   // Offset 20
        Do("mousemove", "600", "565", "click", "1"); Do("mousemove", "600", "530", "click", "1");
        Do("key", "Escape");
        Do("mousemove", "651", "84", "click", "1"); Do("type", "30"); Do("key", "Return");   // Fillet 30
        Do("mousemove", "800", "565", "click", "1"); Do("mousemove", "893", "400", "click", "1");
        Shell.Until(() => s.Log.Contains("DT_NATCAD1744.fromNative({op:'save'"), "the edits saved to the page");
        Do("mousemove", "1188", "84", "click", "1");                                         // Done
        var r = JsonDocument.Parse(Reply(s, "dtNatWin1743Back", "k1").GetProperty("result").GetProperty("d").GetString()!).RootElement;
        var ents = r.GetProperty("ents").EnumerateArray().Select(e => e.GetRawText()).ToList();
        Assert.Contains(ents, e => e.Contains("\"t\":\"line\",\"a\":[0,0],\"b\":[80,50]"));
        Assert.Contains(ents, e => e.Contains("\"t\":\"line\",\"a\":[0,20],\"b\":[200,20]"));
        Assert.Contains(ents, e => e.Contains("\"t\":\"arc\",\"c\":[170,30],\"r\":30,\"a0\":270,\"a1\":0"));
        Assert.Contains(ents, e => e.Contains("\"a\":[0,0],\"b\":[170,0]"));                     // both lines trimmed to the arc
        Assert.Contains(ents, e => e.Contains("\"a\":[200,30],\"b\":[200,100]"));
        Assert.False(r.GetProperty("layers")[1].GetProperty("on").GetBoolean());
    }

    [Fact]
    public void The_fold_designer_opens_a_part_and_edits_a_bend()
    {
        using var s = new Shell();
        s.Open();
        var job = JsonSerializer.Serialize(new
        {
            name = "Job 42", parts = new object[]
            {
                new { mark = "B-101", mat = "mild", thk = 2, grade = "250", len = 300, qty = 4, ri = 2, fl = new[] { 50, 100, 50 }, fa = new[] { 90, 90 }, up = new[] { true, true } },
                new { mark = "Z-7", mat = "alu", thk = 1.6, len = 1200, qty = 2, ri = 1.6, fl = new[] { 30, 60, 30 }, fa = new[] { 90, 90 }, up = new[] { true, false } },
            }
        });
        s.Post(new { dtNatWin1743 = new { ch = "fold", o = new { op = "open", state = job, name = "Job 42 folds", flags = "{}", light = true } }, rq = "f1" });
        Thread.Sleep(4000);
        // The SECTION pane draws its grid and the profile; the 3D pane's faces are not black.
        Assert.True(double.Parse(PdfScreenTests.Shot(s, "-crop 280x420+318+205 +repage -fill white -opaque #f0f2f5 -fill black +opaque white -format %[fx:1-mean]")) > 0.08);
        Assert.True(double.Parse(PdfScreenTests.Shot(s, "-crop 280x420+318+205 +repage -fuzz 3% -fill white -opaque #0d0d12 -fill black +opaque white -format %[fx:mean]")) > 0.004);
        Assert.True(double.Parse(PdfScreenTests.Shot(s, "-crop 280x420+615+205 +repage -colorspace gray -threshold 25% -format %[fx:1-mean]")) < 0.05);
        s.X("mousemove", "1065", "244", "click", "1", "key", "ctrl+a", "BackSpace", "BackSpace", "BackSpace", "type", "120");   // bend B's angle
        s.X("key", "Return");
        Shell.Until(() => s.Log.Contains("\"fl\":[50,100,50],\"fa\":[120,90],\"up\":[true,true]"), "the bend edit saved to the page");
        s.X("mousemove", "1182", "244", "click", "1");                                           // bend B down
        Shell.Until(() => s.Log.Contains("\"fa\":[120,90],\"up\":[false,true]"), "the bend's direction saved to the page");
        Thread.Sleep(800);
        s.X("mousemove", "1190", "90", "click", "1");                                            // Done
        var r = Reply(s, "dtNatWin1743Back", "f1").GetProperty("result");
        Assert.Equal("done", r.GetProperty("act").GetString());
        Assert.Equal(120, r.GetProperty("changes").GetProperty("parts")[0].GetProperty("fa")[0].GetDouble());
    }

    [Fact]
    public void The_nest_designer_nests_a_jobs_plates_and_saves_an_edit()
    {
        using var s = new Shell();
        s.Open();
        var job = JsonSerializer.Serialize(new
        {
            name = "Job 42", stock = new { w = 3000, l = 1500 }, gap = 10, plates = new object[]
            {
                new { mark = "B1", desc = "Base", qty = 4, mat = "mild", grade = "250", thk = 10, w = 800, l = 600, holes = new[] { new[] { 100, 100, 18 } } },
                new { mark = "G2", desc = "Gusset", qty = 6, mat = "mild", grade = "250", thk = 10, w = 300, l = 300, holes = Array.Empty<int[]>() },
            }
        });
        s.Post(new { dtNatWin1743 = new { ch = "nest", o = new { op = "open", state = job, name = "Job 42 nest", sel = 0 } }, rq = "n1" });
        Thread.Sleep(4000);
        s.X("mousemove", "1060", "218", "click", "1", "key", "ctrl+a", "BackSpace", "BackSpace", "type", "8");   // B1's quantity
        s.X("key", "Return");
        Shell.Until(() => s.Log.Contains("DT_NATNEST1742.fromNative({\"op\":\"save\",\"changes\":{\"n\":1,\"plates\":[{\"mark\":\"B1\",\"desc\":\"Base\",\"qty\":8"), "the edit saved to the page");
        Thread.Sleep(800);
        s.X("mousemove", "1205", "89", "click", "1");                           // Done
        var r = Reply(s, "dtNatWin1743Back", "n1").GetProperty("result");
        Assert.Equal(0, r.GetProperty("sel").GetInt32());
    }

    [Fact]
    public void The_tube_designer_edits_a_parts_length_and_answers_the_page()
    {
        using var s = new Shell();
        s.Open();
        var job = JsonSerializer.Serialize(new
        {
            name = "Frame tubes", stock = 6000, parts = new object[]
            {
                new { id = "t1", mark = "T1", profile = "SHS 75x75x4", len = 2400, qty = 3, cuts = new[] { new { end = "a", angle = 45 } }, holes = Array.Empty<object>() },
                new { id = "t2", mark = "T2", profile = "RHS 100x50x3", len = 1500, qty = 2, cuts = Array.Empty<object>(), holes = Array.Empty<object>() },
            }
        });
        s.Post(new { dtNatWin1743 = new { ch = "tube", o = new { op = "open", state = job, name = "Frame tubes", sel = 0 } }, rq = "u1" });
        Thread.Sleep(4000);
        s.X("mousemove", "1100", "296", "click", "1", "key", "ctrl+a", "BackSpace", "BackSpace", "BackSpace", "BackSpace", "type", "3000");   // T1's length
        s.X("key", "Return");
        Shell.Until(() => s.Log.Contains("DT_NATTUBE1743.fromNative({\"op\":\"save\",\"changes\":{\"n\":1,\"parts\":[{\"id\":\"t1\",\"mark\":\"T1\",\"profile\":\"SHS 75x75x4\",\"len\":3000"), "the edit saved to the page");
        Thread.Sleep(800);
        s.X("mousemove", "1204", "89", "click", "1");                           // Done
        Assert.Equal(0, Reply(s, "dtNatWin1743Back", "u1").GetProperty("result").GetProperty("sel").GetInt32());
    }
}
