/*
 * Paints a deal pipeline from a NativeCrmLayout held in 96-DPI units. Drawing goes through a
 * transform that shifts by the scroll offset and scales by K, so layout, hit tests and painting
 * share one coordinate space. Relay rebuilds the layout from L and the filter Q and sets the
 * scrollable size, and OnPaint skips everything outside the visible rectangle and records how long
 * it took. A left press on a card records it, movement past four pixels turns it into a drag, and
 * the release either opens the card or reports a drop on another column. Ticks, add-deal clicks
 * and right-click menus are reported at once through the delegates.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using Text = System.Drawing.Text;

namespace DesktopWin;

/// <summary>The deal pipeline: a column per stage, with its name, sum and count at the head,
/// and the cards under it. Only what is in view is drawn. A card can be dragged to another
/// stage; the drop is sent on and the web app does the move.</summary>
internal sealed class NativeCrmBoard : ScrollableControl
{
    public NativeCrmList? L;
    /// <summary>
    /// Replaced by each Relay; painting and every hit test read it.
    /// </summary>
    public NativeCrmLayout Lay = new();
    public string Q = "";
    /// <summary>One paint's cost in milliseconds; <see cref="Painted"/> follows it.</summary>
    public double LastFrameMs;
    /// <summary>
    /// Set by the owning view; each is called with a card's Id.
    /// </summary>
    public Action<string>? Open, Tick;
    public Action<string, Point>? Menu;
    public Action<NCCard, NCLaidCol>? Drop;
    public Action<NCLaidCol>? AddDeal;
    public Action? Painted;
    /// <summary>
    /// down is the card pressed with the left button, kept until release; hover is the card under
    /// the pointer while no button is dragging.
    /// </summary>
    NCLaidCard? down, hover;
    /// <summary>
    /// downAt is in client pixels, for the drag threshold; mouse is the last pointer position,
    /// where the dragged card is drawn.
    /// </summary>
    Point downAt, mouse;
    bool dragging;
    /// <summary>
    /// The column under the pointer during a drag, outlined by the paint.
    /// </summary>
    NCLaidCol? over;
    /// <summary>
    /// At 120 DPI K is 1.25.
    /// </summary>
    float K => this.ScreenDpi() / 96f;

    public NativeCrmBoard()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        AutoScroll = true;
        TabStop = true;
    }

    /// <summary>Lay the board in its own units and set the content size. <paramref name="keep"/>
    /// keeps the scroll position.</summary>
    public void Relay(bool keep)
    {
        // AutoScrollPosition reads back negative (-300 when scrolled 300 pixels), which is why it
        // is negated when set again.
        var at = AutoScrollPosition;
        Lay = L == null ? new NativeCrmLayout() : NativeCrmLayout.Lay(L, Q);
        // A layout 1000 units wide at K 1.25 becomes 1250 pixels, rounded up so that the content
        // is never cut short by a fraction.
        AutoScrollMinSize = new Size((int)Math.Ceiling(Lay.W * K), (int)Math.Ceiling(Lay.H * K));
        if (keep) AutoScrollPosition = new Point(-at.X, -at.Y);
        Invalidate();
    }

    /// <summary>
    /// Client pixels to layout units: the scroll shift is undone first, then the scale. At K 1.5
    /// and scrolled 300 pixels down, a press at y 60 maps to (60 + 300) / 1.5 = 240.
    /// </summary>
    PointF ToLay(Point p) => new((p.X - AutoScrollPosition.X) / K, (p.Y - AutoScrollPosition.Y) / K);

    protected override void OnPaint(PaintEventArgs e)
    {
        var t0 = Stopwatch.GetTimestamp();
        var g = e.Graphics; var L = this.L;
        g.Clear(L?.Bg ?? SystemColors.Window);
        if (L == null) return;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Translating before scaling keeps the scroll offset in pixels, and everything drawn after
        // it is in layout units.
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        g.ScaleTransform(K, K);

        // The visible area in layout units; heads, columns and cards outside it are not drawn.
        var view = new RectangleF(-AutoScrollPosition.X / K, -AutoScrollPosition.Y / K, ClientSize.Width / K, ClientSize.Height / K);
        // Pixel-unit fonts, so the scale transform sizes them along with the layout.
        using var ft = new Font(Font.FontFamily, 12.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var ftB = new Font(ft, FontStyle.Bold);
        using var ftM = new Font(FontFamily.GenericMonospace, 12, FontStyle.Bold, GraphicsUnit.Pixel);
        using var ftH = new Font(Font.FontFamily, 13.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var ftS = new Font(Font.FontFamily, 11.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var ftC = new Font(Font.FontFamily, 10.5f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var fg = new SolidBrush(L.Fg);
        using var mute = new SolidBrush(L.Mute);
        using var headBr = new SolidBrush(L.HeadFg);
        using var sumBr = new SolidBrush(L.SumFg);
        using var cp = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        using var cc = new StringFormat(cp) { Alignment = StringAlignment.Center };

        // Each board's head line, where it has one.
        foreach (var bd in Lay.Boards)
            if (bd.H.Length > 0 && bd.Head.IntersectsWith(view))
                g.DrawString(string.Join("  ·  ", bd.H), ftB, fg, bd.Head, cp);

        foreach (var lc in Lay.Cols)
        {
            if (!lc.R.IntersectsWith(view)) continue;
            using (var p = NCDraw.Round(lc.R, 14))
            using (var b = new SolidBrush(lc.Col.Won ? L.WonBg : L.ColBg)) g.FillPath(b, p);
            // The column under a drag gets a dashed accent outline on top of its fill.
            if (dragging && ReferenceEquals(over, lc))
                using (var p = NCDraw.Round(lc.R, 14))
                using (var pen = new Pen(L.Acc, 2) { DashStyle = DashStyle.Dash }) g.DrawPath(pen, p);

            var h = lc.Head;
            g.DrawString(lc.Col.Name, ftH, headBr, new RectangleF(h.X + 10, h.Y + 4, h.Width - 60, 20), cp);
            g.DrawString(lc.Col.Sum, ftS, sumBr, new RectangleF(h.X + 10, h.Y + 24, h.Width - 60, 16), cp);
            if (lc.Col.N.Length > 0)
            {
                // The badge is the count's width plus 12 and ends 12 units before the head's right
                // edge; a count 20 wide gives a 32-wide pill.
                var w = g.MeasureString(lc.Col.N, ftC).Width;
                // At the head's right edge.
                var rr = new RectangleF(h.Right - 12 - w - 12, h.Y + 12, w + 12, 20);
                using var p = NCDraw.Round(rr, 10); using var b = new SolidBrush(L.Card);
                g.FillPath(b, p);
                g.DrawString(lc.Col.N, ftC, headBr, rr, cc);
            }
            // A zero width means the layout left no room for the link, so it is neither drawn nor
            // clickable.
            if (lc.Col.Add && lc.Add.Width > 0)
                using (var b = new SolidBrush(L.AddFg)) g.DrawString("+ Add deal", ft, b, lc.Add, cp);
        }

        foreach (var lc in Lay.Cards)
        {
            if (!lc.R.IntersectsWith(view)) continue;
            if (dragging && ReferenceEquals(lc, down)) continue; // It is where the pointer is.
            CardDraw(g, lc.Card, lc.R, L, ft, ftB, ftM, ftC, ReferenceEquals(lc, hover));
        }

        // The picked-up card follows the pointer, over the rest.
        if (dragging && down != null)
        {
            var m = ToLay(mouse);
            // Centred across the pointer, with its top 14 units above it.
            var rr = new RectangleF(m.X - down.R.Width / 2, m.Y - 14, down.R.Width, down.R.Height);
            var st = g.Save();
            CardDraw(g, down.Card, rr, L, ft, ftB, ftM, ftC, true);
            g.Restore(st);
        }

        // A board with no cards says so.
        if (Lay.Cards.Count == 0 && L.EmptyT.Length > 0)
        {
            // Drawn in content space at 40 units from the top, across the view's width, so it
            // scrolls with the content.
            g.DrawString(L.EmptyT, ftB, fg, new RectangleF(0, 40, ClientSize.Width / K, 24), cc);
            if (L.EmptyS.Length > 0)
                g.DrawString(L.EmptyS, ftS, mute, new RectangleF(0, 66, ClientSize.Width / K, 20), cc);
        }

        g.ResetTransform();
        // Stopwatch ticks turned into milliseconds before Painted runs, so the status line reads
        // this frame's cost.
        LastFrameMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        Painted?.Invoke();
    }

    /// <summary>A card, in full; also the one under the pointer in a drag.</summary>
    static void CardDraw(Graphics g, NCCard k, RectangleF r, NativeCrmList L, Font f, Font fb, Font fm, Font fp, bool hi)
    {
        using (var p = NCDraw.Round(r, 10))
        {
            using var bg = new SolidBrush(k.HasBg ? k.Bg : L.Card);
            g.FillPath(bg, p);
            using var pen = new Pen(hi ? L.Acc : k.HasBd ? k.Bd : L.Line, hi ? 1.6f : 1);
            g.DrawPath(pen, p);
        }

        var x = r.X + NativeCrmLayout.CardPad; var y = r.Y + NativeCrmLayout.CardPad; var right = r.Right - NativeCrmLayout.CardPad;
        // text is where the first two lines must stop, left of the avatar and the tick; later
        // lines run to right.
        var text = right;
        if (k.A.Length > 0) // The avatar, at the right.
        {
            const float d = 22;
            NCDraw.Avatar(g, k.A, new RectangleF(right - d, y, d, d), k.HasAb ? k.Ab : L.Fg, k.HasAf ? k.Af : L.Card, fp);
            text = right - d - 6;
        }
        if (k.Tk >= 0) // The tick sits left of the avatar; its click is OnTick.
        {
            const float d = 15;
            NCDraw.Tick(g, new RectangleF(text - d, y + 2, d, d), k.Tk == 1, L.Acc, L.Line, 1);
            text -= d + 6;
        }

        // One line each; what does not fit is cut.
        using var fmt = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
        for (var i = 0; i < k.Lines.Count; i++)
        {
            const float h = NativeCrmLayout.LineH;
            var line = k.Lines[i];
            var lr = new RectangleF(x, y, (i < 2 ? text : right) - x, h);
            var font = line.Mono ? fm : line.Bold ? fb : f;
            // Measured, so the pills follow the words.
            var x2 = x;
            if (line.T.Length > 0)
            {
                // Capped at the line's width, so pills after trimmed text start at its edge.
                var w = Math.Min(lr.Width, g.MeasureString(line.T, font).Width);
                using var b = new SolidBrush(line.HasFg ? line.Fg : L.Fg);
                g.DrawString(line.T, font, b, lr, fmt);
                x2 = x + w + 4;
            }
            // Each call returns the next x, so each pill starts where the previous one ended.
            foreach (var pill in line.P) x2 = NCDraw.Pill(g, pill, fp, x2, y + h / 2, right, L.Mute);
            y += h;
        }
    }

    /// <summary>Whether a point is on the card's tick.</summary>
    bool OnTick(NCLaidCard lc, PointF p)
    {
        if (lc.Card.Tk < 0) return false;
        // Repeats CardDraw's geometry: x is the right edge of the text area before the tick was
        // placed. With an avatar on a card whose right edge is 233, x is 205, so the hit area runs
        // from 186 to 207 across and down to 27 units below the card's top.
        var x = lc.R.Right - NativeCrmLayout.CardPad - (lc.Card.A.Length > 0 ? 22 + 6 : 0);
        return p.X >= x - 15 - 4 && p.X <= x + 2 && p.Y <= lc.R.Y + NativeCrmLayout.CardPad + 20;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus lets the arrow and page keys reach OnKeyDown.
        Focus();
        var p = ToLay(e.Location);
        var lc = Lay.CardAt(p);
        // The menu point stays in client pixels, not layout units, because it is where the menu is
        // shown.
        if (e.Button == MouseButtons.Right) { if (lc != null) Menu?.Invoke(lc.Card.Id, e.Location); return; }
        if (e.Button != MouseButtons.Left) return;
        if (lc == null)
        {
            var col = Lay.ColAt(p);
            if (col is { Col.Add: true } && col.Add.Contains(p)) AddDeal?.Invoke(col);
            return;
        }
        if (OnTick(lc, p)) { Tick?.Invoke(lc.Card.Id); return; }
        // Capture keeps mouse events coming here if the pointer leaves the control during a drag.
        down = lc; downAt = e.Location; dragging = false; Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        mouse = e.Location;
        var p = ToLay(e.Location);
        if (down != null && e.Button == MouseButtons.Left)
        {
            // More than 4 pixels on either axis starts a drag; smaller jitter still counts as a
            // click at release.
            if (!dragging && (Math.Abs(e.X - downAt.X) > 4 || Math.Abs(e.Y - downAt.Y) > 4)) dragging = true;
            if (dragging)
            {
                over = Lay.ColAt(p);
                Cursor = Cursors.SizeAll;
                Invalidate();
            }
            return;
        }
        // Hover is tracked only when no left-button drag is under way.
        var h = Lay.CardAt(p);
        if (!ReferenceEquals(h, hover)) { hover = h; Invalidate(); }
        Cursor = h != null ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Capture = false;
        var a = down;
        var wasDrag = dragging;
        // The press and drag state is cleared before any callback, so a handler that re-lays the
        // board finds no drag in progress.
        down = null; dragging = false; Cursor = Cursors.Default;
        Invalidate();
        if (a == null) return;
        // A press and release without a drag opens the card.
        if (!wasDrag) { Open?.Invoke(a.Card.Id); return; }
        var c = Lay.ColAt(ToLay(e.Location));
        over = null;
        // Dropping in the column it came from does nothing.
        if (c != null && (c.B != a.Card.B || c.C != a.Card.C)) Drop?.Invoke(a.Card, c);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (hover != null) { hover = null; Invalidate(); }
    }

    // With Shift held, the wheel scrolls the columns sideways.
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Shift) != 0)
        {
            var at = AutoScrollPosition;
            // Delta is added to the positive offset, so a forward notch (Delta 120) moves the view
            // 120 pixels to the right.
            AutoScrollPosition = new Point(-at.X - e.Delta, -at.Y);
            Invalidate();
            return;
        }
        base.OnMouseWheel(e);
        Invalidate(); // Repaint at the new position.
    }

    protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }

    /// <summary>
    /// Claiming these keys as input keys keeps focus navigation from taking them, so OnKeyDown
    /// receives them.
    /// </summary>
    protected override bool IsInputKey(Keys k)
        => k is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End || base.IsInputKey(k);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // The arrows step forty pixels, the page keys a screen.
        var at = AutoScrollPosition;
        // The step scales with DPI: 60 pixels at K 1.5.
        int dx = 0, dy = 0; var step = (int)(40f * K);
        switch (e.KeyCode)
        {
            case Keys.Right: dx = step; break;
            case Keys.Left: dx = -step; break;
            case Keys.Down: dy = step; break;
            case Keys.Up: dy = -step; break;
            case Keys.PageDown: dy = ClientSize.Height; break;
            case Keys.PageUp: dy = -ClientSize.Height; break;
            // Home returns to the top-left corner.
            case Keys.Home: AutoScrollPosition = Point.Empty; Invalidate(); return;
            case Keys.End: return;
            default: return;
        }
        AutoScrollPosition = new Point(-at.X + dx, -at.Y + dy);
        Invalidate();
        e.Handled = true;
    }
}
