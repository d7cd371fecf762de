/*
 * Shared GDI+ painters for the streamed surface: chips, rounded rectangles, avatars and select
 * ticks. Pill and Tick both build their outline with Round, and Pill returns the next x so a
 * caller can lay chips in a row up to maxX.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DesktopWin;

// The streamed surface's shared painters.
internal static class NCDraw
{
    /// <summary>
    /// One status/label chip, clipped at maxX; returns the x after it.
    /// </summary>
    public static float Pill(Graphics g, NCPill p, Font f, float x, float cy, float maxX, Color mute)
    {
        // With fewer than 8 pixels of room left, nothing is drawn and x is returned unchanged.
        if (x >= maxX - 8) return x;
        // Padding scales with the DPI, so 10 units of padding become 15 pixels at 144 DPI.
        float dpi = g.DpiX / 96f;
        var sz = g.MeasureString(p.T, f);
        // The chip is clipped to the room left, and the ellipsis trimming shortens its text to
        // fit.
        float w = Math.Min(sz.Width + 10 * dpi, maxX - x);
        float h = sz.Height + 2 * dpi;
        var r = new RectangleF(x, cy - h / 2, w, h);
        // A chip without its own colours fills with the mute colour at alpha 28 and writes its
        // text in mute.
        using (var path = Round(r, Math.Min(h, 10 * dpi)))
        using (var bg = new SolidBrush(p.HasBg ? p.Bg : Color.FromArgb(28, mute)))
            g.FillPath(bg, path);
        using (var tx = new SolidBrush(p.HasFg ? p.Fg : mute))
        using (var sf = new StringFormat(StringFormatFlags.NoWrap)
            { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            g.DrawString(p.T, f, tx, r, sf);
        return r.Right + 4 * dpi;
    }

    public static GraphicsPath Round(RectangleF r, float rad)
    {
        var p = new GraphicsPath();
        // rad is the size of each arc's box, clamped between 1 and the shorter side, so each
        // corner curves over rad/2.
        rad = Math.Max(1, Math.Min(rad, Math.Min(r.Width, r.Height)));
        p.AddArc(r.X, r.Y, rad, rad, 180, 90);
        p.AddArc(r.Right - rad, r.Y, rad, rad, 270, 90);
        p.AddArc(r.Right - rad, r.Bottom - rad, rad, rad, 0, 90);
        p.AddArc(r.X, r.Bottom - rad, rad, rad, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>An avatar: a filled circle with its text centred.</summary>
    public static void Avatar(Graphics g, string a, RectangleF r, Color bg, Color fg, Font f)
    {
        using (var b = new SolidBrush(bg)) g.FillEllipse(b, r);
        using (var tx = new SolidBrush(fg))
        using (var sf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(a, f, tx, r, sf);
    }

    /// <summary>The select tick: a filled square with a drawn tick, or an empty one.</summary>
    public static void Tick(Graphics g, RectangleF r, bool on, Color acc, Color line, float k)
    {
        using (var path = Round(r, 4 * k))
        {
            // An unticked box is white with an outline at least 1 pixel wide, and a ticked one is
            // filled with the accent and gets no outline.
            if (on) using (var b = new SolidBrush(acc)) g.FillPath(b, path);
            else using (var b = new SolidBrush(Color.White)) { g.FillPath(b, path); using (var p = new Pen(line, Math.Max(1, 1.4f * k))) g.DrawPath(p, path); }
        }
        // The tick's three points are fractions of the box, so it scales with r.
        if (on) using (var p = new Pen(Color.White, 2 * k) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
            g.DrawLines(p, new[] { new PointF(r.X + r.Width * .22f, r.Y + r.Height * .52f), new PointF(r.X + r.Width * .42f, r.Y + r.Height * .72f), new PointF(r.X + r.Width * .78f, r.Y + r.Height * .30f) });
    }
}
