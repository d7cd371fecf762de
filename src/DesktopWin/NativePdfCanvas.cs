/*
 * Paints markup and pointer aids onto the canvas Graphics. DrawPointer draws the drag box, then
 * crosshair, snap guides and a ring at the pointer or snapped point, then a marker shaped by the
 * snap kind. DrawView draws one mark. It tries DrawMore first for glyph kinds. Then it tries a
 * cloud outline from CloudPath. If no cloud outline is drawn, it draws a textbox frame or passes
 * the mark to DrawMark, and textbox text is drawn last. The shared field fade holds the current
 * mark's opacity, and A and Col multiply alpha by it, so it must be set before colors are built
 * and put back to 1 afterwards. Px scales label sizes, halo widths and minimum stroke widths by
 * 1/z.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace DesktopWin;

// Native PDF viewer canvas: zoom + pan, selection, draw, edit-snap.
internal sealed partial class NativePdfCanvas : Control
{
    /// <summary>
    /// Draws in layers, each painted over the previous one: the drag box, then (only with a pointer
    /// position) guides and ring, then the snap marker.
    /// </summary>
    void DrawPointer(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        PointF p;
        // The box needs both ends. Min/Abs normalize it, so dragging in any direction gives a
        // positive size; a=(100,50), b=(40,80) gives (40,50,60,30) with cross true.
        if (boxFrom != null && boxTo != null)
        {
            var a = boxFrom.Value;
            var b = boxTo.Value;
            var r = new RectangleF(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
            // A right-to-left drag selects the green dashed style, and left-to-right uses solid
            // Blue; the fill alpha of 26 is about 10% of the color.
            bool cross = b.X < a.X;
            var c = cross ? ColorTranslator.FromHtml("#1F8A33") : Blue;
            using var fill = new SolidBrush(System.Drawing.Color.FromArgb(26, c));
            using var pen = new Pen(c, 1.5f);
            if (cross) pen.DashPattern = new float[] { 4, 3 };
            g.FillRectangle(fill, r);
            g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
        }
        // Without a pointer position nothing further is drawn, not even a snap hit.
        if (mouseAt == null) return;
        p = mouseAt.Value;
        // Priority: the snap hit's x,y (indices 0 and 1) win, then cur while dpts is set, else the
        // raw pointer.
        if (snapHit != null) p = Scr(new[] { snapHit[0], snapHit[1] });
        else if (dpts != null && cur != null) p = Scr(cur);
        var cs = new RectangleF(0, 0, ClientSize.Width, ClientSize.Height);
        if (Xhair)
        {
            using var xp = new Pen(System.Drawing.Color.FromArgb(191, 0, 173, 238), 1);
            // Antialiasing off plus rounded coordinates keep the 1px crosshair crisp; it is
            // switched back on so the ring is drawn smooth.
            g.SmoothingMode = SmoothingMode.None;
            g.DrawLine(xp, 0, (float)Math.Round(p.Y), cs.Right, (float)Math.Round(p.Y));
            g.DrawLine(xp, (float)Math.Round(p.X), 0, (float)Math.Round(p.X), cs.Bottom);
            g.SmoothingMode = SmoothingMode.AntiAlias;
        }
        // Tools listed in NoAid skip the guides and the ring.
        bool snapping = !NoAid.Contains(Tool);
        if (snapping)
        {
            using (var ap = new Pen(System.Drawing.Color.FromArgb(140, Blue), 1) { DashPattern = new float[] { 2, 4 } })
            {
                g.SmoothingMode = SmoothingMode.None;
                // The +0.5 centers each 1px dashed guide on a pixel row/column instead of
                // splitting it across two.
                float ay = (float)Math.Round(p.Y) + .5f, ax = (float)Math.Round(p.X) + .5f;
                g.DrawLine(ap, 0, ay, cs.Right, ay);
                g.DrawLine(ap, ax, 0, ax, cs.Bottom);
                g.SmoothingMode = SmoothingMode.AntiAlias;
            }
            // A white 4px ring goes under the 2px pink ring of the same 14px circle, giving it a
            // halo; the 3.2px dot marks the exact point.
            using (var wring = new Pen(System.Drawing.Color.White, 4))
                g.DrawEllipse(wring, p.X - 7, p.Y - 7, 14, 14);
            var ring = ColorTranslator.FromHtml("#E8358C");
            using (var pen = new Pen(ring, 2))
                g.DrawEllipse(pen, p.X - 7, p.Y - 7, 14, 14);
            using (var dot = new SolidBrush(ring))
                g.FillEllipse(dot, p.X - 1.6f, p.Y - 1.6f, 3.2f, 3.2f);
        }
        if (snapHit != null)
        {
            using var sp = new Pen(ColorTranslator.FromHtml("#FF2D95"), 2);
            var h = Scr(new[] { snapHit[0], snapHit[1] });
            // Index 2 holds the snap kind: 0 square, 1 X, 2 diamond, anything else circle, all
            // about 10–12 units across.
            int kind = (int)snapHit[2];
            if (kind == 0) g.DrawRectangle(sp, h.X - 5, h.Y - 5, 10, 10);
            else if (kind == 1) { g.DrawLine(sp, h.X - 5, h.Y - 5, h.X + 5, h.Y + 5); g.DrawLine(sp, h.X + 5, h.Y - 5, h.X - 5, h.Y + 5); }
            else if (kind == 2) g.DrawPolygon(sp, new[] { new PointF(h.X, h.Y - 6), new PointF(h.X + 6, h.Y), new PointF(h.X, h.Y + 6), new PointF(h.X - 6, h.Y) });
            else g.DrawEllipse(sp, h.X - 5, h.Y - 5, 10, 10);
        }
    }

    /// <summary>
    /// Keeps RGB and replaces alpha with alpha × fade, rounded; alpha 255 with fade 0.5 gives 128.
    /// </summary>
    Color A(Color c, int alpha) => System.Drawing.Color.FromArgb((int)Math.Round(alpha * fade), c.R, c.G, c.B);
    /// <summary>
    /// A null hex uses the default red, and a string FromHtml rejects falls back to the same red;
    /// both get the fade-scaled alpha.
    /// </summary>
    Color Col(string? hex, int alpha = 255)
    {
        int a = (int)Math.Round(alpha * fade);
        try { var c = ColorTranslator.FromHtml(hex ?? "#E53935"); return System.Drawing.Color.FromArgb(a, c); }
        catch { return System.Drawing.Color.FromArgb(a, 0xE5, 0x39, 0x35); }
    }

    // Resolved live color for an item-linked mark, else its own.
    string? ItemColor(NativePdfMark m) =>
        m.Item != null && Items.TryGetValue(m.Item, out var it) &&
        !string.IsNullOrEmpty(it.Item3) ? it.Item3 : m.Color;

    /// <summary>
    /// Reads only the first two entries of each point array.
    /// </summary>
    static PointF Pt(double[] p) => new((float)p[0], (float)p[1]);
    static PointF[] Pts(IEnumerable<double[]> P) => P.Select(Pt).ToArray();

    /// <summary>
    /// For example, z = 2 gives 0.5.
    /// </summary>
    float Px => (float)(1 / z);                 // 1 CSS px at the current zoom
    /// <summary>
    /// Width never drops below 0.7 × Px, so thin strokes stay visible. "dash" and "dot" pick
    /// patterns, which GDI+ scales by pen width; other values draw solid. The caller disposes the
    /// pen.
    /// </summary>
    Pen MakePen(Color c, double w, string? dash, bool round)
    {
        var p = new Pen(c, (float)Math.Max(w, 0.7 / z))
        {
            LineJoin = round ? LineJoin.Round : LineJoin.Miter,
            StartCap = round ? LineCap.Round : LineCap.Flat,
            EndCap = round ? LineCap.Round : LineCap.Flat,
        };
        if (dash == "dash") p.DashPattern = new float[] { 8, 5 };
        else if (dash == "dot") p.DashPattern = new float[] { 1.5f, 4 };
        // LsPen4 receives the requested width, not the floored one.
        LsPen4(p, w);
        return p;
    }

    // Outlined label (white halo under a colored glyph), baseline anchored.
    void Label(Graphics g, double x, double y, string t, Color c, bool middle = false,
               double size = 12, int weight = 800, double halo = 3)
    {
        // The text becomes a path so a halo can be stroked and then filled; em = size × Px, so
        // size 12 with Px 0.5 gives 6.
        var (fam, style) = NativePdfFonts.Of(weight);
        using var gp = new GraphicsPath();
        float em = (float)(size * Px);
        gp.AddString(t, fam, (int)style, em, new PointF(0, 0), StringFormat.GenericTypographic);
        // The ascent from font metrics moves the path up so y is the baseline; middle centers on
        // the path bounds' width.
        float asc = em * fam.GetCellAscent(style) / fam.GetEmHeight(style);
        var b = gp.GetBounds();
        using var m = new Matrix();
        m.Translate((float)x - (middle ? b.Width / 2 : 0), (float)y - asc);
        gp.Transform(m);
        // The halo's alpha follows fade, but the fill uses c exactly as passed. Stroking first and
        // filling over it leaves only the outer half of the halo showing.
        using var pen = new Pen(System.Drawing.Color.FromArgb((int)Math.Round(255 * fade), 255, 255, 255), (float)(halo * Px))
        { LineJoin = LineJoin.Round };
        g.DrawPath(pen, gp);
        using var br = new SolidBrush(c);
        g.FillPath(br, gp);
    }

    // Draw one mark (real markup rendering — bitmap parity with downloaded PDF).
    void DrawView(Graphics g, NativePdfMark m)
    {
        // DrawMore runs before the two-point check so single-point kinds (pin, note, attach) still
        // render.
        var P = m.Pts;
        if (P.Count == 0) return;
        // Extended glyph kinds (web MORE) — handled before the 2-point gate.
        if (DrawMore(g, m)) { fade = 1; return; }
        // Marks with fewer than two points or another kind go to DrawMark, then fade is reset.
        if (P.Count < 2 || m.K is not ("rect" or "line" or "ellipse" or "polygon"
            or "textbox" or "cloud" or "arrow" or "polyline" or "pen"))
        { DrawMark(g, m); DrawMarkOp(m); return; }
        // Op is clamped to [0,1]; 1.4 becomes 1 and -0.2 becomes 0.
        fade = Math.Max(0, Math.Min(1, m.Op));
        var c = Col(m.Color, 255);
        // A zero or negative width defaults to 1 here; DrawMore's default is 2.
        double w = m.W > 0 ? m.W : 1;
        // An empty Fill or "none" means no fill.
        bool fillable = !string.IsNullOrEmpty(m.Fill) && m.Fill != "none";
        bool box = m.K is "cloud" or "textbox"; // 2-point stored as 4-corner path
        bool clouded = false;
        if (m.K == "cloud" || m.Cloudy)
        {
            // Cloud outline from CloudPath; boxed kinds fold back to their
            // top-left and bottom-right corners.
            if (CloudPath is { } cloudPath)
            {
                // Box kinds pass only their first two points, normalized to min and max corners:
                // (200,50),(100,150) becomes (100,50),(200,150). Other kinds pass the full list.
                // The second argument is false only for polyline.
                List<double[]> rp = box
                    ? new List<double[]> { new[] { Math.Min(P[0][0], P[1][0]), Math.Min(P[0][1], P[1][1]) },
                                           new[] { Math.Max(P[0][0], P[1][0]), Math.Max(P[0][1], P[1][1]) } }
                    : P;
                using var path = cloudPath(rp, m.K != "polyline", box);
                if (path != null)
                {
                    if (fillable)
                    {
                        // Fill opacity defaults to 0.25 and is clamped, then faded again inside
                        // Col: FillOp null and Op 0.8 give 64, then 51.
                        double fo = Math.Max(0, Math.Min(1, m.FillOp ?? 0.25));
                        using var fb = new SolidBrush(Col(m.Fill, (int)Math.Round(255 * fo)));
                        g.FillPath(fb, path);
                    }
                    using var cp = MakePen(c, w, m.Dash, round: true);
                    cp.LineJoin = LineJoin.Round;
                    g.DrawPath(cp, path);
                    // Set only when a path came back; a null path or no CloudPath falls through to
                    // plain drawing.
                    clouded = true;
                }
            }
        }
        if (!clouded)
        {
            // Fill opacity defaults to 1 here, unlike the cloud branch.
            if (m.K == "textbox")
            {
                float bx = (float)Math.Min(P[0][0], P[1][0]), by = (float)Math.Min(P[0][1], P[1][1]);
                float bw = (float)Math.Abs(P[1][0] - P[0][0]), bh = (float)Math.Abs(P[1][1] - P[0][1]);
                if (fillable)
                {
                    using var fb = new SolidBrush(Col(m.Fill, (int)Math.Round(255 * (m.FillOp ?? 1))));
                    g.FillRectangle(fb, bx, by, bw, bh);
                }
                using var tp = MakePen(c, w, m.Dash, round: false);
                g.DrawRectangle(tp, bx, by, bw, bh);
            }
            else DrawMark(g, m);
        }
        // Text is drawn even on clouded boxes, inset 2 units per side; the Max(1, …) keeps the
        // layout size positive for tiny boxes.
        if (m.K == "textbox" && !string.IsNullOrEmpty(m.Text))
        {
            float bx = (float)Math.Min(P[0][0], P[1][0]), by = (float)Math.Min(P[0][1], P[1][1]);
            float bw = (float)Math.Abs(P[1][0] - P[0][0]), bh = (float)Math.Abs(P[1][1] - P[0][1]);
            // Size is in pixel units of g's current transform, default 12; text color prefers
            // TColor over Color, and alpha still follows fade.
            double fs = m.Fs > 0 ? m.Fs : 12;
            var (fam, style) = NativePdfFonts.Of(400);
            using var font = new Font(fam, (float)fs, style, GraphicsUnit.Pixel);
            using var br = new SolidBrush(Col(m.TColor ?? m.Color));
            g.DrawString(m.Text, font, br, new RectangleF(bx + 2, by + 2, Math.Max(1, bw - 4), Math.Max(1, bh - 4)),
                StringFormat.GenericTypographic);
        }
        DrawMarkOp(m);
    }

    // Restore full opacity after a mark is drawn.
    void DrawMarkOp(NativePdfMark m) => fade = 1;

    // Extended markup kinds; returns false when the mark is not one of them.
    bool DrawMore(Graphics g, NativePdfMark m)
    {
        // fade is set even when this returns false, so marks passed on to DrawMark are drawn with
        // it.
        var P = m.Pts;
        float k = Px;                                               // css px → doc px
        fade = Math.Max(0, Math.Min(1, m.Op));
        var c = Col(m.Color, 255);
        // Defaults here are width 2 and font size 12.
        double w = m.W > 0 ? m.W : 2;
        double fs = m.Fs > 0 ? m.Fs : 12;
        switch (m.K)
        {
            // The elbow runs 0.9 × fs horizontally from b, toward the side b lies on. With
            // a=(0,0), b=(100,40) and fs 12, it ends at (110.8,40) and text starts at
            // (114.8,44.2). The last Draw argument is true only when pointing left.
            case "leader": // Landing Point — 2 pts, short elbow + triangle head
                if (P.Count > 1)
                {
                    var a = P[0]; var b = P[1];
                    bool toR = b[0] >= a[0];
                    double hook = fs * .9;
                    var hkE = new[] { b[0] + (toR ? hook : -hook), b[1] };
                    using (var pen = MakePen(c, w, m.Dash, round: true))
                        g.DrawLines(pen, new[] { Pt(a), Pt(b), Pt(hkE) });
                    ArrowHead(a, b);
                    Draw(m.Text, hkE[0] + (toR ? 4 : -4), b[1] + fs * .35, fs,
                         Col(m.TColor ?? m.Color), 400, !toR);
                    return true;
                }
                // A single-point leader returns false and is passed on to DrawMark.
                break;

            case "callout": // web drawMore callout: a plain 2-pt line + a boxed note
                if (P.Count > 1)
                {
                    // An empty text becomes "Note". Width is 6.5 per character plus 10, at least
                    // 40: "Note" gives 36, so 40.
                    string t = string.IsNullOrEmpty(m.Text) ? "Note" : m.Text;
                    double bw = Math.Max(40, t.Length * 6.5 + 10);
                    using (var pen = MakePen(c, w, m.Dash, round: true))
                        g.DrawLine(pen, Pt(P[0]), Pt(P[1]));
                    // The 20-high box starts at P[1], 12 units above it; its outline ignores Dash.
                    var bx = new RectangleF((float)P[1][0], (float)(P[1][1] - 12), (float)bw, 20);
                    using (var fb = new SolidBrush(A(System.Drawing.Color.White, 255)))
                        g.FillRectangle(fb, bx);
                    using (var pen = MakePen(c, w, null, round: false))
                        g.DrawRectangle(pen, bx.X, bx.Y, bx.Width, bx.Height);
                    Draw(t, P[1][0] + 5, P[1][1] + 3, 11, c, 700);
                    return true;
                }
                break;

            case "pin": // status-colored pin, fixed size, source number inside
            {
                // Done is green, Rejected is gray, and any other status uses the mark color.
                var pc = m.Status == "Done" ? Col("#2E7D32") :
                         m.Status == "Rejected" ? Col("#78909C") : c;
                // Scaling by 1.4 × Px around P[0] keeps the pin a fixed size at every z;
                // Save/Restore undo the translate and scale.
                float gs = k * 1.4f;
                var st = g.Save();
                g.TranslateTransform((float)P[0][0], (float)P[0][1]);
                g.ScaleTransform(gs, gs);
                using (var path = new GraphicsPath())
                {
                    // teardrop: tip at the origin, radius 10, head center (0,-17)
                    path.AddBezier(0, 0, -6, -8, -10, -12, -10, -17);
                    // This arc's 20×20 box, centered at (0,-17), sweeps the top half; the two
                    // Béziers join it to the tip.
                    path.AddArc(-10, -27, 20, 20, 180, 180);
                    path.AddBezier(10, -17, 10, -12, 6, -8, 0, 0);
                    path.CloseFigure();
                    using var fb = new SolidBrush(pc);
                    g.FillPath(fb, path);
                    using var pen = new Pen(A(System.Drawing.Color.White, 255), 1.5f);
                    g.DrawPath(pen, path);
                }
                // The number shows only when N > 0, centered in the head's square in 10px bold
                // within the scaled space.
                if (m.N > 0)
                {
                    var (pf, ps) = NativePdfFonts.Of(700);
                    using var font = new Font(pf, 10, ps, GraphicsUnit.Pixel);
                    using var br = new SolidBrush(A(System.Drawing.Color.White, 255));
                    using var sf = new StringFormat
                    { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(m.N.ToString(CultureInfo.InvariantCulture), font, br,
                        new RectangleF(-10, -27, 20, 20), sf);
                }
                g.Restore(st);
                return true;
            }

            case "note": // comment note — sticky shape
            {
                // 1.1 × 1.3 = 1.43 × Px, so the note keeps a constant screen size like the pin.
                float s = k * 1.1f * 1.3f;
                var st = g.Save();
                g.TranslateTransform((float)P[0][0], (float)P[0][1]);
                g.ScaleTransform(s, s);
                // An empty Fill or "none" falls back to yellow.
                var fc = string.IsNullOrEmpty(m.Fill) || m.Fill == "none" ? Col("#FFE27A") : Col(m.Fill);
                var ec = Col("#7A5A00");
                using (var path = new GraphicsPath())
                {
                    // A 20×20 square whose bottom-right corner is cut from (10,4) to (4,10).
                    path.AddLines(new[] { new PointF(-10, -10), new PointF(10, -10), new PointF(10, 4),
                        new PointF(4, 10), new PointF(-10, 10) });
                    path.CloseFigure();
                    using var fb = new SolidBrush(fc);
                    g.FillPath(fb, path);
                    using var pen = new Pen(ec, 1);
                    g.DrawPath(pen, path);
                }
                // folded-corner crease
                using (var pen = new Pen(ec, 1))
                {
                    // The crease follows the cut; three lines suggest text, with the last one
                    // shorter.
                    g.DrawLines(pen, new[] { new PointF(4, 10), new PointF(4, 4), new PointF(10, 4) });
                    g.DrawLine(pen, -6, -4, 6, -4);
                    g.DrawLine(pen, -6, 0, 6, 0);
                    g.DrawLine(pen, -6, 4, 1, 4);
                }
                g.Restore(st);
                return true;
            }

            case "attach": // attachment paperclip in a ring
            {
                // Max(1, Px) floors the scale at 1.2, so unlike pin and note the icon never
                // shrinks below that.
                float s = 1.2f * Math.Max(1, k);
                var st = g.Save();
                g.TranslateTransform((float)P[0][0], (float)P[0][1]);
                g.ScaleTransform(s, s);
                using (var fb = new SolidBrush(A(System.Drawing.Color.White, 255)))
                    g.FillEllipse(fb, -11, -11, 22, 22);
                using (var pen = new Pen(c, 1.5f))
                    g.DrawEllipse(pen, -11, -11, 22, 22);
                using var cp = new Pen(c, 1.5f * 1.25f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                // This extra 0.8 scale applies only to the clip, after the ring; the clip's pen
                // width shrinks with it.
                g.ScaleTransform(0.8f, 0.8f);
                g.DrawLines(cp, new[] { new PointF(4, -3), new PointF(-2, 3), new PointF(1, 6), new PointF(7, 0),
                    new PointF(2, -5), new PointF(-4, 1), new PointF(3, 8), new PointF(8, 3) });
                g.Restore(st);
                return true;
            }

            case "redact": // 2-pt black out-box (dashed red while unapplied; 35% pending)
            case "link":   // hyperlink region — blue outline + ↗ url label
                if (P.Count > 1)
                {
                    float rx = (float)Math.Min(P[0][0], P[1][0]), ry = (float)Math.Min(P[0][1], P[1][1]);
                    float rw = (float)Math.Abs(P[1][0] - P[0][0]), rh = (float)Math.Abs(P[1][1] - P[0][1]);
                    if (m.K == "redact")
                    {
                        // Applied redactions are opaque black. Pending ones are alpha 89 (about
                        // 35%) with a dashed red border 1.5 × Px wide; both alphas are further
                        // faded.
                        using (var fb = new SolidBrush(A(System.Drawing.Color.Black, m.Applied ? 255 : 89)))
                            g.FillRectangle(fb, rx, ry, rw, rh);
                        if (!m.Applied)
                        using (var pen = new Pen(Col("#C62828"), 1.5f * k)
                        { DashPattern = new float[] { 3.3333333f, 2f } })
                            g.DrawRectangle(pen, rx, ry, rw, rh);
                    }
                    else
                    {
                        var lc = Col("#1E63C4");
                        // Link fill alpha is 18. The label sits right-aligned at the box's
                        // top-right corner, 3 × Px above it, at size 9 × Px.
                        using (var fb = new SolidBrush(A(lc, 18)))
                            g.FillRectangle(fb, rx, ry, rw, rh);
                        using (var pen = new Pen(lc, 1.2f * k))
                            g.DrawRectangle(pen, rx, ry, rw, rh);
                        if (!string.IsNullOrEmpty(m.Link))
                            Draw("↗ " + m.Link, rx + rw, ry - 3 * k, 9 * k, lc, 700, anchorEnd: true);
                    }
                    return true;
                }
                break;
        }
        // False tells DrawView to carry on with its generic rendering.
        return false;
    }

    // Unscaled text (label sizes are document-ish screen px like the web).
    void Words(Graphics g, string t, double x, double y, double size, Color c, int weight, bool baseline = true)
    {
        // Skips empty text and text where size × z is below 1. Unlike Label, the size is not
        // multiplied by Px.
        if (string.IsNullOrEmpty(t) || size * z < 1) return;
        var (fam, style) = NativePdfFonts.Of(weight);
        using var f = new Font(fam, (float)size, style, GraphicsUnit.Pixel);
        using var br = new SolidBrush(c);
        // With baseline true, y is moved up by the ascent so it marks the baseline; otherwise y is
        // the top.
        double asc = baseline ? size * fam.GetCellAscent(style) / fam.GetEmHeight(style) : 0;
        g.DrawString(t, f, br, (float)x, (float)(y - asc), StringFormat.GenericTypographic);
    }
}
