/*
 * Converts between sheet coordinates, with Y up, and screen pixels, with Y down, for a view
 * centred on vx,vy at s pixels per unit. Zoom, fit and wheel helpers return the new view as a
 * vx,vy,s array, and Free and Dragged test a dragged part's box against the sheet edges and the
 * other boxes.
 */
namespace DesktopWin;

/// <summary>The drawing math for sheets, parts and remnants, without Graphics so every number can be tested.</summary>
public static class NativeNestMath
{
    /// <summary>
    /// With x=110, vx=100, s=2 and W=800, screen x is 10*2+400=420; with y=50, vy=0 and H=600,
    /// screen y is 300-100=200.
    /// </summary>
    public static double[] ToScreen(double x, double y, double vx, double vy, double s, double W, double H)
        => new[] { (x - vx) * s + W / 2, H / 2 - (y - vy) * s };
    public static double[] ToWorld(double qx, double qy, double vx, double vy, double s, double W, double H)
        => new[] { vx + (qx - W / 2) / s, vy - (qy - H / 2) / s };
    /// <summary>
    /// Keeps the scale between 0.001 and 200 pixels per unit.
    /// </summary>
    public static double ClampS(double s) => Math.Max(0.001, Math.Min(200, s));
    /// <summary>Zoom toward the pointer. Returns vx,vy,s.</summary>
    public static double[] ZoomAt(double f, double qx, double qy, double vx, double vy, double s, double W, double H)
    {
        // The sheet point under the pointer is found first, and the new centre is solved so that
        // point stays under the pointer at the new scale.
        var w = ToWorld(qx, qy, vx, vy, s, W, H);
        double ns = ClampS(s * f);
        return new[] { w[0] - (qx - W / 2) / ns, w[1] + (qy - H / 2) / ns, ns };
    }
    /// <summary>
    /// Centres the sheet and picks the smaller of the two scales, leaving 8% slack across and 12%
    /// down.
    /// </summary>
    public static double[] Fit(double sw, double sl, double W, double H)
        => new[] { sw / 2, sl / 2, Math.Max(0.001, Math.Min(W / (sw * 1.08), H / (sl * 1.12))) };
    /// <summary>One wheel notch is 120; ten is ten times too much.</summary>
    public static double WheelFactor(double delta) => Math.Pow(1.2, Math.Max(-5, Math.Min(5, delta / 120)));
    /// <summary>Is a part's box inside the sheet and clear of every other box?</summary>
    public static bool Free(double sw, double sl, double margin, double gap, List<double[]> boxes, int idx,
                            double b0, double b1, double b2, double b3)
    {
        // The box must stay at least margin inside every sheet edge, with 0.01 of slack.
        if (b0 < margin - .01 || b1 < margin - .01 || b2 > sw - margin + .01 || b3 > sl - margin + .01) return false;
        for (int j = 0; j < boxes.Count; j++)
        {
            if (j == idx) continue; var q = boxes[j]; if (q == null) continue;
            // Another box is clear when gap fits between them on any side; touching within 0.01
            // counts as clear. The part's own index and null entries are skipped.
            if (b2 + gap <= q[0] + .01 || q[2] + gap <= b0 + .01 || b3 + gap <= q[1] + .01 || q[3] + gap <= b1 + .01) continue;
            return false;
        }
        return true;
    }
    /// <summary>A detail drawn from the origin, dropped at the cursor.</summary>
    public static double[] Dragged(double[] box, double x, double y, double dx, double dy)
        => new[] { box[0] + dx, box[1] + dy, box[2] + dx, box[3] + dy, x + dx, y + dy };
}
