/*
 * Turns stored drawing data into pixels in two ways: HLSvgWin replays a JSON list of shapes and
 * text onto a System.Drawing Graphics after fitting its view box into a target rectangle, and
 * Tube3DWin software-rasterizes a triangle mesh plus wire segments from an orbiting perspective
 * camera. In the vector path, Draw calls Fit once for the base matrix, then per shape layers an
 * optional child matrix, builds a GraphicsPath with PathOf and resolves colors with Col. In the 3D
 * path, the constructor decodes the base64 float buffers once, and each Image call rebuilds the
 * camera, depth buffer and color buffer from scratch, so calls are independent of each other.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json.Nodes;

namespace DesktopWin;

// Vector drawing engines rendered with System.Drawing.Graphics/Bitmap.
public static class HLSvgWin
{
    // color objects [r,g,b(,a)] (0-1 floats) from the geometry JSON → native Color (alpha 1 when absent).
    static Color? Col(JsonNode? c, double o = 1)
    {
        // Maps a 0-1 channel to 0-255 after clamping, so out-of-range input saturates instead of
        // wrapping.
        static int B(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
        // Alpha is the fourth entry times the opacity o, falling back to o alone; e.g. [1,0.5,0]
        // with o=0.5 gives alpha 128, red 255, green 128, blue 0. Fewer than three entries means
        // "no paint" and returns null.
        var a = NK.A(c);
        if (a.Count < 3) return null;
        return Color.FromArgb(B((a.Count > 3 ? NK.N(a[3]) : 1) * o), B(NK.N(a[0])), B(NK.N(a[1])), B(NK.N(a[2])));
    }

    // path data [[type,…],…] (0=M,1=L,2=C,3=Z) → GraphicsPath. C takes (c1,c2,end) = items 1-2, 3-4, 5-6.
    static GraphicsPath PathOf(JsonArray d, bool eo)
    {
        // Even-odd input selects Alternate fill, otherwise nonzero Winding.
        var p = new GraphicsPath(eo ? FillMode.Alternate : FillMode.Winding);
        // cur is the pen position and start the current figure's first point, so Z can return the
        // pen to where the figure began.
        PointF? cur = null, start = null;
        foreach (var node in d)
        {
            var it = NK.A(node);
            PointF P(int i) => new((float)NK.N(it[i]), (float)NK.N(it[i + 1]));
            // Empty commands and commands too short for their type fall through the switch and are
            // ignored.
            if (it.Count == 0) continue;
            switch ((int)NK.N(it[0]))
            {
                case 0 when it.Count >= 3: p.StartFigure(); cur = start = P(1); break; // M
                case 1 when it.Count >= 3:                                            // L
                    var pt = P(1);
                    if (cur is null) { p.StartFigure(); start = pt; }                  // bare L == M
                    else p.AddLine(cur.Value, pt);
                    cur = pt; break;
                case 2 when it.Count >= 7:                                           // C (c1,c2,end)
                    // A curve with no preceding point starts at its own first control point.
                    var e = P(5); p.AddBezier(cur ?? P(1), P(1), P(3), e); cur = e; break;
                // After closing, a following L or C continues from the figure's start point.
                case 3: p.CloseFigure(); cur = start; break;                          // Z
            }
        }
        return p;
    }

    // vb/par → a Matrix mapping view → target rect.
    public static Matrix Fit(JsonObject g, RectangleF r)
    {
        var vb = NK.A(g["vb"]);
        // Without a view box of four numbers the w/h fields define the view, floored at 1;
        // explicit view box sizes are floored at 1e-6 so the divisions below never hit zero.
        double vx = vb.Count > 3 ? Math.Max(NK.N(vb[2]), 1e-6) : Math.Max(NK.N(g["w"]), 1);
        double vy = vb.Count > 3 ? Math.Max(NK.N(vb[3]), 1e-6) : Math.Max(NK.N(g["h"]), 1);
        double z = vb.Count > 0 ? NK.N(vb[0]) : 0, zy = vb.Count > 1 ? NK.N(vb[1]) : 0;
        // "none" stretches each axis independently, which can distort the aspect ratio.
        if (NK.S(g["par"]) == "none")
            return new Matrix((float)(r.Width / vx), 0, 0, (float)(r.Height / vy),
                              (float)(r.X - z * r.Width / vx), (float)(r.Y - zy * r.Height / vy));
        // Otherwise scales uniformly to fit and centres the slack; e.g. vb [0,0,100,50] into a
        // 200×200 rect gives s=2, x offset 0 and y offset 50.
        double s = Math.Min(r.Width / vx, r.Height / vy);
        return new Matrix((float)s, 0, 0, (float)s,
                          (float)(r.X + (r.Width - vx * s) / 2 - z * s),
                          (float)(r.Y + (r.Height - vy * s) / 2 - zy * s));
    }

    // The non-3D renderer: shape ORDER is z-order (later on top).
    public static void Draw(Graphics g, JsonObject? svg, RectangleF r, int skip = 0)
    {
        if (svg is null) return;
        // The fit matrix is built once and re-applied to every shape inside its own Save/Restore,
        // so transforms never pile up between shapes.
        using var mtx = Fit(svg, r);
        var me = mtx.Elements;                                 // scale for non-scaling strokes
        // Square root of the determinant is the average linear scale of the fit; e.g. a uniform
        // fit of 2 gives 2, so a non-scaling width of 1 becomes 0.5 view units and draws 1 unit
        // wide after the fit.
        double rscale = Math.Max(1e-6, Math.Sqrt(Math.Abs(me[0] * me[3] - me[1] * me[2])));
        var shapes = NK.A(svg["shapes"]);
        // skip lets callers leave out the first shapes; array order is paint order.
        for (int i = skip; i < shapes.Count; i++)
        {
            if (shapes[i] is not JsonObject s) continue;
            var state = g.Save();
            g.MultiplyTransform(mtx);                          // view coords → base coords
            var m = NK.A(s["m"]);
            if (m.Count == 6)                                  // optional child transform
            {
                using var tm = new Matrix((float)NK.N(m[0]), (float)NK.N(m[1]), (float)NK.N(m[2]),
                                          (float)NK.N(m[3]), (float)NK.N(m[4]), (float)NK.N(m[5]));
                g.MultiplyTransform(tm);
            }
            // Overall opacity multiplies into the fill, stroke and text alpha.
            double o = s["o"] is null ? 1 : NK.N(s["o"]);
            string tx = NK.S(s["tx"]);
            if (tx.Length > 0)                                 // measuring text (honours align/baseline)
            {
                if (Col(s["fi"], o) is Color tc)
                {
                    // Font size defaults to 12 and never drops below 0.5; weight defaults to 400.
                    float sz = (float)Math.Max(0.5, s["fs"] is null ? 12 : NK.N(s["fs"]));
                    using var f0 = DTTheme.Font(s["fw"] is null ? 400 : (int)NK.N(s["fw"]), sz, 1f);
                    using var f = NK.N(s["it"]) > 0 ? new Font(f0, f0.Style | FontStyle.Italic) : (Font)f0.Clone();
                    var fam = f.FontFamily; var fst = f.Style;
                    int em = fam.GetEmHeight(fst);
                    // Ascent and descent come from the family metrics scaled to the em size, in
                    // the same units as sz.
                    float asc = sz * fam.GetCellAscent(fst) / em, des = sz * fam.GetCellDescent(fst) / em;
                    // The typographic format drops GDI+ padding, so the measured width and the
                    // ascent offsets line up with the given anchor point.
                    using var sf = (StringFormat)StringFormat.GenericTypographic.Clone();
                    sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                    var ms = g.MeasureString(tx, f, PointF.Empty, sf);
                    string al = NK.S(s["al"]), bl = NK.S(s["bl"]);
                    // Fraction of the measured width shifted left: 0 for start, half for middle,
                    // all for end.
                    float hOff = al == "middle" ? .5f : al == "end" ? 1 : 0;
                    // DrawString places the top of the line box at y; subtracting the ascent by
                    // default puts y on the baseline, while middle/central centres the line box
                    // and hanging keeps the top.
                    float vOff = (bl == "middle" || bl == "central") ? (asc + des) / 2
                               : (bl == "hanging" || bl == "text-before-edge") ? 0 : asc;
                    using var bb = new SolidBrush(tc);
                    g.DrawString(tx, f, bb, (float)NK.N(s["x"]) - hOff * ms.Width,
                                 (float)NK.N(s["y"]) - vOff, sf);
                }
                // Text shapes are never also drawn as paths; the state is restored before moving
                // on.
                g.Restore(state); continue;
            }
            var d = NK.A(s["d"]);
            if (d.Count == 0) { g.Restore(state); continue; }
            // The even-odd flag accepts either a JSON boolean or a nonzero number.
            using var path = PathOf(d, NK.B(s["eo"]) || NK.N(s["eo"]) != 0);
            // Fill is painted before stroke so the stroke stays on top; fo and so scale only their
            // own paint.
            if (Col(s["fi"], o * (s["fo"] is null ? 1 : NK.N(s["fo"]))) is Color fc)
                using (var fb = new SolidBrush(fc)) g.FillPath(fb, path);
            double sw = s["sw"] is null ? 1 : NK.N(s["sw"]);
            // A missing width defaults to 1; zero or negative width or no stroke color skips the
            // outline.
            if (Col(s["st"], o * (s["so"] is null ? 1 : NK.N(s["so"]))) is Color stc && sw > 0)
            {
                // Dividing by the fit scale keeps the on-screen width constant whatever size the
                // target rectangle is.
                if (NK.B(s["ns"]) || NK.N(s["ns"]) != 0) sw /= rscale;
                using var pen = new Pen(stc, (float)sw);
                string lj = NK.S(s["lj"]);
                pen.LineJoin = lj == "round" ? LineJoin.Round : lj == "bevel" ? LineJoin.Bevel : LineJoin.Miter;
                string lc = NK.S(s["lc"]);
                var cap = lc == "round" ? LineCap.Round : lc == "square" ? LineCap.Square : LineCap.Flat;
                pen.StartCap = pen.EndCap = cap;
                var dap = NK.A(s["da"]); // dash lengths in view units → pen width units
                // GDI+ dash lengths are multiples of the pen width, so view-unit lengths are
                // divided by it; e.g. [10,5] with width 2 becomes [5,2.5]. Zero and negative
                // entries are dropped.
                var da = dap.Select(v => (float)(NK.N(v) / Math.Max(sw, 1e-6))).Where(v => v > 0).ToArray();
                // An odd list is repeated to make an even one, so [3,1,2] becomes six entries;
                // fewer than two usable entries leaves the line solid.
                if (da.Length >= 2) pen.DashPattern = da.Length % 2 == 0 ? da : da.Concat(da).ToArray();
                g.DrawPath(pen, path);
            }
            g.Restore(state);
        }
    }
}

// 3D tube renderer: rasterizes the tube triangles with depth testing and metallic shading into a
// supersampled buffer, overlays the wire lines, then box-averages down into a premultiplied bitmap.
public sealed class Tube3DWin
{
    /// <summary>
    /// Pos and Nor are read in matching 9-float blocks per triangle; Lines holds 6 floats per
    /// segment, two endpoints.
    /// </summary>
    public readonly float[] Pos, Nor, Lines;   // 9f per triangle [ax,ay,az, bx,by,bz, cx,cy,cz]
    public readonly double[] Ctr, Col;          // centroid {x,y,z}, color {r,g,b} 0-255
    /// <summary>
    /// A span of 0 puts the camera at the centroid in Image.
    /// </summary>
    public readonly double Span;                // size of the model — drives the camera distance
    /// <summary>
    /// Home falls back to (-0.6, 0.5, 0.8) when the model has no home object.
    /// </summary>
    public readonly (double yaw, double pitch, double zoom) Home;
    public readonly string Key;                 // identity for the orbit reset

    static float[] F(string b64)
    {
        // Bytes are reinterpreted as floats in platform byte order; a trailing partial float is
        // dropped and bad base64 yields an empty array.
        try { var b = Convert.FromBase64String(b64 ?? ""); var a = new float[b.Length / 4]; Buffer.BlockCopy(b, 0, a, 0, a.Length * 4); return a; }
        catch { return Array.Empty<float>(); }
    }
    public Tube3DWin(JsonObject m)
    {
        Pos = F(NK.S(m["pos"])); Nor = F(NK.S(m["nor"])); Lines = F(NK.S(m["lines"]));
        // Short centroid or color arrays fall back to the origin and a default grey-blue.
        Ctr = NK.A(m["ctr"]).Select(NK.N).ToArray(); if (Ctr.Length < 3) Ctr = new double[3];
        Col = NK.A(m["col"]).Select(NK.N).ToArray(); if (Col.Length < 3) Col = new[] { 160.0, 170, 180 };
        Span = NK.N(m["span"]);
        var h = m["home"] as JsonObject;
        Home = h is null ? (-.6, .5, .8) : (NK.N(h["yaw"]), NK.N(h["pitch"]), NK.N(h["zoom"]));
        Key = KeyOf(m);
    }
    public static string KeyOf(JsonObject m)
    {
        string p = NK.S(m["pos"]);
        // Combines at most the first 64 base64 characters with the n, nl and span fields, so
        // models differing only later in pos share a key.
        return (p.Length > 64 ? p[..64] : p) + "|" + NK.N(m["n"]) + "|" + NK.N(m["nl"]) + "|" + NK.N(m["span"]);
    }

    static (double x, double y, double z) Sub((double, double, double) a, (double, double, double) b) => (a.Item1 - b.Item1, a.Item2 - b.Item2, a.Item3 - b.Item3);
    static double Dot((double, double, double) a, (double, double, double) b) => a.Item1 * b.Item1 + a.Item2 * b.Item2 + a.Item3 * b.Item3;
    static (double x, double y, double z) Cross((double, double, double) a, (double, double, double) b) => (a.Item2 * b.Item3 - a.Item3 * b.Item2, a.Item3 * b.Item1 - a.Item1 * b.Item3, a.Item1 * b.Item2 - a.Item2 * b.Item1);
    static (double x, double y, double z) Norm((double, double, double) a) { double l = Math.Sqrt(Dot(a, a)); return l > 0 ? (a.Item1 / l, a.Item2 / l, a.Item3 / l) : a; }

    /// Renders the tube with its wire overlay into a premultiplied ARGB bitmap. Perspective camera
    /// orbiting the centroid (yaw/pitch), distance from the model span and zoom.
    public Bitmap Image(double yaw, double pitch, double zoom, int w, int h, double scale)
    {
        // Supersample 2× at low display scale, 1× otherwise; the buffer is box-averaged down at the end.
        byte B8(float gy) => (byte)Math.Clamp(Math.Round(gy * 255), 0, 255);
        // ss also sizes the wire stamp and the downsampling box below.
        int ss = scale < 1.5 ? 2 : 1;         // screen supersampling = buffer:present ratio
        int AW = Math.Max(1, w) * ss, AH = Math.Max(1, h) * ss;
        double asp = (double)w / Math.Max(h, 1);
        // Camera distance grows with Span and shrinks with zoom; in portrait windows it is
        // multiplied by 1/asp so the model still fits the narrower width.
        double R = Span / (2 * Math.Tan(0.30543261909900765)) * (asp < 1 ? .72 / asp : .72) / zoom;
        (double x, double y, double z) tg = (Ctr[0], Ctr[1], Ctr[2]);
        // Eye sits on a sphere of radius R around the centroid, with z as up: yaw turns around z
        // and pitch lifts toward it.
        var eye = (tg.x + Math.Cos(pitch) * Math.Cos(yaw) * R,
                   tg.y + Math.Cos(pitch) * Math.Sin(yaw) * R,
                   tg.z + Math.Sin(pitch) * R);
        // f points at the target, r is right and u is the camera up.
        var f = Norm(Sub(tg, eye)); var r = Norm(Cross(f, (0, 0, 1))); var u = Cross(r, f);
        double tf = 1 / Math.Tan(0.30543261909900765), near = R / 200; double fr = R * 40;
        // These map view depth d to z = za − zb/d, giving −1 at the near distance and 1 at the far
        // one, so a depth buffer filled with 2 lies behind everything.
        double za = (fr + near) / (fr - near), zb = 2 * fr * near / (fr - near);
        bool Proj(in (double x, double y, double z) p, out double x, out double y, out double z, out double ww)
        {
            var v = Sub(p, eye); double d2 = Dot(v, f);
            // Points closer than near along the view axis are rejected, and the callers then drop
            // the whole triangle or segment rather than clip it.
            x = y = z = ww = 0; if (d2 < near) return false;
            // Screen x and y span 0..AW and 0..AH of the buffer, with y flipped so up is toward
            // row 0; ww keeps 1/d for perspective-correct interpolation.
            x = (Dot(v, r) / d2 * tf / asp + 1) / 2 * AW;
            y = (1 - Dot(v, u) / d2 * tf) / 2 * AH; z = za - zb / d2; ww = 1 / d2;
            return true;
        }
        int px = AW * AH;
        var dep = new float[px];                                             // init beyond the far plane
        Array.Fill(dep, 2f);
        var img = new float[px * 4];                                   // per-cell color + coverage
        var col = (Col[0] / 255, Col[1] / 255, Col[2] / 255);
        var L = Norm((0.45, 0.3, 0.85));
        for (int i = 0; i + 8 < Pos.Length && i + 8 < Nor.Length; i += 9)
        {
            var a = ((double)Pos[i], (double)Pos[i + 1], (double)Pos[i + 2]);
            var b = ((double)Pos[i + 3], (double)Pos[i + 4], (double)Pos[i + 5]);
            var c = ((double)Pos[i + 6], (double)Pos[i + 7], (double)Pos[i + 8]);
            var A = ((double)Nor[i], (double)Nor[i + 1], (double)Nor[i + 2]);
            var Bq = ((double)Nor[i + 3], (double)Nor[i + 4], (double)Nor[i + 5]);
            var C = ((double)Nor[i + 6], (double)Nor[i + 7], (double)Nor[i + 8]);
            if (!Proj(a, out var ax, out var ay, out var az, out var aw1)) continue;
            if (!Proj(b, out var bx, out var by, out var bz, out var aw2)) continue;
            if (!Proj(c, out var cx, out var cy, out var cz, out var aw3)) continue;
            // Twice the signed screen area; dividing by it keeps the barycentrics positive for
            // either winding, so back faces are drawn too.
            double area = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            if (Math.Abs(area) < 1e-12) continue;
            int minx = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx)))), maxx = Math.Min(AW - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
            int miny = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy)))), maxy = Math.Min(AH - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
            if (minx > maxx || miny > maxy) continue;
            for (int y = miny; y <= maxy; y++)
            {
                double pyc = y + .5;
                for (int xx = minx; xx <= maxx; xx++)
                {
                    double pxc = xx + .5;
                    double w1 = ((bx - pxc) * (cy - pyc) - (by - pyc) * (cx - pxc)) / area;
                    double w2 = ((cx - pxc) * (ay - pyc) - (cy - pyc) * (ax - pxc)) / area;
                    double w3 = 1 - w1 - w2;
                    // The small tolerance keeps pixel centres lying exactly on an edge; one shared
                    // by two triangles is claimed by the first, as the depth test below rejects
                    // equal depth.
                    if (w1 < -1e-9 || w2 < -1e-9 || w3 < -1e-9) continue;
                    double s = w1 * az + w2 * bz + w3 * cz;
                    int idx = y * AW + xx;
                    if ((float)s >= dep[idx]) continue;
                    dep[idx] = (float)s;
                    double iw = w1 * aw1 + w2 * aw2 + w3 * aw3; // perspective: barycentrics/w
                    // Rescaling by 1/w and renormalizing turns screen barycentrics into
                    // perspective-correct ones for the normal and position.
                    w1 *= aw1 / iw; w2 *= aw2 / iw; w3 *= aw3 / iw;
                    var n = Norm((w1 * A.Item1 + w2 * Bq.Item1 + w3 * C.Item1, w1 * A.Item2 + w2 * Bq.Item2 + w3 * C.Item2, w1 * A.Item3 + w2 * Bq.Item3 + w3 * C.Item3));
                    var P = (w1 * a.Item1 + w2 * b.Item1 + w3 * c.Item1, w1 * a.Item2 + w2 * b.Item2 + w3 * c.Item2, w1 * a.Item3 + w2 * b.Item3 + w3 * c.Item3);
                    // Normals are flipped to face the viewer, so inner walls seen through open
                    // ends still get lit.
                    var V = Norm(Sub(eye, P)); if (Dot(n, V) < 0) n = (-n.Item1, -n.Item2, -n.Item3);
                    var H = Norm((V.Item1, V.Item2, V.Item3 + .35));
                    double dif = Math.Max(Dot(n, H), 0), spc = Math.Max(Dot(n, L), 0);
                    // up runs 0..1 from downward to upward normals and tints the metallic base
                    // toward a lighter, bluer tone on top faces.
                    double up = n.Item3 * .5 + .5;
                    var met = (.62 + .24 * up, .60 + .30000000000000004 * up, .58 + .37 * up);
                    double _dh = Dot(n, H); var rh = (2 * _dh * n.Item1 - H.Item1, 2 * _dh * n.Item2 - H.Item2, 2 * _dh * n.Item3 - H.Item3);
                    // A tight reflection lobe (exponent 48) adds a narrow white highlight on top
                    // of the colored terms.
                    double glo = Math.Pow(Math.Max(Dot(rh, V), 0), 48) * .22;
                    // Each channel is clamped to 1; coverage 1 marks the cell as solid tube.
                    img[idx * 4 + 0] = (float)Math.Min(1, col.Item1 * (met.Item1 * .42 + dif * .50 + spc * .18) + glo);
                    img[idx * 4 + 1] = (float)Math.Min(1, col.Item2 * (met.Item2 * .42 + dif * .50 + spc * .18) + glo);
                    img[idx * 4 + 2] = (float)Math.Min(1, col.Item3 * (met.Item3 * .42 + dif * .50 + spc * .18) + glo);
                    img[idx * 4 + 3] = 1;
                }
            }
        }
        // --- Wire overlay: dark line samples, depth-tested against the tube with a small bias
        // toward the camera. ---
        for (int i = 0; i + 5 < Lines.Length; i += 6)
        {
            if (!Proj((Lines[i], Lines[i + 1], Lines[i + 2]), out var sx, out var sy, out _, out var sa))
                continue;
            if (!Proj((Lines[i + 3], Lines[i + 4], Lines[i + 5]), out var sx2, out var sy2, out _, out var sb))
                continue;
            // One sample per buffer pixel along the longer screen axis, so lines have no gaps.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Max(Math.Abs(sx2 - sx), Math.Abs(sy2 - sy))));
            int lastCell = -1;
            for (int t = 0; t <= steps; t++)
            {
                double t4 = (double)t / steps;
                double x = sx + (sx2 - sx) * t4, y = sy + (sy2 - sy) * t4;
                // 1/depth varies linearly in screen space, so the clip depth is rebuilt from the
                // interpolated ww instead of interpolating z.
                double wz = sa + (sb - sa) * t4;                  // interpolated 1/view depth
                double d = za - zb * wz - 0.0006;                 // clip depth, biased toward camera
                // Each sample stamps an ss×ss block of cells centred on the sample point.
                int cx0 = (int)Math.Floor(x - ss / 2.0 + .5), cy0 = (int)Math.Floor(y - ss / 2.0 + .5);
                for (int py = cy0; py < cy0 + ss; py++)
                {
                    if (py < 0 || py >= AH) continue;
                    for (int pxx = cx0; pxx < cx0 + ss; pxx++)
                    {
                        if (pxx < 0 || pxx >= AW) continue;
                        int idx = py * AW + pxx;
                        if (idx == lastCell) continue;            // cell shared by two samples — light once
                        if ((float)(d - 0.0006) > dep[idx]) continue;
                        float wa = img[idx * 4 + 3];              // existing coverage
                        // Wire color gets weight 0.62 and the existing color 0.38 times its
                        // coverage; over empty background W is 0.62, over tube it is 1.
                        float W = .62f + wa * .38f;
                        img[idx * 4 + 0] = (.0434f + img[idx * 4 + 0] * wa * .38f) / W;
                        img[idx * 4 + 1] = (.0558f + img[idx * 4 + 1] * wa * .38f) / W;
                        img[idx * 4 + 2] = (.062f + img[idx * 4 + 2] * wa * .38f) / W;
                        img[idx * 4 + 3] = W;
                    }
                }
                // Remembers only the bottom-right cell of this stamp, so that one cell is not
                // darkened twice by the next sample.
                lastCell = (cy0 + ss - 1) * AW + cx0 + ss - 1;
            }
        }
        // Box-average the coverage down to present resolution.
        int OW = AW / ss, OH = AH / ss;
        // The output size is w×h (at least 1×1) because AW and AH are multiples of ss.
        var outBmp = new Bitmap(OW, OH, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var bd = outBmp.LockBits(new Rectangle(0, 0, OW, OH), System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                 System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var rowB = new byte[OW * 4];
        for (int y = 0; y < OH; y++)
        {
            for (int x = 0; x < OW; x++)
            {
                float r0 = 0, g0 = 0, b0 = 0, a0 = 0;
                for (int dy = 0; dy < ss; dy++)
                    for (int dx = 0; dx < ss; dx++)
                    {
                        int o = ((y * ss + dy) * AW + x * ss + dx) * 4;
                        // Color is multiplied by coverage before averaging, matching the
                        // premultiplied pixel format.
                        float a = img[o + 3]; r0 += img[o] * a; g0 += img[o + 1] * a; b0 += img[o + 2] * a; a0 += a;
                    }
                float ds = ss * ss;
                // The ss² average is written in BGRA order; e.g. with ss=2, two solid red cells
                // and two empty ones give red 128 and alpha 128.
                rowB[x * 4] = B8(b0 / ds); rowB[x * 4 + 1] = B8(g0 / ds); rowB[x * 4 + 2] = B8(r0 / ds); rowB[x * 4 + 3] = B8(a0 / ds);
            }
            // Rows are copied one at a time because Stride can exceed OW*4.
            System.Runtime.InteropServices.Marshal.Copy(rowB, 0, bd.Scan0 + y * bd.Stride, OW * 4);
        }
        outBmp.UnlockBits(bd);
        return outBmp;
    }
}
