/*
 * The native CAD window's drawing area: draws a NativeCadDrawing (lines, circles, arcs, polylines
 * and text, by layer) in a pannable, zoomable view, and runs the window's tools over it — pick,
 * measure, line, polyline, arcs, circle, rectangle, text, move, copy, trim, extend, offset and
 * fillet — with object snap (NativeCadGeo.FindSnap) and ortho/polar (NativeCadGeo.Constrain).
 * Every edit is made on the canvas's own copy at once (so it can be undone here) and sent to
 * DrivenCAD's page through Send as { op: "edit", add, del, mod }; the page's own edits come back
 * through Did, its previews through Preview.
 * With Rules set (generation 2, Cad1745Model) the canvas only shows: the rules' view (Vx, Vy, S in
 * document pixels, Kpx device pixels each), the pointer, wheel and typed characters go to the rules,
 * and the rules paint their overlay over the drawing.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json.Nodes;
using G = DesktopWin.NativeCadGeo;

namespace DesktopWin;

public sealed class NativeCadCanvas : Control
{
    public enum Tool { Select, Pan, Measure, Line, Pline, Arc, ArcC, Circle, Rect, Text, Move, Copy, Trim, Extend, Offset, Fillet }

    /// <summary>DrivenCAD's further commands (the window's More menu): the name shown, the command run.</summary>
    public static readonly Dictionary<string, string> Scripts = new()
    {
        ["Mirror"] = "mirror", ["Rotate"] = "rotate", ["Scale"] = "scale", ["Chamfer"] = "chamfer", ["Array"] = "array", ["New layer"] = "layer",
    };

    NativeCadDrawing d;
    public double Vx, Vy, S = 1;
    public bool Ortho, Polar, Osnap = true;
    public bool[] LayerOn;
    public readonly List<double[]> Measures = new();
    public readonly List<int> SelIds = new();
    public Action<JsonObject>? Send;
    public Func<string, string, string?>? AskText;
    public Action<JsonObject>? OnView;
    public event Action? Changed, Painted;
    public double LastFrameMs, LastFullMs;
    public double[]? PointerWorld;
    public string MeasureText { get; private set; } = "";
    public string Line1 { get; private set; } = "";
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;

    Tool tool = Tool.Select;
    readonly List<double[]> pts = new();
    readonly List<int> picks = new();
    readonly List<double[]> pickAt = new();
    readonly Stack<List<NCEnt>> undo = new(), redo = new();
    List<NCEnt> preview = new();
    NCSnapHit snap;
    double offD = 10, filR = 0;
    Point? panFrom; double panVx, panVy;
    bool viewSet;

    public NativeCadCanvas(NativeCadDrawing d)
    {
        this.d = d;
        LayerOn = d.Layers.Select(l => l.On).ToArray();
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = d.Dark ? Color.FromArgb(33, 40, 48) : Color.White;
        TabStop = true;
    }

    public NativeCadDrawing Drawing => d;

    // ---- generation 2: the rules drive the canvas ----

    internal INCRules1745? Rules;
    /// <summary>Device pixels per document pixel.</summary>
    public double Kpx => this.ScreenDpi() / 96.0;
    double Sd => Rules != null ? S * Kpx : S;
    public void ToScreen(double x, double y, out double ox, out double oy) { var p = ToScreen(x, y); ox = p.X; oy = p.Y; }
    /// <summary>The rules moved the view or republished the drawing.</summary>
    public void RulesRedraw() { viewSet = true; LayerOn = d.Layers.Select(l => l.On).ToArray(); Invalidate(); }

    bool RulesMouse(string op, MouseEventArgs e)
    {
        if (Rules == null) return false;
        Rules.Pointer(op, e.X / Kpx, e.Y / Kpx);
        return true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e) { base.OnKeyPress(e); if (Rules != null) { Rules.Char(e.KeyChar); e.Handled = true; } }
    List<NCEnt> Ents => d.Ents;
    Color Fg => d.Dark ? Color.White : Color.Black;

    // ---- the view ----

    double[] World(double x, double y) => NativeCadMath.ToWorld(x, y, Vx, Vy, S, Width, Height);
    public PointF ToScreen(double x, double y) { var p = NativeCadMath.ToScreen(x, y, Vx, Vy, Sd, Width, Height); return new PointF((float)p[0], (float)p[1]); }

    public void ZoomExtents()
    {
        var shown = Ents.Where(Shown).ToList();
        foreach (var e in shown) G.Box(e);
        var v = shown.Count == 0 ? NativeCadMath.Extents(0, 0, 0, 0, 1, Width, Height)
            : NativeCadMath.Extents(shown.Min(e => e.X0), shown.Min(e => e.Y0), shown.Max(e => e.X1), shown.Max(e => e.Y1), 0, Math.Max(1, Width), Math.Max(1, Height));
        Vx = v[0]; Vy = v[1]; S = v[2]; viewSet = true;
        ViewChanged();
    }

    void ViewChanged()
    {
        Invalidate();
        OnView?.Invoke(new JsonObject { ["x"] = Vx, ["y"] = Vy, ["s"] = S });
    }

    bool Shown(NCEnt e) => e.L < 0 || e.L >= LayerOn.Length || LayerOn[e.L];

    public void SetLayer(int ix, bool on)
    {
        if (ix < 0 || ix >= LayerOn.Length) return;
        LayerOn[ix] = on;
        SelIds.RemoveAll(id => Ents.FirstOrDefault(e => e.Ent == id) is { } e && !Shown(e));
        Invalidate(); Changed?.Invoke();
    }

    // ---- tools ----

    public void SetMode(Tool t)
    {
        tool = t; pts.Clear(); picks.Clear(); pickAt.Clear();
        if (t == Tool.Offset && AskText?.Invoke("Offset distance (mm)", offD.ToString(CultureInfo.InvariantCulture)) is { } od
            && double.TryParse(od, NumberStyles.Float, CultureInfo.InvariantCulture, out var odv) && odv > 0) offD = odv;
        if (t == Tool.Fillet && AskText?.Invoke("Fillet radius (mm)", filR.ToString(CultureInfo.InvariantCulture)) is { } fr
            && double.TryParse(fr, NumberStyles.Float, CultureInfo.InvariantCulture, out var frv) && frv >= 0) filR = frv;
        Prompt(); Invalidate(); Changed?.Invoke();
    }

    void Prompt()
    {
        Line1 = tool switch
        {
            Tool.Select => "Click to pick (Ctrl adds); Delete erases what is picked",
            Tool.Pan => "Drag to pan",
            Tool.Measure => pts.Count == 0 ? "Measure: the first point" : "Measure: the second point",
            Tool.Line => pts.Count == 0 ? "Line: the first point" : "Line: the next point (Enter or Escape ends)",
            Tool.Pline => pts.Count == 0 ? "Polyline: the first point" : "Polyline: the next point (Enter ends)",
            Tool.Arc => new[] { "Arc: the start point", "Arc: a point on the arc", "Arc: the end point" }[Math.Min(2, pts.Count)],
            Tool.ArcC => new[] { "Arc: the centre", "Arc: the start point", "Arc: the end point" }[Math.Min(2, pts.Count)],
            Tool.Circle => pts.Count == 0 ? "Circle: the centre" : "Circle: a point on it",
            Tool.Rect => pts.Count == 0 ? "Rectangle: the first corner" : "Rectangle: the opposite corner",
            Tool.Text => "Text: where it starts",
            Tool.Move or Tool.Copy => SelIds.Count == 0 ? tool + ": pick what to " + tool.ToString().ToLowerInvariant() : pts.Count == 0 ? tool + ": the base point" : tool + ": where it goes",
            Tool.Trim => "Trim: click the piece to cut off",
            Tool.Extend => "Extend: click near the end to extend",
            Tool.Offset => picks.Count == 0 ? $"Offset {G.Fmt(offD)} mm: pick the object" : "Offset: click the side",
            Tool.Fillet => picks.Count == 0 ? $"Fillet R{G.Fmt(filR)}: pick the first line" : "Fillet: pick the second line",
            _ => ""
        };
    }

    /// <summary>The pointer in the drawing: snapped when Osnap finds a point, then held to ortho/polar from the last point.</summary>
    double[] Point3(Point p)
    {
        var w = World(p.X, p.Y);
        double tol = 10 / S;
        bool hasBase = pts.Count > 0; double bx = hasBase ? pts[^1][0] : 0, by = hasBase ? pts[^1][1] : 0;
        snap = default;
        if (Osnap && tool != Tool.Select && tool != Tool.Pan)
        {
            var sp = new List<double>(); var pe = new List<int>();
            for (int i = 0; i < Ents.Count; i++)
            {
                var e = Ents[i]; if (!Shown(e)) continue;
                foreach (var s in G.Segs(e))
                {
                    if (s.T == 0) { sp.AddRange(new[] { s.Ax, s.Ay, 0, e.L, s.Bx, s.By, 0, e.L, (s.Ax + s.Bx) / 2, (s.Ay + s.By) / 2, 1, e.L }); pe.AddRange(new[] { i, i, i }); }
                    else { sp.AddRange(new[] { s.Cx, s.Cy, 2, e.L }); pe.Add(i); }
                }
            }
            snap = G.FindSnap(w[0], w[1], tol, Ents, sp.ToArray(), sp.Count, pe.ToArray(), null, LayerOn, Enumerable.Repeat(true, 8).ToArray(), hasBase, bx, by);
            if (snap.Ok) return new[] { snap.X, snap.Y };
        }
        return G.Constrain(w[0], w[1], hasBase, bx, by, false, Ortho, Polar, 15, false, 1);
    }

    int PickAt(Point p)
    {
        var w = World(p.X, p.Y);
        foreach (var e in Ents) G.Box(e);
        int i = G.Pick(Ents, w[0], w[1], 8 / S, LayerOn);
        return i < 0 ? -1 : Ents[i].Ent;
    }

    NCEnt? ById(int id) => Ents.FirstOrDefault(e => e.Ent == id);
    int NextId() => Ents.Count == 0 ? 1 : Ents.Max(e => e.Ent) + 1;
    NCEnt New(int t, double[] v, bool closed = false, string s = "") => new() { Ent = -1, T = t, V = v, L = d.Cur, Closed = closed, S = s };

    /// <summary>An edit made here: applied at once (undoable) and sent to DrivenCAD.</summary>
    void Edit(IEnumerable<NCEnt> add, IEnumerable<int> del, IEnumerable<NCEnt> mod, string what)
    {
        undo.Push(Ents.Select(Clone).ToList()); redo.Clear();
        var a = add.ToList(); var dl = del.ToList(); var m = mod.ToList();
        int next = NextId();
        foreach (var e in a) if (e.Ent < 0) e.Ent = next++;
        Apply(a, dl, m);
        Send?.Invoke(new JsonObject
        {
            ["op"] = "edit", ["what"] = what,
            ["add"] = new JsonArray(a.Select(e => (JsonNode)NativeCadDrawing.Json(e)).ToArray()),
            ["del"] = new JsonArray(dl.Select(x => (JsonNode)x).ToArray()),
            ["mod"] = new JsonArray(m.Select(e => (JsonNode)NativeCadDrawing.Json(e)).ToArray()),
        });
    }

    void Apply(List<NCEnt> add, List<int> del, List<NCEnt> mod)
    {
        Ents.RemoveAll(e => del.Contains(e.Ent) || add.Any(n => n.Ent == e.Ent));
        foreach (var e in mod) { int i = Ents.FindIndex(x => x.Ent == e.Ent); if (i >= 0) Ents[i] = e; else Ents.Add(e); }
        Ents.AddRange(add);
        foreach (var e in Ents) G.Box(e);
        SelIds.RemoveAll(id => ById(id) == null);
        Invalidate(); Changed?.Invoke();
    }

    static NCEnt Clone(NCEnt e) => new() { Ent = e.Ent, T = e.T, V = (double[])e.V.Clone(), L = e.L, S = e.S, Just = e.Just, Closed = e.Closed };

    public void Erase()
    {
        if (SelIds.Count == 0) return;
        Edit(Array.Empty<NCEnt>(), SelIds.ToList(), Array.Empty<NCEnt>(), "erase");
    }

    public void Undo()
    {
        if (undo.Count == 0) return;
        redo.Push(Ents.Select(Clone).ToList());
        Restore(undo.Pop());
        Send?.Invoke(new JsonObject { ["op"] = "undo" });
    }

    public void Redo()
    {
        if (redo.Count == 0) return;
        undo.Push(Ents.Select(Clone).ToList());
        Restore(redo.Pop());
        Send?.Invoke(new JsonObject { ["op"] = "redo" });
    }

    void Restore(List<NCEnt> s) { Ents.Clear(); Ents.AddRange(s); SelIds.RemoveAll(id => ById(id) == null); Invalidate(); Changed?.Invoke(); }

    public void ClearMeasures() { Measures.Clear(); MeasureText = ""; Invalidate(); Changed?.Invoke(); }

    public void StartScript(string name, string? arg)
    {
        var cmd = Scripts.TryGetValue(name, out var c) ? c : name;
        Send?.Invoke(new JsonObject { ["op"] = "run", ["cmd"] = cmd, ["arg"] = arg, ["sel"] = new JsonArray(SelIds.Select(x => (JsonNode)x).ToArray()) });
        Line1 = name + ": carried out by DrivenCAD";
        Changed?.Invoke();
    }

    /// <summary>Edits DrivenCAD made: { add, del, mod } in the entity model, taken as they are.</summary>
    public void Did(JsonNode? o)
    {
        if (o == null) return;
        Apply((o["add"] as JsonArray ?? new JsonArray()).Select(NativeCadDrawing.Ent).ToList(),
            (o["del"] as JsonArray ?? new JsonArray()).Select(x => (int)(N3J.Num(x) ?? -1)).ToList(),
            (o["mod"] as JsonArray ?? new JsonArray()).Select(NativeCadDrawing.Ent).ToList());
    }

    public void Preview(JsonNode? o)
    {
        preview = (o?["ents"] as JsonArray ?? new JsonArray()).Select(NativeCadDrawing.Ent).ToList();
        Invalidate();
    }

    public void Replace(NativeCadDrawing n)
    {
        d = n;
        LayerOn = d.Layers.Select((l, i) => i < LayerOn.Length ? LayerOn[i] : l.On).ToArray();
        undo.Clear(); redo.Clear(); SelIds.RemoveAll(id => ById(id) == null);
        foreach (var e in Ents) G.Box(e);
        Invalidate(); Changed?.Invoke();
    }

    public bool EnterKey()
    {
        if (tool == Tool.Pline && pts.Count >= 2) { Edit(new[] { New(4, pts.SelectMany(p => new[] { p[0], p[1], 0 }).ToArray()) }, Array.Empty<int>(), Array.Empty<NCEnt>(), "pline"); pts.Clear(); Prompt(); return true; }
        if (tool == Tool.Line && pts.Count > 0) { pts.Clear(); Prompt(); Invalidate(); return true; }
        return false;
    }

    public void Escape()
    {
        if (pts.Count > 0 || picks.Count > 0) { pts.Clear(); picks.Clear(); pickAt.Clear(); }
        else if (SelIds.Count > 0) SelIds.Clear();
        else if (tool != Tool.Select) tool = Tool.Select;
        Prompt(); Invalidate(); Changed?.Invoke();
    }

    // ---- the pointer ----

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (RulesMouse(e.Button == MouseButtons.Middle ? (e.Clicks > 1 ? "mdbl" : "mdown") : e.Button == MouseButtons.Right ? "right" : e.Clicks > 1 ? "dbl" : "down", e)) return;
        if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && tool == Tool.Pan)) { panFrom = e.Location; panVx = Vx; panVy = Vy; return; }
        if (e.Button != MouseButtons.Left) return;
        Click(e.Location);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (RulesMouse(e.Button == MouseButtons.Left ? "drag" : e.Button == MouseButtons.Middle ? "mdrag" : "move", e)) return;
        if (panFrom is { } f) { Vx = panVx - (e.X - f.X) / S; Vy = panVy + (e.Y - f.Y) / S; ViewChanged(); return; }
        PointerWorld = tool == Tool.Select || tool == Tool.Pan ? World(e.X, e.Y) : Point3(e.Location);
        Invalidate(); Painted?.Invoke();
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Rules?.Pointer("leave", 0, 0); }

    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); panFrom = null; if (e.Button != MouseButtons.Right) RulesMouse(e.Button == MouseButtons.Middle ? "mup" : "up", e); }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Rules != null) { Rules.Wheel(e.X / Kpx, e.Y / Kpx, -e.Delta, 0); return; }
        var z = NativeCadMath.ZoomAt(NativeCadMath.WheelFactor(e.Delta), e.X, e.Y, Vx, Vy, S, Width, Height);
        Vx = z[0]; Vy = z[1]; S = z[2];
        ViewChanged();
    }

    void Click(Point at)
    {
        var p = tool is Tool.Select or Tool.Trim or Tool.Extend or Tool.Offset or Tool.Fillet ? World(at.X, at.Y) : Point3(at);
        var none = Array.Empty<NCEnt>(); var noDel = Array.Empty<int>();
        switch (tool)
        {
            case Tool.Select:
            {
                int id = PickAt(at);
                if ((ModifierKeys & Keys.Control) == 0) SelIds.Clear();
                if (id >= 0) { if (SelIds.Contains(id)) SelIds.Remove(id); else SelIds.Add(id); }
                break;
            }
            case Tool.Measure:
                pts.Add(p);
                if (pts.Count == 2)
                {
                    Measures.Add(new[] { pts[0][0], pts[0][1], p[0], p[1] });
                    double dx = p[0] - pts[0][0], dy = p[1] - pts[0][1];
                    MeasureText = $"{G.Fmt(Math.Sqrt(dx * dx + dy * dy))} mm · ΔX {G.Fmt(dx)} · ΔY {G.Fmt(dy)} · {G.Fmt(NativeCadMath.Angle(dx, dy))}°";
                    pts.Clear();
                }
                break;
            case Tool.Line:
                if (pts.Count > 0) Edit(new[] { New(1, new[] { pts[^1][0], pts[^1][1], p[0], p[1] }) }, noDel, none, "line");
                pts.Clear(); pts.Add(p);
                break;
            case Tool.Pline: pts.Add(p); break;
            case Tool.Circle:
                pts.Add(p);
                if (pts.Count == 2) { Edit(new[] { New(2, new[] { pts[0][0], pts[0][1], G.Dist(pts[0][0], pts[0][1], p[0], p[1]) }) }, noDel, none, "circle"); pts.Clear(); }
                break;
            case Tool.Arc:
                pts.Add(p);
                if (pts.Count == 3)
                {
                    var a = G.Arc3(pts[0][0], pts[0][1], pts[1][0], pts[1][1], p[0], p[1]);
                    if (a != null) Edit(new[] { New(3, a) }, noDel, none, "arc");
                    pts.Clear();
                }
                break;
            case Tool.ArcC:
                pts.Add(p);
                if (pts.Count == 3)
                {
                    double cx = pts[0][0], cy = pts[0][1];
                    Edit(new[] { New(3, new[] { cx, cy, G.Dist(cx, cy, pts[1][0], pts[1][1]), G.Ang(cx, cy, pts[1][0], pts[1][1]), G.Ang(cx, cy, p[0], p[1]) }) }, noDel, none, "arc");
                    pts.Clear();
                }
                break;
            case Tool.Rect:
                pts.Add(p);
                if (pts.Count == 2)
                {
                    double x0 = pts[0][0], y0 = pts[0][1], x1 = p[0], y1 = p[1];
                    Edit(new[] { New(4, new[] { x0, y0, 0, x1, y0, 0, x1, y1, 0, x0, y1, 0 }, true) }, noDel, none, "rect");
                    pts.Clear();
                }
                break;
            case Tool.Text:
                if (AskText?.Invoke("Text", "") is { Length: > 0 } t) Edit(new[] { New(5, new[] { p[0], p[1], Math.Max(0.1, 14 / S), 0, 1 }, false, t) }, noDel, none, "text");
                break;
            case Tool.Move:
            case Tool.Copy:
                if (SelIds.Count == 0) { int id = PickAt(at); if (id >= 0) SelIds.Add(id); break; }
                pts.Add(p);
                if (pts.Count == 2)
                {
                    double dx = p[0] - pts[0][0], dy = p[1] - pts[0][1];
                    var moved = SelIds.Select(ById).Where(x => x != null).Select(x => Moved(x!, dx, dy)).ToList();
                    if (tool == Tool.Move) Edit(none, noDel, moved, "move");
                    else { foreach (var m in moved) m.Ent = -1; Edit(moved, noDel, none, "copy"); }
                    pts.Clear(); pts.Add(p);
                    if (tool == Tool.Move) pts.Clear();
                }
                break;
            case Tool.Trim: { if (ById(PickAt(at)) is { T: 1 } e) TrimLine(e, p); break; }
            case Tool.Extend: { if (ById(PickAt(at)) is { T: 1 } e) ExtendLine(e, p); break; }
            case Tool.Offset:
                if (picks.Count == 0) { int id = PickAt(at); if (id >= 0) { picks.Add(id); SelIds.Clear(); SelIds.Add(id); } }
                else
                {
                    var src = ById(picks[0]); picks.Clear(); SelIds.Clear();
                    var o = src == null ? null : NativeCadEdit.Offset(src, offD, p[0], p[1]);
                    if (o != null) { o.L = src!.L; Edit(new[] { o }, noDel, none, "offset"); }
                }
                break;
            case Tool.Fillet:
            {
                int id = PickAt(at);
                if (ById(id) is not { T: 1 }) break;
                picks.Add(id); pickAt.Add(p);
                if (picks.Count == 2 && picks[0] != picks[1])
                {
                    var r = NativeCadEdit.Fillet(ById(picks[0])!, pickAt[0], ById(picks[1])!, pickAt[1], filR);
                    if (r != null) Edit(r.Value.arc == null ? none : new[] { r.Value.arc }, noDel, new[] { r.Value.a, r.Value.b }, "fillet");
                    picks.Clear(); pickAt.Clear();
                }
                else if (picks.Count == 2) { picks.RemoveAt(1); pickAt.RemoveAt(1); }
                break;
            }
        }
        Prompt(); Invalidate(); Changed?.Invoke();
    }

    static NCEnt Moved(NCEnt e, double dx, double dy)
    {
        var n = Clone(e); var v = n.V;
        switch (e.T)
        {
            case 1: v[0] += dx; v[1] += dy; v[2] += dx; v[3] += dy; break;
            case 4: for (int i = 0; i + 1 < v.Length; i += 3) { v[i] += dx; v[i + 1] += dy; } break;
            default: if (v.Length >= 2) { v[0] += dx; v[1] += dy; } break;
        }
        return n;
    }

    /// <summary>Where the other objects cross a line, as fractions along it.</summary>
    List<double> Cuts(NCEnt line, double[] v)
    {
        var seg = new NCSeg { T = 0, Ax = v[0], Ay = v[1], Bx = v[2], By = v[3] };
        var xs = new List<double[]>();
        foreach (var o in Ents) if (o.Ent != line.Ent && Shown(o)) foreach (var s in G.Segs(o)) G.SegX(in seg, in s, xs);
        double dx = v[2] - v[0], dy = v[3] - v[1], l2 = dx * dx + dy * dy;
        return xs.Select(q => ((q[0] - v[0]) * dx + (q[1] - v[1]) * dy) / l2).ToList();
    }

    void TrimLine(NCEnt e, double[] p)
    {
        var v = e.V; double dx = v[2] - v[0], dy = v[3] - v[1];
        double t = ((p[0] - v[0]) * dx + (p[1] - v[1]) * dy) / (dx * dx + dy * dy);
        var cuts = Cuts(e, v).Where(c => c > 1e-9 && c < 1 - 1e-9).ToList();
        double? lo = cuts.Where(c => c < t).Select(c => (double?)c).Max(), hi = cuts.Where(c => c > t).Select(c => (double?)c).Min();
        if (lo == null && hi == null) return;
        var keep = new List<NCEnt>();
        double[] At(double f) => new[] { v[0] + dx * f, v[1] + dy * f };
        if (lo is double l) { var a = At(l); keep.Add(new NCEnt { Ent = e.Ent, T = 1, L = e.L, V = new[] { v[0], v[1], a[0], a[1] } }); }
        if (hi is double h) { var b = At(h); keep.Add(new NCEnt { Ent = lo == null ? e.Ent : -1, T = 1, L = e.L, V = new[] { b[0], b[1], v[2], v[3] } }); }
        Edit(keep.Where(k => k.Ent < 0), Array.Empty<int>(), keep.Where(k => k.Ent >= 0), "trim");
    }

    void ExtendLine(NCEnt e, double[] p)
    {
        var v = e.V;
        bool atEnd = G.Dist(p[0], p[1], v[2], v[3]) < G.Dist(p[0], p[1], v[0], v[1]);
        double ax = atEnd ? v[0] : v[2], ay = atEnd ? v[1] : v[3], bx = atEnd ? v[2] : v[0], by = atEnd ? v[3] : v[1];
        double len = G.Dist(ax, ay, bx, by); if (len <= 0) return;
        double k = 1e6 / len;
        var far = new[] { ax, ay, ax + (bx - ax) * k, ay + (by - ay) * k };
        var c = Cuts(e, far).Where(f => f * k > 1 + 1e-9).Select(f => (double?)f).Min();
        if (c is not double f0) return;
        double nx = ax + (far[2] - ax) * f0, ny = ay + (far[3] - ay) * f0;
        var n = Clone(e);
        if (atEnd) { n.V[2] = nx; n.V[3] = ny; } else { n.V[0] = nx; n.V[1] = ny; }
        Edit(Array.Empty<NCEnt>(), Array.Empty<int>(), new[] { n }, "extend");
    }

    // ---- painting ----

    protected override void OnPaint(PaintEventArgs e)
    {
        var sw = Stopwatch.StartNew();
        if (!viewSet && Width > 0 && Height > 0) { ZoomExtents(); }
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        foreach (var en in Ents)
        {
            if (!Shown(en)) continue;
            var c = en.L >= 0 && en.L < d.Layers.Count ? d.Layers[en.L].Color : Fg;
            if (!d.Dark && c.R > 240 && c.G > 240 && c.B > 240) c = Color.Black;
            bool sel = SelIds.Contains(en.Ent);
            using var pen = new Pen(sel ? Color.FromArgb(57, 181, 74) : c, sel ? 2.5f : 1.4f);
            DrawEnt(g, en, pen);
        }
        using (var pv = new Pen(Color.FromArgb(77, 163, 255), 1.2f) { DashStyle = DashStyle.Dash })
        {
            foreach (var en in preview) DrawEnt(g, en, pv);
            Rubber(g, pv);
        }
        using (var mp = new Pen(Color.FromArgb(255, 214, 10), 1.2f))
            foreach (var m in Measures) g.DrawLine(mp, ToScreen(m[0], m[1]), ToScreen(m[2], m[3]));
        Rules?.Overlay(g, this);
        if (snap.Ok && tool != Tool.Select && tool != Tool.Pan)
        {
            var q = ToScreen(snap.X, snap.Y);
            using var sp = new Pen(Color.FromArgb(255, 214, 10), 1.5f);
            g.DrawRectangle(sp, q.X - 5, q.Y - 5, 10, 10);
        }
        LastFrameMs = LastFullMs = sw.Elapsed.TotalMilliseconds;
        Painted?.Invoke();
    }

    /// <summary>The tool's shape so far, from its points to the pointer.</summary>
    void Rubber(Graphics g, Pen pen)
    {
        if (PointerWorld is not { } c || pts.Count == 0) return;
        var a = pts[^1];
        switch (tool)
        {
            case Tool.Line: case Tool.Pline: case Tool.Measure: case Tool.Move: case Tool.Copy: case Tool.Arc: case Tool.ArcC:
                if (tool == Tool.Pline) for (int i = 1; i < pts.Count; i++) g.DrawLine(pen, ToScreen(pts[i - 1][0], pts[i - 1][1]), ToScreen(pts[i][0], pts[i][1]));
                g.DrawLine(pen, ToScreen(a[0], a[1]), ToScreen(c[0], c[1])); break;
            case Tool.Circle:
            {
                var q = ToScreen(a[0], a[1]); float r = (float)(G.Dist(a[0], a[1], c[0], c[1]) * S);
                if (r > 0) g.DrawEllipse(pen, q.X - r, q.Y - r, 2 * r, 2 * r); break;
            }
            case Tool.Rect:
            {
                PointF p0 = ToScreen(a[0], a[1]), p1 = ToScreen(c[0], c[1]);
                g.DrawRectangle(pen, Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y), Math.Abs(p1.X - p0.X), Math.Abs(p1.Y - p0.Y)); break;
            }
        }
    }

    void DrawEnt(Graphics g, NCEnt e, Pen pen)
    {
        if (e.T == 5 && e.V.Length >= 3)
        {
            var q = ToScreen(e.V[0], e.V[1]); float h = (float)Math.Max(4, e.V[2] * Sd);
            using var f = new Font(FontFamily.GenericSansSerif, h, GraphicsUnit.Pixel);
            using var b = new SolidBrush(pen.Color);
            var st = g.Save(); g.TranslateTransform(q.X, q.Y); if (e.V.Length > 3) g.RotateTransform((float)-e.V[3]);
            g.DrawString(e.S, f, b, 0, -h); g.Restore(st);
            return;
        }
        foreach (var s in G.Segs(e))
        {
            if (s.T == 0) { g.DrawLine(pen, ToScreen(s.Ax, s.Ay), ToScreen(s.Bx, s.By)); continue; }
            var c = ToScreen(s.Cx, s.Cy); float r = (float)(s.R * Sd);
            if (r < 0.5f) continue;
            var rc = new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r);
            if (s.T == 2) g.DrawEllipse(pen, rc);
            else g.DrawArc(pen, rc, (float)-s.A1, (float)G.Sweep(s.A0, s.A1));
        }
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }
}

/// <summary>The two constructions the canvas makes itself: the offset of an object through a side
/// point, and the fillet of two lines.</summary>
public static class NativeCadEdit
{
    /// <summary>A line, circle, arc or straight-sided polyline dist away on the side of (px, py); null when there is none.</summary>
    public static NCEnt? Offset(NCEnt e, double dist, double px, double py)
    {
        var v = e.V;
        switch (e.T)
        {
            case 1:
            {
                double dx = v[2] - v[0], dy = v[3] - v[1], l = Math.Sqrt(dx * dx + dy * dy);
                if (l <= 0) return null;
                double nx = -dy / l, ny = dx / l, side = Math.Sign((px - v[0]) * nx + (py - v[1]) * ny);
                if (side == 0) side = 1;
                return new NCEnt { Ent = -1, T = 1, V = new[] { v[0] + nx * dist * side, v[1] + ny * dist * side, v[2] + nx * dist * side, v[3] + ny * dist * side } };
            }
            case 2:
            case 3:
            {
                bool outside = NativeCadGeo.Dist(v[0], v[1], px, py) > v[2];
                double r = v[2] + (outside ? dist : -dist);
                if (r <= 0) return null;
                var n = (double[])v.Clone(); n[2] = r;
                return new NCEnt { Ent = -1, T = e.T, V = n };
            }
            case 4:
            {
                int n = v.Length / 3;
                if (n < 2 || Enumerable.Range(0, n).Any(i => v[3 * i + 2] != 0)) return null;
                int segs = e.Closed ? n : n - 1;
                // The side is the one of the segment nearest the point, the same for all segments.
                int near = 0; double best = double.MaxValue;
                for (int i = 0; i < segs; i++)
                {
                    var s = new NCSeg { T = 0, Ax = v[3 * i], Ay = v[3 * i + 1], Bx = v[3 * ((i + 1) % n)], By = v[3 * ((i + 1) % n) + 1] };
                    double dd = NativeCadGeo.SegNear(in s, px, py, out _, out _);
                    if (dd < best) { best = dd; near = i; }
                }
                var lines = new List<double[]>();
                double side = 0;
                for (int i = 0; i < segs; i++)
                {
                    int j = (i + 1) % n;
                    double ax = v[3 * i], ay = v[3 * i + 1], bx = v[3 * j], by = v[3 * j + 1], dx = bx - ax, dy = by - ay, l = Math.Sqrt(dx * dx + dy * dy);
                    if (l <= 0) return null;
                    double nx = -dy / l, ny = dx / l;
                    if (i == near) side = Math.Sign((px - ax) * nx + (py - ay) * ny);
                    lines.Add(new[] { ax, ay, bx, by, nx, ny });
                }
                if (side == 0) side = 1;
                var moved = lines.Select(q => new[] { q[0] + q[4] * dist * side, q[1] + q[5] * dist * side, q[2] + q[4] * dist * side, q[3] + q[5] * dist * side }).ToList();
                var outPts = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    double[] p;
                    if (!e.Closed && i == 0) p = new[] { moved[0][0], moved[0][1] };
                    else if (!e.Closed && i == n - 1) p = new[] { moved[^1][2], moved[^1][3] };
                    else p = Cross(moved[(i - 1 + segs) % segs], moved[i % segs]) ?? new[] { moved[i % segs][0], moved[i % segs][1] };
                    outPts.AddRange(new[] { p[0], p[1], 0 });
                }
                return new NCEnt { Ent = -1, T = 4, V = outPts.ToArray(), Closed = e.Closed };
            }
        }
        return null;
    }

    /// <summary>Where two lines (x1,y1,x2,y2), taken as endless, cross; null when parallel.</summary>
    public static double[]? Cross(double[] a, double[] b)
    {
        double dx1 = a[2] - a[0], dy1 = a[3] - a[1], dx2 = b[2] - b[0], dy2 = b[3] - b[1], den = dx1 * dy2 - dy1 * dx2;
        if (Math.Abs(den) < 1e-12) return null;
        double t = ((b[0] - a[0]) * dy2 - (b[1] - a[1]) * dx2) / den;
        return new[] { a[0] + dx1 * t, a[1] + dy1 * t };
    }

    /// <summary>Two lines cut back (or out) to meet, joined by an arc of radius r that touches both; each line keeps
    /// the side it was picked on. Null for parallel lines or a radius that doesn't fit.</summary>
    public static (NCEnt a, NCEnt b, NCEnt? arc)? Fillet(NCEnt l1, double[] p1, NCEnt l2, double[] p2, double r)
    {
        var P = Cross(l1.V, l2.V);
        if (P == null) return null;
        (double ux, double uy, double[] keep)? Dir(NCEnt l, double[] pick)
        {
            var v = l.V; double dx = v[2] - v[0], dy = v[3] - v[1], len = Math.Sqrt(dx * dx + dy * dy);
            if (len <= 0) return null;
            double ux = dx / len, uy = dy / len;
            if ((pick[0] - P[0]) * ux + (pick[1] - P[1]) * uy < 0) { ux = -ux; uy = -uy; }
            // The end kept is the one farther along the picked side.
            double ta = (v[0] - P[0]) * ux + (v[1] - P[1]) * uy, tb = (v[2] - P[0]) * ux + (v[3] - P[1]) * uy;
            return (ux, uy, ta >= tb ? new[] { v[0], v[1] } : new[] { v[2], v[3] });
        }
        var A = Dir(l1, p1); var B = Dir(l2, p2);
        if (A is not { } a || B is not { } b) return null;
        double cos = Math.Max(-1, Math.Min(1, a.ux * b.ux + a.uy * b.uy)), th = Math.Acos(cos);
        if (th < 1e-6 || Math.PI - th < 1e-6) return null;
        double t = r / Math.Tan(th / 2);
        double[] T1 = { P[0] + a.ux * t, P[1] + a.uy * t }, T2 = { P[0] + b.ux * t, P[1] + b.uy * t };
        // The tangent points must stay on the kept parts of the lines.
        if (t > NativeCadGeo.Dist(P[0], P[1], a.keep[0], a.keep[1]) || t > NativeCadGeo.Dist(P[0], P[1], b.keep[0], b.keep[1])) return null;
        var na = new NCEnt { Ent = l1.Ent, T = 1, L = l1.L, V = new[] { a.keep[0], a.keep[1], T1[0], T1[1] } };
        var nb = new NCEnt { Ent = l2.Ent, T = 1, L = l2.L, V = new[] { b.keep[0], b.keep[1], T2[0], T2[1] } };
        if (r <= 0) return (na, nb, null);
        double bx = a.ux + b.ux, by = a.uy + b.uy, bl = Math.Sqrt(bx * bx + by * by), k = r / Math.Sin(th / 2);
        double cx = P[0] + bx / bl * k, cy = P[1] + by / bl * k;
        double a0 = NativeCadGeo.Ang(cx, cy, T1[0], T1[1]), a1 = NativeCadGeo.Ang(cx, cy, T2[0], T2[1]);
        if (NativeCadGeo.Sweep(a0, a1) > 180) (a0, a1) = (a1, a0);
        return (na, nb, new NCEnt { Ent = -1, T = 3, L = l1.L, V = new[] { cx, cy, r, a0, a1 } });
    }
}
