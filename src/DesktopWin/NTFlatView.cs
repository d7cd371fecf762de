/*
 * Draws an NTFlat as unrolled face outlines with end widths, run lengths and holes, and turns
 * mouse input into pan, zoom, hover and pick, plus placing, hole dragging and two-point measuring
 * when Edit is set. Every method recomputes NTFlatMath.Layout from Data and shares one transform:
 * P maps layout units to pixels with scale s and offset ox/oy, and (pt - offset) / s maps back. A
 * press records its position, mouse move becomes either a drag ghost or panning once past a small
 * threshold, and release either commits the drag or treats the press as a click. The control never
 * changes Data itself; it reports through callbacks and waits for SetData.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace DesktopWin;

/// <summary>The drawing/picking part of the flat viewer, shared by the viewer window and the editor window: draws NTFlat panels, maps clicks back to holes, scales, pans and zooms. Knows nothing about the file - whoever embeds it feeds Data and reacts to Pick.</summary>
internal sealed class NTFlatView : Control
{
    /// <summary>
    /// Assigning this field directly skips the reload check and the refit that SetData does.
    /// </summary>
    public NTFlat? Data;
    // highlight picks by face (hole F) / hover
    public string? Sel, Hover;
    /// <summary>
    /// Receives the hole id from HoleAt on a plain left click, so an unnamed hole or empty space
    /// gives null.
    /// </summary>
    public Action<string?>? OnPick;          // face clicked (null on empty space)
    public Action<string?>? OnHover;
    /// <summary>
    /// Not raised when Data is null, because OnPaint returns before timing ends.
    /// </summary>
    public Action<double>? OnFrame;          // per paint: ms (perf)
    public bool Dark = true;                 // false: light viewer

    // The editor adds placing, dragging and measuring, but leaves the viewer untouched when these are off.
    public NTEdit? Edit;                     // live undo-able file (the editor window)
    /// <summary>Measuring is its own state, not a tool - measuring while placing sent clicks to two places at once.</summary>
    bool measuring;
    /// <summary>
    /// Any assignment, even of the same value, drops collected points, so toggling restarts at the
    /// first point.
    /// </summary>
    public bool Measuring { get => measuring; set { measuring = value; meas.Clear(); Invalidate(); } }
    /// <summary>
    /// Only consulted when Edit is set; any value other than "select" sends clicks on a face to
    /// OnPlace.
    /// </summary>
    public string Tool = "select";           // "select" or a placing tool — what a click on empty face does
    public Action<string, double, double>? OnPlace; // (face, along, across) - click with a hole tool
    /// <summary>
    /// Raised once on release after the pointer passed the drag threshold; the deltas are measured
    /// from the press point, not added up per move.
    /// </summary>
    public Action<string, string, double, double, double>? OnMoveHole; // (hole, face, dAlong, dAcross, oldVal) - hole dragged to its new place
    public Action<string>? OnRead;           // live readout while placing / measuring
    public Action<string>? OnMeasure;        // measuring result, or the prompt for the second point

    /// <summary>
    /// A layout point (x, y) lands at pixel (ox + x*s, oy + y*s).
    /// </summary>
    double s = 1, ox, oy;                    // scale and top-left of the drawing area (px)
    bool fitted;
    /// <summary>
    /// downAt keeps the offset at press time, so panning is press offset plus total travel rather
    /// than a running sum.
    /// </summary>
    Point? down; (double x, double y) downAt;
    /// <summary>
    /// Set once the pointer leaves the threshold; a moved press is never treated as a click.
    /// </summary>
    bool moved;
    (string type, string face0, double oldVal, Point at, double dAlong, double dAcross)? drag; // hole being dragged
    /// <summary>
    /// Holds at most two points; a third click clears them first.
    /// </summary>
    readonly List<(string face, double along, double across)> meas = new();

    public void SetData(NTFlat? d)
    {
        // same length/face count = a reload of the same panel (a save did it) - keep the view; a different panel starts fit.
        var same = d != null && d.L == lastL && d.Faces.Count == lastN;
        Data = d; lastL = d?.L ?? -1; lastN = d?.Faces.Count ?? -1;
        if (!same) Fit();
        Invalidate();
    }

    /// <summary>
    /// Start at -1 so no real panel counts as a reload on the first call.
    /// </summary>
    double lastL = -1; int lastN = -1;

    /// <summary>
    /// Selectable with TabStop lets the Focus() call in OnMouseDown succeed; UserPaint and double
    /// buffering mean OnPaint draws everything without flicker.
    /// </summary>
    public NTFlatView()
    { SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true); TabStop = true; }

    /// <summary>Display name of a face id: h0 becomes H1, s0 becomes S1, anything else stays as it is.</summary>
    public static string FName(string id)
    {
        // A failed parse leaves n at 0: "h" gives H1, "h2" gives H3, "s10" gives S11.
        int.TryParse(id.Length > 1 ? id[1..] : "", out var n);
        return id.StartsWith("h") ? $"H{n + 1}" : id.StartsWith("s") ? $"S{n + 1}" : id;
    }

    /// <summary>The face under a screen point, with the position on it (along the panel, across the face).</summary>
    public (NTFace face, double along, double across)? At(Point pt)
    {
        if (Data == null) return null;
        var (rects, kx, _) = NTFlatMath.Layout(Data);
        // Pixel to layout units; the slack is 3 / s so it stays three pixels at any zoom, for
        // example 6 units at s = 0.5.
        double mx = (pt.X - ox) / s, my = (pt.Y - oy) / s;
        // The first face in layout order whose box accepts the point wins.
        foreach (var (f, y0, rh, span) in rects)
            if (NTEditMath.At(Data.L, kx, y0, rh, span, f.VMin, f.VMax, mx, my, 3 / s, out var along, out var across))
                return (f, along, across);
        return null;
    }

    (string hole, string face, double val)? HoleFull(Point pt)
    {
        // One id can sit on several faces, so after HoleAt finds it the nearest instance decides
        // which face and Val belong to the drag.
        string? id = HoleAt(pt);
        if (id == null) return null;
        var (rects, kx, _) = NTFlatMath.Layout(Data!);
        double mx = (pt.X - ox) / s, my = (pt.Y - oy) / s, bd = double.MaxValue;
        (string hole, string face, double val)? best = null;
        foreach (var (f, y0, rh, span) in rects)
            foreach (var h in f.Holes)
            {
                if (h.F != id) continue;
                var (cx, cz, _, _) = NTFlatMath.HoleBox(h, y0, rh, span, f, kx);
                // Manhattan distance from the pointer to each instance's centre, in layout units.
                double d = Math.Abs(mx - cx) + Math.Abs(my - cz);
                if (d < bd) { bd = d; best = (id, f.Key, h.Val); }
            }
        return best;
    }

    public void Fit()
    {
        if (Data == null) return;
        var (_, _, tot) = NTFlatMath.Layout(Data);
        double w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
        // The layout is 1000 units wide and tot high; the tighter ratio wins, less 4%. Example:
        // 800x600 client, tot 500 gives min(0.8, 1.2) * 0.96 = 0.768.
        s = Math.Min(w / 1000.0, h / tot) * 0.96;
        // Continuing the example: ox = (800 - 768) / 2 = 16, oy = max(8, (600 - 384) / 2) = 108.
        ox = (w - 1000 * s) / 2; oy = Math.Max(8, (h - tot * s) / 2); fitted = true; Invalidate();
    }

    /// <summary>
    /// With data present every resize refits, so pan and zoom are lost.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); if (!fitted || Data != null) Fit(); }

    PointF P(double x, double y) => new((float)(ox + x * s), (float)(oy + y * s));

    protected override void OnPaint(PaintEventArgs e)
    {
        // One decimal unless within 0.05 of a whole number: 12.04 shows "12", 12.3 shows "12.3".
        static string Fmt(double v) => Math.Abs(v - Math.Round(v)) > 0.05 ? v.ToString("N1") : Math.Round(v).ToString("N0");
        var sw = Stopwatch.StartNew();
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(Dark ? Color.FromArgb(18, 21, 25) : Color.White);
        if (Data == null) return;
        // The first paint with data fits the view if nothing has yet.
        if (!fitted) Fit();
        var (rects, kx, _) = NTFlatMath.Layout(Data);
        // Label size follows zoom within 7 to 16 px: s = 0.768 gives 9.6 px, s = 2 is clamped to
        // 16.
        float fw = (float)Math.Max(7, Math.Min(16, 12.5 * s));
        using var fontN = new Font(Font.FontFamily, fw, GraphicsUnit.Pixel);
        using var fontS = new Font(Font.FontFamily, fw * 0.92f, GraphicsUnit.Pixel);
        Color text = Dark ? Color.FromArgb(230, 235, 240) : Color.FromArgb(30, 36, 42);
        Color faint = Dark ? Color.FromArgb(152, 169, 182) : Color.FromArgb(90, 100, 110);
        using var fill = new SolidBrush(Dark ? Color.FromArgb(37, 49, 61) : Color.FromArgb(232, 238, 243));
        using var panel = new Pen(Color.FromArgb(143, 199, 245), (float)Math.Max(1, 1.5 * s)) { LineJoin = LineJoin.Round };
        using var txt = new SolidBrush(text);
        using var dim = new SolidBrush(faint);
        using var runs = new SolidBrush(Color.FromArgb(111, 212, 125));
        foreach (var (f, y0, rh, span) in rects)
        {
            // the panel reads flat: long edges and the holes carry the picture
            float sy(double fl) => (float)(y0 + (f.VMax - fl) / span * rh);
            // the end faces slant when cut runs along the panel - the outline walks the runs
            var red = new List<PointF>();
            var green = new List<PointF>();
            // Pts holds triples of (across value, near along, far along); rows shorter than 0.01
            // are skipped, the far ends form the red edge and the near ends the green one.
            for (int i = 0; i + 2 < f.Pts.Length; i += 3)
                if (f.Pts[i + 2] - f.Pts[i + 1] > .01)
                {
                    // x = 60 + along * kx: the panel starts 60 units in, leaving room for the run
                    // A label.
                    red.Add(P(60 + f.Pts[i + 2] * kx, sy(f.Pts[i])));
                    green.Add(P(60 + f.Pts[i + 1] * kx, sy(f.Pts[i])));
                }
            g.DrawString(f.Name, fontN, dim, P(60, y0 - 24));
            // At least two rows are needed to enclose an area; with fewer the face shows only its
            // name.
            if (red.Count >= 2)
            {
                green.Reverse(); // along the bottom, back the way we came
                // Down the far edge, then back up the reversed near edge, gives one closed
                // outline.
                var quad = red.Concat(green).ToArray();
                g.FillPolygon(fill, quad);
                g.DrawPolygon(panel, quad);
                double[] p = f.Pts;
                // widths at the ends
                var wt = P(60 + (p[1] + p[2]) / 2 * kx, y0 - 10);
                var ws = g.MeasureString(Fmt(f.EdgeTop), fontS);
                g.DrawString(Fmt(f.EdgeTop), fontS, txt, wt.X - ws.Width / 2, wt.Y - ws.Height);
                if (Math.Abs(f.EdgeTop - f.EdgeBot) > .5) // only when the bottom end differs - the usual end is square
                {
                    // Start of the last triple, used for the bottom width.
                    int last = p.Length - 3;
                    var wb = P(60 + (p[last + 1] + p[last + 2]) / 2 * kx, y0 + rh + 4);
                    var wsb = g.MeasureString(Fmt(f.EdgeBot), fontS);
                    g.DrawString(Fmt(f.EdgeBot), fontS, txt, wb.X - wsb.Width / 2, wb.Y);
                }
                // run lengths (A at the left, B at the right)
                if (f.RunA > .5)
                {
                    // Right-aligned to end at x = 54, six units left of where the panel starts.
                    var rl = P(54, y0 + rh / 2);
                    var m = g.MeasureString(Fmt(f.RunA), fontS);
                    g.DrawString(Fmt(f.RunA), fontS, runs, rl.X - m.Width, rl.Y - m.Height / 2);
                }
                if (f.RunB > .5)
                {
                    // Six units past the panel's far end at 60 + L * kx.
                    var rl = P(60 + Data.L * kx + 6, y0 + rh / 2);
                    var m = g.MeasureString(Fmt(f.RunB), fontS);
                    g.DrawString(Fmt(f.RunB), fontS, runs, rl.X, rl.Y - m.Height / 2);
                }
                foreach (var h in f.Holes)
                {
                    // Centre and half sizes in layout units, turned into pixel corners below.
                    var (cx, cz, hx, hzv) = NTFlatMath.HoleBox(h, y0, rh, span, f, kx);
                    var r = RectangleF.FromLTRB(P(cx - hx, cz - hzv).X, P(cx - hx, cz - hzv).Y,
                                                P(cx + hx, cz + hzv).X, P(cx + hx, cz + hzv).Y);
                    // Sel and Hover come from HoleAt, which skips empty ids, so the length check
                    // keeps unnamed holes from ever highlighting.
                    bool sel = h.F.Length > 0 && h.F == Sel, hov = h.F.Length > 0 && h.F == Hover;
                    // off: a dashed red outline; hidden: a faded, dotted outline
                    Color c = sel ? Color.FromArgb(47, 120, 196)
                            : h.Off ? Color.FromArgb(255, 138, 128)
                            : hov ? Color.FromArgb(160, 240, 170) : Color.FromArgb(111, 212, 125);
                    // Hidden holes draw at alpha 140 unless selected; an off hole that is also
                    // hidden keeps the off dash.
                    using var pen = new Pen(h.Hid && !sel ? Color.FromArgb(140, c) : c, (float)Math.Max(1, (sel || hov ? 2.6 : 1.5) * s));
                    if (h.Off) pen.DashPattern = new float[] { 3, 2 };
                    else if (h.Hid) pen.DashPattern = new float[] { 1.5f, 2 };
                    if (h.Shape == "round") g.DrawEllipse(pen, r);
                    else
                    {
                        // The corner diameter is the shorter side, so a 40x10 px box becomes a
                        // slot with round ends; the 0.5 floor keeps arcs from collapsing to zero
                        // size.
                        float rr = Math.Max(0.5f, Math.Min(r.Width, r.Height));
                        using var path = new GraphicsPath();
                        path.AddArc(r.X, r.Y, rr, rr, 180, 90);
                        path.AddArc(r.Right - rr, r.Y, rr, rr, 270, 90);
                        path.AddArc(r.Right - rr, r.Bottom - rr, rr, rr, 0, 90);
                        path.AddArc(r.X, r.Bottom - rr, rr, rr, 90, 90);
                        path.CloseFigure();
                        g.DrawPath(pen, path);
                    }
                    // hole being dragged: the ghost at its new place
                    if (drag is { } d && d.type == h.F && d.face0 == f.Key)
                    {
                        // A copy shifted by the drag deltas goes through the same HoleBox, so the
                        // ghost moves in panel units; only the listed fields are copied.
                        var (gx, gz, gw, gh) = NTFlatMath.HoleBox(new NTHole { Z = h.Z + d.dAlong, Val = h.Val + d.dAcross, Dia = h.Dia, Len = h.Len, Shape = h.Shape }, y0, rh, span, f, kx);
                        var a = P(gx - gw, gz - gh); var b = P(gx + gw, gz + gh);
                        using var gp = new Pen(Color.FromArgb(47, 120, 196), (float)Math.Max(1, 2 * s)) { DashPattern = new float[] { 4, 3 } };
                        if (h.Shape == "round") g.DrawEllipse(gp, a.X, a.Y, b.X - a.X, b.Y - a.Y); else g.DrawRectangle(gp, a.X, a.Y, b.X - a.X, b.Y - a.Y);
                    }
                }
            }
        }
        // measurement
        if (measuring && meas.Count > 0)
        {
            using var ruler = new Pen(Color.FromArgb(230, 77, 26), 1.6f);
            var pts = new List<PointF>();
            // Each point is placed through its face's row; a point whose face has left the layout
            // is dropped, hence the double count check below.
            foreach (var m in meas) foreach (var (f, y0, rh, span) in rects) if (f.Key == m.face)
                    { pts.Add(P(60 + m.along * kx, y0 + (f.VMax - m.across) / span * rh)); break; }
            foreach (var p in pts) { g.DrawLine(ruler, p.X - 6, p.Y, p.X + 6, p.Y); g.DrawLine(ruler, p.X, p.Y - 6, p.X, p.Y + 6); }
            if (pts.Count == 2 && meas.Count == 2)
            {
                g.DrawLine(ruler, pts[0], pts[1]);
                // The same text OnMeasure reported when the second point was clicked.
                var label = NTEditMath.Measure(meas[0].face, meas[0].along, meas[0].across, meas[1].face, meas[1].along, meas[1].across);
                using var tb = new SolidBrush(Color.FromArgb(230, 77, 26));
                var mm = g.MeasureString(label, fontN);
                g.DrawString(label, fontN, tb, (pts[0].X + pts[1].X) / 2 - mm.Width / 2, (pts[0].Y + pts[1].Y) / 2 - mm.Height - 4);
            }
        }
        string stat = $"{Data.L:N0} mm overall"
            + (Data.Cut ? " · end cuts as they unroll; green: how far each cut runs back" : "");
        // x 500 is the middle of the 1000-unit width; the text sits with its bottom just above the
        // layout's total height.
        var st = P(500, NTFlatMath.Layout(Data).Item3 - 2);
        var ms = g.MeasureString(stat, fontN);
        g.DrawString(stat, fontN, dim, st.X - ms.Width / 2, st.Y - ms.Height);
        // paint time goes to the hosting window
        OnFrame?.Invoke(sw.Elapsed.TotalMilliseconds);
    }

    public string? HoleAt(Point pt)
    {
        if (Data == null) return null;
        var (rects, kx, _) = NTFlatMath.Layout(Data);
        // A four-pixel margin around each hole, converted to layout units.
        double mx = (pt.X - ox) / s, my = (pt.Y - oy) / s, tol = 4 / s;
        string? best = null; double bd = double.MaxValue;
        foreach (var (f, y0, rh, span) in rects)
            foreach (var h in f.Holes)
            {
                if (h.F.Length == 0) continue; // an unnamed hole is not pickable, nor a target
                var (cx, cz, hw, hh) = NTFlatMath.HoleBox(h, y0, rh, span, f, kx);
                // Overlapping boxes resolve to the hole with the nearest centre by Manhattan
                // distance.
                if (Math.Abs(mx - cx) <= hw + tol && Math.Abs(my - cz) <= hh + tol)
                { double d = Math.Abs(mx - cx) + Math.Abs(my - cz); if (d < bd) { bd = d; best = h.F; } }
            }
        return best;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e); Focus();
        // Every button records a press, so any button can pan; earlier drag state is always
        // discarded.
        down = e.Location; downAt = (ox, oy); moved = false; drag = null;
        // A drag is only armed in the editor, with the select tool, outside measuring, on a left
        // press over a named hole.
        if (Edit != null && Tool == "select" && !measuring && e.Button == MouseButtons.Left
            && HoleFull(e.Location) is var (ht, fk, hv))
            drag = (ht, fk, hv, e.Location, 0, 0);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (down is { } d)
        {
            // Manhattan threshold of 3 px at 96 DPI, 4.5 px at 144 DPI; until it is crossed
            // nothing moves, so a shaky click stays a click.
            if (!moved && Math.Abs(e.X - d.X) + Math.Abs(e.Y - d.Y) < 3 * this.ScreenDpi() / 96.0) return;
            moved = true;
            if (drag is { } dr && Data != null)
            {
                // holes live in the panel's own plane - dragging maps screen to panel coordinates through the face's box
                var (rects, kx, _) = NTFlatMath.Layout(Data);
                // A missing face yields the default tuple with a null face, and the press then
                // pans instead.
                var hit = rects.FirstOrDefault(r => r.Item1.Key == dr.face0);
                if (hit.Item1 != null)
                {
                    // Pixels to layout units, then to panel length: 50 px at s = 0.5 and kx = 0.1
                    // is 1000.
                    double da = (e.X - dr.at.X) / s / kx;
                    // Negated because screen y grows downward while face values grow upward; span
                    // / rh turns layout height into face units.
                    double dac = -(e.Y - dr.at.Y) / s / hit.Item3 * hit.Item4;
                    drag = (dr.type, dr.face0, dr.oldVal, dr.at, da, dac);
                    OnRead?.Invoke($"Moving {FName(dr.type)}: along {NTEditMath.N1(da)}, across {NTEditMath.N1(dac)}");
                    Invalidate(); return;
                }
            }
            // Panning: press-time offset plus total pointer travel.
            ox = downAt.x + e.X - d.X; oy = downAt.y + e.Y - d.Y; Invalidate();
        }
        else
        {
            // Hover only updates while no button is down.
            string? h = HoleAt(e.Location);
            if (h != Hover) { Hover = h; OnHover?.Invoke(h); Invalidate(); }
            // In the editor the readout follows the face under the pointer; a null readout sends
            // an empty string.
            if (Edit != null && Data != null && At(e.Location) is var (face, along, across))
                if (Edit.Face(face.Key) is { } fi)
                    OnRead?.Invoke(NTEditMath.Readout(fi, along, across, Data.L) ?? "");
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Press and drag state are cleared before any callback runs.
        var d = down; down = null;
        var dg = drag; drag = null;
        // A press on a hole that never moved falls through and acts as a click that picks it.
        if (dg is { } dr && moved)
        {
            Invalidate(); OnMoveHole?.Invoke(dr.type, dr.face0, dr.dAlong, dr.dAcross, dr.oldVal); return;
        }
        // Repaints to remove the zero-offset ghost drawn since the press.
        if (dg.HasValue) Invalidate();
        // Pans, moved presses and non-left buttons end here.
        if (!d.HasValue || moved || e.Button != MouseButtons.Left) return;
        // Measuring takes clicks before placing and picking; a click off every face does nothing.
        if (measuring)
        {
            if (At(e.Location) is var (face, ea, ec))
            {
                if (meas.Count >= 2) meas.Clear();
                meas.Add((face.Key, ea, ec)); Invalidate();
                OnMeasure?.Invoke(meas.Count == 2 ? NTEditMath.Measure(meas[0].face, meas[0].along, meas[0].across, meas[1].face, meas[1].along, meas[1].across) : "Click a second point");
            }
            return;
        }
        // Placing only happens when the click lands on a face.
        if (Edit != null && Tool != "select" && At(e.Location) is var (f, al, ac)) { OnPlace?.Invoke(f.Key, al, ac); return; }
        OnPick?.Invoke(HoleAt(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (Hover != null) { Hover = null; OnHover?.Invoke(null); Invalidate(); } }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel delta is clamped to one notch: e^0.15 is about 1.162 in and 0.861 out, with scale
        // kept between 0.05 and 400.
        double f = Math.Exp(Math.Max(-1, Math.Min(1, e.Delta / 120.0)) * 0.15), ns = Math.Max(0.05, Math.Min(400, s * f));
        // Keeps the point under the cursor still: cursor 400, ox 100, s 1 to 1.162 gives ox = 400
        // - 300 * 1.162 = 51.4.
        ox = e.X - (e.X - ox) * ns / s; oy = e.Y - (e.Y - oy) * ns / s; s = ns; Invalidate();
    }
}
