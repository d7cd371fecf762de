/*
 * Paints and drives a scrolling list of job rows drawn entirely in OnPaint, in one of two layouts:
 * header and columns when Look is null, or one rounded box per row placed by the NJLook geometry
 * scaled by Px. SetRows receives the display order as indices into L.Rows, and Relayout then sizes
 * the scroll range from Total and RowH. Painting, hit-testing, wheel and key handling all share
 * the scroll offset top and the positions sel and hover, each counted in Ix rather than in L.Rows.
 * User actions are reported through the Open, Menu, SortBy and TypeChar callbacks, and each paint
 * records its cost before raising Painted.
 */
using System.Diagnostics;

namespace DesktopWin;

/// <summary>Native rows table for the native-jobs lists. Every cell is a string and every pill a
/// rounded path, painted with GDI+. Without a look it paints the legacy header-and-rows layout;
/// with one, each row is its own rounded box using the look's column positions, padding, fonts
/// and colours.
/// </summary>
sealed class NativeJobsTable : Control
{
    /// <summary>
    /// Source of rows, columns, colours and empty-state text; when null, only the background
    /// paints.
    /// </summary>
    public NativeJobsList? L;
    /// <summary>
    /// Display order: screen position i shows L.Rows[Ix[i]], and sel and hover count positions in
    /// this array.
    /// </summary>
    public int[] Ix = [];
    /// <summary>
    /// SortCol marks which header gets an arrow; a positive SortDir shows ▲ and anything else ▼.
    /// The table only draws this and reports header clicks through SortBy.
    /// </summary>
    public int SortCol = -1, SortDir;
    public NJLook? Look;
    public float Px = 1;             // Look's pixels per CSS-px
    public double LastFrameMs;       // the last paint's CPU cost

    /// <summary>
    /// Called with the row's Id on a left click, or on Enter or Space with a selection.
    /// </summary>
    public Action<string>? Open;
    /// <summary>
    /// Called with the row's Id and a point in control coordinates on a right click, a click in the
    /// menu strip, the Apps key or Shift+F10.
    /// </summary>
    public Action<string, Point>? Menu;
    public Action<int>? SortBy;
    /// <summary>
    /// Receives printable characters other than space, in the legacy layout only.
    /// </summary>
    public Action<char>? TypeChar;
    /// <summary>
    /// Used in the no-match message with an s appended, so "job" gives "No jobs match that search."
    /// </summary>
    public string Noun = "job";
    /// <summary>Raised after each paint.</summary>
    public Action? Painted;

    /// <summary>
    /// Shown only in the legacy layout; in the look layout scrolling uses the wheel and keys,
    /// within the same range.
    /// </summary>
    readonly VScrollBar vs = new() { Dock = DockStyle.Right };
    /// <summary>
    /// top is the scroll offset in pixels from the start of the row area; sel and hover are
    /// positions in Ix, or -1 for none.
    /// </summary>
    int top, sel = -1, hover = -1;

    public NativeJobsTable()
    {
        // Every pixel is drawn in OnPaint, so double buffering avoids flicker, and ResizeRedraw
        // repaints on each size change; Selectable and TabStop let the control take focus for
        // keys.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                 | ControlStyles.UserPaint, true);
        TabStop = true;
        Controls.Add(vs);
        // Dragging the bar sets top directly; every other path sets vs.Value from top.
        vs.Scroll += (_, _) => { top = vs.Value; Invalidate(); };
    }

