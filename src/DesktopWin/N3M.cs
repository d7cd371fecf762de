/*
 * Measures the model under the viewport cursor and formats the results as text. Hit casts the
 * camera ray against every drawn part and keeps the nearest unclipped triangle. Pick and Hover
 * then try, in order, a cut corner within 12 px, an edge middle or edge point, and the flat face
 * grown from the hit triangle. Res turns a list of one or two Pick results into point, area,
 * distance, gap or angle text, with Fmt doing all number formatting. Proj is the shared
 * world-to-pixel mapping that every screen-distance test goes through.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DesktopWin;

/// Viewport measurement: names the thing under the cursor and measures it. Every number is <c>N3M.Fmt</c>-
/// formatted (same normal, same weighted centroid, same flood fill over matching corners, same line
/// maths for two measurements).
internal static class N3M {
    /// <summary>
    /// Invariant culture keeps '.' as the decimal point whatever the user's locale, which the digit
    /// parsing in Fmt relies on.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// JS <c>n3Fmt</c>: rounds half up on the shortest round-trip digits and groups thousands with commas.
    public static string Fmt(double v, int d)
    {
        // NaN and infinities print as a dash rather than going through the digit logic, which
        // could not parse them.
        if (!double.IsFinite(v)) return "–";
        var neg = v < 0;
        // The sign check on the text also catches negative zero, which prints with a minus but is
        // not less than zero; rounding below works on the magnitude only, so -2.5 at 0 decimals
        // becomes -3.
        var s = v.ToString("R", Inv); neg = neg || s.StartsWith("-");
        if (neg) s = s.Substring(1);
        // decompose to a round-trip decimal scale: intDigits plus a digit string, then round half up
        int exp = 0; var ei = s.IndexOfAny(new[] { 'E', 'e' });
        // Round-trip text can be exponential, as in 1E-05; the exponent is split off and folded
        // into intDigits, so no scientific form reaches the output.
        if (ei >= 0) { exp = int.Parse(s.Substring(ei + 1), Inv); s = s.Substring(0, ei); }
        var dot = s.IndexOf('.');
        var digits = dot < 0 ? s : s.Remove(dot, 1);
        // intDigits counts digits before the decimal point once the exponent is applied: for 1E-05
        // it is 1 - 5 = -4.
        var intDigits = (dot < 0 ? s.Length : dot) + exp;
        // Leading zeros pad a value below 1 so the digit string starts at the units place: 1E-05
        // becomes 000001 with one integer digit, giving 0.0 at one decimal.
        if (intDigits <= 0) { digits = new string('0', 1 - intDigits) + digits; intDigits = 1; }
        if (digits.Length < intDigits + d) digits += new string('0', intDigits + d - digits.Length);
        var chars = digits.Substring(0, intDigits + d).ToCharArray();
        // Only the first dropped digit decides rounding, and 5 or more rounds up: 1234.5 at 0
        // decimals keeps 1234, then carries to 1235.
        if (digits.Length > intDigits + d && digits[intDigits + d] >= '5')
        {
            int i = chars.Length - 1;
            // The carry walks left turning 9s into 0s: 9.96 at one decimal keeps 99, and the
            // dropped 6 turns that into 00 with a carry out.
            while (i >= 0) { if (chars[i] == '9') { chars[i] = '0'; i--; } else { chars[i]++; break; } }
            // A carry past the first digit prepends 1 and widens the integer part, so 9.96 becomes
            // 10.0.
            if (i < 0) { chars = ("1" + new string(chars)).ToCharArray(); intDigits++; }
        }
        var intPart = new string(chars, 0, intDigits).TrimStart('0'); if (intPart.Length == 0) intPart = "0";
        var sb = new System.Text.StringBuilder();
        // A comma goes before any digit that has a multiple of three digits after it: 1234567
        // becomes 1,234,567.
        for (int i = 0; i < intPart.Length; i++) { if (i > 0 && (intPart.Length - i) % 3 == 0) sb.Append(','); sb.Append(intPart[i]); }
        return (neg ? "-" : "") + sb + (d > 0 ? "." + new string(chars, intDigits, d) : "");
    }

    /// JavaScript-style number text used for thicknesses.
    public static string Js(double v) => v.ToString("R", Inv);

    /// JS <c>n3R1</c>: one decimal with half rounding up.
    public static double R1(double v) => System.Math.Floor(v * 10 + 0.5) / 10;
    /// <summary>
    /// Rounds each coordinate with R1, whose floor(v*10+0.5) sends halves toward positive infinity:
    /// 2.25 gives 2.3 but -2.25 gives -2.2.
    /// </summary>
    static V3 R1(V3 p) => new(R1(p.X), R1(p.Y), R1(p.Z));

    /// Viewport position that projects a world point, as JS <c>n3Proj</c>; null behind the eye.
    public static (double x, double y)? Proj(N3Cam cam, V3 p, double w, double h)
    {
        // Frame supplies forward, right and up; d is the point relative to the eye, and v is
        // cam.Half, the scale both branches divide by.
        var (fwd, rt, up) = cam.Frame; var d = p - cam.Eye; var v = cam.Half;
        if (cam.Ortho)
        {
            // In the orthographic branch depth is ignored and the fixed cam.Dist takes its place,
            // so on-screen size does not change with distance; the right coordinate is also
            // divided by the aspect w/h.
            var ao = V3.Dot(rt, d) / (cam.Dist * v * (w / h)); var bo = V3.Dot(up, d) / (cam.Dist * v);
            return (ao * 0.5 * w + w * 0.5, (1 - bo) * 0.5 * h);
        }
        // Points at or behind the eye plane (depth 1e-6 or less) have no projection, and callers
        // skip them.
        var f = V3.Dot(fwd, d); if (f <= 1e-6) return null;
        var a = V3.Dot(rt, d) / v / (w / h) / f; var b = V3.Dot(up, d) / v / f;
        // Normalised coordinates a and b in -1..1 map to pixels with y flipped, so a point
        // straight ahead lands at (w/2, h/2) and b = 1 lands on the top row.
        return ((a * 0.5 + 0.5) * w, (1 - (b * 0.5 + 0.5)) * h);
    }

    static V3 Pt(float[] a, int i) => new(a[i], a[i + 1], a[i + 2]);

    /// 3D match of JS <c>n3HitT</c>: nearest triangle crossing wins; <c>clip</c> hides that crossing.
    public static N3Hit Hit(N3Scene s, N3Cam cam, double x, double y, double w, double h, N3Clip clip)
    {
        // The loop tests every drawn part whose box the ray reaches before the nearest hit found
        // so far.
        var (o, dir) = cam.Ray(x, y, w, h); var ori = o; var dr = dir;
        N3Hit best = null; double far = double.PositiveInfinity;
        var pos = s.Pos; var ix = s.Idx;
        foreach (var p in s.Parts)
        {
            // far shrinks as hits are found, so the box test also skips parts lying wholly behind
            // the current nearest triangle.
            if (!p.Drawn || !BoxHitAny(ori, dr, p.Lo, p.Hi, far)) continue;
            // t indexes s.Idx in steps of three within the part's range; each index is local to
            // the part, so it is offset by VStart and then multiplied by 3 to give a float
            // position.
            for (int t = p.IStart; t + 2 < p.IStart + p.Ni; t += 3)
            {
                var a = p.W(Pt(pos, (p.VStart + (int)ix[t]) * 3));
                var b = p.W(Pt(pos, (p.VStart + (int)ix[t + 1]) * 3));
                var c = p.W(Pt(pos, (p.VStart + (int)ix[t + 2]) * 3));
                // Möller–Trumbore ray-triangle test: det near zero means the ray runs parallel to
                // the triangle's plane.
                var e1 = b - a; var e2 = c - a; var pv = V3.Cross(dr, e2); var det = V3.Dot(e1, pv);
                if (System.Math.Abs(det) < 1e-12) continue;
                var iv = 1 / det; var tv = ori - a;
                // uu and vv are barycentric coordinates; the crossing lies inside only when both
                // are at least 0 and their sum is at most 1.
                var uu = V3.Dot(tv, pv) * iv; if (uu < 0 || uu > 1) continue;
                var qv = V3.Cross(tv, e1); var vv = V3.Dot(dr, qv) * iv;
                if (vv < 0 || uu + vv > 1) continue;
                var tt = V3.Dot(e2, qv) * iv;
                // Crossings at or behind the ray origin, or no nearer than the best so far, are
                // dropped.
                if (tt <= 1e-6 || tt >= far) continue;
                var pt = ori + dr * tt;
                // A clipped crossing is skipped without ending the search, so a triangle behind
                // the cut can still be returned.
                if (clip != null && clip.Cuts(pt)) continue;
                far = tt;
                var n = V3.Cross(e1, e2).Norm();
                if (V3.Dot(n, dr) > 0) n = -n;              // show the front face toward the eye
                // Tri stores the triangle's start index in Idx, which FaceAt compares against to
                // find the seed triangle.
                best = new N3Hit { P = p, Tri = t, Pt = pt, N = n, T = tt };
            }
        }
        return best;
    }

    /// Ray vs one world box (slab test). A miss costs no per-triangle work.
    static bool BoxHitAny(V3 o, V3 d, V3 lo, V3 hi, double far)
    {
        // t0..t1 is the stretch of ray still inside every slab, starting as 0..far.
        double t0 = 0, t1 = far;
        for (int k = 0; k < 3; k++)
        {
            // A ray parallel to this axis never crosses the slab planes, so it hits only if its
            // origin already lies between them.
            if (System.Math.Abs(d[k]) < 1e-12) { if (o[k] < lo[k] || o[k] > hi[k]) return false; continue; }
            double a = (lo[k] - o[k]) / d[k], b = (hi[k] - o[k]) / d[k];
            if (a > b) (a, b) = (b, a);
            t0 = System.Math.Max(t0, a); t1 = System.Math.Min(t1, b);
            // An empty interval means the slabs do not overlap along the ray; a box the ray only
            // touches at its edge still counts as a hit.
            if (t0 > t1) return false;
        }
        return true;
    }

    /// A sheet part's exact cut corner nearest the cursor. JS <c>n3Corner</c>.
    public static V3? Corner(N3Scene s, N3Part p, N3Cam cam, double x, double y, double w, double h)
    {
        // bd is the pixel radius: only an edge vertex projecting within 12 px of the cursor can
        // win, and the closest such vertex does.
        V3? best = null; double bd = 12; var e = s.Edge;
        // EStart and Ne count vertices of s.Edge, so the float range starts at EStart*3 and steps
        // by 3, one vertex at a time.
        for (int t = p.EStart * 3; t + 2 < (p.EStart + p.Ne) * 3; t += 3)
        {
            var v = p.W(Pt(e, t));
            var q = Proj(cam, v, w, h); if (q == null) continue;
            var d = System.Math.Sqrt((q.Value.x - x) * (q.Value.x - x) + (q.Value.y - y) * (q.Value.y - y));
            if (d < bd) { bd = d; best = v; }
        }
        return best;
    }

    /// The nearest cut segment (its two exact endpoints) on a part. JS <c>n3EdgeAt</c>, 14 px.
    public static V3[] EdgeAt(N3Scene s, N3Part p, N3Cam cam, double x, double y, double w, double h)
    {
        // A 14 px radius, a little wider than the corner test's.
        V3[] best = null; double bd = 14; var e = s.Edge;
        // Edge vertices come in pairs, one segment per six floats; an odd leftover vertex is never
        // read.
        for (int t = p.EStart * 3; t + 5 < (p.EStart + p.Ne) * 3; t += 6)
        {
            var a = p.W(Pt(e, t)); var b = p.W(Pt(e, t + 3));
            var pa = Proj(cam, a, w, h); var pb = Proj(cam, b, w, h);
            if (pa == null || pb == null) continue;
            var vx = pb.Value.x - pa.Value.x; var vy = pb.Value.y - pa.Value.y; var n = vx * vx + vy * vy;
            // A segment that projects to a single pixel point gets n = 1, so t becomes 0 and the
            // distance is taken to that point instead of dividing by zero.
            if (n == 0) n = 1;
            // tv is the cursor's projection onto the screen segment, clamped to 0..1; with pa
            // (0,0), pb (10,0) and cursor (5,3) it is 0.5 and the distance is 3, which is in
            // range.
            var tv = System.Math.Max(0, System.Math.Min(1, ((x - pa.Value.x) * vx + (y - pa.Value.y) * vy) / n));
            var dd = System.Math.Sqrt(System.Math.Pow(x - pa.Value.x - tv * vx, 2) + System.Math.Pow(y - pa.Value.y - tv * vy, 2));
            if (dd < bd) { bd = dd; best = new[] { a, b }; }
        }
        return best;
    }

    /// JS <c>n3EdgeSnap</c>: snaps to the middle of a cut edge near the cursor, or onto the edge itself.
    public static N3Snap EdgeSnap(N3Scene s, N3Hit hit, N3Cam cam, double x, double y, double w, double h)
    {
        if (hit == null) return null;
        // EdgeAt searches only the hit part, so edges of other parts never snap.
        var e = EdgeAt(s, hit.P, cam, x, y, w, h); if (e == null) return null;
        var a = e[0]; var b = e[1]; var pa = Proj(cam, a, w, h); var pb = Proj(cam, b, w, h);
        if (pa == null || pb == null) return null;
        var m = (a + b) * 0.5; var pm = Proj(cam, m, w, h);
        // The midpoint wins when it projects within 10 px of the cursor.
        if (pm != null && System.Math.Sqrt(System.Math.Pow(pm.Value.x - x, 2) + System.Math.Pow(pm.Value.y - y, 2)) < 10)
            return new N3Snap { K = "edge middle", P = R1(m) };
        var vx = pb.Value.x - pa.Value.x; var vy = pb.Value.y - pa.Value.y; var n = vx * vx + vy * vy; if (n == 0) n = 1;
        var t = System.Math.Max(0, System.Math.Min(1, ((x - pa.Value.x) * vx + (y - pa.Value.y) * vy) / n));
        // The on-edge snap needs 8 px, tighter than EdgeAt's 14, so a segment found 8 to 14 px
        // away yields no snap.
        if (System.Math.Sqrt(System.Math.Pow(x - pa.Value.x - t * vx, 2) + System.Math.Pow(y - pa.Value.y - t * vy, 2)) > 8) return null;
        // The screen-space fraction t is applied to the 3D segment, and the point is rounded to
        // 0.1 like the midpoint.
        return new N3Snap { K = "on edge", P = R1(a + (b - a) * t) };
    }

    /// <summary>
    /// Collects the flat face around a hit. It keeps the part's triangles that are parallel to the
    /// hit normal and lie within 0.05 of its plane n·x = w0, then keeps only those joined to the
    /// hit triangle through shared corners. It returns null when no triangle qualifies, and hit
    /// must not be null.
    /// </summary>
    public static (List<V3[]> tris, V3 n, double w0)? FaceAt(N3Scene s, N3Hit hit)
    {
        // Vertex keys snap coordinates to a 1/20 grid so nearly equal corners of neighbouring
        // triangles match: 1.0 and 1.02 both key to 20, while 1.03 keys to 21.
        long Rj(double x) => (long)System.Math.Floor(x * 20 + 0.5);
        (long, long, long) Key(V3 w) => (Rj(w.X), Rj(w.Y), Rj(w.Z));
        var p = hit.P; var n = hit.N;
        // hit.N has already been turned toward the eye, so w0 is the plane offset for that
        // orientation, and Res reads distances against the same sign.
        double w0 = V3.Dot(n, hit.Pt);
        var pos = s.Pos; var ix = s.Idx;
        V3[] Tri(int t) => new[] { p.W(Pt(pos, (p.VStart + (int)ix[t]) * 3)), p.W(Pt(pos, (p.VStart + (int)ix[t + 1]) * 3)), p.W(Pt(pos, (p.VStart + (int)ix[t + 2]) * 3)) };
        var tris = new List<V3[]>(); int si = -1;
        for (int t = p.IStart; t + 2 < p.IStart + p.Ni; t += 3)
        {
            var tr = Tri(t); var nn = V3.Cross(tr[1] - tr[0], tr[2] - tr[0]);
            // Normals pointing either way count as parallel when |cos| is within 0.001 of 1.
            if (!(System.Math.Abs(System.Math.Abs(V3.Dot(nn.Norm(), n)) - 1) < 0.001)) continue;
            // Being parallel is not enough: every corner must also lie within 0.05 of the hit
            // plane, which drops parallel triangles at a different offset.
            if (!System.Linq.Enumerable.All(tr, u => System.Math.Abs(V3.Dot(n, u) - w0) < 0.05)) continue;
            // si records where the hit triangle landed in tris; it stays -1 if that triangle
            // failed the tests.
            if (t == hit.Tri) si = tris.Count;
            tris.Add(tr);
        }
        if (tris.Count == 0) return null;
        var kl = new Dictionary<(long, long, long), List<int>>();
        // kl maps each vertex key to the triangles that use it, so the fill below reaches
        // neighbours with one lookup per corner.
        for (int ti = 0; ti < tris.Count; ti++) foreach (var v in tris[ti]) { var k = Key(v); if (!kl.TryGetValue(k, out var l)) kl[k] = l = new List<int>(); l.Add(ti); }
        // If the hit triangle was filtered out, the fill starts from the first matching triangle
        // instead.
        if (si < 0) si = 0;
        var seen = new HashSet<int> { si }; var st = new Stack<int>(); st.Push(si); var comp = new List<V3[]>();
        // Depth-first fill over shared vertex keys; seen.Add stops a triangle being queued twice,
        // and coplanar regions that share no corner stay out of the result.
        while (st.Count > 0) { var ti = st.Pop(); comp.Add(tris[ti]); foreach (var v in tris[ti]) foreach (var other in kl[Key(v)]) if (seen.Add(other)) st.Push(other); }
        return (comp, n, w0);
    }

    /// <summary>
    /// Builds one measurement at the cursor: a cut corner first, then an edge snap, then the flat
    /// face, falling back to the raw hit point; B carries the part name that Res puts into its
    /// text.
    /// </summary>
    public static N3Meas Pick(N3Scene s, N3Hit hit, N3Cam cam, double x, double y, double w, double h)
    {
        if (hit == null) return null; var nm = hit.P.Name;
        var c = Corner(s, hit.P, cam, x, y, w, h);
        // Corner points are exact and unrounded, while edge snaps arrive already rounded to 0.1.
        if (c != null) return new N3Meas { K = "pt", P = c.Value, B = nm };
        var e = EdgeSnap(s, hit, cam, x, y, w, h);
        if (e != null) return new N3Meas { K = "pt", P = e.P, B = nm };
        var f = FaceAt(s, hit);
        if (f == null || f.Value.tris.Count == 0) return new N3Meas { K = "pt", P = hit.Pt, B = nm };
        double area = 0; var cen = new V3(0, 0, 0);
        // Area-weighted centroid: each triangle adds its centroid times its area, so with areas 1
        // and 3 and centroids at x 0 and 4, C.x is 3.
        foreach (var tr in f.Value.tris) { var ta = V3.Cross(tr[1] - tr[0], tr[2] - tr[0]).Length / 2; area += ta; cen += (tr[0] + tr[1] + tr[2]) * (ta / 3); }
        // A face with zero total area falls back to the hit point as its centre.
        return new N3Meas { K = "face", Tris = f.Value.tris, N = f.Value.n.Norm(), W = f.Value.w0, Area = area, C = area > 0 ? cen * (1 / area) : hit.Pt, B = nm };
    }

    /// <summary>
    /// Uses the same priority as Pick for the hover marker, labelling a corner "corner" and
    /// returning the face triangles for highlighting, with the hit point as P.
    /// </summary>
    public static N3Snap Hover(N3Scene s, N3Hit hit, N3Cam cam, double x, double y, double w, double h)
    {
        if (hit == null) return null;
        var c = Corner(s, hit.P, cam, x, y, w, h);
        if (c != null) return new N3Snap { K = "corner", P = c.Value };
        var e = EdgeSnap(s, hit, cam, x, y, w, h);
        if (e != null) return e;
        var f = FaceAt(s, hit);
        if (f != null) return new N3Snap { K = "face", P = hit.Pt, Face = f.Value.tris };
        return null;
    }

    /// JS <c>n3Dir</c>: "faces X" when the normal is within 0.1% of an axis, else "at an angle".
    static string Dir(V3 n)
    {
        var a = new[] { System.Math.Abs(n.X), System.Math.Abs(n.Y), System.Math.Abs(n.Z) };
        int ai = 0; for (int i = 1; i < 3; i++) if (a[i] > a[ai]) ai = i;
        // The dominant axis must exceed 0.999, so a normal of (0.6, 0.8, 0) picks Y but still
        // reads as at an angle.
        return a[ai] > 0.999 ? "faces " + "XYZ"[ai] : "at an angle";
    }

    static string P3(V3 p) => $"{Fmt(p.X, 1)}, {Fmt(p.Y, 1)}, {Fmt(p.Z, 1)}";

    /// <summary>
    /// Turns one or two measurements into a main text, detail rows, an optional line to draw and an
    /// anchor point; entries past the second are ignored.
    /// </summary>
    public static N3MeasRes Res(IList<N3Meas> m)
    {
        if (m == null || m.Count == 0) return null;
        if (m.Count == 1)
        {
            var a = m[0];
            // One point gives its coordinates; one face gives its area in mm² and in m² (divided
            // by 1e6), anchored at the face centroid.
            if (a.K != "face") return new N3MeasRes { Main = P3(a.P), Rows = new[] { "A point on " + a.B, $"X {Fmt(a.P.X, 1)} · Y {Fmt(a.P.Y, 1)} · Z {Fmt(a.P.Z, 1)}" }, At = a.P };
            return new N3MeasRes { Main = "Area " + Fmt(a.Area, 0) + " mm²", Rows = new[] { a.B + ": a flat face, " + Dir(a.N), Fmt(a.Area / 1e6, 4) + " m²" }, At = a.C };
        }
        var p = m[0]; var qv = m[1];
        if (p.K == "pt" && qv.K == "pt")
        {
            // Per-axis differences are shown as absolute values, so the rows do not depend on
            // which point was picked first.
            var dv = qv.P - p.P;
            return new N3MeasRes
            {
                Main = Fmt(dv.Length, 1) + " mm",
                Rows = new[] { $"X {Fmt(System.Math.Abs(dv.X), 1)} · Y {Fmt(System.Math.Abs(dv.Y), 1)} · Z {Fmt(System.Math.Abs(dv.Z), 1)}", "From " + P3(p.P) + " to " + P3(qv.P) },
                Line = new[] { p.P, qv.P }, At = (p.P + qv.P) * 0.5
            };
        }
        if (p.K == "face" && qv.K == "face")
        {
            double d = V3.Dot(p.N, qv.N);
            // Normals within about 1.8° of parallel (|cos| above 0.9995), pointing either way, are
            // measured as a gap instead of an angle.
            if (System.Math.Abs(d) > 0.9995)
            {
                // The gap runs from the second face's centroid to the first face's plane, so for
                // faces that are nearly but not exactly parallel it depends on pick order.
                double gap = System.Math.Abs(V3.Dot(p.N, qv.C) - p.W);
                // pp is that centroid dropped perpendicularly onto the first plane, and it becomes
                // one end of the drawn line.
                var pp = qv.C - p.N * (V3.Dot(p.N, qv.C) - p.W);
                return new N3MeasRes { Main = Fmt(gap, 1) + " mm apart", Rows = new[] { "Two parallel faces: the square distance between them", "Faces " + p.B + " and " + qv.B }, Line = new[] { pp, qv.C }, At = (pp + qv.C) * 0.5 };
            }
            // Clamping keeps rounding just outside -1..1 from turning Acos into NaN; d = 0 gives
            // 90°, and 90° the other way.
            double ang = System.Math.Acos(System.Math.Max(-1, System.Math.Min(1, d))) * 180 / System.Math.PI;
            return new N3MeasRes { Main = Fmt(ang, 1) + "°", Rows = new[] { "The angle between the two faces (" + Fmt(180 - ang, 1) + "° the other way)", "Centres " + Fmt((qv.C - p.C).Length, 1) + " mm apart" }, Line = new[] { p.C, qv.C }, At = (p.C + qv.C) * 0.5 };
        }
        // point → face: plane distance
        var pt = p.K == "pt" ? p : qv; var fa = p.K == "face" ? p : qv;
        // Signed distance from the point to the face's plane; N was normalised in Pick, so dist is
        // in model units and pf is the foot of the perpendicular.
        double dist = V3.Dot(fa.N, pt.P) - fa.W;
        var pf = pt.P - fa.N * dist;
        return new N3MeasRes { Main = Fmt(System.Math.Abs(dist), 1) + " mm", Rows = new[] { "Square from the point to the face of " + fa.B, "Point " + P3(pt.P) }, Line = new[] { pt.P, pf }, At = (pt.P + pf) * 0.5 };
    }

    /// 6-ray cross marker. JS <c>n3Cross</c>.
    public static V3[] Cross(V3 p, double sz) => new[]
    {
        new V3(p.X - sz, p.Y, p.Z), new V3(p.X + sz, p.Y, p.Z),
        new V3(p.X, p.Y - sz, p.Z), new V3(p.X, p.Y + sz, p.Z),
        new V3(p.X, p.Y, p.Z - sz), new V3(p.X, p.Y, p.Z + sz)
    };

    /// The floating tag that names a hovered part, optionally prefixed by the active tool.
    public static string HoverName(N3Part p, V3 n, string tool)
    {
        // No part gives an empty tag.
        if (p == null) return "";
        var lab = p.Label.Length > 0 ? p.Label : (p.Name.Length > 0 ? p.Name : p.Kind);   // label, else name, else kind
        // A section size takes precedence over thickness, and a zero thickness adds nothing.
        var desc = lab + (p.Sec.Length > 0 ? " · " + p.Sec : (p.T != 0 ? " · " + Js(p.T) + " mm" : ""));
        string s;
        if (p.Kind == "section")
        {                                          // a section's face along its longest axis reads "X's end"
            // The longest side of the bounding box picks the axis; ties keep the earlier axis, X
            // before Y before Z.
            var sz = p.Hi - p.Lo; double sMax = sz.X; int si = 0;
            if (sz.Y > sMax) { sMax = sz.Y; si = 1; } if (sz.Z > sMax) { sMax = sz.Z; si = 2; }
            // A normal within about 26° of that axis (|component| above 0.9) counts as the end.
            s = System.Math.Abs(n[si]) > 0.9 ? lab + "'s end" : desc;
        }
        else if (p.Kind.Length > 0) s = System.Math.Abs(n.Z) > 0.9 || p.Kind == "plate" || p.Kind == "fold" ? "Face of " + lab : desc;
        else s = desc;
        // The tool prefix is added only when a tool name is given.
        return string.IsNullOrEmpty(tool) ? s : tool + ": " + s;
    }
}
