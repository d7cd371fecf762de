/*
 * Paints and drives the production list's grid, the piece NativeProdView fills its body with:
 * the grouped panels on top, then either the table (header, rows, footer) or the board (lanes of
 * cards), all placed by NativeProdLayout at the DPI scale k. SetRows takes the display order as
 * indices into L.Rows. A click opens a row, a right click or the Apps key asks for its menu, a
 * row's own action buttons report through Act, a card dragged to another place in its lane (or
 * Alt+Up/Down on a row that may move) reports through MoveJob, and printable keys go to TypeChar.
 * Each paint records its cost in LastFrameMs and raises Painted.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace DesktopWin;

sealed class NativeProdCanvas : Control
{
    public NativeProdList? L;
    /// <summary>Display order: position i shows L.Rows[Ix[i]].</summary>
    public int[] Ix = [];
    public double LastFrameMs;
    public Action<string>? Open;
    public Action<string, string>? Act;
    /// <summary>Row id, relative step (with to = int.MinValue) or an absolute place in the lane.</summary>
    public Action<string, int, int>? MoveJob;
    public Action<string, Point>? Menu;
    public Action<char>? TypeChar;
    public Action? Painted;

    int top, sel = -1;
    // What the latest paint placed, in control coordinates (scroll applied).
    readonly List<(RectangleF R, string Row, string Key)> acts = new();
    readonly List<(RectangleF R, int Row)> rowAt = new();
    List<NativeProdLayout.Box> cards = new();
    float contentH;
    // A card being dragged: its row, the grab point and the pointer now.
    int dragRow = -1; Point dragFrom, dragNow; bool dragging;

    public NativeProdCanvas()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw
                 | ControlStyles.Selectable | ControlStyles.UserPaint, true);
        TabStop = true;
    }

    float K => this.ScreenDpi() / 96f;

    public void SetRows(int[] ix, bool keepTop)
    {
        Ix = ix;
        if (!keepTop) top = 0;
        if (sel >= Ix.Length) sel = Ix.Length - 1;
        Invalidate();
    }

    void ScrollTo(int t) { top = Math.Max(0, Math.Min(t, (int)Math.Max(0, contentH - Height))); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        long t0 = Stopwatch.GetTimestamp();
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        var L = this.L;
        g.Clear(L?.Bg ?? SystemColors.Window);
        acts.Clear(); rowAt.Clear();
        if (L == null) return;
        float k = K, w = Width;
        using var body = new Font(Font.FontFamily, 13f * k, FontStyle.Regular, GraphicsUnit.Pixel);
        using var bold = new Font(body, FontStyle.Bold);
        using var small = new Font(Font.FontFamily, 11.5f * k, FontStyle.Regular, GraphicsUnit.Pixel);
        using var head = new Font(Font.FontFamily, 11f * k, FontStyle.Bold, GraphicsUnit.Pixel);
        using var fg = new SolidBrush(L.Fg);
        using var mute = new SolidBrush(L.Mute);
        using var line = new Pen(L.Line, Math.Max(1, k));
        using var fmt = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        using var right = new StringFormat(fmt) { Alignment = StringAlignment.Far };

        // The grouped panels: a caption, then one line per item with its action buttons.
        float y = -top;
        foreach (var b in NativeProdLayout.Panels(L, w, k))
        {
            var r = new RectangleF(b.R.X, b.R.Y - top, b.R.Width, b.R.Height);
            var p = L.Panels[b.Panel];
            if (b.Item < 0) { g.DrawString(p.Title, bold, fg, r, fmt); continue; }
            var it = p.Items[b.Item];
            using (var bg = new SolidBrush(L.Card)) g.FillRectangle(bg, r);
            g.DrawLine(line, r.X, r.Bottom - 1, r.Right, r.Bottom - 1);
            float bx = ActButtons(g, it.Acts, "", r.Right - 8 * k, r.Y + r.Height / 2, small, L, k);
            g.DrawString(it.T, body, fg, new RectangleF(r.X + 8 * k, r.Y, Math.Max(0, bx - r.X - 8 * k), r.Height / (it.S.Length > 0 ? 1.6f : 1)), fmt);
            if (it.S.Length > 0) g.DrawString(it.S, small, mute, new RectangleF(r.X + 8 * k, r.Y + r.Height * 0.5f, Math.Max(0, bx - r.X - 8 * k), r.Height * 0.45f), fmt);
        }
        y += NativeProdLayout.PanelsH(L, k);

        if (L.Board) y = PaintBoard(g, L, y, w, k, body, bold, small, fg, mute, fmt);
        else y = PaintTable(g, L, y, w, k, body, bold, small, head, fg, mute, line, fmt, right);

        if (Ix.Length == 0)
        {
            string main = L.Rows.Count == 0 && L.EmptyT.Length > 0 ? L.EmptyT : "Nothing matches that search.";
            string sub = L.Rows.Count == 0 ? L.EmptyS : "";
            using var c = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(main, bold, fg, new RectangleF(0, y + 30 * k, w, 24 * k), c);
            if (sub.Length > 0) g.DrawString(sub, small, mute, new RectangleF(0, y + 56 * k, w, 40 * k), c);
            y += 100 * k;
        }
        contentH = y + top + 12 * k;
        LastFrameMs = (Stopwatch.GetTimestamp() - t0) * 1e3 / Stopwatch.Frequency;
        Painted?.Invoke();
    }

    float PaintTable(Graphics g, NativeProdList L, float y, float w, float k, Font body, Font bold, Font small, Font head,
                     Brush fg, Brush mute, Pen line, StringFormat fmt, StringFormat right)
    {
        var cw = NativeProdLayout.ColWidths(L, w, k);
        float x0 = 20 * k, hh = NativeProdLayout.HeadH(k), rh = NativeProdLayout.RowH(L, k);
        using (var hb = new SolidBrush(L.Head))
        {
            float hx = x0;
            for (int c = 0; c < cw.Length; c++)
            {
                g.DrawString(L.Cols[c].Label.ToUpperInvariant(), head, hb, new RectangleF(hx + 8 * k, y, cw[c] - 16 * k, hh), L.Cols[c].Num ? right : fmt);
                hx += cw[c];
            }
        }
        g.DrawLine(line, x0, y + hh - 1, w - 20 * k, y + hh - 1);
        y += hh;
        for (int i = 0; i < Ix.Length; i++, y += rh)
        {
            if (y + rh < 0 || y > Height) { continue; }
            var row = L.Rows[Ix[i]];
            var rr = new RectangleF(x0, y, w - 40 * k, rh);
            rowAt.Add((rr, Ix[i]));
            if (row.HasBg) using (var b = new SolidBrush(row.Bg)) g.FillRectangle(b, rr);
            if (i == sel) using (var b = new SolidBrush(Color.FromArgb(40, L.Acc))) g.FillRectangle(b, rr);
            float cx = x0;
            for (int c = 0; c < cw.Length; c++)
            {
                var cell = c < row.Cells.Length ? row.Cells[c] : null;
                float lx = cx + 8 * k, rx = cx + cw[c] - 8 * k;
                if (c == 0 && row.HasDot)
                {
                    using (var d = new SolidBrush(row.Dot)) g.FillEllipse(d, lx, y + rh / 2 - 4 * k, 8 * k, 8 * k);
                    lx += 14 * k;
                }
                // This column's share of the row's own actions sits at its right end.
                rx = ActButtons(g, row.Acts.Where(a => a.C == c).ToList(), row.Id, rx, y + rh / 2, small, L, k);
                if (cell != null) Cell(g, cell, lx, y, Math.Max(0, rx - lx), rh, c == 0 ? bold : body, small, fg, mute, L.Cols[c].Num ? right : fmt, L, k);
                cx += cw[c];
            }
            if (row.Bar >= 0) Bar(g, row.Bar, rr.X, rr.Bottom - 4 * k, rr.Width, 3 * k, L);
            g.DrawLine(line, rr.X, rr.Bottom - 1, rr.Right, rr.Bottom - 1);
        }
        if (L.Foot is { } foot)
        {
            float cx = x0;
            for (int c = 0; c < cw.Length && c < foot.Length; c++)
            {
                Cell(g, foot[c], cx + 8 * k, y, cw[c] - 16 * k, rh, bold, small, fg, mute, L.Cols[c].Num ? right : fmt, L, k);
                cx += cw[c];
            }
            y += rh;
        }
        return y;
    }

    float PaintBoard(Graphics g, NativeProdList L, float y, float w, float k, Font body, Font bold, Font small,
                     Brush fg, Brush mute, StringFormat fmt)
    {
        cards = NativeProdLayout.Board(L, Ix, w, k, out var lanes, out float bh);
        foreach (var c in cards) c.R.Offset(0, y + top);
        foreach (var ln in lanes)
        {
            var r = new RectangleF(ln.R.X, ln.R.Y + y, ln.R.Width, ln.R.Height);
            using (var p = NCDraw.Round(r, 16 * k)) using (var b = new SolidBrush(L.LaneBg)) g.FillPath(b, p);
            var lane = L.Lanes[ln.Lane];
            g.DrawString(lane.Label + "  " + lane.N.ToString("N0"), bold, fg, new RectangleF(r.X + 10 * k, r.Y, r.Width - 20 * k, 34 * k), fmt);
            if (cards.All(c => c.Lane != ln.Lane)) g.DrawString("Nothing here", small, mute, new RectangleF(r.X + 10 * k, r.Y + 34 * k, r.Width - 20 * k, 24 * k), fmt);
        }
        foreach (var c in cards)
        {
            var row = L.Rows[c.Row];
            var r = new RectangleF(c.R.X, c.R.Y - top, c.R.Width, c.R.Height);
            if (dragging && c.Row == dragRow) r.Offset(0, dragNow.Y - dragFrom.Y);
            rowAt.Add((r, c.Row));
            using (var p = NCDraw.Round(r, 12 * k))
            {
                using (var b = new SolidBrush(row.HasBg ? row.Bg : L.Card)) g.FillPath(b, p);
                using (var pen = new Pen(sel >= 0 && sel < Ix.Length && Ix[sel] == c.Row ? L.Acc : L.Line, Math.Max(1, k))) g.DrawPath(pen, p);
            }
            float x = r.X + 10 * k, cw = r.Width - 20 * k, cy = r.Y + 6 * k;
            if (row.HasDot) { using (var d = new SolidBrush(row.Dot)) g.FillEllipse(d, x, cy + 7 * k, 8 * k, 8 * k); x += 14 * k; cw -= 14 * k; }
            // Title and its pills, the second and third cells under it, the fourth on a line of its own.
            if (row.Cells.Length > 0) Cell(g, row.Cells[0], x, cy, cw, 22 * k, bold, small, fg, mute, fmt, L, k);
            string sub = string.Join("  ·  ", row.Cells.Skip(1).Take(2).Select(s => s.T).Where(s => s.Length > 0));
            g.DrawString(sub, small, mute, new RectangleF(r.X + 10 * k, cy + 24 * k, r.Width - 20 * k, 22 * k), fmt);
            float by = cy + 50 * k;
            if (row.Bar >= 0) { Bar(g, row.Bar, r.X + 10 * k, by, r.Width - 20 * k, 4 * k, L); by += 10 * k; }
            if (row.Cells.Length > 3 && row.Cells[3].T.Length > 0) { Cell(g, row.Cells[3], r.X + 10 * k, by, r.Width - 20 * k, 22 * k, body, small, fg, mute, fmt, L, k); by += 24 * k; }
            var own = row.Acts.Where(a => a.C == 4).ToList();
            if (own.Count > 0) ActButtons(g, own, row.Id, r.Right - 10 * k, by + 14 * k, small, L, k);
        }
        return y + bh;
    }

    // One cell: its text, its pills after the text, the sub line under it, an optional bar.
    static void Cell(Graphics g, NPCell c, float x, float y, float w, float h, Font f, Font small, Brush fg, Brush mute,
                     StringFormat fmt, NativeProdList L, float k)
    {
        bool two = c.S.Length > 0 || c.P.Any(p => p.Sub);
        float mh = two ? h * 0.55f : h;
        g.DrawString(c.T, f, c.M ? mute : fg, new RectangleF(x, y, w, mh), fmt);
        float px = x + Math.Min(w, g.MeasureString(c.T, f).Width) + 4 * k;
        foreach (var p in c.P.Where(p => !p.Sub)) px = Pill(g, p, small, px, y + mh / 2, x + w, L, k);
        if (two)
        {
            float sx = x;
            foreach (var p in c.P.Where(p => p.Sub)) sx = Pill(g, p, small, sx, y + h * 0.72f, x + w, L, k);
            g.DrawString(c.S, small, mute, new RectangleF(sx, y + h * 0.5f, Math.Max(0, x + w - sx), h * 0.45f), fmt);
        }
        if (c.Bar >= 0) Bar(g, c.Bar, x, y + h - 6 * k, w, 3 * k, L);
    }

    static float Pill(Graphics g, NPPill p, Font f, float x, float cy, float maxX, NativeProdList L, float k)
    {
        if (x >= maxX - 8 * k) return x;
        var sz = g.MeasureString(p.T, f);
        var r = new RectangleF(x, cy - (sz.Height + 2 * k) / 2, Math.Min(sz.Width + 10 * k, maxX - x), sz.Height + 2 * k);
        using (var path = NCDraw.Round(r, Math.Min(r.Height, 10 * k)))
        using (var b = new SolidBrush(p.HasBg ? p.Bg : Color.FromArgb(28, L.Mute))) g.FillPath(b, path);
        using var fb = new SolidBrush(p.Fg.IsEmpty ? L.Mute : p.Fg);
        using var c = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        g.DrawString(p.T, f, fb, r, c);
        return r.Right + 4 * k;
    }

    // A progress bar, v from 0 to 1.
    static void Bar(Graphics g, double v, float x, float y, float w, float h, NativeProdList L)
    {
        using (var b = new SolidBrush(Color.FromArgb(40, L.Mute))) g.FillRectangle(b, x, y, w, h);
        using (var b = new SolidBrush(L.Acc)) g.FillRectangle(b, x, y, w * (float)Math.Max(0, Math.Min(1, v)), h);
    }

    // Action buttons laid right to left ending at right, centred on cy; returns their left edge.
    float ActButtons(Graphics g, List<NPAct> list, string row, float right, float cy, Font f, NativeProdList L, float k)
    {
        float x = right;
        for (int i = list.Count - 1; i >= 0; i--)
        {
            var a = list[i];
            string t = a.Check ? (a.On ? "☑ " : "☐ ") + a.Label : a.Label;
            var sz = g.MeasureString(t, f);
            var r = new RectangleF(x - sz.Width - 12 * k, cy - 11 * k, sz.Width + 12 * k, 22 * k);
            using (var p = NCDraw.Round(r, 8 * k))
            {
                using (var b = new SolidBrush(a.Check && a.On ? L.Acc : L.Card)) g.FillPath(b, p);
                using (var pen = new Pen(L.Line, Math.Max(1, k))) g.DrawPath(pen, p);
            }
            using (var b = new SolidBrush(a.Dis ? L.Mute : a.Danger ? Color.FromArgb(198, 40, 40) : L.Fg))
            using (var c = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString(t, f, b, r, c);
            if (!a.Dis) acts.Add((r, row, a.K));
            x = r.X - 4 * k;
        }
        return x;
    }

    int RowUnder(Point p) { foreach (var h in rowAt) if (h.R.Contains(p)) return h.Row; return -1; }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        foreach (var a in acts) if (a.R.Contains(e.Location)) { if (e.Button == MouseButtons.Left) Act?.Invoke(a.Row, a.Key); return; }
        int r = RowUnder(e.Location);
        if (r < 0 || L == null) return;
        sel = Array.IndexOf(Ix, r); Invalidate();
        if (e.Button == MouseButtons.Right) { Menu?.Invoke(L.Rows[r].Id, e.Location); return; }
        if (e.Button != MouseButtons.Left) return;
        // On the board a movable card may be dragged; a click without a drag opens it.
        dragRow = r; dragFrom = dragNow = e.Location; dragging = false;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (dragRow < 0 || L == null) { Cursor = RowUnder(e.Location) >= 0 || acts.Any(a => a.R.Contains(e.Location)) ? Cursors.Hand : Cursors.Default; return; }
        dragNow = e.Location;
        if (!dragging && L.Board && L.Rows[dragRow].Drag && Math.Abs(dragNow.Y - dragFrom.Y) > 6 * K) dragging = true;
        if (dragging) Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        int r = dragRow; dragRow = -1;
        if (r < 0 || L == null || e.Button != MouseButtons.Left) return;
        if (!dragging) { Open?.Invoke(L.Rows[r].Id); return; }
        dragging = false;
        var me = cards.FirstOrDefault(c => c.Row == r);
        if (me != null)
        {
            float mid = me.R.Y + me.R.Height / 2 + (e.Y - dragFrom.Y) + top;
            int to = NativeProdLayout.DropIndex(cards, r, mid), now = NativeProdLayout.PlaceOf(cards, r);
            if (to >= 0 && to != now) MoveJob?.Invoke(L.Rows[r].Id, 0, to);
        }
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); ScrollTo(top - e.Delta / 120 * (int)(40 * K) * 3); }

    protected override bool IsInputKey(Keys k) =>
        (k & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End or Keys.Enter or Keys.Apps
        || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (L == null || Ix.Length == 0) return;
        var row = sel >= 0 && sel < Ix.Length ? L.Rows[Ix[sel]] : null;
        if (e.Alt && row != null && (e.KeyCode == Keys.Up && row.Up || e.KeyCode == Keys.Down && row.Down))
        { MoveJob?.Invoke(row.Id, e.KeyCode == Keys.Up ? -1 : 1, int.MinValue); e.Handled = true; return; }
        int page = Math.Max(1, Height / Math.Max(1, (int)NativeProdLayout.RowH(L, K)));
        int? next = e.KeyCode switch
        {
            Keys.Down => sel + 1, Keys.Up => sel - 1, Keys.PageDown => sel + page, Keys.PageUp => sel - page,
            Keys.Home => 0, Keys.End => Ix.Length - 1, _ => null,
        };
        if (next is { } n) { sel = Math.Max(0, Math.Min(Ix.Length - 1, n)); Invalidate(); e.Handled = true; }
        else if (row != null && e.KeyCode == Keys.Enter) { Open?.Invoke(row.Id); e.Handled = true; }
        else if (row != null && (e.KeyCode == Keys.Apps || e.KeyCode == Keys.F10 && e.Shift)) { Menu?.Invoke(row.Id, new Point(Width / 2, Height / 2)); e.Handled = true; }
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (!char.IsControl(e.KeyChar)) { TypeChar?.Invoke(e.KeyChar); e.Handled = true; }
    }
}
