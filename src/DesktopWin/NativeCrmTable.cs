/*
 * Paints the rows of L in an order given by Ix, drawing only the rows that fall inside the
 * scrolled view and then the header on top so it stays fixed. Callers pass a new order to SetRows,
 * which keeps or resets the scroll offset and sizes the scroll bar through Relayout. Mouse and
 * keyboard handlers turn positions back into rows and columns with RowAt and ColAt, keep sel and
 * hover as positions in Ix, and report actions outward through the Open, Tick, Menu, SortBy,
 * TypeChar and Back callbacks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DesktopWin;

/// <summary>
/// Native list renderer for the CRM folders. Frame cost is O(visible rows), since only the
/// rows in view are painted.
/// </summary>
internal sealed class NativeCrmTable : Control
{
    public NativeCrmList? L;
    /// <summary>
    /// Entry i is the index in L.Rows of the row drawn at position i; sel and hover count positions
    /// in this array, not in L.Rows.
    /// </summary>
    public int[] Ix = Array.Empty<int>();
    /// <summary>
    /// Read only when painting the header: a SortDir above zero draws an up arrow, anything else a
    /// down arrow, and a SortCol of -1 draws none.
    /// </summary>
    public int SortCol = -1;
    public int SortDir = 1;
    /// <summary>
    /// Frame time in milliseconds from Stopwatch ticks; a paint that returns early because L is
    /// null leaves it unchanged.
    /// </summary>
    public double LastFrameMs;

    public Action<string>? Open, Tick;
    public Action<string, Point>? Menu;
    public Action<int>? SortBy;           // column index
    public Action<char>? TypeChar;
    public Action? Back, Painted;         // Back = Backspace; Painted = raised after each frame

    private readonly VScrollBar vs = new() { Dock = DockStyle.Right };
    /// <summary>
    /// top is the scroll offset in pixels from the first row, not a row index.
    /// </summary>
    private int top;
    private int sel = -1, hover = -1;
    public bool Two;

    /// <summary>
    /// Scale factor for the monitor, for example 1.5 at 144 DPI, which turns a 36-pixel row into 54
    /// pixels.
    /// </summary>
    private float K => this.ScreenDpi() / 96f;
    private int HeadH => (int)(34 * K);
    private int RowH => (int)((Two ? 48 : 36) * K);  // taller rows for two-line cells
    private int MenuW => (int)(40 * K);
    /// <summary>
    /// With no ticks the tick strip has zero width, so column offsets start at 0.
    /// </summary>
    private int TickW => L != null && L.Ticks ? (int)(36 * K) : 0;

    public NativeCrmTable()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;
        Controls.Add(vs);
        // Dragging the bar copies its value into top; the wheel and keys go the other way through
        // ScrollTo.
        vs.Scroll += (_, _) => { top = vs.Value; Invalidate(); };
    }

    public void SetRows(int[] ix, bool keepTop)
    {
        Ix = ix;
        // Row height depends on whether any cell needs two lines, so this must be set before
        // Relayout reads RowH.
        Two = L != null && NativeCrmOrder.TwoLine(L.Rows);
        if (!keepTop) top = 0;
        // Keeps the selection inside a shorter list; an empty list sets it to -1.
        if (sel >= Ix.Length) sel = Ix.Length - 1;
        Relayout();
        Invalidate();
    }

    private void Relayout()
    {
        // h is the pixel height below the header. Example: 50 rows of 36 pixels give a total of
        // 1800, so with h at 400 the bar spans 0 to 1799 with a page of 400, and top is clamped to
        // at most 1400, leaving the last row at the bottom.
        var h = Math.Max(0, Height - HeadH);
        var total = Ix.Length * RowH;
        vs.Minimum = 0;
        vs.LargeChange = Math.Max(1, h);
        vs.SmallChange = RowH;
        vs.Maximum = Math.Max(0, total - 1);
        top = Math.Max(0, Math.Min(top, Math.Max(0, total - h)));
        vs.Value = Math.Min(top, Math.Max(0, vs.Maximum));
        // Hiding the bar when everything fits also gives its width back to the columns in Widths.
        vs.Visible = total > h;
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

    /// <summary>
    /// Splits the width left after the tick, menu and scroll-bar strips by weight: 3 for the first
    /// column, 1 for numeric columns and 1.6 for the rest. Example: weights 3, 1.6 and 1 sum to
    /// 5.6, so 560 usable pixels give 300, 160 and 100. The usable width never drops below 100.
    /// </summary>
    private float[] Widths(int w)
    {
        int n = L?.Cols.Count ?? 0;
        var weights = new float[n];
        if (n == 0) return weights;
        float sum = 0;
        for (int i = 0; i < n; i++) { weights[i] = i == 0 ? 3f : (L!.Cols[i].Num ? 1f : 1.6f); sum += weights[i]; }
        int usable = Math.Max(100, w - MenuW - TickW - (vs.Visible ? vs.Width : 0));
        for (int i = 0; i < n; i++) weights[i] = weights[i] / sum * usable;
        return weights;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var t0 = Stopwatch.GetTimestamp();
        var g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var l = L;
        g.Clear(l?.Card ?? SystemColors.Window);
        if (l == null) return;

        // Fonts are sized in pixels times K so text scales with the row heights; they are disposed
        // when the frame ends.
        using var f = new Font(Font.FontFamily, 13f * K, FontStyle.Regular, GraphicsUnit.Pixel);
        using var fb = new Font(f, FontStyle.Bold);
        using var fs = new Font(Font.FontFamily, 11.5f * K, FontStyle.Regular, GraphicsUnit.Pixel);
        using var bld = new Font(Font.FontFamily, 11 * K, FontStyle.Bold, GraphicsUnit.Pixel);
        using var pill = new Font(Font.FontFamily, 11 * K, FontStyle.Bold, GraphicsUnit.Pixel);
        using var avf = new Font(Font.FontFamily, 10.5f * K, FontStyle.Bold, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(l.Fg);
        using var mute = new SolidBrush(l.Mute);
        using var head = new SolidBrush(l.Head);
        using var line = new Pen(l.Line, Math.Max(1f, K));
        int vsw = vs.Visible ? vs.Width : 0;
        int right = Width - vsw;
        float[] cw = Widths(Width);
        float pad = 10 * K;
        int rh = RowH, hh = HeadH, tk = TickW;

        // Single-line, ellipsis-trimmed and centred vertically; the right-aligned copy is used for
        // numeric columns.
        using StringFormat l1 = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        using StringFormat l1r = new StringFormat(l1) { Alignment = StringAlignment.Far };

        // rows
        int first = Math.Max(0, top / rh), last = Math.Min(Ix.Length - 1, (top + Height - hh) / rh + 1);
        // The clip keeps a partly scrolled row out of the header band. Example: with top at 100
        // and a row height of 36, first is 2 and that row starts 28 pixels above the header's
        // bottom edge.
        g.SetClip(new Rectangle(0, hh, right, Height - hh));
        for (int i = first; i <= last; i++)
        {
            var r = l.Rows[Ix[i]];
            int y = hh + i * rh - top;

            // The tint strength is alpha 46 for the selected row, 34 where Tk is 1 and 22 for
            // hover alone, always in the accent colour.
            if (i == sel || i == hover || r.Tk == 1)
                using (var hibr = new SolidBrush(Color.FromArgb(i == sel ? 46 : r.Tk == 1 ? 34 : 22, l.Acc)))
                    g.FillRectangle(hibr, 0, y, right, rh);

            // A negative Tk leaves the tick slot empty, and clicks and Space on that row skip
            // Tick.
            if (tk > 0 && r.Tk >= 0)
            {
                float box = 16 * K;
                NCDraw.Tick(g, new RectangleF((tk - box) / 2, y + (rh - box) / 2, box, box), r.Tk == 1, l.Acc, l.Line, K);
            }

            float x = tk;
            for (int c = 0; c < cw.Length; c++)
            {
                // Missing or null cells leave the column blank but still advance x.
                var cell = c < r.Cells.Length ? r.Cells[c] : null;
                float cW = cw[c];
                if (cell == null) { x += cW; continue; }

                bool num = l.Cols[c].Num;
                // A non-empty S makes a two-line cell: the main text sits in the upper half
                // starting 8% down, and S is drawn muted from 52% down.
                bool two = cell.S.Length > 0;
                float ty = two ? y + rh * 0.08f : y, th = two ? rh * 0.5f : rh;
                float sy = y + rh * 0.52f, sh = rh * 0.4f;
                float cx = x + pad, ww = cW - 2 * pad;

                // avatar before name
                if (c == 0 && r.A.Length > 0)
                {
                    float av = 26 * K;
                    NCDraw.Avatar(g, r.A, new RectangleF(cx, y + (rh - av) / 2, av, av), Color.FromArgb(40, l.Acc), l.Fg, avf);
                    cx += av + 8 * K; ww -= av + 8 * K;
                }

                var fa = c == 0 ? fb : f;
                // The width is capped at the cell, so pills follow left-aligned text directly; in
                // numeric cells they start from the right edge instead.
                float tw = Math.Min(ww, g.MeasureString(cell.T, fa).Width);
                using (var tb = cell.HasC ? new SolidBrush(cell.C) : null)
                    g.DrawString(cell.T, fa, tb ?? ink, new RectangleF(cx, ty, ww, th), num ? l1r : l1);
                float px = num ? cx + ww : cx + tw + 4 * K;
                // Each pill call returns the x for the next one, and the cell's inner right edge
                // is passed along with it.
                foreach (var p in cell.P)
                    px = NCDraw.Pill(g, p, pill, px, ty + th / 2, x + cW - pad, l.Mute);
                if (two) g.DrawString(cell.S, fs, mute, new RectangleF(cx, sy, ww, sh), num ? l1r : l1);
                x += cW;
            }

            // row context button
            if (r.Id.Length > 0)
            {
                // Three dots centred in the MenuW strip; rows with an empty Id get none.
                float bx = right - MenuW / 2f;
                for (int k = -1; k <= 1; k++)
                    g.FillEllipse(mute, bx - 1.7f * K, y + rh / 2f + k * 5.5f * K - 1.7f * K, 3.4f * K, 3.4f * K);
            }

            g.DrawLine(line, 0, y + rh - 1, right, y + rh - 1);
        }
        g.ResetClip();

        if (Ix.Length == 0)
        {
            // An empty source shows its own EmptyT and EmptyS when they are set, while rows that
            // are all filtered out show the fixed search message with no second line.
            string h1 = l.Rows.Count == 0 && l.EmptyT.Length > 0 ? l.EmptyT : "Nothing matches that search.";
            string h2 = l.Rows.Count == 0 ? l.EmptyS : "";
            using var c2 = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(h1, fb, ink, new RectangleF(0, hh + 40 * K, right, 24 * K), c2);
            if (h2.Length > 0) g.DrawString(h2, fs, mute, new RectangleF(0, hh + 66 * K, right, 40 * K), c2);
        }

        // header over rows
        using (var back = new SolidBrush(l.Card)) g.FillRectangle(back, 0, 0, right, hh);
        // The header is painted last over a filled band, so it covers row content and stays put
        // while the rows scroll.
        float hx = tk;
        for (int c = 0; c < cw.Length; c++)
        {
            string tx = l.Cols[c].Label.ToUpperInvariant() + (SortCol == c ? (SortDir > 0 ? " ▲" : " ▼") : "");
            g.DrawString(tx, bld, head, new RectangleF(hx + pad, 0, cw[c] - 2 * pad, hh), l.Cols[c].Num ? l1r : l1);
            hx += cw[c];
        }
        g.DrawLine(line, 0, hh - 1, right, hh - 1);

        LastFrameMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        Painted?.Invoke();
    }

    /// <summary>
    /// Adds the scroll offset to find a position in Ix. Example: with HeadH at 34, top at 100 and
    /// RowH at 36, a y of 70 gives 136 / 36 = 3. The header and the space below the last row return
    /// -1.
    /// </summary>
    private int RowAt(int y) { if (y < HeadH) return -1; int i = (y - HeadH + top) / RowH; return i < 0 || i >= Ix.Length ? -1 : i; }

    private int ColAt(int x)
    {
        var cw = Widths(Width);
        float px = TickW;
        // Uses the same Widths call and tick offset as OnPaint so clicks land on the drawn
        // columns; the tick and menu strips return -1.
        for (int c = 0; c < cw.Length; c++) { if (x >= px && x < px + cw[c]) return c; px += cw[c]; }
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int r = RowAt(e.Y);
        if (r != hover) { hover = r; Invalidate(); }
        Cursor = e.Y < HeadH || r >= 0 ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hover >= 0) { hover = -1; Invalidate(); } }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus on click lets the next arrow key move on from the clicked row.
        Focus();
        if (e.Y < HeadH)
        {
            int c = ColAt(e.X);
            if (c >= 0 && e.Button == MouseButtons.Left) SortBy?.Invoke(c);
            return;
        }
        int i = RowAt(e.Y);
        if (i < 0) return;
        sel = i; Invalidate();
        var r = L!.Rows[Ix[i]];
        // Checked first, so a right click or any click in the menu strip opens the menu instead of
        // ticking or opening; the point is in client coordinates.
        if (e.Button == MouseButtons.Right || e.X >= Width - (vs.Visible ? vs.Width : 0) - MenuW) Menu?.Invoke(r.Id, e.Location);
        else if (e.Button == MouseButtons.Left && e.X < TickW && r.Tk >= 0) Tick?.Invoke(r.Id);
        else if (e.Button == MouseButtons.Left) Open?.Invoke(r.Id);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch, a delta of 120, scrolls three rows; integer division turns smaller deltas
        // into zero.
        ScrollTo(top - e.Delta / 120 * RowH * 3);
    }

    private void ScrollTo(int t)
    {
        int h = Math.Max(0, Height - HeadH);
        // Uses the same bound as Relayout, between 0 and the start of the last full page.
        top = Math.Max(0, Math.Min(t, Math.Max(0, Ix.Length * RowH - h)));
        if (vs.Visible) vs.Value = Math.Min(top, vs.Maximum);
        Invalidate();
    }

    private void See(int i)
    {
        // Scrolls only as far as needed to show row i in full, either up to its top edge or down
        // until its bottom meets the view's bottom; otherwise it just repaints the new selection.
        int h = Height - HeadH;
        if (i * RowH < top) ScrollTo(i * RowH);
        else if ((i + 1) * RowH > top + h) ScrollTo((i + 1) * RowH - h);
        else Invalidate();
    }

    /// <summary>
    /// Without these, the listed keys would be taken for dialog navigation and never reach
    /// OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys k) =>
        k is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End or Keys.Enter or Keys.Back or Keys.Apps || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        int page = Math.Max(1, (Height - HeadH) / RowH);
        // int.MinValue marks keys that do not move the selection; with no selection (-1), Down
        // lands on 0 and Up is clamped to 0.
        int move = e.KeyCode switch { Keys.Down => sel + 1, Keys.Up => sel - 1, Keys.PageDown => sel + page, Keys.PageUp => sel - page, Keys.Home => 0, Keys.End => Ix.Length - 1, _ => int.MinValue };
        if (move != int.MinValue && Ix.Length > 0) { sel = Math.Max(0, Math.Min(Ix.Length - 1, move)); See(sel); e.Handled = true; return; }
        if (e.KeyCode == Keys.Back) { Back?.Invoke(); e.Handled = true; return; }
        if (sel >= 0 && sel < Ix.Length && e.KeyCode == Keys.Enter) { Open?.Invoke(L!.Rows[Ix[sel]].Id); e.Handled = true; return; }
        if (sel >= 0 && sel < Ix.Length && e.KeyCode == Keys.Space && L!.Rows[Ix[sel]].Tk >= 0) { Tick?.Invoke(L.Rows[Ix[sel]].Id); e.Handled = true; return; }
        // The menu opens at the bottom edge of the selected row, centred across the control.
        if (sel >= 0 && sel < Ix.Length && (e.KeyCode == Keys.Apps || e.KeyCode == Keys.F10 && e.Shift))             // context menu
        { Menu?.Invoke(L!.Rows[Ix[sel]].Id, new Point(Width / 2, HeadH + (sel + 1) * RowH - top)); e.Handled = true; }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Printable characters other than space go to TypeChar; space is left for ticking in
        // OnKeyDown.
        if (!char.IsControl(e.KeyChar) && e.KeyChar != ' ') { TypeChar?.Invoke(e.KeyChar); e.Handled = true; }
    }
}
