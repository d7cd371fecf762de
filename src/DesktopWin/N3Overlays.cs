/*
 * Draws two overlays for the 3D view. N3Tag is a rounded label: Put sizes it from its text, places
 * it near a point inside its parent, and paints it over the background colour sampled at its
 * centre. N3CubeCtl draws the cube from N3Cube.Geo at the shared camera's yaw and pitch, and
 * tracks hover with N3Cube.Hit. On mouse up it finishes a drag, calls HomeView, or turns to the
 * clicked target through N3Cube.Look and TurnTo. Both controls fill their own rectangle with the
 * colour N3Bg.At computes, so they blend into the graded background without transparency.
 */
using System.Drawing.Drawing2D;

namespace DesktopWin;

/// <summary>A small rounded label drawn over the view; it lets mouse input pass through to the view below.</summary>
internal sealed class N3Tag : Control
{
    public bool Small;
    public Color Fill = Color.FromArgb(200, 70, 20);   // orange (default)
    /// <summary>
    /// Background colour sampled by the last Put; OnPaint clears with it so the area outside the
    /// rounded corners matches what lies behind.
    /// </summary>
    private Color under = Color.White;
    public N3Tag()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        ForeColor = Color.White; TabStop = false;
    }
    /// <summary>
    /// Builds a new Font on every access, so each caller must dispose it; 12.5 px at 96 DPI becomes
    /// 18.75 px at 144.
    /// </summary>
    private Font Fnt => new("Segoe UI", (float)((Small ? 12.0 : 12.5) * this.ScreenDpi() / 96.0), FontStyle.Bold, GraphicsUnit.Pixel);
    public void Put(string text, Point at, bool above, Func<Point, Color> bgAt)
    {
        double k = this.ScreenDpi() / 96.0; using var f = Fnt;
        var sz = TextRenderer.MeasureText(text, f, Size.Empty, TextFormatFlags.NoPadding); int w = sz.Width + (int)((Small ? 16 : 16) * k), h = (int)((Small ? 23 : 22) * k);
        // With above, the tag is centred on the anchor and raised 26 scaled pixels; otherwise the
        // anchor is its top-left corner.
        var loc = above ? new Point(at.X - w / 2, at.Y - (int)(26 * k)) : at;
        // Keeps the whole tag inside the parent; a parent smaller than the tag pins it to 0.
        if (Parent != null) { loc.X = Math.Max(0, Math.Min(Parent.ClientSize.Width - w, loc.X)); loc.Y = Math.Max(0, Math.Min(Parent.ClientSize.Height - h, loc.Y)); }
        // changed is worked out before under, Text and Size are updated, so a repaint is asked for
        // only when colour, text or size really differ.
        Color u = bgAt(new(loc.X + w / 2, loc.Y + h / 2)); bool changed = (u != under) || Text != text || Size != new Size(w, h); under = u;
        if (Text != text || Size != new Size(w, h)) { Text = text; Size = new(w, h); }
        if (Location != loc) Location = loc;
        if (!Visible) Visible = true;
        if (Parent != null && Parent.Controls.GetChildIndex(this) != 0) BringToFront();
        if (changed) Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics; g.Clear(under); g.SmoothingMode = SmoothingMode.AntiAlias;
        double k = this.ScreenDpi() / 96.0; float rad = (float)((Small ? 6.0 : 7.0) * k);
        using var path = new GraphicsPath(); var rc = new RectangleF(0, 0, Width - 1, Height - 1);
        path.AddArc(rc.X, rc.Y, 2 * rad, 2 * rad, 180, 90);
        path.AddArc(rc.Right - 2 * rad, rc.Y, 2 * rad, 2 * rad, 270, 90);
        path.AddArc(rc.Right - 2 * rad, rc.Bottom - 2 * rad, 2 * rad, 2 * rad, 0, 90);
        path.AddArc(rc.X, rc.Bottom - 2 * rad, 2 * rad, 2 * rad, 90, 90); path.CloseFigure();
        using (var b = new SolidBrush(Fill)) g.FillPath(b, path);
        using var fnt = Fnt; TextRenderer.DrawText(g, Text, fnt, ClientRectangle, Color.White, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
    /// <summary>
    /// Answers message 0x84 with -1 and skips the base handler; every other message takes the
    /// normal path.
    /// </summary>
    protected override void WndProc(ref Message m) { if (m.Msg == 0x84) { m.Result = (nint)(-1); return; } base.WndProc(ref m); }   // fully passthrough
}

/// <summary>The view cube: dragging rotates the shared camera, clicking a face or corner turns the view
/// to it, and the home button restores the home view. Painted over the view's background colour.</summary>
internal sealed class N3CubeCtl : Control
{
    private readonly N3View v;
    private N3Cube.HitT? hov;
    private bool homeHov;
    /// <summary>
    /// Set by a left press: the press point, the camera angles at that moment, and whether movement
    /// has passed the drag threshold.
    /// </summary>
    private (Point S, double Yaw, double Pitch, bool Drag)? down;
    public N3CubeCtl(N3View view) { v = view; SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true); TabStop = false; }
    /// <summary>
    /// Never below 1, so on low DPI the cube keeps its base size.
    /// </summary>
    private double K => Math.Max(1.0, this.ScreenDpi() / 96.0);              // scale up for HiDPI
    /// <summary>
    /// Turns pixels into the cube's unscaled drawing units, undoing the scale and the (8,4)
    /// translate in OnPaint; with K=1.5, pixel (12,12) becomes (0,4).
    /// </summary>
    private (double X, double Y) Local(Point p) => (p.X / K - 8.0, p.Y / K - 4.0);
    /// <summary>
    /// These bounds are control units 0 to 24 on both axes, the home button's square.
    /// </summary>
    private bool InHome(Point p) { var (x, y) = Local(p); return x >= -8 && x < 16 && y >= -4 && y < 20; }
    private static Color C(int r, int g, int b, double a = 1) => Color.FromArgb((int)Math.Round(Math.Max(0, Math.Min(1, a)) * 255), r, g, b);
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Samples the background at this control's centre as a fraction of the view's client size;
        // Max(1, …) avoids dividing by zero.
        var bgc = N3Bg.At(v.Bg, (Left + Width / 2.0) / Math.Max(1, v.ClientSize.Width), (Top + Height / 2.0) / Math.Max(1, v.ClientSize.Height));
        g.Clear(Color.FromArgb((int)(bgc[0] * 255), (int)(bgc[1] * 255), (int)(bgc[2] * 255)));
        g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.ScaleTransform((float)K, (float)K); g.TranslateTransform(8, 4);
        var (faces, corners, (_, axR, axU)) = N3Cube.Geo(v.Cam.Yaw, v.Cam.Pitch);
        using var axF = new Font("Segoe UI", 10f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var homeF = new Font("Segoe UI", 8f, FontStyle.Bold, GraphicsUnit.Pixel);
        // Skips faces with D at or below 0.02 and paints in ascending D, so larger D ends up on
        // top.
        foreach (var f in faces.Where(f => f.D > 0.02).OrderBy(f => f.D))
        {
            var pts = f.Pts.Select(q => new PointF((float)q.X, (float)q.Y)).ToArray();
            // Larger D means a more opaque fill: D=1 gives alpha 0.97 × 255 ≈ 247.
            using (var br = new SolidBrush(hov != null && hov.F == f.L ? Color.FromArgb(191, 227, 196) : C(255, 255, 255, 0.72 + 0.25 * f.D))) g.FillPolygon(br, pts);
            using (var pen = new Pen(Color.FromArgb(125, 135, 146), 1f)) g.DrawPolygon(pen, pts);
            if (f.D > 0.35)
            {
                // Label alpha reaches full at D ≈ 0.71.
                using var tb = new SolidBrush(C(43, 50, 56, Math.Min(1, f.D * 1.4))); var sz = g.MeasureString(f.L, axF);
                g.DrawString(f.L, axF, tb, (float)f.C.X - sz.Width / 2, (float)f.C.Y - sz.Height / 2);
            }
        }
        foreach (var c in corners.Where(c => c.D > 0.3))
        {
            bool sel = hov?.C is { } cc && cc.X == c.V.X && cc.Y == c.V.Y && cc.Z == c.V.Z;
            float r = sel ? 5f : 3f;
            using var br = new SolidBrush(sel ? Color.FromArgb(57, 181, 74) : C(43, 50, 56, 0.35));
            g.FillEllipse(br, (float)c.S.X - r, (float)c.S.Y - r, 2 * r, 2 * r);
        }
        var o = (X: 16.0, Y: 106.0);
        foreach (var (ax, col, lb) in new[] { (new V3(1, 0, 0), Color.FromArgb(229, 57, 53), "X"), (new V3(0, 1, 0), Color.FromArgb(57, 181, 74), "Y"), (new V3(0, 0, 1), Color.FromArgb(37, 99, 235), "Z") })
        {
            // Projects each world axis onto the view's right and up vectors, 13 units long; screen
            // Y grows downward, hence the subtraction.
            var p = (X: o.X + V3.Dot(ax, axR) * 13, Y: o.Y - V3.Dot(ax, axU) * 13);
            using (var pen = new Pen(col, 2f)) g.DrawLine(pen, (float)o.X, (float)o.Y, (float)p.X, (float)p.Y);
            using var tb = new SolidBrush(col); g.DrawString(lb, homeF, tb, (float)p.X + 2, (float)p.Y - 1 - homeF.Height * 0.8f);
        }
        // Home button: back to the saved home view.
        g.TranslateTransform(-8, -4);   // back to control space
        using (var br = new SolidBrush(homeHov ? Color.FromArgb(232, 246, 234) : Color.White)) g.FillRectangle(br, 0, 0, 24, 24);
        using (var pen = new Pen(homeHov ? Color.FromArgb(57, 181, 74) : Color.FromArgb(207, 214, 210), 1f)) g.DrawRectangle(pen, 0, 0, 23, 23);   // hit zone stays 24×24
        using (var pen = new Pen(homeHov ? Color.FromArgb(31, 138, 51) : Color.FromArgb(74, 85, 96), 1.6f))
        {
            g.DrawLines(pen, new[] { new PointF(6, 12), new PointF(12, 6.5f), new PointF(18, 12) });
            g.DrawLines(pen, new[] { new PointF(8, 11), new PointF(8, 18), new PointF(16, 18), new PointF(16, 11) });
        }
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (down is { } dn)
        {
            var dx = (e.X - dn.S.X) / K; var dy = (e.Y - dn.S.Y) / K;
            // Once the pointer has moved more than 3 units, Drag stays set until release, so a
            // click that wanders becomes a drag.
            if (Math.Sqrt(dx * dx + dy * dy) > 3) down = (dn.S, dn.Yaw, dn.Pitch, true);
            if (down.Value.Drag)
            {
                // Uses the angles saved at the press and the total offset, so rotation does not
                // build up across moves.
                var r = N3Cube.Drag(dn.Yaw, dn.Pitch, dx, dy); v.Cam.Yaw = r.Yaw; v.Cam.Pitch = r.Pitch;
                v.Invalidate(); Invalidate();
            }
            return;
        }
        var home = InHome(e.Location);
        var (sx, sy) = Local(e.Location);
        var hit = home ? null : N3Cube.Hit(v.Cam.Yaw, v.Cam.Pitch, sx, sy);
        Cursor = (home || hit != null) ? Cursors.Hand : Cursors.SizeAll;
        // Repaints only when the home hover, hovered face label or hovered corner changed.
        if (home != homeHov || (hit?.F ?? "") != (hov?.F ?? "") || !Equals(hit?.C, hov?.C)) { homeHov = home; hov = hit; Invalidate(); }
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hov = null; homeHov = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Capture keeps move and up events coming if the pointer leaves the control mid-drag.
        Capture = true; down = (e.Location, v.Cam.Yaw, v.Cam.Pitch, false);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var dn = down; down = null;
        // down was cleared above, so every release ends the gesture; only a press that never
        // became a drag continues as a click.
        if (dn is not { Drag: false }) return;
        if (InHome(e.Location)) { v.HomeView(); return; }
        var (X, Y) = Local(e.Location);
        var h = N3Cube.Hit(v.Cam.Yaw, v.Cam.Pitch, X, Y);
        var look = N3Cube.Look(h);
        if (look is { } t) v.TurnTo(t.Yaw, t.Pitch);
    }
}

