/*
 * Turns markup geometry into editor behaviour: snapping, angle and box locks, corner and side
 * edits, three-point arcs, hit tests and quantity labels. Snapping runs in stages: SnapMeta sizes
 * a grid from flat segment quads, SnapTable buckets each segment into the cells it crosses,
 * SnapNear gathers segments near the cursor nearest cell first, and SnapAt picks the winning point
 * from that subset. The caller owns the seen array and generation counter that SnapNear reads and
 * stamps on every probe. Measurement helpers scale page coordinates by cal, which Multiply treats
 * as millimetres per page unit, then divide by 1000 or 1000000 to report metres and square metres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DesktopWin
{
    // Pure domain logic for the PDF markup editor — snap search, lock
    // geometry, quantity totals, arc maths, hit testing.  No Win32 here, so
    // every piece is testable from the command line.
    public static class NativePdfEdit
    {
        // ===== ES5 number semantics driven from String =====

        // JS Math.round: floor(x + 0.5) (13.5 → 14, -2.5 → -2).
        public static double JsRound(double x)
        {
            // Floor first, then step up when the fractional part reaches one half, so halves
            // always go toward positive infinity; for -2.5 floor gives -3 and the 0.5 fraction
            // lifts it to -2, unlike Math.Round's default round-half-to-even.
            double fl = Math.Floor(x);

            if (x - fl >= 0.5)
            {
                fl += 1;
            }

            return fl;
        }

        // JS !isNaN: false for NaN only
        public static bool Ok(double v)
        {
            // Infinities count as valid, so callers that need finite values add their own range
            // checks, as SnapMeta does with its 1e7 bound.
            return !double.IsNaN(v);
        }

        // ECMAScript % result sign == dividend sign
        public static double Rem(double x, double y)
        {
            // C#'s % already keeps the dividend's sign (-7 % 3 is -1), so no adjustment is needed;
            // Norm2Pi relies on this.
            return x % y;
        }

        // ===== Spatial snap index =====

        // Uniform grid over the snap geometry's extent → a hover probe walks
        // the cells within tol of the cursor and their entries.  Entries are
        // flat x1,y1,x2,y2 quads.

        // Stable ascending index order (== JS sort(cmp).map(p => p.i)).  The
        // stable bottom-up merge guarantees it explicitly, so ties keep their
        // insertion order.
        public static int[] Order(double[] keys)
        {
            // Sorts a permutation of indices rather than the keys themselves, so keys is never
            // reordered and callers map ranks back to their own parallel lists.
            int n = keys.Length;
            int[] perm = new int[n];
            int[] dst = new int[n];

            for (int k = 0; k < n; k++)
            {
                perm[k] = k;
            }

            // Run widths go 1, 2, 4, … so one sorted run covers everything after about log2 n
            // passes; n of 0 or 1 skips the loop and returns the identity.
            for (int width = 1; width < n; width *= 2)
            {
                int s = 0;

                while (s < n)
                {
                    int mid = Math.Min(s + width, n);
                    int e = Math.Min(s + 2 * width, n);
                    int a = s;
                    int b = mid;

                    for (int k = s; k < e; k++)
                    {
                        // Taking from the left run when keys are equal (<=) makes the sort stable:
                        // keys {2, 1, 2} give 1, 0, 2, with index 0 ahead of index 2.
                        if (a < mid && (b >= e || keys[perm[a]] <= keys[perm[b]]))
                        {
                            dst[k] = perm[a];
                            a++;
                        }
                        else
                        {
                            dst[k] = perm[b];
                            b++;
                        }
                    }

                    s = s + 2 * width;
                }

                // The buffers swap instead of copying back; the buffer just written ends up in
                // perm, which is why perm is returned.
                int[] tmp = perm;
                perm = dst;
                dst = tmp;
            }

            return perm;
        }

        // Cell size + grid dims + extent (one cell, zero extent and zero
        // entries when there is no geometry).
        public static double[] SnapMeta(double[] f, double cell)
        {
            // n counts every complete quad, valid or not, so entry numbers stay aligned with
            // positions in f; only valid quads widen the extent.
            double n = Math.Floor(f.Length / 4.0);
            double minx = double.PositiveInfinity;
            double maxx = double.NegativeInfinity;
            double miny = double.PositiveInfinity;
            double maxy = double.NegativeInfinity;

            for (int i = 0; i + 3 < f.Length; i += 4)
            {
                double ax = f[i];
                double ay = f[i + 1];
                double bx = f[i + 2];
                double by = f[i + 3];

                // Quads with NaN or a coordinate beyond ±1e7 keep their entry number but do not
                // stretch the grid.
                if (Ok(ax) && Ok(ay) && Ok(bx) && Ok(by)
                    && !(Math.Abs(ax) > 1e7) && !(Math.Abs(ay) > 1e7)
                    && !(Math.Abs(bx) > 1e7) && !(Math.Abs(by) > 1e7))
                {
                    if (ax < minx)
                    {
                        minx = ax;
                    }

                    if (bx < minx)
                    {
                        minx = bx;
                    }

                    if (ax > maxx)
                    {
                        maxx = ax;
                    }

                    if (bx > maxx)
                    {
                        maxx = bx;
                    }

                    if (ay < miny)
                    {
                        miny = ay;
                    }

                    if (by < miny)
                    {
                        miny = by;
                    }

                    if (ay > maxy)
                    {
                        maxy = ay;
                    }

                    if (by > maxy)
                    {
                        maxy = by;
                    }
                }
            }

            // Also catches the case where every quad was rejected and maxx is still negative
            // infinity; the fallback is a 1 × 1 grid with n 0, which SnapNear treats as empty.
            if (n == 0 || !(maxx >= minx))
            {
                return new double[] { cell, 1, 1, 0, 0, 0 };
            }

            // Grid counts are floor(extent / c) + 1, so an extent of 100 × 50 with cell 10 gives
            // 11 × 6 cells, and a zero-width extent still gets one column.
            double c = cell;

            // Pathological extents: double the cell within a 4M-cell cap.
            // Correctness never depends on the cell size.
            while (((maxx - minx) / c + 1) * ((maxy - miny) / c + 1) > 4000000)
            {
                // Example: a 1000000 × 1000000 extent with cell 10 needs about 1e10 cells; six
                // doublings reach 640, giving about 1563.5² ≈ 2.4 million, under the cap.
                c *= 2;
            }

            // cell, nx, ny, minx, miny, n
            return new double[]
            {
                c,
                Math.Floor((maxx - minx) / c) + 1,
                Math.Floor((maxy - miny) / c) + 1,
                minx,
                miny,
                n,
            };
        }

        // Cell column/row of a coordinate, clamped to 0..nx-1 (0..ny-1).
        public static int SnapCx(double[] meta, double v)
        {
            // meta holds cell, nx, ny, minx, miny, n. Coordinates outside the extent clamp to the
            // first or last column, so even out-of-range quads map to a real cell. Cell ids
            // everywhere are cx * ny + cy.
            return (int)Math.Max(0, Math.Min(meta[1] - 1, Math.Floor((v - meta[3]) / meta[0])));
        }

        public static int SnapCy(double[] meta, double v)
        {
            return (int)Math.Max(0, Math.Min(meta[2] - 1, Math.Floor((v - meta[4]) / meta[0])));
        }

        // Cells overlapping entry i's AABB; long segments (aabb over 4 cells)
        // densified so every cell the SEGMENT crosses holds it, with adjacent
        // duplicates dropped.
        public static int[] SnapCellsOf(double[] f, double[] meta, int i)
        {
            // Entry i occupies f[4i] to f[4i + 3]; i must be below meta[5].
            int o = i * 4;
            double ax = f[o];
            double ay = f[o + 1];
            double bx = f[o + 2];
            double by = f[o + 3];
            int ny = (int)meta[2];
            List<int> cells = new List<int>();

            // A quad with any NaN coordinate is placed in no cell, so SnapNear can never return
            // it.
            if (!(Ok(ax) && Ok(ay) && Ok(bx) && Ok(by)))
            {
                return cells.ToArray();
            }

            int c0 = SnapCx(meta, Math.Min(ax, bx));
            int c1 = SnapCx(meta, Math.Max(ax, bx));
            int r0 = SnapCy(meta, Math.Min(ay, by));
            int r1 = SnapCy(meta, Math.Max(ay, by));

            // Short segments take every cell of their bounding box; at most four cells are added,
            // even if the segment misses some of them.
            if ((c1 - c0 + 1) * (r1 - r0 + 1) <= 4)
            {
                for (int cx = c0; cx <= c1; cx++)
                {
                    for (int cy = r0; cy <= r1; cy++)
                    {
                        cells.Add(cx * ny + cy);
                    }
                }

                return cells.ToArray();
            }

            // Longer segments are sampled at half-cell spacing so no crossed cell is skipped: a
            // Hyp of 100 with cell 10 gives steps = ceil(100 / 5) = 20, and st runs 0 to 20
            // inclusive, so both endpoints are sampled.
            double steps = Math.Ceiling(NativePdfMeasure.Hyp(bx - ax, by - ay) / (meta[0] / 2.0));
            int lastC = -1;

            for (int st = 0; st <= steps; st++)
            {
                int c = SnapCx(meta, ax + ((bx - ax) * st) / steps) * ny + SnapCy(meta, ay + ((by - ay) * st) / steps);

                // Consecutive samples often fall in the same cell; comparing with the previous id
                // removes those repeats without a set.
                if (c != lastC)
                {
                    cells.Add(c);
                    lastC = c;
                }
            }

            return cells.ToArray();
        }

        // Bucketed CSR: starts[nx*ny+1] + ent[].  Per-cell lists are in
        // ascending entry order.
        public static int[][] SnapTable(double[] f, double[] meta)
        {
            // Two-pass counting fill: count entries per cell, prefix-sum into offsets, then place
            // entries. SnapCellsOf runs twice per entry and must give the same cells both times.
            int cells = (int)meta[1] * (int)meta[2];
            int n = (int)meta[5];
            int[] start = new int[cells + 1];

            for (int i = 0; i < n; i++)
            {
                int[] cs = SnapCellsOf(f, meta, i);

                for (int k = 0; k < cs.Length; k++)
                {
                    // Counts go into start[c + 1] so that after the prefix sum start[c] is the
                    // first slot of cell c and start[c + 1] its end; counts 2, 0, 3 become 0, 2,
                    // 2, 5.
                    start[cs[k] + 1]++;
                }
            }

            for (int c = 0; c < cells; c++)
            {
                start[c + 1] += start[c];
            }

            int[] ent = new int[start[cells]];
            // pos is the next free slot per cell; entries are placed with i ascending, so each
            // cell's slice of ent is sorted by entry number.
            int[] pos = new int[cells];

            for (int c = 0; c < cells; c++)
            {
                pos[c] = start[c];
            }

            for (int i = 0; i < n; i++)
            {
                int[] cs = SnapCellsOf(f, meta, i);

                for (int k = 0; k < cs.Length; k++)
                {
                    ent[pos[cs[k]]] = i;
                    pos[cs[k]]++;
                }
            }

            return new int[][] { start, ent };
        }

        // Cap-bounded best-first expansion around the hover point.  Returns
        // flat x1,y1,x2,y2 quads.
        public static double[] SnapNear(double[] f, double[] meta, int[] start, int[] ent, int[] seen, int gen, double px, double py, double tol, int cap)
        {
            // seen needs at least meta[5] slots, and entries already stamped with gen are skipped,
            // so the caller must pass a gen not yet stored for this probe instead of clearing the
            // array.
            double cell = meta[0];
            int nx = (int)meta[1];
            int ny = (int)meta[2];
            double minx = meta[3];
            double miny = meta[4];
            List<double> out0 = new List<double>();

            if (meta[5] == 0)
            {
                return out0.ToArray();
            }

            // The window of cells covers px ± tol and py ± tol, clamped to the grid; a cursor
            // farther than tol outside the grid inverts the window and nothing is returned.
            int x0 = (int)Math.Max(0, Math.Floor((px - tol - minx) / cell));
            int x1 = (int)Math.Min(nx - 1, Math.Floor((px + tol - minx) / cell));
            int y0 = (int)Math.Max(0, Math.Floor((py - tol - miny) / cell));
            int y1 = (int)Math.Min(ny - 1, Math.Floor((py + tol - miny) / cell));

            if (x0 > x1 || y0 > y1)
            {
                return out0.ToArray();
            }

            // The cursor's own cell is left unclamped, so distance ranks stay true even when the
            // cursor lies outside the grid.
            double cx0 = Math.Floor((px - minx) / cell);
            double cy0 = Math.Floor((py - miny) / cell);
            List<double> keys = new List<double>();
            List<int> cs = new List<int>();

            for (int cx = x0; cx <= x1; cx++)
            {
                for (int cy = y0; cy <= y1; cy++)
                {
                    // Squared cell distance from the cursor's cell orders the visit nearest first,
                    // and Order's stability keeps equal-distance cells in column-major scan order.
                    keys.Add((cx - cx0) * (cx - cx0) + (cy - cy0) * (cy - cy0));
                    cs.Add(cx * ny + cy);
                }
            }

            int[] perm = Order(keys.ToArray());
            int cnt = 0;

            for (int pi = 0; pi < perm.Length; pi++)
            {
                int cidx = cs[perm[pi]];

                for (int k = start[cidx]; k < start[cidx + 1]; k++)
                {
                    int ei = ent[k];

                    // A long segment appears in many cells; the generation stamp emits each entry
                    // only once per probe.
                    if (seen[ei] != gen)
                    {
                        seen[ei] = gen;
                        int o = ei * 4;
                        out0.Add(f[o]);
                        out0.Add(f[o + 1]);
                        out0.Add(f[o + 2]);
                        out0.Add(f[o + 3]);
                        cnt++;
                    }
                }

                // Stop after the cell that reaches the cap.
                if (cnt >= cap)
                {
                    // The cap is checked only between cells, so the output can exceed cap by the
                    // rest of the last cell's list; a cap of 0 or less still reads the nearest
                    // cell.
                    break;
                }
            }

            return out0.ToArray();
        }

        // S: the snap set as flat x1,y1,x2,y2 quads.  kind 0 end / 1
        // intersection / 2 mid / 3 nearest-edge; empty = nothing within tol.
        public static double[] SnapAt(double[] S, double px, double py, double tol)
        {
            // Each candidate is scored by the squared distance from the cursor to its nearest
            // point, found by projecting onto the segment and clamping the parameter to 0..1.
            int n = (int)Math.Floor(S.Length / 4.0);
            double t2 = tol * tol;
            List<double> d2 = new List<double>();
            List<int> segs = new List<int>();
            List<double> fp = new List<double>();

            for (int i = 0; i < n; i++)
            {
                int o = i * 4;
                double dx = S[o + 2] - S[o];
                double dy = S[o + 3] - S[o + 1];
                double l = dx * dx + dy * dy;

                if (l == 0 || !Ok(l))
                {
                    // A zero length is replaced by a tiny divisor; the numerator is then 0, so tt
                    // is 0 and a point-like segment is measured from its start.
                    l = 0.000000000001;
                }

                double tt = Math.Max(0, Math.Min(1, ((px - S[o]) * dx + (py - S[o + 1]) * dy) / l));
                double ex = S[o] + dx * tt;
                double ey = S[o + 1] + dy * tt;
                double ddx = ex - px;
                double ddy = ey - py;
                double d = ddx * ddx + ddy * ddy;

                // Only segments whose nearest point lies within tol survive; fp stores that
                // nearest point, two values per survivor, for the last-resort edge snap.
                if (d <= t2)
                {
                    d2.Add(d);
                    segs.Add(o);
                    fp.Add(ex);
                    fp.Add(ey);
                }
            }

            if (d2.Count == 0)
            {
                return new double[0];
            }

            int[] order = Order(d2.ToArray());
            // Only the 80 nearest survivors are examined, which bounds the pairwise intersection
            // pass to at most 80·79/2 = 3160 pairs.
            int cnt = Math.Min(80, order.Length);
            double[] bestV = new double[0];

            for (int rk = 0; rk < cnt; rk++)
            {
                int s = segs[order[rk]];
                // Endpoints take priority: any endpoint within tol returns kind 0, even if an
                // intersection or midpoint is closer.
                bestV = SnapTake(bestV, S[s], S[s + 1], 0, px, py, t2);
                bestV = SnapTake(bestV, S[s + 2], S[s + 3], 0, px, py, t2);
            }

            if (bestV.Length != 0)
            {
                return bestV;
            }

            for (int ra = 0; ra < cnt; ra++)
            {
                for (int rb = ra + 1; rb < cnt; rb++)
                {
                    int a = segs[order[ra]];
                    int b = segs[order[rb]];
                    double x1 = S[a];
                    double y1 = S[a + 1];
                    double x2 = S[a + 2];
                    double y2 = S[a + 3];
                    double x3 = S[b];
                    double y3 = S[b + 1];
                    double x4 = S[b + 2];
                    double y4 = S[b + 3];
                    // den is the cross determinant of the two direction vectors; near zero means
                    // parallel or collinear segments, which have no single crossing and are
                    // skipped.
                    double den = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);

                    if (Math.Abs(den) < 0.000000001)
                    {
                        continue;
                    }

                    double ta = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / den;
                    double tb = -((x1 - x2) * (y1 - y3) - (y1 - y2) * (x1 - x3)) / den;

                    // ta and tb are the crossing positions along each segment; the 1e-6 slack
                    // keeps crossings exactly at an end, such as a T-junction where one segment
                    // stops on the other, despite rounding.
                    if (ta < -0.000001 || ta > 1.000001 || tb < -0.000001 || tb > 1.000001)
                    {
                        continue;
                    }

                    bestV = SnapTake(bestV, x1 + ta * (x2 - x1), y1 + ta * (y2 - y1), 1, px, py, t2);
                }
            }

            if (bestV.Length != 0)
            {
                return bestV;
            }

            for (int rm = 0; rm < cnt; rm++)
            {
                int s = segs[order[rm]];
                // Midpoints are tried only when no endpoint and no intersection lies within tol.
                bestV = SnapTake(bestV, (S[s] + S[s + 2]) / 2, (S[s + 1] + S[s + 3]) / 2, 2, px, py, t2);
            }

            if (bestV.Length != 0)
            {
                return bestV;
            }

            // order[0] is the nearest survivor, and its projected point passed the tol test, so
            // this fallback always returns a kind 3 result.
            double qx = fp[order[0] * 2];
            double qy = fp[order[0] * 2 + 1];
            return new double[] { qx, qy, 3, (qx - px) * (qx - px) + (qy - py) * (qy - py) };
        }

        // best-so-far = (x, y, kind, d2)
        public static double[] SnapTake(double[] best, double x, double y, double kind, double px, double py, double t2)
        {
            // Strict < keeps the first candidate on a tie; candidates arrive in rising segment
            // distance, so the nearer segment's point stays. A point beyond t2 never replaces
            // anything.
            double d = (x - px) * (x - px) + (y - py) * (y - py);

            if (d <= t2 && (best.Length == 0 || d < best[3]))
            {
                return new double[] { x, y, kind, d };
            }

            return best;
        }

        // ===== Locks =====  ("lock your angles")

        public static bool Locks(string t)
        {
            // JS "len|poly|…".indexOf("|" + t + "|") >= 0
            return ("|len|poly|area|cut|cal|line|arrow|polyline|polygon|rect|dim|callbox|leader|arc|ellipse|cloud|cloudp|textbox|redact|white|pen|hl|").IndexOf("|" + t + "|") >= 0;
        }

        // Tools that snap to entities.
        public static bool Snaps(string t)
        {
            // Wrapping both the list and the tool name in | makes the match exact, so "poly"
            // matches only |poly| and not the inside of |polyline|; Locks, LockBox and Anchor use
            // the same idiom.
            return ("|len|poly|area|cut|cal|count|line|arrow|polyline|polygon|rect|dim|callbox|cloud|cloudp|ellipse|").IndexOf("|" + t + "|") >= 0;
        }

        // Rectangles/circles/cloud keep constrained SHAPE even unsnapped.
        public static bool LockBox(string t)
        {
            // Box tools get SquareBox in Lock instead of the 45° projection.
            return ("|rect|ellipse|cloud|cloudp|textbox|redact|white|").IndexOf("|" + t + "|") >= 0;
        }

        // placed points -> anchor point (or empty)
        public static double[] Anchor(string t, double[][] P)
        {
            // With no placed points there is nothing to measure a lock from, so the result is
            // empty.
            if (P.Length == 0)
            {
                return new double[0];
            }

            // Drag tools anchor at their first click.
            if (("|leader|cloudp|pen|hl|textbox|redact|white|").IndexOf("|" + t + "|") >= 0)
            {
                return P[0];
            }

            // Arc: anchored only while ONE point is placed.
            if (t == "arc")
            {
                // Once two or more arc points are placed the result is empty, so no anchor applies
                // to the third click.
                return P.Length == 1 ? P[0] : new double[0];
            }

            // Two-point shapes measure from their first corner; every other tool, such as len or
            // poly, chains from its most recently placed point.
            if (("|line|arrow|rect|dim|ellipse|cloud|cloudp|").IndexOf("|" + t + "|") >= 0)
            {
                return P[0];
            }

            return P[P.Length - 1];
        }

        // project onto the nearest 45° direction (or pass the point through
        // when the reference is degenerate)
        public static double[] Square45(double ax, double ay, double rx, double ry, double px, double py)
        {
            // r supplies only the direction; p is the point that is projected onto the chosen 45°
            // line through a.
            double dx = rx - ax;
            double dy = ry - ay;

            if (NativePdfMeasure.Hyp(dx, dy) < 0.000000001)
            {
                return new double[] { px, py };
            }

            // The reference angle is rounded to the nearest multiple of π/4: a = (0,0), r = (10,3)
            // gives atan2 ≈ 0.291, which is ≈ 0.371 after dividing by π/4 and rounds to 0, so the
            // line is horizontal.
            double ang = JsRound(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
            double cs = Math.Cos(ang);
            double sn = Math.Sin(ang);
            // along and across are the x and y parts of p's projection onto that line; p = (7,4)
            // at angle 0 gives 7 and 0, so the result is (7,0).
            double along = ((px - ax) * cs + (py - ay) * sn) * cs;
            double across = ((px - ax) * cs + (py - ay) * sn) * sn;

            // cos and sin of multiples of π/4 leave residues like 6e-17 instead of 0; zeroing them
            // keeps horizontal and vertical results exact.
            if (Math.Abs(along) < 0.000000001)
            {
                along = 0;
            }

            if (Math.Abs(across) < 0.000000001)
            {
                across = 0;
            }

            return new double[] { ax + along, ay + across };
        }

        // equal sides, keeping each direction's sign
        public static double[] SquareBox(double ax, double ay, double px, double py)
        {
            double dxv = px - ax;
            double dyv = py - ay;
            // The larger absolute delta becomes both sides: a = (0,0), p = (-3,5) gives m = 5 and
            // the corner (-5,5), in p's quadrant.
            double m = Math.Max(Math.Abs(dxv), Math.Abs(dyv));

            return new double[] { ax + (dxv < 0 ? -m : m), ay + (dyv < 0 ? -m : m) };
        }

        // snapped = true while a snap point is active
        public static double[] Lock(string t, double ax, double ay, double rx, double ry, double px, double py, bool snapped)
        {
            if (LockBox(t))
            {
                // Unsnapped, the square is built from r; while a snap point is active the snapped
                // p is used instead.
                return !snapped ? SquareBox(ax, ay, rx, ry) : SquareBox(ax, ay, px, py);
            }

            // All other tools project p onto the 45° line set by the direction from a to r.
            return Square45(ax, ay, rx, ry, px, py);
        }

        // keep only the dominant axis in the rotated frame
        public static double[] DimSquare(double ax, double ay, double bx, double by, double rotDeg)
        {
            double dx = bx - ax;
            double dy = by - ay;
            // The delta is rotated by -rotDeg into the dimension's frame, only the larger
            // component is kept, and the result is rotated back; a tie keeps the x axis.
            double r = rotDeg * Math.PI / 180;
            double c = Math.Cos(-r);
            double sn = Math.Sin(-r);
            double bex = dx * c - dy * sn;
            double bey = dx * sn + dy * c;
            double m = bex;
            double k = 0;

            if (Math.Abs(bex) >= Math.Abs(bey))
            {
                // With rotDeg 0, a = (0,0) and b = (10,3), bex 10 beats bey 3, so the result is
                // (10,0).
                return new double[] { ax + bex * Math.Cos(r), ay + bex * Math.Sin(r) };
            }

            // The y branch rebuilds a point k along the frame's perpendicular; rotDeg 0 and b =
            // (2,9) give (0,9).
            m = 0;
            k = bey;
            return new double[] { ax + m * Math.Cos(r) - k * Math.Sin(r), ay + m * Math.Sin(r) + k * Math.Cos(r) };
        }

        // ===== Pick containment =====

        public static bool InBox(double[] b, double[] R, bool inside)
        {
            // Both boxes are laid out minx, miny, maxx, maxy; inside requires b to lie wholly
            // within R, edges included.
            if (inside)
            {
                return b[0] >= R[0] && b[2] <= R[2] && b[1] >= R[1] && b[3] <= R[3];
            }

            // Otherwise any overlap counts, and boxes that only touch at an edge still match.
            return b[0] <= R[2] && b[2] >= R[0] && b[1] <= R[3] && b[3] >= R[1];
        }

        // even-odd ray cast; P is a list of [x,y] points
        public static bool InPoly(double x, double y, double[][] P)
        {
            // Starting j at the last point closes the polygon implicitly; an empty list never
            // enters the loop and reports outside.
            bool ins = false;
            int j = P.Length - 1;

            for (int i = 0; i < P.Length; i++)
            {
                // The y-straddle test runs first and && short-circuits, so the division only
                // happens when the edge's two y values differ; the x test counts crossings of a
                // ray toward +x.
                if ((P[i][1] > y) != (P[j][1] > y) && (x < (P[j][0] - P[i][0]) * (y - P[i][1]) / (P[j][1] - P[i][1]) + P[i][0]))
                {
                    ins = !ins;
                }

                j = i;
            }

            return ins;
        }

        // ===== Quantity totals =====

        public static string Totals(string[] K, double[][][] P, double cal)
        {
            // len, per and ar hold page measures times cal (times cal² for area); nl and na count
            // contributing shapes, so a total of zero still prints once a shape contributed.
            double len = 0, ar = 0, per = 0, ct = 0;
            double nl = 0, na = 0;

            for (int i = 0; i < K.Length; i++)
            {
                string k = K[i];
                double[][] p = P[i];

                // Without a usable calibration (zero, negative or NaN) only count markers are
                // tallied, because nothing else can be converted to real units.
                if (!(cal > 0))
                {
                    if (k == "count")
                    {
                        ct += p.Length;
                    }

                    continue;
                }

                // Each shape is claimed by the first rule that matches, and continue skips the
                // rest; a single-point line shape falls through every test and adds nothing.
                if (("|len|poly|line|arrow|polyline|dim|pen|").IndexOf("|" + k + "|") >= 0 && p.Length > 1)
                {
                    len += NativePdfMeasure.LenPts(p) * cal;
                    nl++;
                    continue;
                }

                if (k == "area" || k == "polygon")
                {
                    // Math.Abs keeps each contribution non-negative whatever sign AreaPts gives,
                    // and cal appears twice because area scales with the square of length.
                    ar += Math.Abs(NativePdfMeasure.AreaPts(p)) * cal * cal;
                    na++;
                    continue;
                }

                if ((k == "rect" || k == "cloud") && p.Length > 1)
                {
                    // Two-point boxes use opposite corners: (0,0) and (100,50) with cal 2 give
                    // 5000 × 4 = 20000, shown as 0.02 m² after the division by 1000000.
                    ar += Math.Abs((p[1][0] - p[0][0]) * (p[1][1] - p[0][1])) * cal * cal;
                    na++;
                    continue;
                }

                if (k == "ellipse" && p.Length > 1)
                {
                    // The ellipse fills the box, so its area is π/4 of the box area: a 100 × 50
                    // box gives about 3927 before scaling.
                    ar += Math.PI * Math.Abs((p[1][0] - p[0][0]) * (p[1][1] - p[0][1])) / 4 * cal * cal;
                    na++;
                    continue;
                }

                if (k == "perim")
                {
                    // Perimeters close the shape first, so the edge from the last point back to
                    // the first is counted.
                    per += NativePdfMeasure.LenPts(Closed(p)) * cal;
                }
                else if (k == "count")
                {
                    ct += p.Length;
                }
            }

            string o = "";

            if (nl > 0)
            {
                // " · " is added only once something precedes it; when nothing contributed the
                // result is an empty string.
                o += (o.Length > 0 ? " · " : "") + "Length " + NativePdfMeasure.FmtLen(len);
            }

            if (per > 0)
            {
                o += (o.Length > 0 ? " · " : "") + "Perimeter " + NativePdfMeasure.FmtLen(per);
            }

            if (na > 0)
            {
                o += (o.Length > 0 ? " · " : "") + "Area " + NativePdfMeasure.Fixed(ar / 1000000, 2) + " m²";
            }

            if (ct > 0)
            {
                o += (o.Length > 0 ? " · " : "") + "Count " + ct.ToString();
            }

            return o;
        }

        // closed path
        public static double[][] Closed(double[][] p)
        {
            // Only the outer array is new; the point arrays themselves are shared with p.
            List<double[]> a = new List<double[]>();

            for (int i = 0; i < p.Length; i++)
            {
                a.Add(p[i]);
            }

            if (p.Length != 0)
            {
                // An empty path stays empty rather than gaining a closing point.
                a.Add(p[0]);
            }

            return a.ToArray();
        }

        // corner under (x,y)
        public static int CornerAt(double[][] P, double x, double y, double tol)
        {
            int out0 = -1;
            // Starting the best distance at tol means nothing farther than tol is picked, and -1
            // reports no hit.
            double bd = tol;

            for (int i = 0; i < P.Length; i++)
            {
                double d = NativePdfMeasure.Hyp(P[i][0] - x, P[i][1] - y);

                // <= lets a later corner at equal distance replace an earlier one, so among
                // stacked duplicate points the last index wins.
                if (d <= bd)
                {
                    bd = d;
                    out0 = i;
                }
            }

            return out0;
        }

        // segment under (x,y): returns index of segment start
        public static int SegAt(double[][] P, bool closed, double x, double y, double tol, double w)
        {
            int n = P.Length;
            // A closed shape adds the segment from the last point back to P[0], which the modulo
            // below supplies.
            int last = closed ? n : n - 1;
            int out0 = -1;
            // Half the stroke width widens the hit band, so thick lines can be grabbed anywhere on
            // their drawn width.
            double bd = tol + w / 2;

            for (int j = 0; j < last; j++)
            {
                double[] a = P[j];
                double[] b = P[(j + 1) % n];
                double dx = b[0] - a[0];
                double dy = b[1] - a[1];
                double l2 = dx * dx + dy * dy;

                if (l2 == 0)
                {
                    // For a zero-length segment dx and dy are 0, so the projection is 0 and the
                    // distance is measured from a; setting l2 to 1 only avoids dividing by zero.
                    l2 = 1;
                }

                // A result j means the segment from P[j] to P[j + 1], or to P[0] when wrapping; as
                // in CornerAt, ties go to the later segment.
                double tt = Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / l2));
                double dd = NativePdfMeasure.Hyp(a[0] + tt * dx - x, a[1] + tt * dy - y);

                if (dd <= bd)
                {
                    bd = dd;
                    out0 = j;
                }
            }

            return out0;
        }

        // insert point (x,y) after corner i
        public static double[][] AddCorner(double[][] P, int i, double x, double y)
        {
            List<double[]> out0 = new List<double[]>();

            for (int k = 0; k < P.Length; k++)
            {
                // Every point is copied, so the caller's array is not changed. An i of -1 or at
                // least P.Length inserts nothing; i = P.Length - 1 appends at the end.
                out0.Add(new double[] { P[k][0], P[k][1] });

                if (k == i)
                {
                    out0.Add(new double[] { x, y });
                }
            }

            return out0.ToArray();
        }

        public static double[][] DropCorner(double[][] P, int i)
        {
            List<double[]> a = new List<double[]>();

            for (int k = 0; k < P.Length; k++)
            {
                // Points are copied; an index out of range drops nothing and returns a plain copy.
                if (k != i)
                {
                    a.Add(new double[] { P[k][0], P[k][1] });
                }
            }

            return a.ToArray();
        }

        // shift: both ends move along the perpendicular through the grab
        // point — a tilted wall slides parallel instead of lengthening
        public static double[][] MoveEdge(double[][] P0, int i, int j, double dx0, double dy0, bool shift)
        {
            // i and j are the corner indices of the grabbed edge; the points are copied first, so
            // P0 is never modified.
            double dx = dx0;
            double dy = dy0;
            List<double[]> a = new List<double[]>();

            for (int k = 0; k < P0.Length; k++)
            {
                a.Add(new double[] { P0[k][0], P0[k][1] });
            }

            if (shift)
            {
                double[] pa = a[i];
                double[] pb = a[j];
                double ex = pb[0] - pa[0];
                double ey = pb[1] - pa[1];
                double el = NativePdfMeasure.Hyp(ex, ey);

                // A zero-length edge keeps el at 1, making the normal (0,0) and cancelling the
                // move.
                if (el == 0)
                {
                    el = 1;
                }

                // (nx, ny) is the edge's unit normal, and the drag keeps only its component along
                // it: edge (0,0)→(10,0) has normal (0,1), so a drag of (3,4) becomes (0,4).
                double nx = -ey / el;
                double ny = ex / el;
                double proj = dx * nx + dy * ny;
                dx = nx * proj;
                dy = ny * proj;
            }

            // Without shift both ends move by the raw drag, so the edge shifts in place without
            // changing its length or angle.
            a[i] = new double[] { a[i][0] + dx, a[i][1] + dy };
            a[j] = new double[] { a[j][0] + dx, a[j][1] + dy };
            return a.ToArray();
        }

        // move one side (l/r/t/b) of a two-point box
        public static double[][] MoveSide(double[][] P0, string side, double dx, double dy)
        {
            // Only the first two points are read and copied; P0 must hold at least two.
            double[][] A = new double[][] { new double[] { P0[0][0], P0[0][1] }, new double[] { P0[1][0], P0[1][1] } };

            // li indexes the point with the smaller x and ti the one with the smaller y, ties
            // choosing 0. For P0 = (10,0),(2,5), li is 1, so side l moves P[1].x and side r moves
            // P[0].x.
            int li = !(A[0][0] <= A[1][0]) ? 1 : 0;
            int ti = !(A[0][1] <= A[1][1]) ? 1 : 0;

            if (side == "l")
            {
                // Only the matching coordinate changes: l and r use dx, t and b use dy, and the
                // other component of the drag is ignored.
                A[li][0] += dx;
            }

            if (side == "r")
            {
                A[1 - li][0] += dx;
            }

            if (side == "t")
            {
                A[ti][1] += dy;
            }

            if (side == "b")
            {
                A[1 - ti][1] += dy;
            }

            return A;
        }

        // offset by k times (mm across, mm down the page)
        public static double[][] Multiply(double[][] P, double acrossMm, double downMm, double cal, double k)
        {
            // Division by cal turns millimetres into page units; without calibration the offsets
            // are used as page units directly. 500 mm across at cal 25 is 20 units per step, so
            // copy k = 3 lands 60 units to the right.
            double dx = cal > 0 ? acrossMm / cal : acrossMm;
            double dy = cal > 0 ? downMm / cal : downMm;
            List<double[]> a = new List<double[]>();

            for (int i = 0; i < P.Length; i++)
            {
                a.Add(new double[] { P[i][0] + dx * k, P[i][1] + dy * k });
            }

            return a.ToArray();
        }

        // offset that moves the selection's top-left to (x,y)
        public static double[] PasteBy(double[][][] all, double x, double y)
        {
            // The minimum x and minimum y are found independently over every point of every shape,
            // so the corner used need not be an actual point.
            double minx = double.PositiveInfinity;
            double miny = double.PositiveInfinity;

            for (int si = 0; si < all.Length; si++)
            {
                for (int k = 0; k < all[si].Length; k++)
                {
                    if (all[si][k][0] < minx)
                    {
                        minx = all[si][k][0];
                    }

                    if (all[si][k][1] < miny)
                    {
                        miny = all[si][k][1];
                    }
                }
            }

            // Infinity still present means no points were seen, and an empty array signals there
            // is nothing to paste.
            if (minx == double.PositiveInfinity)
            {
                return new double[0];
            }

            return new double[] { x - minx, y - miny };
        }

        // through 3 points; empty when collinear (den)
        public static double[] Circle(double[] a, double[] b, double[] c)
        {
            // den is zero when the three points are collinear: (0,0), (1,1), (2,2) give 2 × (0 + 2
            // − 2) = 0. Coincident points also end here.
            double den = 2 * (a[0] * (b[1] - c[1]) + b[0] * (c[1] - a[1]) + c[0] * (a[1] - b[1]));

            if (Math.Abs(den) < 0.000000001)
            {
                return new double[0];
            }

            // For (1,0), (0,1), (-1,0), den is 4 and both numerators are 0, so the centre is (0,0)
            // and the radius measured from a is 1.
            double cx = ((a[0] * a[0] + a[1] * a[1]) * (b[1] - c[1]) + (b[0] * b[0] + b[1] * b[1]) * (c[1] - a[1]) + (c[0] * c[0] + c[1] * c[1]) * (a[1] - b[1])) / den;
            double cy = ((a[0] * a[0] + a[1] * a[1]) * (c[0] - b[0]) + (b[0] * b[0] + b[1] * b[1]) * (a[0] - c[0]) + (c[0] * c[0] + c[1] * c[1]) * (b[0] - a[0])) / den;
            return new double[] { cx, cy, NativePdfMeasure.Hyp(a[0] - cx, a[1] - cy) };
        }

        // ((x % 2π) + 2π) % 2π
        public static double Norm2Pi(double x)
        {
            // The inner remainder can be negative, so 2π is added before a second remainder: -π/2
            // becomes 3π/2 and 5π/2 becomes π/2.
            return Rem(Rem(x, 2 * Math.PI) + 2 * Math.PI, 2 * Math.PI);
        }

        // start angle and signed sweep from a to c passing through b
        public static double[] Sweep(double[] a, double[] b, double[] c, double cx, double cy)
        {
            double aa = Math.Atan2(a[1] - cy, a[0] - cx);
            double ac = Math.Atan2(c[1] - cy, c[0] - cx);
            // swE is the sweep from a to c with the angle increasing, in 0..2π; swW is the
            // complementary sweep in the other direction, as a negative value.
            double swE = Norm2Pi(ac - aa);
            double swW = -(2 * Math.PI - swE);

            // b picks the direction: if b's angle from a falls within swE the arc runs that way,
            // otherwise the other way. For (1,0), (0,1), (-1,0) about (0,0): aa is 0, swE is π and
            // b sits at π/2, so the result is [0, π].
            if (Norm2Pi(Math.Atan2(b[1] - cy, b[0] - cx) - aa) <= swE)
            {
                return new double[] { aa, swE };
            }

            return new double[] { aa, swW };
        }

        // polyline sampled from P(3 pts)
        public static double[][] ArcPts(double[] a, double[] b, double[] c, int n)
        {
            double[] C = Circle(a, b, c);

            if (C.Length == 0)
            {
                // Collinear points give no circle, so the arc becomes a straight run from b to c;
                // as in the sampled case, a itself is not included.
                return new double[][] { b, c };
            }

            double[] S = Sweep(a, b, c, C[0], C[1]);
            List<double[]> out0 = new List<double[]>();

            // Samples start at i = 1, so a is excluded; n must be at least 1 for the last-element
            // write below.
            for (int i = 1; i <= n; i++)
            {
                double t = S[0] + S[1] * i / n;
                out0.Add(new double[] { C[0] + C[2] * Math.Cos(t), C[1] + C[2] * Math.Sin(t) });
            }

            // The final sample is replaced with c itself, so rounding in cos and sin cannot leave
            // a gap at the arc's end.
            out0[out0.Count - 1] = c;
            return out0.ToArray();
        }

        // N(v,d) = (Math.round(v * 10^d) / 10^d).toFixed(d)
        public static string N(double v, int d)
        {
            // f becomes 10^d by repeated multiplication; a d of 0 or less leaves f at 1 and rounds
            // to a whole number.
            double f = 1;

            for (int i = 0; i < d; i++)
            {
                f *= 10;
            }

            // Halves round upward through JsRound: N(0.125, 2) scales to 12.5, rounds to 13 and
            // divides back to 0.13 before formatting.
            return NativePdfMeasure.Fixed(JsRound(v * f) / f, d);
        }

        // slope chip multiplier applied to true on-plan measures
        public static double SlopeK(string kind, double v, double rise, double run)
        {
            // Every kind turns the slope into an angle x in radians; the returned factor 1/cos x
            // converts a plan measure into the measure along the slope.
            double x = 0;

            if (kind == "deg")
            {
                x = (Ok(v) ? v : 0) * Math.PI / 180;
            }
            else if (kind == "ratio")
            {
                // v is read as horizontal run per unit rise: v = 4 gives atan(0.25) ≈ 14.04° and a
                // factor of about 1.031. A v of 0 or NaN becomes 1e-9, so the angle is nearly 90°
                // before the cap.
                x = Math.Atan(1 / Math.Max(0.000000001, Ok(v) ? v : 0));
            }
            else if (kind == "rise")
            {
                // Rise 1 over run 2 gives atan(0.5) and a factor of √1.25 ≈ 1.118. A zero or NaN
                // run becomes 1, and a negative run is clamped to 1e-9.
                x = Math.Atan((Ok(rise) ? rise : 0) / Math.Max(0.000000001, (Ok(run) && run != 0) ? run : 1));
            }
            else
            {
                // Any other kind, including an empty one, leaves measures unchanged; the 1.55 cap
                // below limits any factor to about 48.
                return 1;
            }

            // 1/cos(min(|x|,1.55))
            return 1 / Math.Cos(Math.Min(Math.Abs(x), 1.55));
        }

        // wall/radius extras  out[0]=r out[1]=arcLen out[2]=wallArea out[3]=trueLen out[4]=trueArea
        public static double[] Extra(string k, double[][] P, double cal, double h, string slope, double sv, double rise, double run)
        {
            // All five outputs start at 0, and 0 means "not applicable" to Caption and ArcLabel;
            // without calibration nothing is computed.
            double[] z = new double[5];

            if (!(cal > 0))
            {
                return z;
            }

            if (k == "arc" && P.Length == 3)
            {
                double[] C = Circle(P[0], P[1], P[2]);

                if (C.Length != 0)
                {
                    double[] S = Sweep(P[0], P[1], P[2], C[0], C[1]);
                    // Radius and arc length go from page units through cal to metres; the arc is
                    // |sweep| × radius, so a semicircle whose radius scales to 1 m reports about
                    // 3.142 m.
                    z[0] = C[2] * cal / 1000.0;
                    z[1] = Math.Abs(S[1]) * C[2] * cal / 1000.0;
                }
            }

            bool isLine = k == "len" || k == "poly";
            bool isArea = k == "area";
            // The run used for wall area and true length is the path length for len and poly,
            // otherwise the arc length, which is 0 unless the shape is a valid arc.
            double plen = isLine ? NativePdfMeasure.LenPts(P) * cal / 1000.0 : z[1];
            double parea = isArea ? Math.Abs(NativePdfMeasure.AreaPts(P) * cal * cal) / 1000000.0 : 0;

            if (h > 0 && plen != 0)
            {
                // h is a height in millimetres: a 5 m run with h 2400 gives 12 m² of wall.
                z[2] = plen * h / 1000.0;
            }

            if (!string.IsNullOrEmpty(slope))
            {
                // The slope factor is applied only to non-zero measures, so shapes without a
                // length or area get no true values.
                double f = SlopeK(slope, sv, rise, run);

                if (plen != 0)
                {
                    z[3] = plen * f;
                }

                if (parea != 0)
                {
                    z[4] = parea * f;
                }
            }

            return z;
        }

        // caption rows for one drawing/selection block
        public static string[] Caption(string[] caps, string k, double[][] P, double cal, double h, string slope, double sv, double rise, double run, string subject, string comment)
        {
            // Extra is computed once and shared by every row.
            double[] x = Extra(k, P, cal, h, slope, sv, rise, run);
            List<string> rw = new List<string>();

            // Rows follow the order of caps, unknown captions produce nothing, and empty texts are
            // dropped, so the result holds only rows with content.
            for (int ri = 0; ri < caps.Length; ri++)
            {
                string z = caps[ri];
                string s = "";

                if (z == "Length" && cal > 0 && (k == "len" || k == "poly"))
                {
                    s = N(NativePdfMeasure.LenPts(P) * cal / 1000.0, 3) + " m";
                }
                else if (z == "Area" && cal > 0 && k == "area")
                {
                    s = N(Math.Abs(NativePdfMeasure.AreaPts(P) * cal * cal) / 1000000.0, 2) + " m²";
                }
                else if (z == "Count")
                {
                    // Only count markers show a count, equal to the number of placed points.
                    s = k == "count" ? P.Length.ToString() : "";
                }
                else if (z == "Wall area")
                {
                    s = x[2] != 0 ? N(x[2], 2) + " m² wall" : "";
                }
                else if (z == "True length")
                {
                    s = x[3] != 0 ? N(x[3], 3) + " m true" : "";
                }
                else if (z == "True area")
                {
                    s = x[4] != 0 ? N(x[4], 2) + " m² true" : "";
                }
                else if (z == "Radius")
                {
                    s = x[0] != 0 ? "R " + N(x[0], 3) + " m" : "";
                }
                else if (z == "Arc")
                {
                    s = x[1] != 0 ? "Arc " + N(x[1], 3) + " m" : "";
                }
                else if (z == "Subject")
                {
                    s = subject == null ? "" : subject;
                }
                else if (z == "Comments")
                {
                    s = comment == null ? "" : comment;
                }

                if (s.Length > 0)
                {
                    rw.Add(s);
                }
            }

            return rw.ToArray();
        }

        // arc label (m)
        public static string ArcLabel(double[][] P, double cal, string am)
        {
            // Zero height and no slope make Extra compute only radius and arc length.
            double[] x = Extra("arc", P, cal, 0, "", 0, 0, 0);

            // A zero radius covers no calibration, a point count other than three, and collinear
            // points; no label is shown then.
            if (x[0] == 0)
            {
                return "";
            }

            // Mode "arc" shows arc length and radius; any other mode shows the radius alone.
            return am == "arc" ? "Arc " + N(x[1], 3) + " m · R " + N(x[0], 3) + " m" : "R " + N(x[0], 3) + " m";
        }

        // label text for a circle (mm-aware)
        public static string DiamLabel(double[][] P, double cal)
        {
            // The two points span the diameter, so halving and doubling cancel; the label is the
            // point distance times cal.
            double r = NativePdfMeasure.Hyp(P[1][0] - P[0][0], P[1][1] - P[0][1]) / 2;
            return "Ø " + NativePdfMeasure.FmtLen(2 * r * cal);
        }

        // label text for a chosen closed shape
        public static string PerimLabel(double[][] P, double cal)
        {
            return "Perimeter " + NativePdfMeasure.FmtLen(NativePdfMeasure.LenPts(Closed(P)) * cal);
        }

        // metric volume/element takeoff from a measured area
        public static string VolLabel(double[][] P, double cal, double depth)
        {
            // Page area times cal² gives mm², times depth in mm gives mm³, and 10^9 mm³ make one
            // m³: 1000000 mm² at 150 mm depth is 0.15 m³, shown with three decimals.
            return NativePdfMeasure.Fixed(NativePdfMeasure.AreaPts(P) * cal * cal * depth / 1000000000.0, 3) + " m³";
        }

        public static string VolLabel2(double[][] P, double cal, double depth)
        {
            // Shows the factors rather than the product: area in m² with two decimals and depth in
            // whole millimetres.
            return NativePdfMeasure.Fixed(NativePdfMeasure.AreaPts(P) * cal * cal / 1000000.0, 2) + " m² × " + NativePdfMeasure.Fixed(depth, 0) + " mm";
        }

        // label text for a dimension
        public static string DimLabel(double[][] P, double cal)
        {
            double pd = NativePdfMeasure.Hyp(P[1][0] - P[0][0], P[1][1] - P[0][1]);
            // Uncalibrated dimensions report paper size, treating page units as 1/72 inch: 72
            // units × 25.4 / 72 gives 25.4 mm on paper.
            return cal > 0 ? NativePdfMeasure.FmtLen(pd * cal) : NativePdfMeasure.Fixed(pd * 25.4 / 72, 1) + " mm on paper";
        }

        // parseFloat in spirit: keep digits and dots; empty/garbage → 0,
        // "1.2.3" → 0.
        public static double Depth(string s)
        {
            // Every character other than 0–9 and the dot is dropped anywhere in the string, so
            // "150mm" reads 150, "2,5" reads 25 and "-3" reads 3.
            string t = "";
            int dots = 0;

            for (int i = 0; i < s.Length; i++)
            {
                string ch = s.Substring(i, 1);

                if ("0123456789.".IndexOf(ch) >= 0)
                {
                    t += ch;
                }

                // Dots are counted separately; more than one makes the whole input 0 rather than
                // reading a prefix.
                if (ch == ".")
                {
                    dots++;
                }
            }

            if (t.Length == 0 || dots > 1 || t == ".")
            {
                return 0;
            }

            // The invariant culture keeps the dot as the decimal separator whatever the system
            // locale; ".5" parses as 0.5.
            return double.Parse(t, CultureInfo.InvariantCulture);
        }

        // Caption box height from its content: 4 + each caption row at
        // fs*1.15 (at least one row) + 6.
        public static double CallNeed(double lines, double fs)
        {
            // Example: 3 rows at fs 10 give 4 + 34.5 + 6 = 44.5, rounded up to 45; 0 rows count as
            // one and give 22.
            return Math.Ceiling(4 + Math.Max(1, lines) * fs * 1.15 + 6);
        }
    }
}
