/*
 * Turns icon markup into a cached DTSvgDrawing and paints it. Parse finds each supported tag with
 * a regex and builds one GraphicsPath per shape element; path data goes through PathOf, which uses
 * Scan for tokens and Quad and Arc for curves. Each path is stored with its paint attributes in a
 * DTSvgPart. Results are memoised by the exact markup string, so every caller with the same text
 * shares one drawing and its paths. Draw fits the drawing's box into a rectangle, then fills and
 * strokes each part in document order.
 */
namespace DesktopWin;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>A parsed design icon: a small SVG subset turned into cached paths and
/// drawn scaled into a rectangle. Honours stroke-linecap/stroke-linejoin,
/// stroke-dasharray and opacity; currentColor takes the caller's colour.</summary>
public static class DTSvg
{
    public static DTSvgDrawing Parse(string? s)
    {
        s ??= "";
        // Parsing runs outside the lock, so two threads meeting the same new markup may both parse
        // it, and the later store replaces the earlier one. Entries are never removed.
        lock (memo) { if (memo.TryGetValue(s, out var cached)) return cached; }
        var dr = new DTSvgDrawing();
        Dictionary<string, string> rootAttrs = new();
        // Icon width from the svg tag. It stays 0 when the width is absent or unparseable, and
        // Size then falls back to the viewBox width.
        float root = 0f;
        foreach (Match m in TagRx.Matches(s))
        {
            var tag = m.Groups[1].Value;
            var att = new Dictionary<string, string>();
            foreach (Match a in AttRx.Matches(m.Groups[2].Value))
                att[a.Groups[1].Value] = a.Groups[2].Value;
            if (tag == "svg")
            {
                rootAttrs = att;
                root = att.TryGetValue("width", out var w) ? F(w) : 0f;
                if (att.TryGetValue("viewBox", out var vb))
                {
                    var nv = Nums(vb);
                    // A viewBox with other than four numbers is ignored, and Box keeps its default
                    // value.
                    if (nv.Count == 4) dr.Box = new RectangleF(nv[0], nv[1], nv[2], nv[3]);
                }
                continue;
            }
            var attrs = new Dictionary<string, string>();
            // Every attribute on the svg tag except its sizing ones acts as a default for each
            // shape, and the shape's own attributes, copied next, override it. Only the most
            // recent svg tag counts.
            foreach (var kv in rootAttrs)
                if (kv.Key != "width" && kv.Key != "height" && kv.Key != "viewBox" && kv.Key != "xmlns") attrs[kv.Key] = kv.Value;
            foreach (var kv in att) attrs[kv.Key] = kv.Value;
            var gp = new GraphicsPath();
            switch (tag)
            {
                case "path":
                    if (att.TryGetValue("d", out var d)) { gp.Dispose(); gp = PathOf(d); }
                    break;
                case "circle":
                    // Attr reads a missing or unparseable attribute as 0, so a circle without r
                    // adds no geometry but still becomes an empty part.
                    float rr = Attr("r", ref att);
                    if (rr > 0) gp.AddEllipse(Attr("cx", ref att) - rr, Attr("cy", ref att) - rr, 2 * rr, 2 * rr);
                    break;
                case "ellipse":
                    float erx = Attr("rx", ref att), ery = Attr("ry", ref att);
                    if (erx > 0 && ery > 0) gp.AddEllipse(Attr("cx", ref att) - erx, Attr("cy", ref att) - ery, 2 * erx, 2 * ery);
                    break;
                case "rect":
                    RectangleF rc = new RectangleF(Attr("x", ref att), Attr("y", ref att), Attr("width", ref att), Attr("height", ref att));
                    // A missing rx takes ry and a missing ry takes rx, then each is clamped to
                    // half the side. Example: width 10, height 4 and rx 3 give crd 3 and ckd
                    // min(3, 2) = 2.
                    float crd = att.ContainsKey("rx") ? Attr("rx", ref att) : Attr("ry", ref att);
                    float ckd = att.ContainsKey("ry") ? Attr("ry", ref att) : crd;
                    crd = Math.Min(crd, rc.Width / 2); ckd = Math.Min(ckd, rc.Height / 2);
                    if (rc.Width > 0 && rc.Height > 0)
                    {
                        if (crd > 0 && ckd > 0)
                        {
                            // Four quarter arcs go clockwise from the top-left corner, and
                            // GraphicsPath joins each arc to the previous one with a straight edge
                            // that forms a side.
                            gp.AddArc(rc.X, rc.Y, 2 * crd, 2 * ckd, 180, 90);
                            gp.AddArc(rc.Right - 2 * crd, rc.Y, 2 * crd, 2 * ckd, 270, 90);
                            gp.AddArc(rc.Right - 2 * crd, rc.Bottom - 2 * ckd, 2 * crd, 2 * ckd, 0, 90);
                            gp.AddArc(rc.X, rc.Bottom - 2 * ckd, 2 * crd, 2 * ckd, 90, 90);
                            gp.CloseFigure();
                        }
                        else gp.AddRectangle(rc);
                    }
                    break;
                case "line":
                    gp.AddLine(Attr("x1", ref att), Attr("y1", ref att), Attr("x2", ref att), Attr("y2", ref att));
                    break;
                // Only polyline and polygon reach here, because the tag regex admits nothing else.
                // A trailing odd number is dropped, and fewer than two points give an empty path.
                // A polygon closes its figure, while a polyline stays open.
                default:
                    List<PointF> pts = new();
                    var nums = Nums(att.TryGetValue("points", out var ps) ? ps : "");
                    for (int i = 0; i + 1 < nums.Count; i += 2) pts.Add(new PointF(nums[i], nums[i + 1]));
                    if (pts.Count > 1) { if (tag == "polygon") gp.AddPolygon(pts.ToArray()); else gp.AddLines(pts.ToArray()); }
                    break;
            }
            // The defaults are fill black, stroke none and stroke width 1. The literal none
            // becomes null, which Draw skips.
            var fill = attrs.TryGetValue("fill", out var fv) ? fv : "black";
            var stroke = attrs.TryGetValue("stroke", out var sv) ? sv : "none";
            // Opacity comes from the element's own attributes only, while the other paint values
            // also see the root's. A dash array with no readable numbers gives an empty array,
            // which draws solid.
            dr.Parts.Add(new DTSvgPart
            {
                Path = gp, Fill = fill == "none" ? null : fill, Stroke = stroke == "none" ? null : stroke,
                Width = attrs.TryGetValue("stroke-width", out var wv) ? F(wv) : 1f,
                Cap = (attrs.TryGetValue("stroke-linecap", out var sc) ? sc : "") switch { "round" => LineCap.Round, "square" => LineCap.Square, _ => LineCap.Flat },
                Join = (attrs.TryGetValue("stroke-linejoin", out var sj) ? sj : "") switch { "round" => LineJoin.Round, "bevel" => LineJoin.Bevel, _ => LineJoin.Miter },
                Dash = Nums(attrs.TryGetValue("stroke-dasharray", out var dv) ? dv : "").ToArray(),
                Opacity = att.TryGetValue("opacity", out var ov) ? F(ov) : 1f,
            });
        }
        dr.Size = root > 0 ? root : dr.Box.Width;
        lock (memo) memo[s] = dr;
        return dr;
    }
    private static readonly Dictionary<string, DTSvgDrawing> memo = new();
    /// <summary>
    /// Matches opening or self-closing tags only, since closing tags start with a slash. Group 2 is
    /// the raw attribute text.
    /// </summary>
    private static readonly Regex TagRx = new("<(svg|path|circle|ellipse|rect|line|polyline|polygon)\\b([^>]*)>", RegexOptions.Compiled);
    /// <summary>
    /// Only double-quoted values are read, and a duplicate name keeps its last value.
    /// </summary>
    private static readonly Regex AttRx = new("([a-zA-Z:-]+)\\s*=\\s*\"([^\"]*)\"", RegexOptions.Compiled);
    /// <summary>
    /// The invariant culture makes a decimal point parse under any locale. Anything unparseable
    /// reads as 0.
    /// </summary>
    private static float F(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
    private static float Attr(string k, ref Dictionary<string, string> a) => a.TryGetValue(k, out var v) ? F(v) : 0f;

    /// <summary>A hand over the path data, shared by the command letters and the
    /// numbers so neither has to know the other's syntax.</summary>
    private sealed class Scan
    {
        private readonly string s;
        /// <summary>
        /// Read position. Callers may advance it directly, as PathOf does after consuming a command
        /// letter.
        /// </summary>
        public int I;
        public Scan(string s) { this.s = s; }
        public char Peek() => I < s.Length ? s[I] : '\0';
        /// <summary>
        /// Commas count as whitespace, so separators may be mixed freely.
        /// </summary>
        public void Skip() { while (I < s.Length && (s[I] is ' ' or '\t' or '\n' or '\r' or ',')) I++; }

        /// <summary>
        /// Reads exactly one 0 or 1 character, so packed arc flags such as 11 parse as two flags.
        /// On null the position stays after the skipped separators.
        /// </summary>
        public bool? Flag()
        {
            Skip();
            if (I >= s.Length || (s[I] != '0' && s[I] != '1')) return null;
            I++; return s[I - 1] == '1';
        }

        /// <summary>
        /// Accepts an optional sign, digits and at most one dot, and a second dot ends the number,
        /// so 0.5.5 yields 0.5 and then .5. When no digit was seen it rewinds to the number's start
        /// and returns null, so the caller can read a letter there.
        /// </summary>
        public float? Num()
        {
            Skip();
            int st = I;
            bool dot = false, any = false;
            if (I < s.Length && (s[I] == '+' || s[I] == '-')) I++;
            while (I < s.Length)
            {
                char c = s[I];
                if (c >= '0' && c <= '9') { any = true; I++; }
                else if (c == '.' && !dot) { dot = true; I++; }
                else break;
            }
            // Exponent: only when it actually introduces digits.
            if (any && I < s.Length && (s[I] == 'e' || s[I] == 'E'))
            {
                int q = I + 1;
                if (q < s.Length && (s[q] == '+' || s[q] == '-')) q++;
                if (q < s.Length && s[q] >= '0' && s[q] <= '9')
                {
                    I = q;
                    while (I < s.Length && s[I] >= '0' && s[I] <= '9') I++;
                }
            }
            if (!any || !float.TryParse(s.AsSpan(st, I - st), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                { I = st; return null; }
            return v;
        }
    }

    /// <summary>
    /// Reads numbers until the first token that is not one and discards the rest: 1,2 x 3 gives [1,
    /// 2].
    /// </summary>
    public static List<float> Nums(string s)
    {
        var o = new List<float>();
        var sc = new Scan(s);
        while (sc.Num() is float n) o.Add(n);
        return o;
    }

    /// <summary>
    /// Walks the path data command by command. A number where a letter is expected repeats the
    /// previous command, and after M that repetition becomes L or l. Any malformed or unknown
    /// command stops parsing and returns the path built so far.
    /// </summary>
    public static GraphicsPath PathOf(string d)
    {
        GraphicsPath p = new();
        var sc = new Scan(d ?? "");
        PointF cur = default, start = default;
        // last holds the previous cubic's second control point and lastQ the previous quadratic
        // control point. Every other command clears them, so S and T reflect only after a matching
        // curve.
        PointF? last = null, lastQ = null;
        char c = '\0';
        bool open = false;
        // A moveto starts a new figure only when one is already open, so the first figure is never
        // left empty.
        void Move(PointF q) { if (open) p.StartFigure(); cur = q; start = q; open = true; }
        void Line(PointF q) { p.AddLine(cur, q); cur = q; }
        while (true)
        {
            sc.Skip();
            char cIn = sc.Peek();
            if (cIn == 0) break;
            if (char.IsLetter(cIn)) { c = cIn; sc.I++; if (c is 'Z' or 'z') { p.CloseFigure(); cur = start; last = lastQ = null; continue; } }
            else if (c == 0) break;
            bool rel = char.IsLower(c);
            switch (char.ToUpperInvariant(c))
            {
                case 'M':
                    if (Pt() is not PointF m) return p;
                    Move(m); c = rel ? 'l' : 'L'; lastQ = last = null; break;
                case 'L':
                    if (Pt() is not PointF l) return p;
                    Line(l); lastQ = last = null; break;
                // Absolute H and V replace one coordinate, while the relative forms add to the
                // current point.
                case 'H': { if (sc.Num() is not float hx) return p; Line(new PointF((rel ? cur.X : 0) + hx, cur.Y)); lastQ = last = null; break; }
                case 'V': { if (sc.Num() is not float vy) return p; Line(new PointF(cur.X, (rel ? cur.Y : 0) + vy)); lastQ = last = null; break; }
                case 'C':
                    if (Pt() is not PointF c1 || Pt() is not PointF c2 || Pt() is not PointF e) return p;
                    p.AddBezier(cur, c1, c2, e); last = c2; lastQ = null; cur = e; break;
                case 'S':
                {
                    // Reflects the previous control point through the current point: cur (10,10)
                    // with last (8,6) gives (12,14). Without a preceding C or S, the current point
                    // itself is used.
                    var n1 = last is PointF lst ? new PointF(2 * cur.X - lst.X, 2 * cur.Y - lst.Y) : cur;
                    if (Pt() is not PointF c2s || Pt() is not PointF es) return p;
                    p.AddBezier(cur, n1, c2s, es); last = c2s; lastQ = null; cur = es; break;
                }
                case 'Q':
                    if (Pt() is not PointF q1 || Pt() is not PointF qe) return p;
                    Quad(p, cur, q1, qe); lastQ = q1; last = null; cur = qe; break;
                case 'T':
                {
                    // The reflected point is stored as lastQ, so a chain of T commands keeps
                    // reflecting.
                    var tq = lastQ is PointF lq ? new PointF(2 * cur.X - lq.X, 2 * cur.Y - lq.Y) : cur;
                    if (Pt() is not PointF te) return p;
                    Quad(p, cur, tq, te); lastQ = tq; last = null; cur = te; break;
                }
                case 'A':
                    if (sc.Num() is not float arx || sc.Num() is not float ary || sc.Num() is not float rot
                        || sc.Flag() is not bool big || sc.Flag() is not bool sweep || Pt() is not PointF ae) return p;
                    Arc(p, cur, ae, Math.Abs(arx), Math.Abs(ary), rot, big, sweep); cur = ae; lastQ = last = null; break;
                default:
                    return p;
            }
            // Relative points are offset from cur as it was before the command, because cur
            // changes only after all the command's points are read. This makes all three C points
            // relative to the same start.
            PointF? Pt()
            {
                if (sc.Num() is not float x || sc.Num() is not float y) return default;
                PointF o = rel ? cur : PointF.Empty;
                return new PointF(o.X + x, o.Y + y);
            }
        }
        return p;
    }

    /// <summary>
    /// Raises a quadratic to a cubic, with each cubic control point two thirds of the way from its
    /// endpoint to the quadratic control. Example: a (0,0), c (3,0) and b (3,3) give (2,0) and
    /// (3,1).
    /// </summary>
    private static void Quad(GraphicsPath p, PointF a, PointF c, PointF b) => p.AddBezier(a,
        new PointF(a.X + 0.6666667f * (c.X - a.X), a.Y + 0.6666667f * (c.Y - a.Y)),
        new PointF(b.X + 0.6666667f * (c.X - b.X), b.Y + 0.6666667f * (c.Y - b.Y)), b);

    /// <summary>SVG endpoint-parameterised arc, converted to the centre form and
    /// emitted as cubic segments — never coarsened to straight lines.</summary>
    private static void Arc(GraphicsPath p, PointF a, PointF b, double rx, double ry, double rotDeg, bool large, bool sweep)
    {
        // A zero radius or coincident endpoints reduce the arc to a straight line.
        if (rx == 0 || ry == 0 || a == b) { p.AddLine(a, b); return; }
        double rad = rotDeg * Math.PI / 180, cp = Math.Cos(rad), sp = Math.Sin(rad);
        double dx = (a.X - b.X) / 2, dy = (a.Y - b.Y) / 2;
        // Rotates the half-chord into the ellipse's own axes.
        double x1 = cp * dx + sp * dy, y1 = -sp * dx + cp * dy;
        double lam = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
        // If the radii are too small to reach both endpoints, both grow by the same factor until
        // the ellipse just fits, which puts the centre on the chord's midpoint.
        if (lam > 1) { rx *= Math.Sqrt(lam); ry *= Math.Sqrt(lam); }
        // Clamped at zero so rounding cannot take the square root of a negative.
        double q = Math.Max(0, rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1);
        double d2 = rx * rx * y1 * y1 + ry * ry * x1 * x1;
        // Of the two possible centres, this sign picks the one that matches the large-arc and
        // sweep flags.
        double co = (large == sweep ? -1 : 1) * Math.Sqrt(d2 == 0 ? 0 : q / d2);
        double cxp = co * rx * y1 / ry, cyp = -co * ry * x1 / rx;
        double cx = cp * cxp - sp * cyp + (a.X + b.X) / 2, cy = sp * cxp + cp * cyp + (a.Y + b.Y) / 2;
        double Ang(double ux, double uy, double vx, double vy) => Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
        double th = Ang(1, 0, (x1 - cxp) / rx, (y1 - cyp) / ry);
        double delta = Ang((x1 - cxp) / rx, (y1 - cyp) / ry, (-x1 - cxp) / rx, (-y1 - cyp) / ry);
        // Makes the swept angle positive when sweep is set and negative otherwise.
        if (!sweep && delta > 0) delta -= 2 * Math.PI;
        else if (sweep && delta < 0) delta += 2 * Math.PI;
        // Splits the arc into segments of at most 90 degrees. k is the handle length of a cubic
        // approximating one segment, about 0.5523 for a quarter turn.
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2)));
        double step = delta / n, k = 4.0 / 3.0 * Math.Tan(step / 4);
        (PointF P, PointF T) At(double t)
        {
            // Returns the point at angle t and its derivative, both rotated back, and the
            // derivative scaled by k gives the control handle.
            double ex = rx * Math.Cos(t), ey = ry * Math.Sin(t);
            double tx = -rx * Math.Sin(t), ty = ry * Math.Cos(t);
            return (new PointF((float)(cx + cp * ex - sp * ey), (float)(cy + sp * ex + cp * ey)),
                    new PointF((float)(cp * tx - sp * ty), (float)(sp * tx + cp * ty)));
        }
        var theta0 = th;
        for (int i = 0; i < n; i++)
        {
            var (p0, t0) = At(theta0);
            var (p1, t1) = At(theta0 + step);
            // The first and last segments start and end at the exact given endpoints, so rounding
            // leaves no gap with neighbouring commands.
            p.AddBezier(i == 0 ? a : p0, new PointF((float)(p0.X + k * t0.X), (float)(p0.Y + k * t0.Y)),
                        new PointF((float)(p1.X - k * t1.X), (float)(p1.Y - k * t1.Y)), i == n - 1 ? b : p1);
            theta0 += step;
        }
    }

