/*
 * Draws a laid-out report on a scrollable control and turns pointer and key input into callbacks
 * for the host window. Take stores the document and calls Relayout, which asks NativeRepLayout.Lay
 * for block boxes, card rectangles and the total content height, then sizes the scroll bar from
 * them. OnPaint shifts drawing up by the scroll offset, draws only the cards and boxes that meet
 * the visible band, and picks a drawing routine by each block's Kind. HitAt maps a pointer
 * position back through the same boxes to NativeRepLayout.Hit, and its result drives the hover
 * highlight, the cursor and the Act, Open and Choose callbacks. Every size is scaled by the
 * control's DPI over 96.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DesktopWin;

/// The native renderer. Lays the record out (NativeRepLayout.Lay) on Take and on resize, and paints
/// only the boxes that fall inside the scrolled-to view.
internal sealed class NativeRepCanvas : Control
{
    /// <summary>
    /// The document being shown, which stays null until Take is first called; painting, layout, hit
    /// testing and clicks all return early while it is null.
    /// </summary>
    public NativeRepDoc? D;
    /// <summary>
    /// Wall time of the most recent complete paint in milliseconds, set just before Painted fires;
    /// a paint without a document leaves it unchanged.
    /// </summary>
    public double LastFrameMs;
    /// <summary>
    /// Called on a left click over a live key, with that key and a null second argument.
    /// </summary>
    public Action<string, string?>? Act;
    /// <summary>
    /// Receives the target of a clicked link, but only when no action or key was hit.
    /// </summary>
    public Action<string>? Open;
    /// <summary>
    /// Receives a selection action and the click point in control coordinates, so the host can
    /// place its menu there.
    /// </summary>
    public Action<NRAct, Point>? Choose;
    /// <summary>
    /// Receives printable characters other than space that are typed while the control has focus.
    /// </summary>
    public Action<char>? TypeChar;
    public Action? Painted;
    /// <summary>
    /// Scroll offset in pixels. Relayout and ScrollTo keep it between 0 and content height minus
    /// control height, and dragging the bar copies the bar's value into it.
    /// </summary>
    private int top;
    private float contentH;
    /// <summary>
    /// DPI scale factor. At 144 DPI it is 1.5, so a 40-unit scroll step becomes 60 pixels.
    /// </summary>
    private float K => (float)this.ScreenDpi() / 96;
    private readonly VScrollBar vs = new() { Dock = DockStyle.Right };
    /// <summary>
    /// Laid-out block rectangles in unscrolled content coordinates; each one's B indexes D.Blocks.
    /// </summary>
    private List<NativeRepLayout.Box> boxes = [];
    /// <summary>
    /// Rounded card backgrounds from the layout, painted beneath every box.
    /// </summary>
    private List<RectangleF> cards = [];
    /// <summary>
    /// Block index and row under the pointer while it is over something clickable, otherwise (-1,
    /// -1); the row is -1 for kinds other than bars and tables.
    /// </summary>
    private (int B, int R) hover = (-1, -1);

    public NativeRepCanvas()
    {
        // Double buffering with all painting in WM_PAINT avoids flicker, ResizeRedraw repaints the
        // whole area on resize, and Selectable together with TabStop lets the control take focus
        // so key events reach it.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        // The bar is a docked child, so W subtracts its width whenever it is visible.
        Controls.Add(vs);
        // Dragging moves the view straight to the bar's value; the bar's own range, set in
        // Relayout, keeps that value in bounds.
        vs.Scroll += (_, _) =>
        {
            top = vs.Value;
            Invalidate();
        };
    }

    /// <summary>
    /// Width available to the content: the control width minus the scroll bar while it is shown.
    /// </summary>
    private float W => Width - (vs.Visible ? vs.Width : 0);

    /// <summary>
    /// With keepTop true the scroll position survives a document swap, and Relayout still clamps it
    /// if the new content is shorter.
    /// </summary>
    public void Take(NativeRepDoc d, bool keepTop)
    {
        D = d;
        if (!keepTop) top = 0;
        Relayout();
        Invalidate();
    }

    private void Relayout()
    {
        if (D == null) return;
        // Lay fills cards and contentH for the current width and scale, so layout reruns on every
        // resize because each box depends on the width passed in.
        boxes = NativeRepLayout.Lay(D, W, K, out cards, out contentH);
        int h = Height;
        // Showing or hiding the bar changes W, so the layout runs again at the new width.
        if (vs.Visible != contentH > h)
        {
            vs.Visible = contentH > h;
            boxes = NativeRepLayout.Lay(D, W, K, out cards, out contentH);
        }
        vs.Minimum = 0;
        // LargeChange equals the viewport height and Maximum is contentH - 1, so the highest value
        // user scrolling reaches is contentH - height, the same limit used for top. Example:
        // content 2000 and height 600 give Maximum 1999, LargeChange 600 and a largest offset of
        // 1400.
        vs.LargeChange = Math.Max(1, h);
        vs.SmallChange = (int)(40f * K);
        vs.Maximum = Math.Max(0, (int)contentH - 1);
        // Clamps the existing offset so a resize or a shorter document never leaves blank space
        // below the content; when the content fits, top becomes 0.
        top = Math.Max(0, Math.Min(top, Math.Max(0, (int)contentH - h)));
        // Setting Value outside Minimum..Maximum throws, so it is bounded by Maximum as well.
        vs.Value = Math.Min(top, Math.Max(0, vs.Maximum));
        vs.Visible = contentH > h;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Relayout();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        long t0 = Stopwatch.GetTimestamp();
        var g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var doc = D;
        // The background is cleared even without a document, using the system window colour in
        // that case.
        g.Clear(doc != null ? doc.Bg : SystemColors.Window);
        if (doc == null) return;
        float k = K;
        // Fonts are sized in pixels and multiplied by k, so text grows with DPI in step with the
        // layout.
        using var fVal = new Font(Font.FontFamily, 13f * k, FontStyle.Regular, GraphicsUnit.Pixel);
        using var fBold = new Font(fVal, FontStyle.Bold);
        using var fSmall = new Font(Font.FontFamily, 11.5f * k, FontStyle.Regular, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(doc.Fg);
        using var mute = new SolidBrush(doc.Mute);
        using var acc = new SolidBrush(doc.Acc);
        using var pLine = new Pen(doc.Line, Math.Max(1f, k));
        using var cardBrush = new SolidBrush(doc.Card);
        // From here on everything is drawn in content coordinates. The translation shifts them up
        // by top, and view is the visible band expressed in the same coordinates for culling.
        g.TranslateTransform(0f, -top);
        var view = new RectangleF(0f, top, W, Height);
        foreach (var c in cards)
        {
            if (!c.IntersectsWith(view)) continue;
            using var path = Round(c, 14f * k);
            g.FillPath(cardBrush, path);
            g.DrawPath(pLine, path);
        }
        foreach (var box in boxes)
        {
            var r = box.R;
            if (!r.IntersectsWith(view)) continue;
            var blk = doc.Blocks[box.B];
            switch (blk.Kind)
            {
                case "h":
                {
                    // Heading size depends on level: 20 for level 1 or lower, 16 for level 2 and
                    // 14 for deeper levels, all scaled.
                    using var fh = new Font(Font.FontFamily, (blk.Lv <= 1 ? 20 : blk.Lv == 2 ? 16 : 14) * k, FontStyle.Bold, GraphicsUnit.Pixel);
                    // Title and subtitle heights come from the layout helpers, so paint stacks the
                    // parts at the same offsets the layout reserved.
                    float th = NativeRepLayout.TitleH(blk, k);
                    // A heading with a non-empty key turns accent-coloured while the pointer is
                    // anywhere over its block.
                    g.DrawString(blk.T, fh, blk.K.Length > 0 && hover.B == box.B ? acc : ink, new RectangleF(r.X, r.Y, r.Width, th), sfL);
                    float y = r.Y + th;
                    if (blk.S.Length > 0)
                    {
                        // The wrapped line count is measured at 12.5 units over the width divided
                        // by k, meaning in unscaled units, then multiplied by an 18-unit line
                        // height.
                        float sh = NativeRepLayout.Lines(blk.S, 12.5f, r.Width / k) * 18f * k;
                        g.DrawString(blk.S, fSmall, mute, new RectangleF(r.X, y, r.Width, sh), sfWrap);
                        y += sh;
                    }
                    if (blk.Acts.Count > 0)
                    {
                        // Buttons sit 4 units below the subtitle. ActsFlow returns rectangles
                        // relative to the flow origin, and the i-th rectangle pairs with Acts[i];
                        // q is a struct copy, so Offset leaves the list untouched.
                        y += 4f * k;
                        var flow = NativeRepLayout.ActsFlow(blk, r.Width, k);
                        for (int i = 0; i < flow.Count; i++)
                        {
                            var q = flow[i];
                            q.Offset(r.X, y);
                            ActBtn(g, blk.Acts[i], q, fVal, k);
                        }
                    }
                    break;
                }
                case "p":
                    // Paragraph flag B selects bold and M selects the muted colour.
                    g.DrawString(blk.T, blk.B ? fBold : fVal, blk.M ? mute : ink, r, sfWrap);
                    break;
                case "ctl":
                {
                    var flow = NativeRepLayout.ActsFlow(blk, r.Width, k);
                    for (int i = 0; i < flow.Count; i++)
                    {
                        var q = flow[i];
                        q.Offset(r.X, r.Y);
                        ActBtn(g, blk.Acts[i], q, fVal, k);
                    }
                    break;
                }
                case "tiles":
                {
                    // Tiles fill rows of per columns with 10-unit gaps. Example: width 640, k 1
                    // and per 3 give tiles (640 - 20) / 3 ≈ 206.7 wide.
                    int per = NativeRepLayout.TilesPer(blk, r.Width, k);
                    float tw = (r.Width - (per - 1) * 10f * k) / per;
                    using var fBig = new Font(Font.FontFamily, 22f * k, FontStyle.Bold, GraphicsUnit.Pixel);
                    for (int i = 0; i < blk.Items.Count; i++)
                    {
                        var it = blk.Items[i];
                        // Item 4 with per 3 lands in column 1 of row 1, at x offset 216.7 and y
                        // offset 82, which is a 72-unit tile plus a 10-unit gap.
                        var tile = new RectangleF(r.X + i % per * (tw + 10f * k), r.Y + i / per * 82f * k, tw, 72f * k);
                        using (var path = Round(tile, 12f * k))
                        using (var bg = new SolidBrush(it.HasBg ? it.Bg : doc.Card))
                        {
                            g.FillPath(bg, path);
                            g.DrawPath(pLine, path);
                        }
                        // Each tile stacks three lines: the muted label at 6 units, the large
                        // value at 22 units and the muted subtitle at 50 units.
                        g.DrawString(it.Label, fSmall, mute, new RectangleF(tile.X + 12f * k, tile.Y + 6f * k, tile.Width - 24f * k, 18f * k), sfL);
                        using (var fg = new SolidBrush(it.HasFg ? it.Fg : doc.Fg))
                            g.DrawString(it.V, fBig, fg, new RectangleF(tile.X + 12f * k, tile.Y + 22f * k, tile.Width - 24f * k, 28f * k), sfL);
                        g.DrawString(it.S, fSmall, mute, new RectangleF(tile.X + 12f * k, tile.Y + 50f * k, tile.Width - 24f * k, 18f * k), sfL);
                    }
                    break;
                }
                case "bars":
                {
                    // The name column takes at most 260 units or 36% of the width, and the value
                    // column at most 130 units or 18%; the track fills what remains, less 8 units.
                    float nameW = Math.Min(260f * k, r.Width * 0.36f);
                    float valW = Math.Min(130f * k, r.Width * 0.18f);
                    float rowH = 28f * k;
                    for (int i = 0; i < blk.Items.Count; i++)
                    {
                        var it = blk.Items[i];
                        float y = r.Y + i * rowH;
                        // A row is shaded when it is On (alpha 40), or when it is hovered and has
                        // a key (alpha 18).
                        if (it.On || (hover.B == box.B && hover.R == i && it.Key.Length > 0))
                        {
                            using var hl = new SolidBrush(Color.FromArgb(it.On ? 40 : 18, doc.Acc));
                            g.FillRectangle(hl, r.X, y, r.Width, rowH);
                        }
                        g.DrawString(it.S.Length > 0 ? it.N + "  " + it.S : it.N, fVal, ink, new RectangleF(r.X + 4f * k, y, nameW - 8f * k, rowH), sfL);
                        // A negative W draws no track, leaving only the name and the value.
                        if (it.W >= 0d)
                        {
                            var track = new RectangleF(r.X + nameW, y + rowH / 2f - 5f * k, Math.Max(0f, r.Width - nameW - valW - 8f * k), 10f * k);
                            // The track is more opaque on dark themes so it stays visible.
                            using (var tb = new SolidBrush(Color.FromArgb(doc.Dark ? 60 : 36, doc.Mute)))
                            using (var tp = Round(track, 5f * k))
                                g.FillPath(tb, tp);
                            // W is a percentage capped at 100. A 300-wide track with W 42.5 fills
                            // 127.5, and W 0 fills nothing.
                            float fw = track.Width * (float)Math.Min(100d, it.W) / 100f;
                            if (fw > 0f)
                            {
                                using var fb = new SolidBrush(it.HasC ? it.C : doc.Acc);
                                using var fp = Round(new RectangleF(track.X, track.Y, fw, track.Height), 5f * k);
                                g.FillPath(fb, fp);
                            }
                        }
                        g.DrawString(it.V, fBold, ink, new RectangleF(r.Right - valW, y, valW - 4f * k, rowH), sfR);
                    }
                    break;
                }
                case "leg":
                {
                    // LegFlow gives one rectangle per item; each item gets a 10-unit swatch
                    // centred vertically, with its text 16 units to the right.
                    var flow = NativeRepLayout.LegFlow(blk, r.Width, k);
                    for (int i = 0; i < flow.Count; i++)
                    {
                        var q = flow[i];
                        q.Offset(r.X, r.Y);
                        var it = blk.Items[i];
                        using (var sw = new SolidBrush(it.HasC ? it.C : doc.Mute))
                            g.FillRectangle(sw, q.X, q.Y + q.Height / 2f - 5f * k, 10f * k, 10f * k);
                        g.DrawString(it.T, fSmall, mute, new RectangleF(q.X + 16f * k, q.Y, q.Width - 16f * k, q.Height), sfL);
                    }
                    break;
                }
                case "chart":
                    Chart(g, blk, r, k);
                    break;
                case "table":
                    Table(g, blk, box.B, r, fVal, fBold, fSmall, ink, mute, pLine, k);
                    break;
            }
        }
        g.ResetTransform();
        // Converts stopwatch ticks to milliseconds with the stopwatch frequency.
        LastFrameMs = (Stopwatch.GetTimestamp() - t0) * 1000d / Stopwatch.Frequency;
        Painted?.Invoke();
    }

    /// <summary>
    /// Draws one action inside q: a checkbox with a label when Check is set, otherwise a
    /// pill-shaped button.
    /// </summary>
    private void ActBtn(Graphics g, NRAct a, RectangleF q, Font f, float k)
    {
        var doc = D!;
        if (a.Check)
        {
            // A 16-unit square box, vertically centred and inset 2 units from the left.
            var box = new RectangleF(q.X + 2f * k, q.Y + q.Height / 2f - 8f * k, 16f * k, 16f * k);
            using (var border = new Pen(Color.FromArgb(160, 110, 110, 110), 1.4f * k))
            using (var path = Round(box, 3f * k))
                g.DrawPath(border, path);
            if (a.On)
            {
                using var tick = new Pen(doc.Acc, 2.2f * k);
                // The tick is a three-point polyline running from the left middle down to near the
                // bottom and up to the top right.
                g.DrawLines(tick, [
                    new PointF(box.X + 3f * k, box.Y + box.Height / 2f),
                    new PointF(box.X + box.Width * 0.42f, box.Bottom - 4f * k),
                    new PointF(box.Right - 3f * k, box.Y + 4f * k)]);
            }
            using var text = new SolidBrush(a.Dis ? doc.Mute : doc.Fg);
            g.DrawString(a.Label, f, text, new RectangleF(box.Right + 6f * k, q.Y, q.Width - 26f * k, q.Height), sfL);
        }
        else
        {
            // A button shows as pressed only when it has an on state and that state is on.
            bool on = a.HasOn && a.On;
            using (var path = Round(q, q.Height / 2f))
            {
                // Pressed buttons get an accent tint (stronger on dark themes), disabled ones a
                // faint mute tint, and all others the card colour.
                using (var bg = new SolidBrush(on ? Color.FromArgb(doc.Dark ? 70 : 34, doc.Acc) : a.Dis ? Color.FromArgb(20, doc.Mute) : doc.Card))
                    g.FillPath(bg, path);
                using var border = new Pen(on ? doc.Acc : doc.Line, (on ? 1.5f : 1f) * k);
                g.DrawPath(border, path);
            }
            using var text = new SolidBrush(a.Dis ? doc.Mute : doc.Fg);
            // Selection actions show the label, the current choice from SelText and a down arrow,
            // centred and trimmed to fit.
            g.DrawString(a.Sel ? a.Label + ": " + NativeRepLayout.SelText(a) + " ▾" : a.Label, f, text, new RectangleF(q.X + 8f * k, q.Y, q.Width - 16f * k, q.Height), sfC);
        }
    }

    /// <summary>
    /// Draws the block's vector shapes in their own view units: origin at the box corner, one
    /// uniform scale from ChartScale, and a clip to VW by VH that cuts off anything outside the
    /// view box.
    /// </summary>
    private void Chart(Graphics g, NRBlock b, RectangleF r, float k)
    {
        float s = NativeRepLayout.ChartScale(b, r.Width, k);
        // Saving and restoring the graphics state keeps the chart's transform and clip from
        // leaking into later blocks.
        var state = g.Save();
        g.TranslateTransform(r.X, r.Y);
        g.ScaleTransform(s, s);
        g.SetClip(new RectangleF(0f, 0f, b.VW, b.VH));
        foreach (var sh in b.Sh)
        {
            // Fill and stroke are each optional per shape, and a stroke of zero or negative width
            // gets no pen.
            using var fill = sh.HasF ? new SolidBrush(sh.F) : null;
            using var pen = sh.HasS && sh.Sw > 0f ? new Pen(sh.S, sh.Sw) : null;
            if (pen != null && sh.Dash != null && sh.Dash.Length > 0)
                pen.DashPattern = sh.Dash.Select(d => Math.Max(0.1f, d / Math.Max(0.1f, sh.Sw))).ToArray();
            switch (sh.E)
            {
                case 'r':
                {
                    var rect = new RectangleF(sh.X, sh.Y, sh.W, sh.H);
                    if (sh.Rx > 0f)
                    {
                        using var path = Round(rect, sh.Rx);
                        if (fill != null) g.FillPath(fill, path);
                        if (pen != null) g.DrawPath(pen, path);
                    }
                    else
                    {
                        if (fill != null) g.FillRectangle(fill, rect);
                        if (pen != null) g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                    }
                    break;
                }
                case 'l':
                    if (pen != null) g.DrawLine(pen, sh.X, sh.Y, sh.X2, sh.Y2);
                    break;
                case 't':
                {
                    using var font = new Font(Font.FontFamily, Math.Max(1f, sh.Fs), sh.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                    float tw = g.MeasureString(sh.T, font).Width;
                    // Anchor 'm' centres the text on X, 'e' ends it at X, and any other value
                    // starts it at X; Y is treated as a baseline, so the top is raised by 0.95 of
                    // the font size.
                    float x = sh.A == 'm' ? sh.X - tw / 2f : sh.A == 'e' ? sh.X - tw : sh.X;
                    using var brush = new SolidBrush(sh.HasF ? sh.F : D!.Mute);
                    g.DrawString(sh.T, font, brush, x, sh.Y - sh.Fs * 0.95f);
                    break;
                }
                case 'g':
                {
                    // Pts holds x,y pairs. Fewer than two points draw nothing, and an odd trailing
                    // value is ignored.
                    if (sh.Pts.Length < 4) break;
                    var pts = new PointF[sh.Pts.Length / 2];
                    for (int i = 0; i < pts.Length; i++)
                        pts[i] = new PointF(sh.Pts[2 * i], sh.Pts[2 * i + 1]);
                    // A closed shape or any filled shape is drawn as a polygon; otherwise an open
                    // polyline is stroked.
                    if (sh.Close || fill != null)
                    {
                        if (fill != null) g.FillPolygon(fill, pts);
                        if (pen != null) g.DrawPolygon(pen, pts);
                    }
                    else if (pen != null)
                    {
                        g.DrawLines(pen, pts);
                    }
                    break;
                }
                case 'c':
                {
                    // The circle's bounds are built from its centre and radius R.
                    var ell = new RectangleF(sh.X - sh.R, sh.Y - sh.R, 2f * sh.R, 2f * sh.R);
                    if (fill != null) g.FillEllipse(fill, ell);
                    if (pen != null) g.DrawEllipse(pen, ell);
                    break;
                }
            }
        }
        g.Restore(state);
    }

    private void Table(Graphics g, NRBlock b, int bi, RectangleF r, Font f, Font fb, Font fs, Brush ink, Brush mute, Pen line, float k)
    {
        var doc = D!;
        // Column widths, header height and row height come from the layout helpers, so rows here
        // line up with the heights the layout reserved.
        float[] widths = NativeRepLayout.ColWidths(b, r.Width);
        float headH = NativeRepLayout.TableHeadH(b, k);
        float rowH = NativeRepLayout.RowH(b, k);
        float pad = 8f * k;
        // The header is drawn only when headH is positive, and numeric columns right-align.
        if (headH > 0f)
        {
            float x = r.X;
            using var head = new SolidBrush(doc.Head);
            for (int i = 0; i < widths.Length; i++)
            {
                g.DrawString(b.Cols[i].Label, fs, head, new RectangleF(x + pad, r.Y, widths[i] - 2f * pad, headH), b.Cols[i].Num ? sfR : sfL);
                x += widths[i];
            }
            g.DrawLine(line, r.X, r.Y + headH - 1f, r.Right, r.Y + headH - 1f);
        }
        // Only rows that meet the visible band are drawn. Example: table at y 1000, head 32, rows
        // 30, top 1500 and height 600 give first = 468 / 30 = 15 and last = 1068 / 30 + 1 = 36,
        // capped at the last row.
        int first = Math.Max(0, (int)((top - r.Y - headH) / rowH));
        int last = Math.Min(b.Rows.Count - 1, (int)((top + Height - r.Y - headH) / rowH) + 1);
        for (int m = first; m <= last; m++)
        {
            var row = b.Rows[m];
            float y = r.Y + headH + m * rowH;
            if (row.HasBg)
            {
                using var bg = new SolidBrush(row.Bg);
                g.FillRectangle(bg, r.X, y, r.Width, rowH);
            }
            // Rows marked Open get a faint accent highlight while hovered.
            if (row.Open && hover.B == bi && hover.R == m)
            {
                using var hl = new SolidBrush(Color.FromArgb(20, doc.Acc));
                g.FillRectangle(hl, r.X, y, r.Width, rowH);
            }
            float x = r.X;
            for (int t = 0; t < widths.Length; t++)
            {
                // Rows with fewer cells than columns, or with null cells, leave those columns
                // blank while x still advances.
                var cell = t < row.Cells.Length ? row.Cells[t] : null;
                float w = widths[t];
                if (cell == null)
                {
                    x += w;
                    continue;
                }
                if (cell.HasBg)
                {
                    using var cb = new SolidBrush(cell.HasBg ? cell.Bg : doc.Card);
                    g.FillRectangle(cb, x, y, w, rowH);
                }
                bool num = b.Cols[t].Num;
                // With a subtitle, the main text takes 52% of the row starting 6% down, and the
                // subtitle sits in the band from 52% to 94%.
                bool sub = cell.S.Length > 0;
                float tx = x + pad;
                float tw = Math.Max(0f, w - 2f * pad);
                float ty = sub ? y + rowH * 0.06f : y;
                float th = sub ? rowH * 0.52f : rowH;
                var font = t == 0 ? fb : f;
                // The measured width is capped at the cell's text width so pills start right after
                // the visible text.
                float textW = cell.T.Length > 0 ? Math.Min(tw, g.MeasureString(cell.T, font).Width) : 0f;
                g.DrawString(cell.T, font, row.M ? mute : ink, new RectangleF(tx, ty, tw, th), num ? sfR : sfL);
                // In numeric columns pills start at the cell's left padding; otherwise they start
                // 4 units after the text.
                float px = num ? tx : tx + textW + (textW > 0f ? 4f * k : 0f);
                // Each Pill call returns the next start x, so pills run left to right until the
                // cell's right padding.
                foreach (var pill in cell.P)
                    px = Pill(g, pill, fs, px, ty + th / 2f, x + w - pad, k);
                if (sub)
                    g.DrawString(cell.S, fs, mute, new RectangleF(tx, y + rowH * 0.52f, tw, rowH * 0.42f), num ? sfR : sfL);
                x += w;
            }
            g.DrawLine(line, r.X, y + rowH - 1f, r.Right, y + rowH - 1f);
        }
        // The loop draws nothing when there are no rows, so the empty message fills the space
        // below the header.
        if (b.Rows.Count == 0)
        {
            g.DrawString(b.Empty.Length > 0 ? b.Empty : "Nothing here.", f, mute, new RectangleF(r.X + pad, r.Y + headH, r.Width - 2f * pad, 32f * k), sfL);
            return;
        }
        if (b.Foot != null)
        {
            // The footer sits directly below the last row, with one cell per column up to the
            // shorter of the two lengths.
            float fy = r.Y + headH + b.Rows.Count * rowH;
            float fx = r.X;
            for (int i = 0; i < widths.Length && i < b.Foot.Length; i++)
            {
                g.DrawString(b.Foot[i].T, fb, ink, new RectangleF(fx + pad, fy, widths[i] - 2f * pad, 32f * k), b.Cols[i].Num ? sfR : sfL);
                fx += widths[i];
            }
        }
    }

    /// <summary>
    /// Returns where the next pill starts. When fewer than 8 units remain it draws nothing and
    /// returns x unchanged; otherwise the pill is its text width plus 8 units, cut to the space
    /// left.
    /// </summary>
    private float Pill(Graphics g, NRPill p, Font f, float x, float cy, float maxX, float k)
    {
        if (x >= maxX - 8f * k) return x;
        var size = g.MeasureString(p.T, f);
        float w = Math.Min(size.Width + 8f * k, maxX - x);
        float h = size.Height + 1f * k;
        var rect = new RectangleF(x, cy - h / 2f, w, h);
        using (var path = Round(rect, Math.Min(h / 2f, 9f * k)))
        using (var bg = new SolidBrush(p.HasBg ? p.Bg : Color.FromArgb(28, D!.Mute)))
            g.FillPath(bg, path);
        using var fg = new SolidBrush(p.HasFg ? p.Fg : D!.Mute);
        g.DrawString(p.T, f, fg, rect, sfC);
        return rect.Right + 4f * k;
    }

    /// <summary>
    /// The radius is capped at half the shorter side so the arcs never overlap, and a zero radius
    /// yields a plain rectangle. Example: a 100 by 20 rectangle with radius 14 uses radius 10,
    /// which gives full half-round ends.
    /// </summary>
    private static GraphicsPath Round(RectangleF r, float rad)
    {
        var path = new GraphicsPath();
        rad = Math.Min(rad, Math.Min(r.Width, r.Height) / 2f);
        float d = rad * 2f;
        if (d <= 0f)
        {
            path.AddRectangle(r);
            return path;
        }
        path.AddArc(r.X, r.Y, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Moves the point into content coordinates by adding top, takes the first box that contains
    /// it, and asks NativeRepLayout.Hit for the key, target and action relative to that box's
    /// corner.
    /// </summary>
    private (int B, string? Key, string? Target, NRAct? A, int Row) HitAt(Point p)
    {
        if (D == null) return (-1, null, null, null, -1);
        float x = p.X;
        float y = p.Y + top;
        float k = K;
        foreach (var box in boxes)
        {
            if (!box.R.Contains(x, y)) continue;
            var blk = D.Blocks[box.B];
            var hit = NativeRepLayout.Hit(blk, box.R, x - box.R.X, y - box.R.Y, k);
            // Row numbering matches painting: 28-unit rows for bars, and for tables the offset
            // below the header divided by row height, which is negative over the header. Other
            // kinds give -1.
            int row = blk.Kind == "bars" ? (int)Math.Floor((double)((y - box.R.Y) / (28f * k)))
                : blk.Kind == "table" ? (int)Math.Floor((double)((y - box.R.Y - NativeRepLayout.TableHeadH(blk, k)) / NativeRepLayout.RowH(blk, k)))
                : -1;
            return (box.B, hit.Item1, hit.Item2, hit.Item3, row);
        }
        return (-1, null, null, null, -1);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = HitAt(e.Location);
        bool live = hit.Key != null || hit.Target != null;
        (int B, int R) next = live ? (hit.B, hit.Row) : (-1, -1);
        // A repaint happens only when the hovered block or row changes, so moving within one row
        // triggers none.
        if (next != hover)
        {
            hover = next;
            Invalidate();
        }
        Cursor = live ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hover.B >= 0)
        {
            hover = (-1, -1);
            Invalidate();
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus on any press lets the keyboard handlers below receive keys.
        Focus();
        if (D == null || e.Button != MouseButtons.Left) return;
        var hit = HitAt(e.Location);
        // Checks run in order: a disabled action swallows the click, a selection action goes to
        // Choose, a key goes to Act, and only a bare link reaches Open.
        if (hit.A != null && hit.A.Dis) return;
        if (hit.A != null && hit.A.Sel)
        {
            Choose?.Invoke(hit.A, e.Location);
            return;
        }
        if (hit.Key != null)
        {
            Act?.Invoke(hit.Key, null);
            return;
        }
        if (hit.Target != null)
            Open?.Invoke(hit.Target);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each full 120-unit wheel notch scrolls three 40-unit steps, so at K 1.5 one notch moves
        // 180 pixels; integer division makes a delta under one notch scroll nothing.
        ScrollTo(top - e.Delta / 120 * (int)(40f * K) * 3);
    }

    private void ScrollTo(int t)
    {
        // Uses the same clamp as Relayout. The bar is updated only while it is shown, because
        // otherwise the content fits and top is 0.
        top = Math.Max(0, Math.Min(t, Math.Max(0, (int)contentH - Height)));
        if (vs.Visible)
            vs.Value = Math.Min(top, vs.Maximum);
        Invalidate();
    }

    protected override bool IsInputKey(Keys k)
    {
        // Navigation keys are otherwise consumed for focus movement; returning true delivers them
        // to OnKeyDown.
        bool nav = k is Keys.PageUp or Keys.PageDown or Keys.End or Keys.Home or Keys.Up or Keys.Down;
        return nav || base.IsInputKey(k);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        float k = K;
        switch (e.KeyCode)
        {
            case Keys.Down: ScrollTo(top + (int)(40f * k)); break;
            case Keys.Up: ScrollTo(top - (int)(40f * k)); break;
            // Paging leaves 40 pixels of the previous view on screen.
            case Keys.PageDown: ScrollTo(top + Height - 40); break;
            case Keys.PageUp: ScrollTo(top - Height + 40); break;
            case Keys.Home: ScrollTo(0); break;
            // Passes the full height and relies on ScrollTo to clamp the offset to the bottom.
            case Keys.End: ScrollTo((int)contentH); break;
        }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Control characters and space are excluded, and a forwarded character is marked handled.
        if (!char.IsControl(e.KeyChar) && e.KeyChar != ' ')
        {
            TypeChar?.Invoke(e.KeyChar);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Single line, vertically centred and trimmed with an ellipsis; sfR and sfC copy it with far
    /// and centre alignment.
    /// </summary>
    private static readonly StringFormat sfL = new(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
    private static readonly StringFormat sfR = new(sfL) { Alignment = StringAlignment.Far };
    private static readonly StringFormat sfC = new(sfL) { Alignment = StringAlignment.Center };
    /// <summary>
    /// Wraps across lines and trims at a word boundary with an ellipsis when the rectangle is too
    /// short.
    /// </summary>
    private static readonly StringFormat sfWrap = new() { Trimming = StringTrimming.EllipsisWord };
}
