/*
 * Holds one nested sheet, its parts, offcut rectangles and cut hints, with point hit tests.
 * NNSheet keeps parts in drawing order and HitPart searches from the end, so the topmost part
 * wins. NNPart.Hit first rejects points outside X0..Y1 with 0.01 of slack, then does an even-odd
 * ray cast over Loops, comparing the given point with both exactly as passed, with no X/Y offset
 * or Rot applied.
 */
namespace DesktopWin;

/// <summary>One detail on a sheet, with enough of its drawing to redraw it.</summary>
public sealed class NNPart
{
    public int Qty, K = 0;
    public double Rot = 0, W = 0, L = 0, Bw = 0, Bl = 0;
    public bool Mir, Me;
    public string Mark = "", Id = "";
    public double X, Y;            // placed box, sheet axes
    public double[]? Box;           // truth: x0,y0,x1,y1 — may differ a hair from X/Y,W/L
    public bool R, Lock;
    public bool HasBox => Box != null;
    /// <summary>even-odd ray cast</summary>
    public bool Hit(double x, double y)
    {
        // A NaN X0 means no drawing bounds have been set, so the part is never hit.
        if (double.IsNaN(X0) || x < X0 - .01 || x > X1 + .01 || y < Y0 - .01 || y > Y1 + .01) return false;
        bool inside = false;
        foreach (var lp in Loops)
        {
            // Each loop is a flat array of x,y pairs, so n is its point count; j trails i so the
            // closing edge is included.
            int n = lp.Length / 2;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = lp[2 * i], yi = lp[2 * i + 1], xj = lp[2 * j], yj = lp[2 * j + 1];
                // Toggles when the edge crosses the horizontal line through y to the right of x.
                // The count runs over all loops together, so a point inside a hole crosses both
                // the outer loop and the hole and ends outside.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
        }
        return inside;
    }
    /// <summary>Closed loops in the part's own coordinates; Y is up here and flips when drawn.</summary>
    public readonly List<double[]> Loops = new();
    /// <summary>Open curves as drawn (bulge already resolved, labels dropped), same coordinates.</summary>
    public readonly List<double[]> Strokes = new();
    /// <summary>Bounding box of the part's own drawing — nothing outside it is worth a backing fill.</summary>
    public double X0 = double.NaN, Y0, X1, Y1;
}

public sealed class NNSheet
{
    public int Index, Of = 1, N = 1, GUtil;
    public double W = 1000, L = 1000, Thk, Util;
    public int Si;
    public string Mat = "", Grade = "", Label = "", Gk = "";
    public bool Last, Hand;
    public readonly List<NNPart> Parts = new();
    public string RemText = "", RemRack = "";      // this board's consumed-offcut line and its rack
    /// <summary>Offcut rectangles on this board.</summary>
    public readonly List<double[]> RemRects = new();       // x0,y0,x1,y1 in board space
    /// <summary>
    /// True as soon as any of the five cut hint lists holds an entry.
    /// </summary>
    public bool HasCut => Leads.Count + Common.Count + Travels.Count + Joints.Count + Orders.Count > 0;
    /// <summary>topmost part under a point in sheet space, -1 if none</summary>
    public int HitPart(double x, double y)
    {
        // Searches from the last part so the one drawn on top is returned first.
        for (int i = Parts.Count - 1; i >= 0; i--) if (Parts[i].Hit(x, y)) return i;
        return -1;
    }


    // Cut hints, already in this board's space — nothing here replots
    public readonly List<double[]> Leads = new(),      // x0,y0,x1,y1 cut-in strokes
                                   Common = new(),     // line shared with the part beside
                                   Travels = new();    // x0,y0,x1,y1 travel move
    // the old drawing's extras, resolved per board so they hold still under the pointer
    public readonly List<double[]> Joints = new(),     // x..y..r..n  a small round or square tie
                                   Orders = new();     // x..y..n ok  a cut-order dot, 1-based
}
