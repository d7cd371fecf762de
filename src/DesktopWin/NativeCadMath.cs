/*
 * Converts between world and screen coordinates for a 2D CAD view, with the view centre at the
 * middle of a W×H screen and y pointing up in the world. ZoomAt and Extents build on these
 * conversions and on ClampS; the remaining helpers size grid steps and line widths, rank snaps and
 * measure angles and wheel zoom.
 */
using System;

namespace DesktopWin;

/// <summary>
/// Native-side CAD view math.
/// </summary>
public static class NativeCadMath
{
    // World → screen: screen = center + (world - view) * zoom, y flipped. Screen → world.
    public static double[] ToScreen(double x, double y, double vx, double vy, double s, double W, double H)
    {
        // With W=800, H=600, view (0,0) and s=2, world (10,5) maps to screen (420,290).
        return new[] { (x - vx) * s + W / 2.0, H / 2.0 - (y - vy) * s };
    }

    public static double[] ToWorld(double qx, double qy, double vx, double vy, double s, double W, double H)
    {
        // This undoes ToScreen: (420,290) with the same view gives back (10,5).
        return new[] { vx + (qx - W / 2.0) / s, vy - (qy - H / 2.0) / s };
    }

    public static double ClampS(double s) => Math.Max(0.002, Math.Min(800.0, s));

    /// <summary>
    /// The world point under the cursor stays fixed: the new view centre is found by solving
    /// ToScreen backwards at the clamped scale s2, and it is returned as {vx, vy, s2}.
    /// </summary>
    public static double[] ZoomAt(double f, double qx, double qy, double vx, double vy, double s, double W, double H)
    {
        double[] wXY = ToWorld(qx, qy, vx, vy, s, W, H);
        double s2 = ClampS(s * f);
        return new[] { wXY[0] - (qx - W / 2.0) / s2, wXY[1] + (qy - H / 2.0) / s2, s2 };
    }

    // When empty is 1, the extents are the sample default square (0..400 × 0..250).
    public static double[] Extents(double x0, double y0, double x1, double y1, int empty, double W, double H)
    {
        if (empty == 1)
        {
            x0 = 0.0; y0 = 0.0; x1 = 400.0; y1 = 250.0;
        }
        // Spans below 10 are raised to 10, so a single point still gets a finite zoom.
        double w = Math.Max(10.0, x1 - x0), g = Math.Max(10.0, y1 - y0);
        // With the 400×250 default on 800×600, the zoom is min(800/460, 600/300) ≈ 1.739, centred
        // at (200,125).
        return new[] { (x0 + x1) / 2.0, (y0 + y1) / 2.0, ClampS(Math.Min(W / (w * 1.15), H / (g * 1.2))) };
    }

    public static double LineWidth(double lw, int lwt, double cap)
    {
        // With lwt 1, a width of 0.5 gives 2.3, clamped to the range 1 to 6; any other lwt gives
        // 1.4.
        double raw = lwt == 1 ? Math.Max(1.0, Math.Min(6.0, lw * 4.6)) : 1.4;
        if (cap > 0.0) raw = Math.Min(raw, cap);
        return raw;
    }

    /// <summary>Grid step for a zoom factor (~14px target, 1/2/5 per decade).</summary>
    public static double GridStep(double s)
    {
        // For s=1, 14/s=14 rounds up to the decade 100; step 10 spans 10 px, but 20 spans 20 ≥ 14,
        // so the result is 20.
        double mag = Math.Pow(10.0, Math.Ceiling(Math.Log10(14.0 / s)));
        if (mag / 10.0 * 1 * s >= 14) return mag / 10.0 * 1;
        if (mag / 10.0 * 2 * s >= 14) return mag / 10.0 * 2;
        if (mag / 10.0 * 5 * s >= 14) return mag / 10.0 * 5;
        return mag;
    }

    /// <summary>Snap score: kind 0 is scored by distance alone, kind 1 carries the largest bias,
    /// every other kind the middle one. Lower score wins.</summary>
    public static double SnapScore(int kind, double tol, double d)
    {
        int bias = kind == 0 ? 0 : (kind == 1 ? 2 : 1);
        // With tol 8 and d 3, kind 0 scores 3, kind 1 scores 7 and other kinds score 5.
        return bias * tol * 0.25 + d;
    }

    /// <summary>Angle in degrees: atan2 of the deltas, folded into 0..360.</summary>
    public static double Angle(double dx, double dy)
    {
        double a = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        // With dx 0 and dy −1, atan2 gives −90, which folds to 270.
        if (a < 0.0) a += 360.0;
        return a;
    }

    /// <summary>Wheel zoom factor: 1.2^clamp(delta/120, ±5).</summary>
    public static double WheelFactor(double delta)
    {
        // A delta of 120 gives 1.2 and −120 gives 1/1.2; a delta of 1200 is capped at 1.2^5 ≈
        // 2.49.
        return Math.Pow(1.2, Math.Max(-5.0, Math.Min(5.0, delta / 120.0)));
    }
}
