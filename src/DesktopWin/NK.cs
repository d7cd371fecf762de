/*
 * The native kit: what every generation-2 screen draws with. Reading the web app's JSON (S, N, A,
 * B), measuring and drawing text in a DTStyle at a pixel scale (T, W, LineH, Wrap, Pill), boxes
 * with the style's background, border and radius (Box, Round), the small line icons the toolbars
 * use (Chevron, Undo, Bubble, Star, Printer, Arrow) and the pop-up menu (Pop).
 */
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopWin;

public static class NK
{
    // ── JSON, read the way the page's script reads it ─────────────────────
    /// <summary>A string as the script would print it: strings as they are, numbers invariant, null "".</summary>
    public static string S(JsonNode? n)
    {
        if (n is not JsonValue v) return n == null ? "" : n.ToJsonString();
        return v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.Number => v.GetValue<double>().ToString(CultureInfo.InvariantCulture),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }
    /// <summary>A number; a numeric string is read too, anything else gives 0.</summary>
    public static double N(JsonNode? n)
    {
        if (n is not JsonValue v) return 0;
        switch (v.GetValueKind())
        {
            case JsonValueKind.Number: return v.GetValue<double>();
            case JsonValueKind.String: return double.TryParse(v.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : 0;
            case JsonValueKind.True: return 1;
            case JsonValueKind.False: return 0;
            default: return 0;
        }
    }
    /// <summary>The node as an array; anything else is an empty one.</summary>
    public static JsonArray A(JsonNode? n) => n as JsonArray ?? new JsonArray();
    /// <summary>Truthiness as in the script: false, 0, NaN, "" and null are false.</summary>
    public static bool B(JsonNode? n)
    {
        if (n == null) return false;
        if (n is not JsonValue v) return true;
        return v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => v.GetValue<double>() is var d && d != 0 && !double.IsNaN(d),
            JsonValueKind.String => v.GetValue<string>().Length > 0,
            _ => false,
        };
    }

    // ── text ──────────────────────────────────────────────────────────────
    static readonly StringFormat Fmt = MakeFmt();
    static StringFormat MakeFmt()
    {
        var f = (StringFormat)StringFormat.GenericTypographic.Clone();
        f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return f;
    }
    static readonly Bitmap MeasureBmp = new(1, 1);
    static readonly Graphics MeasureG = Graphics.FromImage(MeasureBmp);

    /// <summary>One line's height: the font's line spacing.</summary>
    public static float LineH(DTStyle s, float px) => (float)Math.Ceiling(s.Font(px).GetHeight());

    /// <summary>The width of the text in the style, letter spacing included.</summary>
    public static float W(Graphics? g, string text, DTStyle s, float px)
    {
        var t = s.Text(text);
        if (t.Length == 0) return 0;
        lock (MeasureG)
            return (g ?? MeasureG).MeasureString(t, s.Font(px), PointF.Empty, Fmt).Width + s.Track * px * t.Length;
    }

    /// <summary>
    /// Draws one line at (x, y) (the right edge when right is set) in the style's colour or the one
    /// given, cut with an ellipsis to w when w is above 0, and returns the width drawn.
    /// </summary>
    public static float T(Graphics g, string text, DTStyle s, float px, float x, float y, float w = 0, Color? color = null, bool right = false)
    {
        var t = s.Text(text);
        if (t.Length == 0) return 0;
        var full = W(g, t, s, px);
        if (w > 0 && full > w)
        {
            // Drop characters until the text and its ellipsis fit.
            int n = t.Length;
            while (n > 0 && W(g, t.Substring(0, n) + "…", s, px) > w) n--;
            t = t.Substring(0, n) + "…";
            full = W(g, t, s, px);
        }
        var f = s.Font(px);
        if (right) x -= full;
        using var b = new SolidBrush(color ?? s.FgC);
        if (s.Track == 0) g.DrawString(t, f, b, x, y, Fmt);
        else
        {
            float cx = x;
            foreach (var ch in t)
            {
                var c = ch.ToString();
                g.DrawString(c, f, b, cx, y, Fmt);
                cx += g.MeasureString(c, f, PointF.Empty, Fmt).Width + s.Track * px;
            }
        }
        return full;
    }

