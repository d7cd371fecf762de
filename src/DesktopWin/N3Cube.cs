/*
 * Drives the orientation cube. Geo builds the view axes from yaw and pitch and projects the cube's
 * six faces and eight corners into a fixed box centred at (60, 62) at 30 px per unit, recording
 * each one's depth along the view direction. Hit uses those depths to ignore hidden elements and
 * prefers a visible corner within 9 px over the frontmost face that contains the pointer. Look
 * turns a hit into a goal yaw and pitch, and Step eases from a start pose toward it. Drag moves
 * the pose directly by mouse deltas, within the same pitch limit Look uses.
 */
using System.Collections.Generic;
using System.Linq;

namespace DesktopWin;

/// <summary>
/// View cube: the view basis, the six faces and eight corners projected into a 2D box at scale 30,
/// picking by point-in-polygon, snapping, easing and dragging of yaw/pitch.
/// </summary>
internal static class N3Cube
{
    /// <summary>
    /// Projected face: N and L come from Faces, D is its depth along the view direction, Pts holds
    /// its four screen corners in loop order and C is its projected centre.
    /// </summary>
    public sealed class Face { public V3 N; public string L; public double D; public (double X, double Y)[] Pts; public (double X, double Y) C; }
    /// <summary>
    /// Projected corner: V is the cube vertex, S its screen point and D its depth.
    /// </summary>
    public sealed class Corner { public V3 V; public (double X, double Y) S; public double D; }
    /// <summary>
    /// A cube hit holds either a face label with its normal or a corner vector C.
    /// </summary>
    public sealed class HitT { public string F; public V3 N; public V3? C; }

    /// JS <c>n3_basis</c>: the orthonormal view axes for yaw/pitch. The first value is <c>f</c> (view
    /// direction), then <c>r</c> (right), then the screen-up, in that order.
    public static (V3 f, V3 r, V3 view) Basis(double yaw, double pitch)
    {
        // Spherical direction: yaw turns around Z from +X and pitch lifts toward +Z, so yaw 0 and
        // pitch 0 give (1,0,0).
        var f = new V3(System.Math.Cos(pitch) * System.Math.Cos(yaw), System.Math.Cos(pitch) * System.Math.Sin(yaw), System.Math.Sin(pitch));
        // up is horizontal, perpendicular to both Z and f; looking straight up or down makes it
        // zero, hence the fallback.
        var rt = f * -1; var up = V3.Cross(rt, new V3(0, 0, 1));
        if (up.Length < 1e-6) up = new V3(1, 0, 0);
        up = up.Norm(); var view = V3.Cross(up, rt);
        // The middle value returned is this horizontal vector: at yaw 0 and pitch 0 it is (0,1,0),
        // and the third value is (0,0,1).
        return (f, up, view);
    }

    /// <summary>
    /// Unit normals with their labels; FRONT is -Y and TOP is +Z.
    /// </summary>
    public static readonly (V3 n, string l)[] Faces =
    {
        (new V3(0, -1, 0), "FRONT"), (new V3(0, 1, 0), "BACK"), (new V3(1, 0, 0), "RIGHT"),
        (new V3(-1, 0, 0), "LEFT"), (new V3(0, 0, 1), "TOP"), (new V3(0, 0, -1), "BOTTOM")
    };

    /// <summary>JS <c>n3_geo</c>: the two output lists are the six faces and the eight corners (the
    /// basis is returned as a trailing tuple element).</summary>
    public static (List<Face> faces, List<Corner> corners, (V3, V3, V3)) Geo(double yaw, double pitch)
    {
        // P maps a cube point into the 2D box: the second basis axis goes right and the third goes
        // up, with y flipped, around the centre (60,62) at 30 px per unit.
        var B = Basis(yaw, pitch); // .f/.r/.view
        (double, double) P(V3 t) => (60 + V3.Dot(t, B.r) * 30, 62 - V3.Dot(t, B.view) * 30);
        var fs = new List<Face>();
        foreach (var (n, l) in Faces)
        {
            // ax is the face's own axis and o holds the other two in ascending order; the four
            // corner points run over o.
            int ax = n.X != 0 ? 0 : (n.Y != 0 ? 1 : 2); int[] o = new[] { 0, 1, 2 }.Where(i => i != ax).ToArray();
            V3 c(double a, double b) { double[] q = { 0, 0, 0 }; q[ax] = n[ax]; q[o[0]] = a; q[o[1]] = b; return new V3(q[0], q[1], q[2]); }
            // Corners go (-1,-1), (1,-1), (1,1), (-1,1), so Pts forms a closed loop for the
            // point-in-polygon test; D above 0.02 marks the faces Hit treats as visible.
            fs.Add(new Face { N = n, L = l, D = V3.Dot(n, B.f), Pts = new[] { P(c(-1, -1)), P(c(1, -1)), P(c(1, 1)), P(c(-1, 1)) }, C = P(n) });
        }
        var cs = new List<Corner>();
        foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
        {
            // Corner depths can reach √3, since every cube vertex has length √3.
            var v = new V3(x, y, z); cs.Add(new Corner { V = v, S = P(v), D = V3.Dot(v, B.f) });
        }
        return (fs, cs, B);
    }