/// <summary>The background colour at a fractional window position: a radial ramp of up to four colour stops.</summary>
internal static class N3Bg
{
    /// <summary>
    /// Returns red, green and blue as fractions that the caller multiplies by 255. bg.V holds up to
    /// four stops of four numbers each (colour, then position), the centre at 16–17, the radii at
    /// 18–19 and the stop count at 20, clamped to 1–4.
    /// </summary>
    public static float[] At(N3BG bg, double u, double v)
    {
        // t is the elliptical distance from the centre: with radius 0.5 and a point 0.25 to the
        // right of it, t = 0.5.
        var s = bg.V; double t = Math.Sqrt(Math.Pow((u - s[16]) / s[18], 2) + Math.Pow((v - s[17]) / s[19], 2)); int n = Math.Max(1, Math.Min(4, (int)s[20]));
        var o = new[] { s[0], s[1], s[2] };
        for (int i = 1; i < n; i++)
        {
            double a = s[(i - 1) * 4 + 3], b = s[i * 4 + 3];
            // Each pair whose start t has reached overwrites the colour, so the last such pair
            // wins; stops at 0 and 1 with t=0.5 give the midpoint colour, and t below the first
            // position keeps stop 0's colour.
            if (t >= a) { double F = Math.Max(0, Math.Min(1, (t - a) / Math.Max(b - a, 1e-5))); for (int j = 0; j < 3; j++) o[j] = (float)(s[(i - 1) * 4 + j] + (s[i * 4 + j] - s[(i - 1) * 4 + j]) * F); }
        }
        return o;
    }
}