    /// <summary>Whether the rows carry a second line; legacy rows grow from 34 to 48 px.</summary>
    public bool Two;
    /// <summary>
    /// DPI scale for the legacy layout; at 144 DPI it is 1.5, so a 34 px row becomes 51 px.
    /// </summary>
    float K => this.ScreenDpi() / 96f;
    /// Legacy header height; the look has no header.
    int HeadH => Look == null ? (int)(34 * K) : 0;
    /// <summary>
    /// In the look layout a row takes the box height plus the gap between boxes; H 40 and Gap 8 at
    /// Px 1.25 give 60 px.
    /// </summary>
    int RowH => Look == null ? (int)((Two ? 48 : 34) * K)
        : Math.Max(1, (int)Math.Round((Look.H + Look.Gap) * Px));
    /// <summary>
    /// With a menu column in the look, the menu strip runs from its X to the right edge; otherwise
    /// it is 40 px scaled by DPI.
    /// </summary>
    int MenuW => Look is { Menu: { W: > 0 } m }
        ? Math.Max(1, Width - (int)Math.Round(m.X * Px))
        : (int)(40 * K);
    // Space above the first row box: the look's top less half its gap.
    int Lead => Look is { } l ? (int)Math.Round(Math.Max(0, l.Top - l.Gap / 2) * Px) : 0;
    /// <summary>
    /// The full scroll height is all rows, plus the lead and 12 CSS-px below the last box in the
    /// look layout; 10 legacy rows of 34 px give 340.
    /// </summary>
    int Total => Ix.Length * RowH + (Look != null ? Lead + (int)Math.Round(12 * Px) : 0);

    /// <summary>ix: row indices (post-filter/sort). keepTop keeps the scroll position across
    /// poll refreshes; the page-back (a fresh set) resets it.</summary>
    public void SetRows(int[] ix, bool keepTop)
    {
        Ix = ix;
        // Two is derived from the whole of L.Rows, not from ix.
        Two = L != null && NativeJobsOrder.TwoLine(L.Rows);
        if (!keepTop) top = 0;
        // Clamps the selection to the new row count; an empty set leaves sel at -1.
        if (sel >= Ix.Length) sel = Ix.Length - 1;
        // Total depends on Ix.Length, and RowH depends on Two, so the scroll range is recomputed
        // after both change.
        Relayout();
        Invalidate();
    }
    void Relayout()
    {
        int vh = Math.Max(0, Height - HeadH), total = Total;
        vs.Minimum = 0; vs.LargeChange = Math.Max(1, vh); vs.SmallChange = RowH;
        // A WinForms scrollbar reaches only Maximum - LargeChange + 1, so this Maximum with
        // LargeChange vh caps the bar at total - vh, the same cap applied to top.
        vs.Maximum = Math.Max(0, total - 1);
        // Keeps top within 0..total - vh; 340 px of rows in a 300 px view allow top up to 40.
        top = Math.Max(0, Math.Min(top, Math.Max(0, total - vh)));
        vs.Value = Math.Min(top, Math.Max(0, vs.Maximum));
        vs.Visible = Look == null && total > vh;
    }
    /// <summary>
    /// A resize changes vh, so the range and the clamp on top are recomputed.
    /// </summary>
    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

