/*
 * Holds an orbiting camera and the math that turns it into rays, view and projection matrices, and
 * hits on scene triangles. N3Cam stores yaw, pitch, distance and a target that the eye circles.
 * N3Math reads the camera to build a float matrix, to pick the nearest drawn part under a pixel,
 * to fit or preset the view, and to apply mouse drags; Drag returns a changed copy instead of
 * editing its input. Rendering and picking both rely on Frame and Half, so they always agree on
 * what is under the cursor. N3Clip reads a single-axis section plane from JSON and tests points
 * against it, and the last classes only hold data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>Kamera orbit/FOV nad Z-up modelem. Čistá matematika, bez WebView/D3D.</summary>
internal struct N3Cam
{
    /// <summary>
    /// Fov is in degrees, and Half turns it into the tangent of half the angle. Zmin and Zmax bound
    /// Dist only in Zoom. The default yaw and pitch equal the "iso" preset.
    /// </summary>
    public double Yaw = -0.85, Pitch = 0.50, Dist = 1500, Fov = 35, Zmin = 20, Zmax = 200000;
    public V3 Tgt = new(0, 0, 0);
    public bool Ortho = false;

    public N3Cam() { }
    /// <summary>
    /// A key is applied only when it parses, and dist, fov and zmax must also pass their range
    /// checks.
    /// </summary>
    public N3Cam(JsonNode? o) : this()
    {
        if (o is not JsonObject) return;
        if (N3J.Num(o["yaw"]) is double a) Yaw = a;
        if (N3J.Num(o["pitch"]) is double b) Pitch = b;
        if (N3J.Num(o["dist"]) is double c && c > 0) Dist = c;
        if (N3J.Vec(o["tgt"]) is { } t) Tgt = t;
        if (N3J.Num(o["fov"]) is double f && f > 1) Fov = f;
        Ortho = N3J.Bool(o["ortho"]) ?? false;
        if (N3J.Num(o["zmin"]) is double zn && zn > 0) Zmin = zn;
        // Zmax is compared with Zmin after zmin was read, so the order of these two lines matters.
        if (N3J.Num(o["zmax"]) is double zx && zx > Zmin) Zmax = zx;
        // Pitch stays just short of straight up or down; at exactly ±π/2 the forward direction
        // would be parallel to Z, and the cross product in Frame would have zero length.
        Pitch = Math.Max(-1.55, Math.Min(1.5607, Pitch));
    }

    /// <summary>
    /// Eye sits at Dist from Tgt on a sphere, so yaw 0 and pitch 0 put it on +X, which is the
    /// "right" preset.
    /// </summary>
    public V3 Eye => Tgt + new V3(Math.Cos(Pitch) * Math.Cos(Yaw), Math.Cos(Pitch) * Math.Sin(Yaw), Math.Sin(Pitch)) * Dist;
    /// <summary>
    /// Forward points from the eye to the target, right is forward × Z, and up is right × forward,
    /// so up always leans toward +Z.
    /// </summary>
    public (V3 F, V3 R, V3 U) Frame { get { V3 f = (Tgt - Eye).Norm(), r = V3.Cross(f, new V3(0, 0, 1)).Norm(); return (f, r, V3.Cross(r, f)); } }
    public double Half => Math.Tan(Fov * Math.PI / 360);

    public JsonObject Json() => new()
    {
        ["yaw"] = Yaw, ["pitch"] = Pitch, ["dist"] = Dist,
        ["tgt"] = new JsonArray(Tgt.X, Tgt.Y, Tgt.Z), ["fov"] = Fov, ["ortho"] = Ortho
    };

    /// <summary>Paprsek pod souřadnicí v dokumentových px (0,0 = levý horní, Y dolů).</summary>
    public (V3 From, V3 Dir) Ray(double x, double y, double w, double h)
    {
        (V3 f, V3 r, V3 u) = Frame;
        // The pixel is mapped to -1..1 and scaled by the half-FOV tangent, with aspect applied to
        // the horizontal only. For example, with w=800, h=600 and x=800, the factor is 1, so a =
        // hh·1.333.
        double hh = Half, a = (2 * x / w - 1) * hh * (w / h), b = (1 - 2 * y / h) * hh;
        // Ortho rays are all parallel to forward and start on a plane whose half-height is
        // Dist·Half, the same extent Matrices uses. Perspective rays start at the eye.
        return Ortho ? (Eye + (r * a + u * b) * Dist, f) : (Eye, (f + r * a + u * b).Norm());
    }

    public void Zoom(double k, double x, double y, double w, double h)
    {
        // nd is how much the distance shrinks toward the clamped Dist·k. For example, Dist 1000
        // and k 0.8 give nd 200, a zoom in; a negative nd zooms out.
        double nd = Dist - Math.Max(Zmin, Math.Min(Zmax, Dist * k));
        (V3 f, V3 r, V3 u) = Frame;
        if (Ortho)
        {
            double hh = Half, a = (2 * x / w - 1) * hh * (w / h), b = (1 - 2 * y / h) * hh;
            // The visible extent scales with Dist, so moving the target by the cursor offset times
            // nd keeps the world point under the cursor fixed.
            Tgt += (r * a + u * b) * nd;
        }
        else
        {
            V3 dir = Ray(x, y, w, h).Dir;
            double dot = V3.Dot(dir, f);
            // dir/dot rescales the ray to unit forward depth, and subtracting f leaves the
            // sideways drift per unit depth. Near-perpendicular rays fall back to a divisor of 1.
            Tgt += (dir / (Math.Abs(dot) > 1e-9 ? dot : 1) - f) * nd;
        }
        // This runs last because nd was computed from the old Dist. Yaw and pitch are unchanged,
        // so Frame stays the same.
        Dist -= nd;
    }
}

internal static class N3Math
{
    /// <summary>
    /// The entries are yaw and pitch pairs. "top" uses the pitch limit instead of π/2 so that Frame
    /// stays defined.
    /// </summary>
    public static readonly Dictionary<string, (double, double)> Views = new()
    {
        ["iso"] = (-0.85, 0.50), ["front"] = (-Math.PI / 2, 0), ["right"] = (0, 0),
        ["top"] = (-Math.PI / 2, 1.5607), ["left"] = (Math.PI, 0), ["back"] = (Math.PI / 2, 0)
    };

    /// <summary>Projekční + view matice modelu (float); hloubkový rozsah přes bbox scény i gridu.</summary>
    public static (float[] M, V3 Eye) Matrices(N3Scene scene, N3Cam cam, double w, double h)
    {
        V3 e = cam.Eye, f, r, u;
        (f, r, u) = cam.Frame;
        V3 lo = scene.Lo, hi = scene.Hi;
        float[] gp = scene.Grid;
        for (int i = 0; i + 2 < gp.Length; i += 3) { var gv = new V3(gp[i], gp[i + 1], gp[i + 2]); lo = V3.Min(lo, gv); hi = V3.Max(hi, gv); }
        // When the combined box of scene and grid is not finite, a fixed box is used so that near
        // and far stay finite.
        if (!double.IsFinite(lo.X)) { lo = new(-300, -300, 0); hi = new(300, 300, 300); }
        V3 c = (lo + hi) / 2;
        // rr is the radius of the bounding sphere plus 5%, at least 1. far reaches the back of
        // that sphere as seen from the eye.
        double rr = Math.Max(1, (hi - lo).Length / 2) * 1.05, d = (e - c).Length, far = d + rr;
        // In perspective, near is at least far/4000 and 0.05. For example, d=1000 and rr=2000 give
        // far=3000 and near=0.75. In ortho, near may be negative, which keeps geometry behind the
        // eye plane.
        double near = cam.Ortho ? d - rr : Math.Max(Math.Max(d - rr, far / 4000), 0.05);
        // The view matrix is row-major with the translation in the last row, for row vectors, and
        // the camera looks along -Z.
        double[] vw = { r.X, u.X, -f.X, 0, r.Y, u.Y, -f.Y, 0, r.Z, u.Z, -f.Z, 0, -V3.Dot(r, e), -V3.Dot(u, e), V3.Dot(f, e), 1 };
        double asp = w / Math.Max(1, h);
        double[] p;
        if (cam.Ortho)
        {
            double ho = cam.Dist * cam.Half, ww = ho * asp, dz = near - far;
            // Maps view depth -near..-far linearly to 0..1.
            p = new[] { 1 / ww, 0, 0, 0, 0, 1 / ho, 0, 0, 0, 0, 1 / dz, 0, 0, 0, near / dz, 1 };
        }
        else { double qy = 1 / cam.Half, qx = qy / asp, c2 = far / (near - far); p = new double[] { qx, 0, 0, 0, 0, qy, 0, 0, 0, 0, c2, -1, 0, 0, near * c2, 0 }; }
        var m = new float[16];
        // Computes m = view × projection in row-vector order, then rounds to float only at the
        // end.
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += p[k * 4 + j] * vw[i * 4 + k]; m[i * 4 + j] = (float)s; }
        return (m, e);
    }

    /// <summary>Raycast bez knihoven: AABB per součást + trojúhelníky, vrací id nejbližší.</summary>
    public static string? Pick(N3Scene scene, N3Cam cam, double x, double y, double w, double h)
    {
        (V3 o, V3 d) = cam.Ray(x, y, w, h);
        // Ortho draws geometry behind the eye plane too, so the ray starts behind the whole scene box.
        if (cam.Ortho && double.IsFinite(scene.Lo.X)) o -= d * ((o - (scene.Lo + scene.Hi) / 2).Length + (scene.Hi - scene.Lo).Length);
        string? bestId = null; double best = double.PositiveInfinity;
        float[] pos = scene.Pos; uint[] idx = scene.Idx;
        foreach (N3Part pt in scene.Parts)
        {
            // Passing best as the slab limit skips parts whose box lies beyond the nearest hit so
            // far.
            if (!pt.Drawn || !BoxHit(o, d, pt.Lo, pt.Hi, best)) continue;
            for (int t = pt.IStart; t + 2 < pt.IStart + pt.Ni; t += 3)
            {
                // Indices are local to the part, so VStart is added before multiplying by 3 to
                // reach xyz floats.
                int ia = (pt.VStart + (int)idx[t]) * 3, ib = (pt.VStart + (int)idx[t + 1]) * 3, ic = (pt.VStart + (int)idx[t + 2]) * 3;
                var hit = TriHit(o, d, pt.W(new(pos[ia], pos[ia + 1], pos[ia + 2])),
                                        pt.W(new(pos[ib], pos[ib + 1], pos[ib + 2])),
                                        pt.W(new(pos[ic], pos[ic + 1], pos[ic + 2])));
                // A strict comparison keeps the first part found when distances tie.
                if (hit is double ti && ti < best) { best = ti; bestId = pt.Id; }
            }
        }
        return bestId;
    }

    static bool BoxHit(V3 o, V3 d, V3 lo, V3 hi, double far)
    {
        // Starting at t0=0 rejects boxes entirely behind the ray origin.
        double t0 = 0, t1 = far;
        for (int a = 0; a < 3; a++)
        {
            // For a ray parallel to an axis, the origin must already lie within that slab.
            if (Math.Abs(d[a]) < 1e-12) { if (o[a] < lo[a] || o[a] > hi[a]) return false; continue; }
            double ta = (lo[a] - o[a]) / d[a], tb = (hi[a] - o[a]) / d[a];
            if (ta > tb) (ta, tb) = (tb, ta);
            t0 = Math.Max(t0, ta); t1 = Math.Min(t1, tb);
            if (t0 > t1) return false;
        }
        return true;
    }

    static double? TriHit(V3 o, V3 d, V3 a, V3 b, V3 c)
    {
        V3 e1 = b - a, e2 = c - a, p = V3.Cross(d, e2);
        double det = V3.Dot(e1, p);
        // Uses an absolute determinant, so triangles are hit from either side.
        if (Math.Abs(det) < 1e-12) return null;
        double inv = 1 / det;
        V3 s = o - a;
        double u = V3.Dot(s, p) * inv;
        if (u < 0 || u > 1) return null;
        V3 q = V3.Cross(s, e1);
        double v = V3.Dot(d, q) * inv;
        if (v < 0 || u + v > 1) return null;
        double t = V3.Dot(e2, q) * inv;
        // t is measured in units of d, and tiny or negative t is rejected so surfaces at the
        // origin are ignored.
        return t > 1e-6 ? t : null;
    }

    public static void Fit(N3Scene scene, ref N3Cam cam)
    {
        var fit = scene.FitBox();
        if (fit is not var (lo, hi)) { cam.Tgt = new(0, 0, 0); cam.Dist = 1500; return; }
        // Uses a 17.5° half angle regardless of cam.Fov. For example, r=150 gives 150/0.3007·1.05
        // ≈ 524.
        double r = Math.Max(150, (hi - lo).Length / 2);
        cam.Tgt = (lo + hi) / 2;
        cam.Dist = r / Math.Sin(17.5 * Math.PI / 180) * 1.05;
        // Zmax is only raised, never lowered, so the fitted camera can still zoom out five times.
        cam.Zmax = Math.Max(cam.Zmax, cam.Dist * 5);
    }

    public static bool View(N3Scene scene, ref N3Cam cam, string k)
    {
        // An unknown key returns false and leaves cam untouched.
        if (!Views.TryGetValue(k, out var y)) return false;
        (cam.Yaw, cam.Pitch) = y;
        Fit(scene, ref cam);
        return true;
    }

    public static N3Cam Drag(N3Cam from, bool pan, double dx, double dy, double h, double dpi)
    {
        N3Cam c = from;
        if (pan)
        {
            (_, V3 r, V3 u) = from.Frame;
            // Z-18: v ortho panuje 1:1 s kurzorem (šířka = dist·2·hf), v perspektivě v hloubce pivotu
            double perPx = from.Dist * from.Half * 2 / Math.Max(1, h);
            c.Tgt = from.Tgt + r * (-dx * perPx) + u * (dy * perPx);
        }
        else
        {
            // 200 DPI-scaled pixels equal one radian of rotation.
            c.Yaw = from.Yaw - dx / dpi / 200;
            c.Pitch = Math.Max(-1.55, Math.Min(1.5607, from.Pitch + dy / dpi / 200));
        }
        return c;
    }
}

internal sealed class N3Clip
{
    public bool On, Flip;
    public string Ax = "x";
    public double At;
    /// <summary>
    /// V holds the plane as normal xyz and offset, and it is all zero while the cut is off.
    /// </summary>
    public float[] V = new float[4];
    /// <summary>Rozsah pro slidery po osách x, y, z.</summary>
    public double[][] Range = { new double[] { -1000, 1000 }, new double[] { -1000, 1000 }, new double[] { -1000, 1000 } };

    public int K => Ax == "y" ? 1 : Ax == "z" ? 2 : 0;

    /// <summary>Rovina řezu (n, d) pro osu; flip otáčí znaménko normály i posunu.</summary>
    public static float[] Vec(string ax, double at, bool flip)
    {
        var v = new float[4];
        int k = ax == "y" ? 1 : ax == "z" ? 2 : 0;
        // For example, "z" at 50 with flip gives (0,0,-1,-50).
        v[k] = flip ? -1 : 1;
        v[3] = (float)((flip ? -1 : 1) * at);
        return v;
    }

    public static N3Clip From(JsonNode? o)
    {
        var c = new N3Clip();
        if (o is not JsonObject) return c;
        c.On = N3J.Bool(o["on"]) ?? false;
        c.Flip = N3J.Bool(o["flip"]) ?? false;
        var a = N3J.Str(o["ax"]);
        if (a == "x" || a == "y" || a == "z") c.Ax = a;
        c.At = N3J.Num(o["at"]) ?? 0;
        c.V = c.On ? Vec(c.Ax, c.At, c.Flip) : new float[4];
        // Each axis is replaced only by a valid numeric pair; the others keep ±1000.
        if (o["range"] is JsonArray ra)
            for (int k = 0; k < 3 && k < ra.Count; k++)
                if (ra[k] is JsonArray pr && pr.Count >= 2 && N3J.Num(pr[0]) is double lo && N3J.Num(pr[1]) is double hi)
                    c.Range[k] = new[] { lo, hi };
        return c;
    }

    /// <summary>Bod leží za rovinou řezu (je odříznut).</summary>
    public bool Cuts(V3 p) => On && V[0] * V[0] + V[1] * V[1] + V[2] * V[2] > 0.5 && V3.Dot(p, new(V[0], V[1], V[2])) > V[3];
}

/// <summary>
/// P is declared non-null but starts null, so it must be assigned before it is read.
/// </summary>
internal sealed class N3Hit { public N3Part P = null!; public int Tri; public V3 Pt, N; public double T; }
internal sealed class N3Meas { public string K = "pt", B = ""; public V3 P, N, C; public double W, Area; public List<V3[]> Tris = new(); }

/// <summary>Výsledek měření pro zobrazení.</summary>
internal sealed class N3MeasRes { public string Main = ""; public string[] Rows = Array.Empty<string>(); public V3[]? Line; public V3? At; }
internal sealed class N3Snap { public V3 P; public string K = ""; public List<V3[]>? Face; }