    /// <summary>Breaks the text into lines no wider than w, at most max lines, the last one cut with an ellipsis.</summary>
    public static List<string> Wrap(Graphics g, string text, DTStyle s, float px, float w, int max = int.MaxValue)
    {
        var lines = new List<string>();
        var cur = "";
        var words = (text ?? "").Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            var next = cur.Length == 0 ? words[i] : cur + " " + words[i];
            if (cur.Length > 0 && W(g, next, s, px) > w)
            {
                if (lines.Count == max - 1) { cur = string.Join(" ", words.Skip(i).Prepend(cur)); break; }
                lines.Add(cur); cur = words[i];
            }
            else cur = next;
        }
        if (cur.Length > 0 || lines.Count == 0)
        {
            if (W(g, cur, s, px) > w)
            {
                int n = cur.Length;
                while (n > 0 && W(g, cur.Substring(0, n) + "…", s, px) > w) n--;
                cur = cur.Substring(0, n) + "…";
            }
            lines.Add(cur);
        }
        return lines;
    }

    /// <summary>A pill: the text in its style's box, padded; returns its width.</summary>
    public static float Pill(Graphics g, string text, DTStyle s, float px, float x, float y)
    {
        float w = W(g, text, s, px) + s.PadX * 2 * px, h = s.H > 0 ? s.H * px : LineH(s, px) + s.PadY * 2 * px;
        var r = new RectangleF(x, y, w, h);
        Box(g, r, s, px);
        T(g, text, s, px, x + s.PadX * px, y + (h - LineH(s, px)) / 2);
        return w;
    }

    // ── boxes ─────────────────────────────────────────────────────────────
    /// <summary>A rounded rectangle path with corners of the given radius.</summary>
    public static GraphicsPath Round(RectangleF r, float radius) => NCDraw.Round(r, radius * 2);

    /// <summary>Fills and outlines r as the style says; bg and border override its colours.</summary>
    public static void Box(Graphics g, RectangleF r, DTStyle s, float px, Color? bg = null, Color? border = null)
    {
        using var p = Round(r, s.Radius * px);
        var fill = bg ?? (s.HasBg ? s.BgC : Color.Transparent);
        if (fill.A > 0) using (var b = new SolidBrush(fill)) g.FillPath(b, p);
        var line = border ?? (s.HasBorder ? s.BorderC : Color.Transparent);
        if (line.A > 0 && (s.Bw > 0 || border != null))
        {
            float bw = Math.Max(1, s.Bw * px);
            using var rp = Round(new RectangleF(r.X + bw / 2, r.Y + bw / 2, r.Width - bw, r.Height - bw), Math.Max(0, s.Radius * px - bw / 2));
            using var pen = new Pen(line, bw);
            g.DrawPath(pen, rp);
        }
    }

    public static void Smooth(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
    }

    // ── icons, centred on (cx, cy), sz across ─────────────────────────────
    static Pen IconPen(Color c, float sz) => new(c, Math.Max(1.2f, sz / 9f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };

    /// <summary>A chevron pointing down (or up when down is false).</summary>
    public static void Chevron(Graphics g, float cx, float cy, float sz, Color c, bool down = true)
    {
        using var p = IconPen(c, sz * 1.6f);
        float h = sz / 2, k = down ? 1 : -1;
        g.DrawLines(p, new[] { new PointF(cx - h, cy - k * h / 2), new PointF(cx, cy + k * h / 2), new PointF(cx + h, cy - k * h / 2) });
    }

    /// <summary>The undo arrow; redo is its mirror.</summary>
    public static void Undo(Graphics g, float cx, float cy, float sz, Color c, bool redo = false)
    {
        using var p = IconPen(c, sz);
        float h = sz / 2, k = redo ? -1 : 1;
        g.DrawArc(p, cx - h * 0.7f, cy - h * 0.5f, h * 1.4f, h * 1.2f, redo ? 180 : -90, 180 * k);
        var tip = new PointF(cx - k * h * 0.55f, cy - h * 0.5f);
        g.DrawLines(p, new[] { new PointF(tip.X + k * h * 0.35f, tip.Y - h * 0.35f), tip, new PointF(tip.X + k * h * 0.35f, tip.Y + h * 0.35f) });
    }

    /// <summary>A speech bubble.</summary>
    public static void Bubble(Graphics g, float cx, float cy, float sz, Color c)
    {
        using var p = IconPen(c, sz);
        float h = sz / 2;
        using var path = Round(new RectangleF(cx - h, cy - h * 0.8f, sz, h * 1.3f), h * 0.35f);
        g.DrawPath(p, path);
        g.DrawLines(p, new[] { new PointF(cx - h * 0.4f, cy + h * 0.5f), new PointF(cx - h * 0.55f, cy + h * 0.95f), new PointF(cx, cy + h * 0.5f) });
    }

    /// <summary>A five-pointed star, filled.</summary>
    public static void Star(Graphics g, float cx, float cy, float sz, Color c)
    {
        var pts = new PointF[10];
        for (int i = 0; i < 10; i++)
        {
            double a = -Math.PI / 2 + i * Math.PI / 5, r = (i % 2 == 0 ? 1 : 0.45) * sz / 2;
            pts[i] = new PointF(cx + (float)(Math.Cos(a) * r), cy + (float)(Math.Sin(a) * r));
        }
        using var b = new SolidBrush(c);
        g.FillPolygon(b, pts);
    }

    /// <summary>A printer: body, paper above and below.</summary>
    public static void Printer(Graphics g, float cx, float cy, float sz, Color c)
    {
        using var p = IconPen(c, sz);
        float h = sz / 2;
        g.DrawRectangle(p, cx - h * 0.55f, cy - h, h * 1.1f, h * 0.6f);
        g.DrawRectangle(p, cx - h, cy - h * 0.4f, sz, h * 0.9f);
        g.DrawRectangle(p, cx - h * 0.55f, cy + h * 0.2f, h * 1.1f, h * 0.8f);
    }

    /// <summary>A sort arrow, up or down.</summary>
    public static void Arrow(Graphics g, float cx, float cy, float sz, Color c, bool up)
    {
        using var p = IconPen(c, sz);
        float h = sz / 2, k = up ? -1 : 1;
        g.DrawLine(p, cx, cy - k * h, cx, cy + k * h);
        g.DrawLines(p, new[] { new PointF(cx - h * 0.6f, cy + k * h * 0.3f), new PointF(cx, cy + k * h), new PointF(cx + h * 0.6f, cy + k * h * 0.3f) });
    }

    // ── menu ──────────────────────────────────────────────────────────────
    /// <summary>
    /// A pop-up menu under the mouse (or at the point given): each item is its label, whether it is
    /// ticked and what it does; an empty label is a separator.
    /// </summary>
    public static void Pop(Control owner, IEnumerable<(string L, bool On, Action? Go)> items, Point? at = null)
    {
        var m = new ContextMenuStrip();
        foreach (var (l, on, go) in items)
        {
            if (string.IsNullOrEmpty(l)) { m.Items.Add(new ToolStripSeparator()); continue; }
            var it = new ToolStripMenuItem(l) { Checked = on, Enabled = go != null };
            if (go != null) it.Click += (_, _) => go();
            m.Items.Add(it);
        }
        m.Closed += (_, _) => owner.BeginInvoke(new Action(m.Dispose));
        m.Show(owner, at ?? owner.PointToClient(Cursor.Position));
    }
}