    // Legacy column proportions.
    float[] Widths(int w)
    {
        int cols = L?.Cols.Count ?? 0;
        var wf = new float[cols];
        if (cols == 0) return wf;
        float sum = 0;
        for (int c = 0; c < cols; c++)
        {
            // Weights are 3.2 for the first column, 1.1 for numeric columns and 1.4 for the rest,
            // scaled to fill the width; columns first, text and numeric sum to 5.7, so 570 usable
            // px give 320, 140 and 110.
            wf[c] = c == 0 ? 3.2f : L!.Cols[c].Num ? 1.1f : 1.4f;
            sum += wf[c];
        }
        // The usable width excludes the menu strip and a visible scrollbar and is never below 100
        // px.
        int usable = Math.Max(100, w - MenuW - (vs.Visible ? vs.Width : 0));
        for (int c = 0; c < cols; c++) wf[c] = wf[c] / sum * usable;
        return wf;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Timing starts before any drawing, so LastFrameMs covers the whole paint in either
        // layout.
        long t0 = Stopwatch.GetTimestamp();
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var L = this.L;
        // The clear runs before the null check, so an unbound table still paints a plain surface.
        g.Clear(L?.Card ?? SystemColors.Window);
        if (L == null) return;
        // The look layout times itself and returns here, skipping the header and the empty-state
        // text.
        if (Look != null) { PaintLook(g, Look, L); LastFrameMs = (Stopwatch.GetTimestamp() - t0) * 1e3 / Stopwatch.Frequency; Painted?.Invoke(); return; }

        using var body = new Font(Font.FontFamily, 13f * K, FontStyle.Regular, GraphicsUnit.Pixel);
        using var body2 = new Font(body, FontStyle.Bold);
        using var small = new Font(Font.FontFamily, 11.5f * K, FontStyle.Regular, GraphicsUnit.Pixel);
        using var head = new Font(Font.FontFamily, 11f * K, FontStyle.Bold, GraphicsUnit.Pixel);
        using var pill = new Font(Font.FontFamily, 11f * K, FontStyle.Bold, GraphicsUnit.Pixel);
        using var fg = new SolidBrush(L.Fg);
        using var mute = new SolidBrush(L.Mute);
        using var headPen = new SolidBrush(L.Head);
        using var linePen = new Pen(L.Line, Math.Max(1, K));
        // trackW is the width left of the scrollbar; rows, the header and the divider lines stop
        // there.
        int trackW = Width - (vs.Visible ? vs.Width : 0);
        var widths = Widths(Width);
        float padX = 10 * K;
        int rh = RowH, hh = HeadH;
        using var fmt = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        // Despite its name, this format right-aligns; numeric columns use it.
        using var center = new StringFormat(fmt) { Alignment = StringAlignment.Far };

        // Only rows that meet the view paint, plus one past the bottom for a partly visible row;
        // top 100 with 34 px rows gives first 2.
        int first = Math.Max(0, top / rh), lastV = Math.Min(Ix.Length - 1, (top + Height - hh) / rh + 1);
        // Rows paint clipped below the header.
        g.SetClip(new Rectangle(0, hh, trackW, Height - hh));
        for (int i = first; i <= lastV; i++)
        {
            var row = L.Rows[Ix[i]];
            int y = hh + i * rh - top;
            if (i == sel || i == hover)
            {
                // Selection tints more strongly than hover, at alpha 46 against 22, in the accent
                // colour.
                using var hoverBg = new SolidBrush(Color.FromArgb(i == sel ? 46 : 22, L.Acc));
                g.FillRectangle(hoverBg, 0, y, trackW, rh);
            }
            float x = 0;
            for (int c = 0; c < widths.Length; c++)
            {
                var cell = c < row.Cells.Length ? row.Cells[c] : null;
                float cw = widths[c];
                if (cell != null)
                {
                    bool right = L.Cols[c].Num;
                    // With subtext or a Sub pill, the main text takes the upper half of the row
                    // and a second line starts at 52% of its height.
                    bool two = cell.S.Length > 0 || cell.P.Any(p => p.Sub);
                    float mainY = two ? y + rh * 0.08f : y;
                    float mainH = two ? rh * 0.5f : rh;
                    float subY = y + rh * 0.52f;
                    float subH = rh * 0.4f;

                    float tx = x + padX, tw = cw - 2 * padX;
                    var f = c == 0 ? body2 : body;
                    // The measured width, capped at the text width, places the following pills
                    // just after the text.
                    float w = Math.Min(tw, g.MeasureString(cell.T, f).Width);
                    g.DrawString(cell.T, f, fg, new RectangleF(tx, mainY, tw, mainH), right ? center : fmt);

                    float px = right ? tx + tw : tx + w + 4 * K;
                    foreach (var p in cell.P.Where(p => !p.Sub))
                        px = Pill(g, p, pill, px, mainY + mainH / 2, x + cw - padX, L);
                    if (two)
                    {
                        // Sub pills start at the left padding, and the subtext follows the last of
                        // them.
                        float px2 = tx;
                        foreach (var p in cell.P.Where(p => p.Sub))
                            px2 = Pill(g, p, pill, px2, subY + subH / 2, x + cw - padX, L);
                        if (cell.S.Length > 0)
                            g.DrawString(cell.S, small, mute, new RectangleF(px2, subY, Math.Max(0, tx + tw - px2), subH), right ? center : fmt);
                    }
                }
                x += cw;
            }
            // menu dots
            if (row.Id.Length > 0)
            {
                // Three dots are centred in the menu strip and stacked 5.5 px (scaled) apart.
                float cx = trackW - MenuW / 2f;
                for (int d = -1; d <= 1; d++)
                    g.FillEllipse(mute, cx - 1.7f * K, y + rh / 2f + d * 5.5f * K - 1.7f * K, 3.4f * K, 3.4f * K);
            }
            g.DrawLine(linePen, 0, y + rh - 1, trackW, y + rh - 1);
        }
        // The clip is lifted so the empty message and the header can paint in the header band.
        g.ResetClip();
        if (Ix.Length == 0)
        {
            // With no rows at all, the list's own empty texts show when EmptyT is set; when rows
            // exist but none are in Ix, the no-match message shows with no subtext.
            string main = L.Rows.Count == 0 && L.EmptyT.Length > 0 ? L.EmptyT : "No " + Noun + "s match that search.";
            string sub = L.Rows.Count == 0 ? L.EmptyS : "";
            using var empty = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(main, body2, fg, new RectangleF(0, hh + 40 * K, trackW, 24 * K), empty);
            if (sub.Length > 0)
                g.DrawString(sub, small, mute, new RectangleF(0, hh + 66 * K, trackW, 40 * K), empty);
        }

        // The header paints last, on the card colour, over the band kept free by the row clip.
        using var headBg = new SolidBrush(L.Card);
        g.FillRectangle(headBg, 0, 0, trackW, hh);
        float hx = 0;
        for (int c = 0; c < widths.Length; c++)
        {
            // Labels are upper-cased, and the sorted column gets an arrow, such as NAME ▲ when
            // SortCol is 0 and SortDir is 1.
            string hs = L.Cols[c].Label.ToUpperInvariant() + (SortCol == c ? (SortDir > 0 ? " ▲" : " ▼") : "");
            g.DrawString(hs, head, headPen, new RectangleF(hx + padX, 0, widths[c] - 2 * padX, hh),
                L.Cols[c].Num ? center : fmt);
            hx += widths[c];
        }
        g.DrawLine(linePen, 0, hh - 1, trackW, hh - 1);
        LastFrameMs = (Stopwatch.GetTimestamp() - t0) * 1e3 / Stopwatch.Frequency;
        Painted?.Invoke();
    }