    /// <summary>JS <c>n3_showCube</c>'s <c>hit</c>: a visible corner near the pointer wins, else the
    /// frontmost visible face under it, else <c>null</c>.</summary>
    public static HitT Hit(double yaw, double pitch, double px, double py)
    {
        var (fs, cs, _) = Geo(yaw, pitch);
        // A corner is pickable only with depth above 0.3 and within 9 px; the first in x, y, z
        // loop order wins, not the closest.
        var corner = cs.Where(q => q.D > 0.3).FirstOrDefault(q => System.Math.Sqrt(System.Math.Pow(q.S.Item1 - px, 2) + System.Math.Pow(q.S.Item2 - py, 2)) < 9);
        if (corner != null) return new HitT { C = corner.V };
        // Faces with depth above 0.02 are tried frontmost first, and the first one containing the
        // pointer wins.
        var face = fs.Where(q => q.D > 0.02).OrderByDescending(q => q.D).FirstOrDefault(q => Pip((px, py), q.Pts));
        if (face != null) return new HitT { F = face.L, N = face.N };
        return null;
    }

    /// <summary>
    /// JS <c>n3_showCube</c>'s <c>look(hit)</c>: the yaw/pitch the view snaps to for a picked corner
    /// (its own vector) or face (its normal); <c>null</c> for no hit.
    /// </summary>
    public static (double Yaw, double Pitch)? Look(HitT h)
    {
        if (h == null) return null;
        // A corner's pitch divides by √3, its length: (1,1,1) gives yaw π/4 and pitch about
        // 35.26°.
        if (h.C is V3 c) return (System.Math.Atan2(c.Y, c.X), System.Math.Asin(c.Z / System.Math.Sqrt(3)));
        // Top and bottom use yaw -π/2 and pitch ±1.5607, just short of π/2, so Basis never reaches
        // its pole fallback.
        var n = h.N; if (n.Z != 0) return (-System.Math.PI / 2, n.Z > 0 ? 1.5607 : -1.5607);
        // Side faces stay level: RIGHT (1,0,0) gives yaw 0 and FRONT (0,-1,0) gives -π/2.
        return (System.Math.Atan2(n.Y, n.X), 0);
    }

    /// <summary>
    /// One easing step of the view's yaw/pitch flying to a goal: <c>t</c> is the elapsed fraction of
    /// the animation (clamped to 0..1), eased in-out quadratically: <c>t&lt;.5?2*t*t:1-(-2*t+2)^2/2</c>.
    /// </summary>
    public static (double yaw, double pitch) Step(double y0, double p0, double yaw, double pitch, double t)
    {
        t = System.Math.Max(0, System.Math.Min(1, t));
        // Eased fraction: t 0.25 gives 0.125 and t 0.75 gives 0.875.
        double e = t < .5 ? 2 * t * t : 1 - System.Math.Pow(-2 * t + 2, 2) / 2;
        // dy is the yaw difference wrapped to -π..π, so yaw takes the short way round: from 350°
        // to 10° it moves +20°. Pitch is interpolated in a straight line.
        double dy = System.Math.Atan2(System.Math.Sin(yaw - y0), System.Math.Cos(yaw - y0));
        return (y0 + dy * e, p0 + (pitch - p0) * e);
    }

    /// <summary>
    /// JS <c>n3_showCube</c>'s drag handler: applies the mouse deltas to yaw/pitch, with pitch clamped.
    /// </summary>
    public static (double Yaw, double Pitch) Drag(double yaw0, double pitch0, double dx, double dy) =>
        (yaw0 - dx * .012, System.Math.Max(-1.5607, System.Math.Min(1.5607, pitch0 + dy * .012)));

    /// <summary>Ray-casting point-in-polygon test for one projected face.</summary>
    internal static bool Pip((double, double) p, (double, double)[] poly)
    {
        bool i = false;
        for (int e = 0, j = poly.Length - 1; e < poly.Length; j = e++)
        {
            var a = poly[e]; var b = poly[j];
            // An edge counts only when it straddles the pointer's y, which also keeps the edge's y
            // span non-zero in the division; each crossing to the right of the pointer flips the
            // inside flag.
            if ((a.Item2 > p.Item2) != (b.Item2 > p.Item2) && p.Item1 < (b.Item1 - a.Item1) * (p.Item2 - a.Item2) / (b.Item2 - a.Item2) + a.Item1) i = !i;
        }
        return i;
    }
}
