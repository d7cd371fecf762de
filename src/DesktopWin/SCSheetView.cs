/*
 * Draws one sheet of a scaffold model as a double-buffered control, mapping world coordinates to
 * the screen through a scale `s` and offsets `ox`, `oy`, with y flipped so it points up. Each
 * paint first refits the view if `fitNext` is set. It then draws the dashed grid with bay and lift
 * labels, and each item as rotated text, a filled circle or a line, coloured by selection, hover
 * or its kind. Mouse input either drags the offsets, zooms about the cursor, or hit-tests through
 * `SCScaff.ItemAt` to set `Hover` and raise `OnPick`. Any manual pan or zoom sets `moved`, which
 * stops resizes and model swaps from refitting.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace DesktopWin;

/// <summary>Sheet renderer: DoubleBuffered Control painting SCScaff sheets with pan/zoom/hover/pick.</summary>
internal sealed class SCSheetView : Control
{
    public SCSheetView(SCScaff s0)
    {
        scaff = s0;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        TabStop = true;
    }

    private SCScaff scaff;
    /// <summary>
    /// A new model refits the view only if the user has not panned or zoomed.
    /// </summary>
    public SCScaff Scaff { get => scaff; set { scaff = value; if (!moved) fitNext = true; Invalidate(); } }
    private int sheet;
    /// <summary>
    /// A sheet change always refits and forgets any manual pan or zoom.
    /// </summary>
    public int Sheet { get => sheet; set { sheet = value; fitNext = true; moved = false; Invalidate(); } }
    private HashSet<string> sel = new();
    /// <summary>
    /// The caller's set is stored by reference. A null value becomes an empty set.
    /// </summary>
    public HashSet<string> Sel { get => sel; set { sel = value ?? new HashSet<string>(); Invalidate(); } }         // selected part ids → green
    /// <summary>
    /// The `Hover` setter returns early when the value is unchanged, so `OnHover` fires only on a
    /// real change.
    /// </summary>
    private string hover;
    /// <summary>Hovered part id — set by us (move over an item) and by the panel (row hover).</summary>
    public string Hover { get => hover; set { if (value == hover) return; hover = value; Invalidate(); OnHover?.Invoke(value); } }
    public Action<double> OnFrame;                // (drawMs) → panel topbar means
    public Action<string> OnHover;                // (id | null)
    public Action<string, bool> OnPick;           // (id|null, shift or ctrl)

    /// <summary>
    /// For example, with s=2, ox=100 and oy=500, world point (10, 50) lands at screen (120, 400).
    /// </summary>
    private double s = 1, ox, oy;                 // screen = (ox + x·s, oy − y·s)
    private bool fitNext = true, moved;
    private readonly Stopwatch hoverClock = Stopwatch.StartNew();
    /// <summary>
    /// Starts far in the past so the first mouse move is never throttled.
    /// </summary>
    private long lastHover = -1000;

    /// <summary>
    /// The scale never drops below 1, even at DPI settings under 96.
    /// </summary>
    private double Dpi => Math.Max(1, this.ScreenDpi() / 96.0);
    /// <summary>
    /// An out-of-range sheet index yields null, and paint then shows only the blank page.
    /// </summary>
    private SCSheet Cur => sheet >= 0 && sheet < scaff.Sheets.Count ? scaff.Sheets[sheet] : null;

    public void Fit()
    {
        var x = Cur;
        // Client size is clamped to at least 1 pixel so a collapsed control never passes zero. The
        // flags are cleared even when there is no sheet to fit.
        if (x != null) (s, ox, oy) = SCScaff.Fit(x, Math.Max(1, ClientSize.Width), Math.Max(1, ClientSize.Height), 48 * Dpi, 20 * Dpi);
        fitNext = false; moved = false; Invalidate();
    }

    private PointF At(double x, double y) => new((float)(ox + x * s), (float)(oy - y * s));
    /// <summary>
    /// Colours are packed as 0xRRGGBB, so 0x336699 gives (51, 102, 153). A missing key falls back
    /// to light grey on dark pages and dark grey on light pages.
    /// </summary>
    private Color Col(string k) => scaff.Colours.TryGetValue(k, out var rgb)
        ? Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255)
        : scaff.Dark ? Color.FromArgb(217, 217, 217) : Color.FromArgb(64, 64, 64);

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (!moved) fitNext = true;                // don't yank an in-progress pan/zoom on resize
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var t0 = Stopwatch.GetTimestamp();
        var g = e.Graphics;
        if (fitNext) Fit();
        bool dark = scaff.Dark;
        float dpi = (float)Dpi;
        var page = dark ? Color.FromArgb(20, 24, 28) : Color.White;
        var mute = dark ? Color.FromArgb(153, 168, 181) : Color.FromArgb(92, 107, 97);
        var selCol = Color.FromArgb(56, 181, 74);
        var hozCol = dark ? Color.White : Color.Black;
        g.Clear(page);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        var sc = Cur;
        // With no sheet, paint reports a draw time of 0 ms.
        if (sc == null) { OnFrame?.Invoke(0); return; }

        using var big = new Font(SystemFonts.MessageBoxFont.FontFamily, 8);   // Regular/Bold label fonts
        using var bold = new Font(SystemFonts.MessageBoxFont.FontFamily, 8, FontStyle.Bold);
        using var mt = new SolidBrush(mute);

        var gr = sc.Grid;
        if (gr != null && gr.Xs.Count > 0)
        {
            using (var gridP = new Pen(Color.FromArgb(115, mute), 0.8f * dpi) { DashPattern = [4, 4] })
            {
                // Verticals run from `Zb` to `Zt` at each x. Lift lines span the first to the last
                // x.
                foreach (double x in gr.Xs) g.DrawLine(gridP, At(x, gr.Zb), At(x, gr.Zt));
                foreach (double lf in gr.Lifts) g.DrawLine(gridP, At(gr.Xs[0], lf), At(gr.Xs[^1], lf));
            }
            // Bay i spans `Xs[i]`..`Xs[i+1]`. Its label is drawn under the bottom line only if it
            // fits with 4 px to spare.
            for (int i = 0; i < gr.Bays.Count && i + 1 < gr.Xs.Count; i++)
            {
                var a = At(gr.Xs[i], gr.Zb); var b = At(gr.Xs[i + 1], gr.Zb);
                string txt = SCScaff.Mm(gr.Bays[i]);
                var sz = g.MeasureString(txt, big);
                if (b.X - a.X > sz.Width + 4) g.DrawString(txt, big, mt, (a.X + b.X - sz.Width) / 2, a.Y + 4 * dpi);
            }
            // Decks and lifts are compared after rounding to whole numbers, so a lift of 2000.0004
            // still matches a deck at 2000.
            var deckSet = new HashSet<long>(gr.Decks.Select(z => (long)Math.Round(z)));
            foreach (double lf in gr.Lifts)
            {
                bool isDeck = deckSet.Contains((long)Math.Round(lf));
                string label = SCScaff.Mm(lf) + (isDeck ? " deck" : "");
                var f = isDeck ? bold : big;
                var sz = g.MeasureString(label, f);
                var a = At(gr.Xs[0], lf);
                // The label is right-aligned 8·Dpi left of the first grid line and centred on the
                // lift.
                g.DrawString(label, f, mt, a.X - sz.Width - 8 * dpi, a.Y - sz.Height / 2);
            }
        }

        foreach (var it in sc.Items)
        {
            // Items with an empty id are never selected or hovered.
            bool isSel = it.Id.Length > 0 && sel.Contains(it.Id), isHov = it.Id.Length > 0 && it.Id == hover;
            bool dashed = it.K == "bld";
            // Selection wins over hover, and hover wins over the kind colour. "bld" items are then
            // made partly transparent and dashed.
            var col = isSel ? selCol : isHov ? hozCol : Col(it.K);
            if (dashed) col = Color.FromArgb(179, col);
            using var pen = new Pen(col, (isSel || isHov ? 2.2f : dashed ? 1.4f : 1.0f) * dpi)
            { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            if (dashed) pen.DashPattern = [6, 3];
            if (it.Text != null)
            {
                // Text height follows the zoom. For example, H=100 and s=0.1 give 13.5 px. Text
                // below 3·Dpi px is skipped, and the font is capped at 400 px.
                float pt = (float)(it.H * s * 1.35);
                if (pt < 3 * dpi) continue;
                pt = Math.Min(400, pt);
                var at = At(it.At[0], it.At[1]);
                using var f = new Font(SystemFonts.MessageBoxFont.FontFamily, Math.Min(400, pt), GraphicsUnit.Pixel);
                using var tb = new SolidBrush(col);
                // The saved state is restored afterwards so this item's translate and rotate never
                // leak into later items.
                var st = g.Save();
                g.TranslateTransform(at.X, at.Y);
                if (it.Rot != 0) g.RotateTransform((float)(-it.Rot));      // world angle, CCW-positive, y-up display
                // Drawing at y = -pt puts the top of the text box pt above the anchor, so the text
                // sits on the anchor point.
                g.DrawString(it.Text, f, tb, 0, -pt);
                g.Restore(st);
            }
            else if (it.Circle != null)
            {
                var c = At(it.Circle[0], it.Circle[1]);
                // The radius never shrinks below 2.5·Dpi, so small circles stay visible when
                // zoomed out.
                float r = (float)Math.Max(2.5 * dpi, it.Circle[2] * s);
                var rect = new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r);
                using var fill = new SolidBrush(Color.FromArgb(217, col));
                g.FillEllipse(fill, rect);
                g.DrawEllipse(pen, rect);
            }
            else if (it.Pts.Count >= 2)
            {
                var pts = it.Pts.Select(q => At(q[0], q[1])).ToArray();
                // A closed shape with only two points falls back to a plain line.
                if (it.Closed && pts.Length > 2) g.DrawPolygon(pen, pts);
                else g.DrawLines(pen, pts);
            }
        }

        g.DrawString(sc.Name + " · drag to slide · wheel to zoom · click to pick",
                     big, mt, 10 * dpi, ClientSize.Height - 19 * dpi);
        // Converts stopwatch ticks to milliseconds.
        OnFrame?.Invoke((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
    }

    /// <summary>
    /// Hit-tests with the current view transform and a tolerance of 6·Dpi pixels.
    /// </summary>
    private string ItemAt(Point p) => Cur is { } sc ? SCScaff.ItemAt(sc, s, ox, oy, p.X, p.Y, 6 * Dpi) : null;
    /// <summary>
    /// Holds the press position and the offsets at the moment of the press. It is null while no
    /// button is held.
    /// </summary>
    private (Point start, double ox0, double oy0, bool drag)? down;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        down = (e.Location, ox, oy, false);
    }
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        Fit();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (down is var d && d != null)
        {
            // Until the Manhattan distance reaches 3·Dpi, the press still counts as a click. At
            // Dpi 1, a move of (1, 1) totals 2 and is ignored.
            if (!d.Value.drag && (Math.Abs(e.X - d.Value.start.X) + Math.Abs(e.Y - d.Value.start.Y)) < 3 * Dpi) return;
            down = (d.Value.start, d.Value.ox0, d.Value.oy0, true);
            // Offsets are rebuilt from the press-time values plus the total mouse delta, so
            // repeated moves never accumulate drift.
            ox = d.Value.ox0 + e.X - d.Value.start.X;
            oy = d.Value.oy0 + e.Y - d.Value.start.Y;
            moved = true;
            Invalidate();
            return;
        }
        var now = hoverClock.ElapsedMilliseconds;
        // Moves within 30 ms of the last hit test are dropped, so hover can lag until the next
        // move.
        if (now - lastHover < 30) return;         // ~30 Hz cap
        lastHover = now;
        Hover = ItemAt(e.Location);
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        Hover = null;
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var d = down;
        if (d == null) return;
        down = null;
        // A drag release or a non-left button never picks. Clicking empty space passes a null id.
        if (d.Value.drag || e.Button != MouseButtons.Left) return;
        OnPick?.Invoke(ItemAt(e.Location), (ModifierKeys & (Keys.Shift | Keys.Control)) != 0);
    }
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture discards the pending press, so a later move is not taken as a drag.
        if (!Capture) down = null;
    }
    public void ZoomAt(double f, double px, double py)
    {
        // The scale is clamped to 1e-5..400, and the offsets are rescaled about (px, py) so the
        // world point under the cursor stays put. For example, with s=1, f=2, ox=0 and px=100, ox
        // becomes -100 and world x=100 still maps to 100.
        double ns = Math.Max(1e-5, Math.Min(400, s * f)), r = ns / s;
        ox = px - (px - ox) * r;
        oy = py - (py - oy) * r;
        s = ns;
        moved = true;
        Invalidate();
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Without Ctrl, a non-notch delta pans. Notched wheels, or any wheel with Ctrl held, zoom
        // by 1.2 per notch, clamped to ±5 notches, so a delta of 240 gives 1.44.
        if ((ModifierKeys & Keys.Control) == 0 && e.Delta % 120 != 0)   // precision wheel → pan
        {
            oy += e.Delta * Dpi * 100.0 / 120;     // Delta is normally multiples of 120
            moved = true;
            Invalidate();
        }
        else ZoomAt(Math.Pow(1.2, Math.Max(-5, Math.Min(5, e.Delta / 120.0))), e.X, e.Y);
    }
    protected override void WndProc(ref Message m)
    {
        const int WM_MOUSEHWHEEL = 0x20E;
        if (m.Msg == WM_MOUSEHWHEEL)      // trackpad: horizontal pan
        {
            // The high word of WParam is a signed tilt delta, and a positive delta shifts the
            // content left.
            ox -= ((short)(((long)m.WParam >> 16) & 0xffff)) * Dpi * 100.0 / 120;
            moved = true;
            Invalidate();
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }
}