    /// <summary>
    /// px scales design units to device pixels, and a positive size overrides the drawing's own
    /// Size.
    /// </summary>
    public static void Draw(Graphics g, string? markup, RectangleF r, Color c, float px, float size = 0)
    {
        if (string.IsNullOrEmpty(markup)) return;
        var dr = Parse(markup);
        float side = (size > 0 ? size : dr.Size) * px;
        // A uniform scale fits the box into a square of side, with box dimensions floored at 1 to
        // avoid dividing by zero. Example: a 24 by 24 box with size 24 and px 1.5 gives side 36
        // and scale 1.5.
        float scale = Math.Min(side / Math.Max(dr.Box.Width, 1), side / Math.Max(dr.Box.Height, 1));
        // The saved state is restored in finally, so the caller's transform survives even if
        // drawing throws.
        var save = g.Save();
        try
        {
            // Centres the scaled box in r and removes the viewBox origin offset.
            g.TranslateTransform(r.X + (r.Width - dr.Box.Width * scale) / 2 - dr.Box.X * scale,
                                 r.Y + (r.Height - dr.Box.Height * scale) / 2 - dr.Box.Y * scale);
            g.ScaleTransform(scale, scale);
            foreach (var p in dr.Parts)
            {
                if (p.Fill != null) { using SolidBrush b = new(Tint(p.Fill)); g.FillPath(b, p.Path); }
                if (p.Stroke != null)
                {
                    using Pen pen = new(Tint(p.Stroke), p.Width) { StartCap = p.Cap, EndCap = p.Cap, LineJoin = p.Join };
                    // GDI+ dash lengths are multiples of the pen width, so the SVG lengths are
                    // divided by it. The 0.01 floor keeps every entry positive.
                    if (p.Dash.Length > 0 && p.Width > 0) pen.DashPattern = p.Dash.Select(x => Math.Max(0.01f, x / p.Width)).ToArray();
                    g.DrawPath(pen, p.Path);
                }

                Color Tint(string s)
                {
                    // currentColor, and any colour for which DTTheme.Parse returns null, take the
                    // caller's colour. Opacity scales alpha, so alpha 255 at opacity 0.5 gives
                    // 128.
                    Color src = s == "currentColor" ? c : DTTheme.Parse(s) ?? c;
                    return Color.FromArgb((int)Math.Round(src.A * Math.Clamp(p.Opacity, 0f, 1f)), src);
                }
            }
        }
        finally { g.Restore(save); }
    }
}