    /// Rounded-rect path for one row box, fill + clip shape alike.
    static System.Drawing.Drawing2D.GraphicsPath RoundRect(RectangleF r, float rad)
    {
        var p = new System.Drawing.Drawing2D.GraphicsPath();
        // k is the corner diameter, capped at the box's smaller side; radius 8 in a 40 by 12 box
        // gives 12.
        float k = Math.Min(rad * 2, Math.Min(r.Width, r.Height));
        // Below half a pixel the corners would not show, so a plain rectangle is used.
        if (k < 0.5f) { p.AddRectangle(r); return p; }
        // Arcs run clockwise from the top-left, and CloseFigure joins them with the straight
        // edges.
        p.AddArc(r.X, r.Y, k, k, 180, 90);
        p.AddArc(r.Right - k, r.Y, k, k, 270, 90);
        p.AddArc(r.Right - k, r.Bottom - k, k, k, 0, 90);
        p.AddArc(r.X, r.Bottom - k, k, k, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// Paints each row as its own rounded box with the look's background, border and radius;
    /// each cell at its column's padding and in its own colour, each pill after its text.
    void PaintLook(Graphics g, NJLook k, NativeJobsList L)
    {
        float px = Px;
        g.Clear(L.Bg);                  // visible behind the rounded boxes
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var first = NJLook.Of(k.First, 13, 700, px);
        using var main = NJLook.Of(k.Main, 13, 500, px);
        using var sub = NJLook.Of(k.Sub, 11.5f, 500, px);
        using var pill = NJLook.Of(k.Pill, 10.5f, 700, px);
        // The look's background is used only when it exists and is not fully transparent;
        // otherwise the card colour is used.
        using var boxBg = new SolidBrush(k.HasBg && k.Bg.A > 0 ? k.Bg : L.Card);
        // Hover and selection share one very faint darkening over the box.
        using var hoverFill = new SolidBrush(Color.FromArgb(6, 0, 0, 0));
        // The pen is null when the look has no line or a zero width, and then no outline is drawn.
        using var border = k.HasLine && k.Bw > 0 ? new Pen(k.Line, Math.Max(1, k.Bw * px)) : null;
        using var fmt = new StringFormat(StringFormatFlags.NoWrap)
        { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Near };
        using var center = new StringFormat(fmt) { Alignment = StringAlignment.Far };
        // Width is converted to CSS-px to compare with the look's column positions.
        float cssW = (float)Width / Math.Max(0.01f, px);
        int rh = RowH;
        int lead = Lead;
        // Only columns present in both the look and the list paint.
        int n = Math.Min(k.Cols.Count, L.Cols.Count);
        // The right edge of the last column is the menu's X when the look has a menu, else the
        // full width.
        float right = k.Menu is { W: > 0 } mn ? mn.X : cssW;
        // Only the visible rows paint; geometry and hit-testing stay row-absolute.
        int fi = Math.Max(0, (top - lead) / Math.Max(1, rh));
        int lv = Math.Min(Ix.Length - 1, (top - lead + Height) / Math.Max(1, rh) + 1);
        for (int i = fi; i <= lv; i++)
        {
            var row = L.Rows[Ix[i]];
            float y = lead + i * rh - top;
            // The box is inset by half the border width because GDI+ centres strokes on the path;
            // this keeps the outline inside the look's W by H, half a gap below the row's top.
            using (var path = RoundRect(new RectangleF((k.X + k.Bw / 2) * px, y + (k.Gap / 2 + k.Bw / 2) * px,
                       Math.Max(1, (k.W - k.Bw) * px), Math.Max(1, (k.H - k.Bw) * px)), k.R * px))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillPath(boxBg, path);
                if (i == hover || i == sel) g.FillPath(hoverFill, path);
                if (border != null) g.DrawPath(border, path);
            }
            // cy is the box's top and cellH its height; each cell's text block is centred within
            // them.
            float cy = y + k.Gap / 2 * px, cellH = k.H * px;
            for (int c = 0; c < n; c++)
            {
                var cell = c < row.Cells.Length ? row.Cells[c] : null;
                if (cell == null) continue;
                // Each column spans from its X to the next column's X, and the last one to right;
                // for column 0 the origin term makes the left edge its X as well.
                float x0 = c == 0 ? 0 : k.Cols[c].X, x1 = c + 1 < n ? k.Cols[c + 1].X : right;
                float origin = c == 0 ? k.Cols[0].X : 0;
                // Padding is applied in CSS-px, then scaled; X 100 and Pl 12 at Px 1.25 give padL
                // 140.
                float padL = (x0 + origin + k.Cols[c].Pl) * px, padR = (x1 - k.Cols[c].Pr) * px;
                float tw = Math.Max(0, padR - padL);
                // A column narrower than one pixel after padding is skipped.
                if (tw < 1) continue;
                bool right2 = L.Cols[c].Num;
                var f = c == 0 ? first : main;
                var fl = c == 0 ? k.First : k.Main;
                using var tb = new SolidBrush(fl is { HasC: true } ? fl.C : L.Fg);
                using var sb = new SolidBrush(k.Sub is { HasC: true } ? k.Sub.C : L.Mute);
                var tz = g.MeasureString(cell.T, f, PointF.Empty, StringFormat.GenericTypographic);
                float lineH = f.GetHeight(g);
                // The second line appears only in two-line mode and when this cell has subtext or
                // a Sub pill; the two lines are then centred together.
                bool two = Two && (cell.S.Length > 0 || cell.P.Any(p => p.Sub));
                float subH = two ? sub.GetHeight(g) + 2 * px : 0;
                float blockH = lineH + subH;
                // A 40 px box with lineH 16 and subH 14 gives y0 = cy + 5.
                float y0 = cy + (cellH - blockH) / 2;
                g.DrawString(cell.T, f, tb, new RectangleF(padL, y0, tw, lineH + 2), right2 ? center : fmt);
                // The typographic measure gives the tight text width, so pills start 6 CSS-px
                // after the text.
                float px2 = right2 ? padR : padL + Math.Min(tz.Width, tw) + 6 * px;
                foreach (var p in cell.P.Where(p => !p.Sub))
                    px2 = Pill(g, p, pill, px2, y0 + lineH / 2, padR, L);
                if (two)
                {
                    float pxS = padL;
                    float subY = y0 + lineH + subH / 2;
                    foreach (var p in cell.P.Where(p => p.Sub))
                        pxS = Pill(g, p, pill, pxS, subY, padR, L);
                    if (cell.S.Length > 0)
                    {
                        float subLineH = sub.GetHeight(g);
                        // The subtext is centred on subY, the middle of the second line, and takes
                        // the space after any sub pills.
                        g.DrawString(cell.S, sub, sb, new RectangleF(pxS, subY - subLineH / 2, Math.Max(0, padR - pxS), subLineH + 2),
                            right2 ? center : fmt);
                    }
                }
            }
            if (row.Id.Length > 0) // menu dots at 70% alpha
            {
                // The dots use the look's main text colour when set, else the muted colour, at 70%
                // of its alpha.
                var mc = k.Main is { HasC: true } mct ? mct.C : L.Mute;
                using var dot = new SolidBrush(Color.FromArgb((int)Math.Round(mc.A * 0.7), mc));
                // The dots are centred in the strip between right and the full width, and here
                // they sit side by side.
                float cx = (right + Math.Max(0, cssW - right) / 2) * px, cyy = cy + cellH / 2;
                for (int d = -1; d <= 1; d++)
                    g.FillEllipse(dot, cx - 1.6f * px + d * 5.5f * px, cyy - 1.6f * px, 3.2f * px, 3.2f * px);
            }
        }
    }

    /// Paints one rounded status pill at x, centred on cy, and returns the x after it.
    static float Pill(Graphics g, NJPill p, Font f, float x, float cy, float maxX, NativeJobsList L)
    {
        // With under 8 px left before maxX, no pill is drawn and x returns unchanged, which ends
        // the caller's chain.
        if (x >= maxX - 8) return x;
        // The padding scales with the surface DPI rather than with K or Px.
        float dpi = g.DpiX / 96f;
        var sz = g.MeasureString(p.T, f);
        // Width is the text plus 10 px, shrunk to end at maxX; text that no longer fits is trimmed
        // with an ellipsis.
        float w = Math.Min(sz.Width + 10 * dpi, maxX - x), h = sz.Height + 2 * dpi;
        var rb = new RectangleF(x, cy - h / 2, w, h);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // The corner diameter is the pill height capped at 10 px, so short pills get fully rounded
        // ends.
        float rad = Math.Min(h, 10 * dpi);
        path.AddArc(rb.X, rb.Y, rad, rad, 180, 90);
        path.AddArc(rb.Right - rad, rb.Y, rad, rad, 270, 90);
        path.AddArc(rb.Right - rad, rb.Bottom - rad, rad, rad, 0, 90);
        path.AddArc(rb.X, rb.Bottom - rad, rad, rad, 90, 90);
        path.CloseFigure();
        // A pill without its own background gets a faint tint of the muted colour, and an empty Fg
        // also falls back to muted.
        using var bgb = new SolidBrush(p.HasBg ? p.Bg : Color.FromArgb(28, L.Mute));
        g.FillPath(bgb, path);
        using var fgb = new SolidBrush(p.Fg.IsEmpty ? L.Mute : p.Fg);
        using var fmt = new StringFormat(StringFormatFlags.NoWrap)
        { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        g.DrawString(p.T, f, fgb, rb, fmt);
        return rb.Right + 4 * dpi;
    }

    /// <summary>
    /// Maps a y to a position in Ix, or -1 for the header, the lead or past the last row. The
    /// separate negative test is needed because integer division truncates toward zero. With header
    /// 34 and rows of 34, y 80 gives 1.
    /// </summary>
    int RowAt(int y) { int i = (y - HeadH - Lead + top) / RowH; return y < HeadH || y - HeadH - Lead + top < 0 || i >= Ix.Length ? -1 : i; }
    /// <summary>
    /// Finds the column under x by walking the legacy widths; only header clicks use it.
    /// </summary>
    int ColAt(int x) { var wf = Widths(Width); float acc = 0; for (int c = 0; c < wf.Length; c++) { if (x >= acc && x < acc + wf[c]) return c; acc += wf[c]; } return -1; }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = RowAt(e.Y);
        if (i != hover) { hover = i; Invalidate(); }
        // The hand cursor shows over the header and over any row.
        Cursor = e.Y < HeadH || i >= 0 ? Cursors.Hand : Cursors.Default;
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hover >= 0) { hover = -1; Invalidate(); } }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // A header click in the legacy layout sorts and never selects a row.
        if (Look == null && e.Y < HeadH)
        {
            int c = ColAt(e.X);
            if (c >= 0 && e.Button == MouseButtons.Left) SortBy?.Invoke(c);
            return;
        }
        int i = RowAt(e.Y);
        if (i < 0) return;
        // Any button moves the selection before the action is chosen.
        sel = i; Invalidate();
        string id = L!.Rows[Ix[i]].Id;
        // The right button, or any click in the menu strip, opens the menu at the mouse point;
        // otherwise only the left button opens the job.
        if (e.Button == MouseButtons.Right || e.X >= Width - (vs.Visible ? vs.Width : 0) - MenuW)
            Menu?.Invoke(id, e.Location);
        else if (e.Button == MouseButtons.Left)
            Open?.Invoke(id);
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch (120) scrolls three rows, so Delta -120 with 34 px rows moves top down by 102;
        // smaller deltas divide to zero.
        ScrollTo(top - e.Delta / 120 * RowH * 3);
    }
    void ScrollTo(int t)
    {
        int vh = Math.Max(0, Height - HeadH);
        // Same clamp as in Relayout.
        top = Math.Max(0, Math.Min(t, Math.Max(0, Total - vh)));
        if (vs.Visible) vs.Value = Math.Min(top, vs.Maximum);
        Invalidate();
    }
    void See(int i)
    {
        int vh = Height - HeadH, y = Lead + i * RowH;
        // Scrolls as little as needed, putting the row at the top or its bottom at the view's
        // bottom.
        if (y < top) ScrollTo(y);
        else if (y + RowH > top + vh) ScrollTo(y + RowH - vh);
        else Invalidate();
    }

    /// <summary>
    /// Claims the navigation keys so WinForms sends them to OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys k) =>
        k is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End or Keys.Enter or Keys.Apps
        || base.IsInputKey(k);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        int page = Math.Max(1, (Height - HeadH) / RowH);
        int? next = e.KeyCode switch
        {
            Keys.Down => sel + 1, Keys.Up => sel - 1, Keys.PageDown => sel + page, Keys.PageUp => sel - page,
            Keys.Home => 0, Keys.End => Ix.Length - 1, _ => null,
        };
        // Down with no selection (-1) selects row 0. Moves are clamped into range, and nothing
        // happens when Ix is empty.
        if (next is { } n && Ix.Length > 0)
        {
            sel = Math.Max(0, Math.Min(Ix.Length - 1, n));
            See(sel);
            e.Handled = true;
        }
        else if (sel >= 0 && sel < Ix.Length && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space))
        {
            Open?.Invoke(L!.Rows[Ix[sel]].Id);
            e.Handled = true;
        }
        else if (sel >= 0 && sel < Ix.Length && (e.KeyCode == Keys.Apps || e.KeyCode == Keys.F10 && e.Shift))
        {
            // The menu opens at the horizontal middle of the selected row's bottom edge.
            Menu?.Invoke(L!.Rows[Ix[sel]].Id, new Point(Width / 2, HeadH + Lead + (sel + 1) * RowH - top));
            e.Handled = true;
        }
    }
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Space is excluded here because OnKeyDown treats it as opening the selection.
        if (Look == null && !char.IsControl(e.KeyChar) && e.KeyChar != ' ') { TypeChar?.Invoke(e.KeyChar); e.Handled = true; }
    }
}
