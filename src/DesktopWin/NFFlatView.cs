/*
 * Two custom-painted Windows Forms controls draw a sheet-metal part. The flat view maps the
 * blank's millimetre coordinates to the screen through a scale and an origin shared by painting,
 * hit-snapping and mouse handling. Panning and zooming change that scale and origin, and measuring
 * clicks are snapped to features and reported through a callback. The brake view scales one stored
 * press-brake picture for the current step to fit the control and flags a collision. Both views
 * report how long each paint took through OnFrame.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Linq;

namespace DesktopWin;

/// <summary>
/// Flat blank view with pan, zoom, a deferred auto-fit and a two-click measuring mode.
/// </summary>
internal sealed class NFFlatView : Control
{
    /// <summary>
    /// mA and mB are the first and second measured points, and hover is the feature under the
    /// cursor. rep holds the hole report for mA: text lines, an optional edge point and a bend
    /// index.
    /// </summary>
    NFPart part; bool measuring; NFSnap hover, mA, mB; (List<string> Lines, double[]? Pt, int Bend)? rep;
    /// <summary>
    /// s is pixels per millimetre and (ox, oy) is the screen position of the part origin. moved is
    /// set once the user pans or zooms, so that later part changes and resizes stop refitting until
    /// Fit runs again.
    /// </summary>
    double s = 1, ox, oy; bool fitNext = true, moved;
    Point? pressAt; bool dragged; (Point At, double Ox, double Oy)? down;
    /// <summary>
    /// Replacing the part always clears any measurement in progress, since its snaps belong to the
    /// old geometry.
    /// </summary>
    public NFPart Part { get => part; set { part = value; if (!moved) fitNext = true; hover = mA = mB = null; rep = null; Invalidate(); } }
    public bool Measuring
    {
        get => measuring;
        set { measuring = value; hover = mA = mB = null; rep = null; Cursor = value ? Cursors.Cross : Cursors.Default; Invalidate();
            OnMeasure?.Invoke(value ? "Measure: click a point, then another (a hole shows its distances to the edge and the nearest bend line). Esc stops." : ""); }
    }
    public Action<string>? OnMeasure;
    int state;
    public int State { get => state; set { state = value; Invalidate(); } }
    public Action<double>? OnFrame;
    /// <summary>
    /// The scale factor for high-DPI screens is never below 1, so padding, pen widths and drag
    /// thresholds never shrink under 96 dpi.
    /// </summary>
    double Dpi => Math.Max(1, this.ScreenDpi() / 96.0);
    public NFFlatView(NFPart p) { part = p; SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); TabStop = true; }
    static Color C(int rgb, int a = 255) => Color.FromArgb(a, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);

    /// <summary>
    /// The fit is computed from the live client size, floored at 1 pixel so a collapsed control
    /// still gets a finite scale. It clears moved, so auto-fit on resize resumes.
    /// </summary>
    public void Fit()
    {
        var (ns, nox, noy) = NFPart.Fit(part.W, part.H, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), 36 * Dpi, 20 * Dpi);
        s = ns; ox = nox; oy = noy; fitNext = false; moved = false; Invalidate();
    }
    /// <summary>
    /// Axes are swapped on screen: the part's y (along the blank, end A to end B) runs right, and x
    /// (across) runs down. Bend lines at a fixed x therefore draw horizontally.
    /// </summary>
    PointF At(double x, double y) => new((float)(ox + y * s), (float)(oy + x * s));
    GraphicsPath Path(List<double[]> q) { var gp = new GraphicsPath(); if (q.Count >= 2) gp.AddPolygon(q.Select(p => At(p[0], p[1])).ToArray()); return gp; }
    (double X, double Y) Mm(Point p) => ((p.Y - oy) / s, (p.X - ox) / s);
    /// <summary>
    /// The snap radius is 12 device-independent pixels converted to millimetres. At 96 dpi with s =
    /// 2, that is 6 mm. With no feature in range, a plain "point" at the cursor is used.
    /// </summary>
    NFSnap SnapAt(Point p) { var (x, y) = Mm(p); return NFMeasure.Snap(part, x, y, 12 * Dpi / s) ?? new NFSnap { Kind = "point", X = x, Y = y }; }
    /// <summary>
    /// Clicks alternate: a first click, or any click after a finished pair, starts a new
    /// measurement. A hole snap then gets its own report instead of a prompt, and the next click
    /// completes the distance.
    /// </summary>
    void Pick(NFSnap q)
    {
        if (mA == null || mB != null) { mA = q; mB = null; rep = q.Hole >= 0 ? NFMeasure.Hole(part, q.Hole) : default(ValueTuple<List<string>, double[]?, int>?);
            OnMeasure?.Invoke(rep is { } r ? string.Join(" · ", r.Lines) : $"From the {q.Kind} ({NFMeasure.F(q.Y)} from end A · {NFMeasure.F(q.X)} across): click the second point"); }
        else { mB = q; rep = null; OnMeasure?.Invoke(NFMeasure.Dist(mA.X, mA.Y, q.X, q.Y)); }
        Invalidate();
    }
    public void ClearMeasure() { mA = mB = null; rep = null; Invalidate(); }

    protected override void OnResize(EventArgs e) { base.OnResize(e); if (!moved) fitNext = true; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var sw = Stopwatch.GetTimestamp();
        Graphics g = e.Graphics;
        // Fitting waits until paint so it uses the final client size after layout.
        if (fitNext) Fit();
        bool dk = part.Dark;
        float d = (float)Dpi;
        Color page = dk ? C(0x15181C) : C(0xFFFFFF), lineC = dk ? C(0xE6EBF0) : C(0x1B1B19), sheet = dk ? C(0x22282F) : C(0xF2F5F3);
        Color muted = dk ? C(0x98A9B6) : C(0x5B6B62), up = dk ? C(0x8FC7F5) : C(0x245CA8), dn = dk ? C(0xFF8A7A) : C(0xC0392B);
        g.Clear(page); g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (var path = Path(part.Outline))
        using (var fill = new SolidBrush(sheet))
        using (var pen = new Pen(lineC, 1.4f * d) { LineJoin = LineJoin.Round })
        {
            // The sheet is filled first, then inner rings and holes are filled with the page
            // colour so they read as cut-outs. Outlines are stroked last so the fills don't cover
            // them.
            g.FillPath(fill, path);
            using (var cut = new SolidBrush(page))
            {
                foreach (var ring in part.Inner.Where(q => q.Count >= 3)) using (var gp = Path(ring)) g.FillPath(cut, gp);
                g.DrawPath(pen, path); pen.Width = 1.1f * d;
                foreach (var ring in part.Inner.Where(q => q.Count >= 3)) using (var gp = Path(ring)) g.DrawPath(pen, gp);
                foreach (var h in part.Holes)
                {
                    var c = At(h[0], h[1]); float r = (float)(h[2] * s);
                    var rc = new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r); g.FillEllipse(cut, rc); g.DrawEllipse(pen, rc);
                }
            }
        }
        // made lists the bends already done at this state, and step is the bend being made now.
        var (made, step) = part.Made(state);
        using var font = new Font(SystemFonts.MessageBoxFont.FontFamily, 8.5f, FontStyle.Bold);
        foreach (var b in part.Bends)
        {
            var p1 = At(b.X, 0); var p2 = At(b.X, part.H); bool m = made.Contains(b.I);
            // Bends not yet made are drawn faded at about 38% alpha.
            var col = b.Up ? up : dn; if (!m) col = Color.FromArgb(0x61, col);
            using var pn = new Pen(col, (b.I == step ? 3f : 1.6f) * d) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // GDI+ dash lengths are multiples of the pen width, so the pattern is divided by the
            // width. For the current bend, 8/3 × 3 px = 8 px dashes at 96 dpi, matching the
            // thinner lines.
            if (!b.Up) { var dd = 8f / (b.I == step ? 3f : 1.6f); pn.DashPattern = new float[] { dd, 5f / (b.I == step ? 3f : 1.6f) }; }
            g.DrawLine(pn, p1, p2);
            using var brT = new SolidBrush(col);
            // The label's x is clamped to at least 4 px so it stays visible when the part is
            // panned off the left edge.
            g.DrawString(b.Label, font, brT, Math.Max(p1.X + 6 * d, 4 * d), p1.Y - 17 * d);
        }
        // end marks + readout
        using (var muteF = new Font(SystemFonts.MessageBoxFont.FontFamily, 8.5f))
        using (var muteBr = new SolidBrush(muted))
        {
            // End marks sit at mid-width, beside the left (A) and right (B) ends of the blank.
            var pa = At(part.W / 2, 0); var pb = At(part.W / 2, part.H);
            g.DrawString("A", muteF, muteBr, pa.X - 14 * d, pa.Y - 7 * d);
            g.DrawString("B", muteF, muteBr, pb.X + 6 * d, pb.Y - 7 * d);
            g.DrawString(NFPart.Mm(part.W) + " × " + NFPart.Mm(part.H) + " mm flat blank · bend lines: up solid, down dashed", muteF, muteBr, 10 * d, ClientSize.Height - 19 * d);
        }
        if (measuring) DrawMeasure(g, d, dk ? C(0xFFD166) : C(0x9A6B00), page);
        // The paint time is reported in milliseconds from Stopwatch ticks.
        OnFrame?.Invoke((Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency);
    }
    /// <summary>
    /// Each snap kind gets its own glyph. Unknown kinds, including plain points, get a cross.
    /// </summary>
    void Marker(Graphics g, Pen pe, NFSnap q, float k)
    {
        var c = At(q.X, q.Y); float r = 5 * k;
        if (q.Kind == "hole centre") { g.DrawEllipse(pe, c.X - r, c.Y - r, 2 * r, 2 * r); g.DrawLine(pe, c.X - r, c.Y, c.X + r, c.Y); g.DrawLine(pe, c.X, c.Y - r, c.X, c.Y + r); }
        else if (q.Kind == "corner") g.DrawRectangle(pe, c.X - r, c.Y - r, 2 * r, 2 * r);
        else if (q.Kind == "midpoint") g.DrawPolygon(pe, new[] { new PointF(c.X, c.Y - r), new PointF(c.X + r, c.Y + r), new PointF(c.X - r, c.Y + r) });
        else if (q.Kind.StartsWith("bend line")) { g.DrawLine(pe, c.X - r, c.Y, c.X + r, c.Y); g.DrawLine(pe, c.X - r, c.Y - r, c.X - r, c.Y + r); g.DrawLine(pe, c.X + r, c.Y - r, c.X + r, c.Y + r); }
        else if (q.Kind == "edge") { g.DrawLine(pe, c.X - r, c.Y - r, c.X + r, c.Y + r); g.DrawLine(pe, c.X - r, c.Y + r, c.X + r, c.Y - r); }
        else { g.DrawLine(pe, c.X - r, c.Y, c.X + r, c.Y); g.DrawLine(pe, c.X, c.Y - r, c.X, c.Y + r); }
    }
    void DrawMeasure(Graphics g, float k, Color mc, Color bg)
    {
        using var pe = new Pen(mc, 1.6f * k);
        using var font = new Font(SystemFonts.MessageBoxFont.FontFamily, 8.5f, FontStyle.Bold);
        using var tb = new SolidBrush(mc); using var bb = new SolidBrush(Color.FromArgb(0xDC, bg));
        // Labels are drawn on a mostly opaque box in the page colour so they stay readable over
        // bend lines.
        void ctl(string t, PointF at)
        {
            var z = g.MeasureString(t, font);
            g.FillRectangle(bb, at.X - 2 * k, at.Y - 1 * k, z.Width + 4 * k, z.Height + 2 * k);
            g.DrawString(t, font, tb, at);
        }
        if (mA != null) Marker(g, pe, mA, k);
        if (mA != null && mB != null) { Marker(g, pe, mB, k); var a = At(mA.X, mA.Y); var z = At(mB.X, mB.Y); g.DrawLine(pe, a, z); ctl(NFMeasure.Dist(mA.X, mA.Y, mB.X, mB.Y), new PointF((a.X + z.X) / 2 + 8 * k, (a.Y + z.Y) / 2 + 6 * k)); }
        if (rep is { } r)
        {
            if (mA != null && mA.Hole >= 0)
            {
                using var dash = new Pen(mc, 1.2f * k) { DashPattern = new float[] { 4, 3 } };
                var h = At(mA.X, mA.Y);
                // Dashed leaders run from the hole centre to the edge point it was measured to and
                // straight across to the reported bend line.
                if (r.Pt != null) g.DrawLine(dash, h, At(r.Pt[0], r.Pt[1]));
                var bd = part.Bends.FirstOrDefault(b => b.I == r.Bend);
                if (bd != null) g.DrawLine(dash, h, At(bd.X, mA.Y));
                // Report lines stack 16 px apart below and to the right of the hole.
                float at = h.Y + 10 * k; foreach (var ln in r.Lines) { ctl(ln, new PointF(h.X + 10 * k, at)); at += 16 * k; }
            }
        }
        if (hover != null) { Marker(g, pe, hover, k); var hp = At(hover.X, hover.Y); ctl(hover.Kind, new PointF(hp.X + 14 * k, hp.Y + 16 * k)); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e); Focus();
        // The origin at press time is kept so the drag offset is always applied to it and never
        // accumulates.
        down = (e.Location, ox, oy); pressAt = e.Location; dragged = false;
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e) { base.OnMouseDoubleClick(e); Fit(); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (down is var (at0, ox0, oy0))
        {
            // A drag starts only after the cursor moves more than 3 px (Manhattan distance) and
            // stays a drag until release. A small jitter still counts as a click.
            if (dragged || Math.Abs(e.X - at0.X) + Math.Abs(e.Y - at0.Y) > 3 * Dpi)
            { dragged = true; ox = ox0 + e.X - at0.X; oy = oy0 + e.Y - at0.Y; moved = true; Invalidate(); }
            return;
        }
        // Snapping runs only while no button is held. Plain points aren't shown as a hover.
        if (measuring && down == null) { var q = SnapAt(e.Location); hover = q.Kind == "point" ? null : q; Invalidate(); }
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A click needs a left-button press on this control with no drag, so a release after
        // panning never places a measuring point.
        bool click = !dragged && pressAt != null && e.Button == MouseButtons.Left;
        down = null; pressAt = null;
        if (click && measuring) Pick(SnapAt(e.Location));
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hover != null) { hover = null; Invalidate(); } }
    /// <summary>
    /// If mouse capture is lost mid-drag, the press is forgotten so later moves don't keep panning.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) down = null; }
    /// <summary>
    /// This zooms about the pixel (px, py), keeping it fixed. For example, with s = 2, f = 1.2, px
    /// = 100 and ox = 40: rel = 1.2 and ox becomes 100 − 60 × 1.2 = 28. The scale is clamped to
    /// 0.0001–400.
    /// </summary>
    public void ZoomAt(double f, double px, double py)
    {
        double ns = Math.Max(0.0001, Math.Min(400, s * f)); double rel = ns / s;
        ox = px - (px - ox) * rel; oy = py - (py - oy) * rel; s = ns; moved = true; Invalidate();
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Without Ctrl, a wheel delta that isn't a whole 120-step notch pans vertically instead of
        // zooming. A delta of 60 moves 50 px at 96 dpi.
        if ((ModifierKeys & Keys.Control) == 0 && e.Delta % 120 != 0) { oy += e.Delta * Dpi * 100.0 / 120; moved = true; Invalidate(); return; }
        // One notch zooms by 1.2. A single event is capped at five notches either way.
        ZoomAt(Math.Pow(1.2, Math.Max(-5, Math.Min(5, e.Delta / 120.0))), e.X, e.Y);
    }
    protected override void WndProc(ref Message m)
    {
        // For this message, the signed high word of WParam pans the view sideways with the same
        // 100 px per 120 units. The message is consumed here instead of reaching the base handler.
        if (m.Msg == 0x20E) { short dx = (short)(((long)m.WParam >> 16) & 0xFFFF); ox -= dx * Dpi * 100.0 / 120; moved = true; Invalidate(); m.Result = IntPtr.Zero; return; }
        base.WndProc(ref m);
    }
}

/// <summary>
/// Read-only press-brake view that draws the stored picture for one step, scaled to fit.
/// </summary>
internal sealed class NFBrakeView : Control
{
    NFPart part; int state;
    public Action<double>? OnFrame;
    public NFPart Part { get => part; set { part = value; Invalidate(); } }
    public int State { get => state; set { state = value; Invalidate(); } }
    public NFBrakeView(NFPart p) { part = p; SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true); TabStop = true; }
    static Color C(int rgb, int a = 255) => Color.FromArgb(a, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
    /// <summary>
    /// Fill colours by polygon class. Any class not listed, including "part", gets the accent blue.
    /// </summary>
    public static int Fill(string c, bool dk) => c switch
    {
        "beam" => dk ? 0x4A545E : 0xB9C0C5,
        "adapter" => dk ? 0xB7AE96 : 0xB7AE96,
        "die" => dk ? 0x5A636A : 0x77828C,
        "punch" => dk ? 0x6E777E : 0x8E99A3,
        "finger" => dk ? 0x3E7F7B : 0x6FA8A4,
        "hit" => dk ? 0xFF5A4F : 0xC0392B,
        _ => dk ? 0x8FC7F5 : 0x245CA8,
    };
    protected override void OnPaint(PaintEventArgs e)
    {
        var sw = Stopwatch.GetTimestamp();
        Graphics g = e.Graphics;
        bool dk = part.Dark; float d = (float)Math.Max(1, this.ScreenDpi() / 96.0);
        Color page = dk ? C(0x15181C) : C(0xFFFFFF), muted = dk ? C(0x98A9B6) : C(0x5B6B62), line = dk ? C(0xE6EBF0) : C(0x1B1B19);
        g.Clear(page); g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using var font = new Font(SystemFonts.MessageBoxFont.FontFamily, 8.5f);
        using var mb = new SolidBrush(muted);
        if (part.Brake.Count == 0) { g.DrawString("No bend order to show in the press brake.", font, mb, 10 * d, 10 * d); return; }
        // The state is clamped into the list of brake pictures, so out-of-range steps show the
        // first or last picture.
        var pic = part.Brake[Math.Max(0, Math.Min(part.Brake.Count - 1, state))];
        // The fit box is read as minX, minY, maxX, maxY. A fixed box is used when the part gives
        // none.
        var bb = part.BrakeFit ?? new[] { -50.0, -50, 50, 80 };
        double aw = Math.Max(1, ClientSize.Width), ah = Math.Max(1, ClientSize.Height), pad = 24 * d, cap = 22 * d;
        // One scale fits the box inside the padding and above the caption band. Near-zero box
        // sizes are floored so the division stays finite.
        double sc = Math.Min((aw - 2 * pad) / Math.Max(1e-6, bb[2] - bb[0]), (ah - 2 * pad - cap) / Math.Max(1e-6, bb[3] - bb[1]));
        double ox = aw / 2 - (bb[0] + bb[2]) / 2 * sc, oy = (ah - cap) / 2 + (bb[1] + bb[3]) / 2 * sc;
        // y is flipped so that up in brake coordinates is up on screen, and the box is centred in
        // the area above the caption.
        PointF Pt(double[] q) => new((float)(ox + q[0] * sc), (float)(oy - q[1] * sc));
        using var outl = new Pen(Color.FromArgb(0x6E, line), 0.8f * d) { LineJoin = LineJoin.Round };
        foreach (var (cls, ring) in pic.Polys)
        {
            if (ring.Count < 3) continue;
            var pts = ring.Select(Pt).ToArray();
            // Part and collision polygons are drawn slightly translucent so tooling edges behind
            // them show through.
            using var br = new SolidBrush(C(Fill(cls, dk), cls is "part" or "hit" ? 0xEB : 255));
            g.FillPolygon(br, pts); g.DrawPolygon(outl, pts);
        }
        // State 0 is the part before any bend. State n shows the label of step n−1, or "Step n"
        // when that step has no entry.
        string cap2 = state > 0 ? (state - 1 < part.Steps.Count ? part.Steps[state - 1].Label : $"Step {state}") : "Step 1, before it bends";
        g.DrawString(cap2, font, mb, 10 * d, (float)(ah - 19 * d));
        // A blocked step shows its reason in bold, or a generic message when the reason is empty.
        if (!pic.Ok) using (var bd = new SolidBrush(C(Fill("hit", dk), 255))) using (var fb = new Font(font, FontStyle.Bold))
            g.DrawString("✖ " + (pic.Why.Length > 0 ? pic.Why : "It hits"), fb, bd, 10 * d, 10 * d);
        OnFrame?.Invoke((Stopwatch.GetTimestamp() - sw) * 1000.0 / Stopwatch.Frequency);
    }
}
