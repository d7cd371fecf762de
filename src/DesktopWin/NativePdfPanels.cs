/*
 * Filters, measures and reshapes PDF markup marks, and reads product-list screens from JSON. The
 * marks are point arrays in sheet points with y up. BoxOf turns a mark into an l, b, r, t box, and
 * those boxes feed Align, Distribute, FlipMid and FlipPts, while Round, DashOf, LineSyms and
 * HatchRange build outlines, dash cycles, symbol positions and hatch index ranges. All of these
 * are static and keep no state between calls. NativeProdList reads a screen's header, tabs,
 * selects, actions, panels, columns, lanes, footer and theme in its constructor, then AddChunk
 * appends rows and counts them in ChunksIn against ChunksExpected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DesktopWin
{
    /// <summary>The pure logic behind the PDF ⋮ panels.</summary>
    public static class NativePdfPanels
    {
        /// <summary>
        /// The cast truncates toward zero, so 2.9 gives "2" and -2.9 gives "-2".
        /// </summary>
        public static string Whole(double v) => ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static string Low(string s) => s.ToLowerInvariant();

        /// <summary>
        /// Ordinal comparison, so case matters here; callers lower both sides first.
        /// </summary>
        public static bool Holds(string a, string b) => a.IndexOf(b, StringComparison.Ordinal) >= 0;

        /// <summary>Is a measurement row ({ Sub, L1, L2, Kind, Id, Layer }) visible under the board's
        /// filters? Web `measurementsFiltered`.</summary>
        public static bool ListMatch(string[] r, string fs, string fa, string fsub, string q, string hid, bool hidden)
        {
            // The filters index the row as Sub at 0, Kind at 3 and Layer at 5; an empty filter
            // places no limit.
            if (fs.Length > 0 && r[5] != fs) return false;
            if (fa.Length > 0 && r[3] != fa) return false;
            if (fsub.Length > 0 && r[0] != fsub) return false;
            // "shown" drops hidden rows and "hidden" keeps only hidden rows; any other value
            // ignores visibility.
            if (hid == "shown" && hidden) return false;
            if (hid == "hidden" && !hidden) return false;
            if (q.Length == 0) return true;
            // The query is lowered once and each field is lowered in the loop, which makes the
            // match a case-insensitive substring test over every field, Id and Layer included; the
            // first hit returns true.
            string needle = Low(q);
            foreach (string f in r)
                if (Holds(Low(f), needle)) return true;
            return false;
        }

        /// <summary>measLine's figures — { Runs, Mm, Mm2, Each }, the length converted to mm via the cal (no positive cal: all zero).</summary>
        public static double[] MeasOf(string k, double[][] P, double cal)
        {
            // The negated test also catches NaN, so a missing or broken calibration gives four
            // zeros.
            if (!(cal > 0)) return new double[4];
            // Lengths scale once by cal: a 100 pt run with cal 2 gives 200 mm.
            if (k == "len" || k == "poly") return new[] { 1d, NativePdfMeasure.LenPts(P) * cal, 0d, 0d };
            // Areas scale by cal squared because the units are squared: 1000 pt² with cal 2 gives
            // 4000 mm².
            if (k == "area") return new[] { 1d, 0d, NativePdfMeasure.AreaPts(P) * cal * cal, 0d };
            // A count mark's figure is its number of points.
            if (k == "count") return new[] { 1d, 0d, 0d, P.Length };
            return new double[4];
        }

        /// <summary>The finished measure-line text — measLine's join(' · ').</summary>
        public static string MeasLine(double runs, double mm, double mm2, double n)
        {
            // The run count and separator are always written, even when no figure follows.
            var s = Whole(runs) + " · ";
            // MeasOf fills at most one of mm, mm2 and n, so at most one of these pieces is
            // appended.
            if (mm != 0) s += NativePdfMeasure.FmtLen(mm);
            // Dividing by 1e6 turns mm² into m², so 2,500,000 mm² shows as 2.50 m² to two places.
            if (mm2 != 0) s += NativePdfMeasure.Fixed(mm2 / 1e6, 2) + " m²";
            if (n != 0) s += Whole(n) + " each";
            return s;
        }

        /// <summary>boundsOf's box, in points (+x right, y up from the sheet's bottom-left): l, b, r, t. A circle is its
        /// diameter diamond about the centre, a text or stamp is its anchor block.</summary>
        public static double[] BoxOf(string k, double[][] P, string text)
        {
            // A mark with no points gets an all-zero box at the origin.
            if (P.Length == 0) return new double[4];
            double l = double.PositiveInfinity, b = double.PositiveInfinity, r = double.NegativeInfinity, t = double.NegativeInfinity;
            foreach (double[] p in P)
            {
                l = Math.Min(l, p[0]); b = Math.Min(b, p[1]); r = Math.Max(r, p[0]); t = Math.Max(t, p[1]);
            }
            // A circle's box is a square centred on the midpoint of its first two points, with a
            // side equal to their distance: (0,0),(10,0) gives half 5 and the box (0,-5,10,5).
            if (k == "diam" && P.Length > 1)
            {
                double half = NativePdfMeasure.Hyp(P[1][0] - P[0][0], P[1][1] - P[0][1]) / 2;
                double cx = (P[0][0] + P[1][0]) / 2, cy = (P[0][1] + P[1][1]) / 2;
                return new[] { cx - half, cy - half, cx + half, cy + half };
            }
            if (k == "text")
            {
                // Text width is guessed at 7 pt per character, as if 4 characters when empty;
                // "Hello" anchored at (100,200) reaches r 135 and b 188.
                double w = text.Length > 0 ? text.Length : 4;
                r = Math.Max(r, P[0][0] + w * 7);
                b = Math.Min(b, P[0][1] - 12);
            }
            if (k == "stamp")
            {
                // A stamp is 9 pt per character plus 20 wide, 26 below and 20 above its anchor:
                // "OK" at (0,0) gives r 38, b -26, t 20.
                r = Math.Max(r, P[0][0] + text.Length * 9 + 20);
                b = Math.Min(b, P[0][1] - 26);
                t = Math.Max(t, P[0][1] + 20);
            }
            return new[] { l, b, r, t };
        }

        /// <summary>alignMarks' offsets in points — bring several boxes to one line. The edges are taken off the whole selection first.</summary>
        public static double[][] Align(string how, double[][] B)
        {
            // The joint bounds of all boxes are found first, so every box moves to the same shared
            // edge; an empty selection returns an empty array.
            double l = double.PositiveInfinity, b = double.PositiveInfinity, r = double.NegativeInfinity, t = double.NegativeInfinity;
            for (int j = 0; j < B.Length; j++)
            {
                l = Math.Min(l, B[j][0]); b = Math.Min(b, B[j][1]); r = Math.Max(r, B[j][2]); t = Math.Max(t, B[j][3]);
            }
            var off = new List<double[]>();
            for (int j = 0; j < B.Length; j++)
            {
                double[] o = B[j];
                double dx = 0, dy = 0;
                if (how == "left") dx = l - o[0];
                if (how == "right") dx = r - o[2];
                // Centre example: joint l 0 and r 100, and a box from 10 to 30 (centre 20), gives
                // dx 30.
                if (how == "centre") dx = (l + r) / 2 - (o[0] + o[2]) / 2;
                if (how == "top") dy = b - o[1];
                if (how == "bottom") dy = t - o[3];
                if (how == "middle") dy = (b + t) / 2 - (o[1] + o[3]) / 2;
                // Only one axis moves for a given mode, and an unknown mode gives zero offsets.
                off.Add(new[] { dx, dy });
            }
            return off.ToArray();
        }

        /// <summary>distributeMarks' offsets in points — an equal gap between the edges of the boxes, end ones fixed.</summary>
        public static double[][] Distribute(string dir, double[][] B)
        {
            // "across" works on x (indices 0 and 2); any other value works on y (indices 1 and 3).
            int a = dir == "across" ? 0 : 1;
            int n = B.Length;
            var start = new List<double>();
            for (int j = 0; j < n; j++) start.Add(B[j][a]);
            // The loops below visit boxes in ord's sequence, taking the start from ord[0] and the
            // end from ord[n-1].
            int[] ord = NativePdfEdit.Order(start.ToArray());
            double start0 = B[ord[0]][a], end0 = B[ord[n - 1]][a + 2];
            double room = 0;
            // The room is the summed size of every box along the axis.
            for (int j = 0; j < n; j++) room += B[ord[j]][a + 2] - B[ord[j]][a];
            // The free space is split over n-1 gaps: boxes at 0..10, 30..40 and 90..100 have room
            // 30 and span 100, so gap 35.
            double gap = (end0 - start0 - room) / (n - 1);
            double c = start0;
            var o = new List<double>();
            for (int j = 0; j < n; j++) o.Add(0.0);
            for (int j = 0; j < n; j++)
            {
                double[] b = B[ord[j]];
                // Offsets are stored at the original index so the result lines up with B; in the
                // example the middle box goes to 45..55, offset 15, and both end boxes get 0.
                o[ord[j]] = c - b[a];
                c += b[a + 2] - b[a] + gap;
            }
            var off = new List<double[]>();
            for (int j = 0; j < n; j++)
            {
                // The offset goes on the chosen axis only.
                if (a == 0) off.Add(new[] { o[j], 0.0 }); else off.Add(new[] { 0.0, o[j] });
            }
            return off.ToArray();
        }

        /// <summary>flipMark's mid-point in points — the centre of the picked boxes' joint bounds.</summary>
        public static double[] FlipMid(double[][] B)
        {
            // Mirroring all picked marks about one shared centre keeps their relative layout;
            // boxes 0..10 and 40..50 across give cx 25.
            double l = double.PositiveInfinity, b = double.PositiveInfinity, r = double.NegativeInfinity, t = double.NegativeInfinity;
            for (int j = 0; j < B.Length; j++)
            {
                l = Math.Min(l, B[j][0]); b = Math.Min(b, B[j][1]); r = Math.Max(r, B[j][2]); t = Math.Max(t, B[j][3]);
            }
            return new[] { (l + r) / 2, (b + t) / 2 };
        }

        /// <summary>flipMark's new points, in points (+y up) — mirrored about cx/cy; a single-point text or stamp
        /// is shifted by its box's width (across) or height (down) so the block lands mirrored.</summary>
        public static double[][] FlipPts(string dir, string k, double[][] P, double[] b, double cx, double cy)
        {
            var pts = new List<double[]>();
            // A lone text or stamp anchor sits at the block's top-left, so mirroring the anchor
            // alone would misplace the block. Across, with cx 50, anchor x 10 and width 30, the
            // new anchor is 100-10-30 = 60, so 60..90 mirrors 10..40. Down, the height is added
            // back because the block hangs below its anchor.
            if ((k == "text" || k == "stamp") && P.Length == 1)
            {
                double w = b[2] - b[0], h = b[3] - b[1];
                pts.Add(new[] { dir == "across" ? 2 * cx - P[0][0] - w : P[0][0], dir == "down" ? 2 * cy - P[0][1] + h : P[0][1] });
            }
            else
            {
                // Other marks mirror each point (x becomes 2cx - x); a dir other than across or
                // down leaves points unchanged.
                for (int j = 0; j < P.Length; j++)
                    pts.Add(new[] { dir == "across" ? 2 * cx - P[j][0] : P[j][0], dir == "down" ? 2 * cy - P[j][1] : P[j][1] });
            }
            return pts.ToArray();
        }

        /// <summary>radiusMark's rounded outline, in points (+y up) — each corner (index `which`) replaced by an arc of radius `r`, stepped every π/64 rad
        /// (at least 8 steps); `which` empty means every corner, and an open line keeps its own two ends. Unchanged where a corner could not round
        /// (too tight, straight, either leg of zero length).</summary>
        public static double[][] Round(double[][] P, bool closed, double r, int[] which)
        {
            int n = P.Length;
            var o = new List<double[]>();
            // Fewer than three points, or a radius that is not positive (NaN included), returns
            // the same array unchanged.
            if (n < 3 || !(r > 0)) return P;
            for (int j = 0; j < n; j++)
            {
                double[] prev = P[j];
                // An open line's two ends are copied as they are and never rounded.
                bool open = !closed && (j == 0 || j == n - 1);
                bool moot = false;
                // With indices given, only the listed corners round; the rest are copied.
                if (which.Length > 0)
                {
                    moot = true;
                    for (int m = 0; m < which.Length; m++) if (which[m] == j) moot = false;
                }
                if (open || moot) { o.Add(prev); continue; }
                // The modulo wraps neighbours, so a closed shape's first corner uses the last
                // point as its previous point.
                double[] before = P[(j - 1 + n) % n], after = P[(j + 1) % n];
                double ax = before[0] - prev[0], ay = before[1] - prev[1];
                double bx = after[0] - prev[0], by = after[1] - prev[1];
                double la = NativePdfMeasure.Hyp(ax, ay), lb = NativePdfMeasure.Hyp(bx, by);
                if (la == 0 || lb == 0) { o.Add(prev); continue; }
                double ux = ax / la, uy = ay / la, vx = bx / lb, vy = by / lb;
                // Rounding can push the dot product just past ±1, where Acos returns NaN, so it is
                // clamped.
                double cos = Math.Max(-1, Math.Min(1, ux * vx + uy * vy));
                double ang = Math.Acos(cos);
                // Corners within 0.01 rad of folding back or of being straight are left alone,
                // because the tangent below blows up or vanishes there.
                if (ang < 0.01 || ang > Math.PI - 0.01) { o.Add(prev); continue; }
                // The tangent distance from the corner is r / tan(θ/2); for a right angle tan(π/4)
                // is 1, so t equals r.
                double t = r / Math.Tan(ang / 2);
                // Capping t at half of each leg keeps neighbouring arcs from overlapping along a
                // shared leg.
                t = Math.Min(t, Math.Min(la / 2, lb / 2));
                // The radius actually used comes back from the capped t: r 10 at a right angle
                // with legs 12 and 40 caps t at 6, so the radius is 6.
                double half = t * Math.Tan(ang / 2);
                // These are the two tangent points where the arc meets each leg.
                double ax2 = prev[0] + ux * t, ay2 = prev[1] + uy * t;
                double bx2 = prev[0] + vx * t, by2 = prev[1] + vy * t;
                // The sum of the two unit vectors points along the angle bisector, and its length
                // is nonzero because near-straight corners were skipped.
                double cxb = ux + vx, cyb = uy + vy;
                double cl = NativePdfMeasure.Hyp(cxb, cyb);
                // The centre lies radius / sin(θ/2) along the bisector: about 14.14 for radius 10
                // at a right angle.
                double dc = half / Math.Sin(ang / 2);
                double cx = prev[0] + cxb / cl * dc, cy = prev[1] + cyb / cl * dc;
                double sa = Math.Atan2(ay2 - cy, ax2 - cx);
                // The sweep is brought into the range -π to π so the arc takes the short way
                // round.
                double sweep = Math.Atan2(by2 - cy, bx2 - cx) - sa;
                while (sweep > Math.PI) sweep -= 2 * Math.PI;
                while (sweep < -Math.PI) sweep += 2 * Math.PI;
                // A step is at most π/64 rad, with no fewer than 8 steps: a right-angle sweep of
                // π/2 gives 32 steps.
                int steps = (int)Math.Max(8, Math.Ceiling(Math.Abs(sweep) / (Math.PI / 64)));
                // The loop is inclusive, so both tangent points are emitted and the arc's points
                // stand in for the corner.
                for (int st = 0; st <= steps; st++)
                {
                    double a = sa + sweep * st / steps;
                    o.Add(new[] { cx + half * Math.Cos(a), cy + half * Math.Sin(a) });
                }
            }
            return o.ToArray();
        }

        /// <summary>lineTool's dot-dash cycle as drawn — the cycle's dots scaled by `max(1, lw/2)` (web `useLayerState`: `dots.map(dot => dot * max(1, lw / 2))`).</summary>
        public static double[] DashOf(double[] dash, double w)
        {
            var o = new List<double>();
            // The factor never drops below 1: a width of 6 gives 3, and a width of 1 gives 1.
            double k = Math.Max(1, w / 2);
            for (int j = 0; j < dash.Length; j++)
            {
                double d = dash[j];
                // Zero or NaN entries become 1 before scaling, so no dash or gap in the cycle is
                // empty.
                if (d == 0 || double.IsNaN(d)) d = 1;
                o.Add(d * k);
            }
            return o.ToArray();
        }

        /// <summary>symbolsAt's — one arrow per `every` points along the outline's segments, each [x,y,heading in degrees]; `closed` walks the shape round. The spacing left over at a segment's end carries into the next segment.</summary>
        public static double[][] LineSyms(double[][] P0, bool closed, double every)
        {
            var P = new List<double[]>();
            for (int j = 0; j < P0.Length; j++) P.Add(P0[j]);
            // Repeating the first point lets a closed shape's closing segment carry symbols too.
            if (closed && P0.Length > 0) P.Add(P0[0]);
            // The spacing defaults to 40 when zero or NaN and is held at 10 or more, so 5 becomes
            // 10.
            if (every == 0 || double.IsNaN(every)) every = 40;
            every = Math.Max(10, every);
            var out2 = new List<double[]>();
            // The first symbol sits half a spacing in from the start.
            double next = every / 2;
            for (int j = 0; j + 1 < P.Count; j++)
            {
                double[] a = P[j], b = P[j + 1];
                double len = NativePdfMeasure.Hyp(b[0] - a[0], b[1] - a[1]);
                // A zero-length segment is skipped and leaves the carried distance untouched.
                if (len == 0) continue;
                // The heading is in degrees, counterclockwise from +x with y up.
                double ang = Math.Atan2(b[1] - a[1], b[0] - a[0]) * 180 / Math.PI;
                for (; next <= len; next += every)
                {
                    double t = next / len;
                    out2.Add(new[] { a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t, ang });
                }
                // The remainder carries on: with spacing 40 and a 30 pt first segment, one symbol
                // lands at 20, and next becomes 60 - 30 = 30 into the following segment.
                next -= len;
            }
            return out2.ToArray();
        }

        /// <summary>The hatch's spacing — `8 * max(.2, scale)` points (a scale of 0 draws as 1), shared so the draw and the row-range walk agree on it.</summary>
        public static double HatchScale(double sc) => Math.Max(0.2, sc == 0 || double.IsNaN(sc) ? 1 : sc);

        /// <summary>hatchOf's — the ranges walked (indices i0,i1,j0,j1, fixed step by), under the rule rotated by `ang` degrees into the direction vector (cos,sin)/perpendicular (-sin,cos). The four corners are projected onto both axes.</summary>
        public static double[] HatchRange(double sc, double ang, double x0, double y0, double x1, double y1)
        {
            // The step is 8 times the clamped scale: a scale of 0.1 gives 1.6, and a scale of 0
            // gives 8.
            double step = 8 * HatchScale(sc);
            double r = ang * Math.PI / 180;
            double cos = Math.Cos(r), sin = Math.Sin(r);
            double minx = double.PositiveInfinity, miny = double.PositiveInfinity, maxx = double.NegativeInfinity, maxy = double.NegativeInfinity;
            double[][] corner = { new[]{x0,y0}, new[]{x1,y0}, new[]{x1,y1}, new[]{x0,y1} };
            for (int j = 0; j < 4; j++)
            {
                // p is a corner's coordinate along the rotated direction and q its coordinate
                // along the perpendicular.
                double p = corner[j][0]*cos + corner[j][1]*sin;
                double q = -corner[j][0]*sin + corner[j][1]*cos;
                minx = Math.Min(minx, p); miny = Math.Min(miny, q); maxx = Math.Max(maxx, p); maxy = Math.Max(maxy, q);
            }
            // Flooring min and max by the step gives the first and last line indices on each axis,
            // with the step appended as a fifth value: at 0° and x from 0 to 20 with step 8, i0 is
            // 0 and i1 is 2.
            return new[] { Math.Floor(minx/step), Math.Floor(maxx/step), Math.Floor(miny/step), Math.Floor(maxy/step), step };
        }

        /// <summary>drawOrderLayer's ordering — keep just the indices a layer shows.</summary>
        public static int[] Keep(int[] ord, bool[] shown) { var K = new List<int>(); for (int j = 0; j < ord.Length; j++) if (ord[j] < shown.Length && shown[ord[j]]) K.Add(ord[j]); return K.ToArray(); }
    }

    // ---------------------------------------------------------------
    // A layer's record (web sketchLayers) — its in-memory marks, seen by the PDF panels' list and visibility menu.
    // ---------------------------------------------------------------
    internal sealed class NativePdfLayer4
    {
        /// <summary>
        /// On starts true, so a new record counts as on until set otherwise.
        /// </summary>
        public string? N; public bool On = true, Lk;
    }
    // ---------------------------------------------------------------
    // A product-list screen.
    // ---------------------------------------------------------------
    public sealed class NPPill { public string T = ""; public Color Bg, Fg; public bool HasBg, Sub; }

    public sealed class NPCell
    {
        public string T = "", S = "";
        /// <summary>
        /// Bar stays -1 when the JSON has no "bar".
        /// </summary>
        public double V, Bar = -1;
        /// <summary>
        /// HasV tells a real zero V apart from an absent one.
        /// </summary>
        public bool HasV, M;
        public List<NPPill> P = new();
    }

    /// <summary>
    /// C is -1 when "c" is absent, and HasOn tells a missing "on" apart from false.
    /// </summary>
    public sealed class NPAct { public string K = "", Label = ""; public bool Check, On, HasOn, Dis, Danger; public int C = -1; }

    public sealed class NPRow
    {
        public string Id = "";
        /// <summary>
        /// Lane is -1 for rows without a lane; Web is the row's position in arrival order across
        /// all chunks.
        /// </summary>
        public int Lane = -1, Web;
        public NPCell[] Cells = Array.Empty<NPCell>();
        public Color Dot, Bg;
        /// <summary>
        /// HasDot and HasBg are set only for non-empty colour strings; Up and Down come from an
        /// array "mv", and Drag from a scalar one.
        /// </summary>
        public bool HasDot, HasBg, Up, Down, Drag;
        /// <summary>
        /// H is lowered when read.
        /// </summary>
        public string H = "";
        public double Bar = -1;
        public List<NPAct> Acts = new();
    }

    /// <summary>
    /// HasN is set only when "n" is a JSON number.
    /// </summary>
    public sealed class NPTab { public string K = "", Label = ""; public int N; public bool HasN, On; }

    public sealed class NPSelect
    {
        public string K = "", Label = "", Value = "";
        public List<string[]> Opts = new(); // [value, caption]
    }

    public sealed class NPItem { public string T = "", S = ""; public List<NPAct> Acts = new(); }

    public sealed class NPPanel { public string Title = ""; public List<NPItem> Items = new(); }

    public sealed class NPCol { public string Label = ""; public bool Num; }

    public sealed class NPLane { public string Label = ""; public int N; }

    public sealed class NativeProdList
    {
        public bool Search;
        /// <summary>
        /// ChunksExpected comes from "chunks", and ChunksIn rises by one per AddChunk call.
        /// </summary>
        public int Seq, ChunksExpected, ChunksIn, N;
        /// <summary>
        /// Only the exact kind "board" counts; a missing kind reads as "table".
        /// </summary>
        public bool Board => Kind == "board";
        public string Id = "", Screen = "", St = "", Title = "", Sub = "", Hint = "", Q = "", Ph = "", Kind = "table", EmptyT = "", EmptyS = "";
        public readonly List<string> Notes = new();
        public readonly List<List<NPTab>> Groups = new();
        public readonly List<NPSelect> Selects = new();
        public readonly List<NPAct> Acts = new();
        public readonly List<NPPanel> Panels = new();
        public readonly List<NPCol> Cols = new();
        public readonly List<NPLane> Lanes = new();
        public readonly List<NPRow> Rows = new();
        public NPCell[]? Foot;
        /// <summary>
        /// These defaults stay when there is no theme or a theme entry is empty.
        /// </summary>
        public Color Bg = Color.White, Fg = Color.Black, Mute = Color.Gray, Line = Color.Gainsboro, Head = Color.Gray, Acc = Color.FromArgb(0x39, 0xB5, 0x4A), Card = Color.White, LaneBg = Color.FromArgb(0xF1, 0xF2, 0xEF);
        public bool Dark;
        public string Font = "";

        // ---- JSON readers.
        static string Str(System.Text.Json.Nodes.JsonNode? n, string d = "") { try { return n == null ? d : (n.GetValueKind() == System.Text.Json.JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString()); } catch { return d; } }
        /// <summary>
        /// Anything GetValue cannot return as a double falls back to d instead of throwing.
        /// </summary>
        static double Num(System.Text.Json.Nodes.JsonNode? n, double d = 0) { try { return n == null ? d : n.GetValue<double>(); } catch { return d; } }
        /// <summary>
        /// Only JSON true or a nonzero number counts as true; a string such as "true" reads as
        /// false.
        /// </summary>
        static bool Bool(System.Text.Json.Nodes.JsonNode? n) { try { return n != null && (n.GetValueKind() == System.Text.Json.JsonValueKind.True || (n.GetValueKind() == System.Text.Json.JsonValueKind.Number && n.GetValue<double>() != 0)); } catch { return false; } }
        /// <summary>
        /// An empty string keeps the default, but any non-empty text goes through Css, so text that
        /// will not parse becomes grey, not the default.
        /// </summary>
        static Color Col(System.Text.Json.Nodes.JsonNode? n, Color d) { var s = Str(n, ""); return s.Length > 0 ? Css(s) : d; }

        /// <summary>Best-effort CSS color parser — #rgb/#rrggbb and rgb()/rgba() (space, comma or slash separated), grey otherwise.</summary>
        public static Color Css(string str)
        {
            // Null is treated as empty, and the text is trimmed and lowered before matching.
            var s = (str ?? "").Trim().ToLowerInvariant();
            if (s.StartsWith("#"))
            {
                string hex = s.Substring(1);
                // Short hex is doubled per digit: "#f80" becomes "ff8800", that is (255,136,0).
                if (hex.Length == 3) hex = "" + hex[0] + hex[0] + hex[1] + hex[1] + hex[2] + hex[2];
                // Only six hex digits parse here; other lengths fall through to the grey fallback.
                if (hex.Length == 6 && int.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int v))
                    return Color.FromArgb(255, (v >> 16) & 255, (v >> 8) & 255, v & 255);
            }
            int i = s.IndexOf('('), j = s.LastIndexOf(')');
            if (s.StartsWith("rgb") && i >= 0 && j > i)
            {
                // Split on commas, spaces and slashes; any token that fails to parse, a percentage
                // included, counts as 0.
                var nums = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(s.Substring(i + 1, j - i - 1).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries),
                    x => double.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0.0));
                if (nums.Length >= 3)
                    return Color.FromArgb(C((nums.Length > 3 ? nums[3] : 1) * 255), C(nums[0]), C(nums[1]), C(nums[2]));
            }
            // Every channel is clamped to 0..255 and rounded.
            int C(double x) => (int)Math.Round(Math.Max(0, Math.Min(255, x)));
            // Anything not matched above comes out as mid grey (153,153,153).
            return Color.FromArgb(255, 153, 153, 153);
        }

        /// <summary>
        /// Reads one action object; a null node gives empty strings, false flags and C -1.
        /// </summary>
        static NPAct Act(System.Text.Json.Nodes.JsonNode? a) => new()
        {
            K = Str(a?["k"]), Label = Str(a?["label"]),
            Check = Bool(a?["check"]), On = Bool(a?["on"]), HasOn = a?["on"] != null, Dis = Bool(a?["dis"]), Danger = Bool(a?["danger"]),
            C = a?["c"] == null ? -1 : (int)Num(a["c"], -1)
        };

        static NPCell Cell(System.Text.Json.Nodes.JsonNode? c)
        {
            // Bar is -1 when absent, the same rule as for rows.
            var cell = new NPCell { T = Str(c?["t"]), S = Str(c?["s"]), M = Bool(c?["m"]), Bar = c?["bar"] == null ? -1 : Num(c["bar"], -1) };
            if (c?["v"] != null) { cell.V = Num(c["v"], 0); cell.HasV = true; }
            if (c?["p"] is System.Text.Json.Nodes.JsonArray pills)
                foreach (var p in pills)
                {
                    bool bg = Str(p?["bg"]).Length > 0;
                    var pill = new NPPill { T = Str(p?["t"]), Sub = Bool(p?["sub"]), HasBg = bg };
                    // A pill without "bg" is transparent, and one without "fg" gets Color.Empty,
                    // so the two cases stay apart.
                    pill.Bg = bg ? Css(Str(p?["bg"])) : Color.Transparent;
                    pill.Fg = Str(p?["fg"]).Length > 0 ? Css(Str(p?["fg"])) : Color.Empty;
                    cell.P.Add(pill);
                }
            return cell;
        }

        /// <summary>
        /// Reads everything except rows, which arrive through AddChunk. A section that is missing
        /// or not of the expected JSON kind leaves its list empty, and Foot stays null.
        /// </summary>
        public NativeProdList(System.Text.Json.Nodes.JsonNode o)
        {
            // Seq, like the other counts here, is truncated to int.
            Id = Str(o["id"]); Seq = (int)Num(o["seq"]); Screen = Str(o["screen"]); St = Str(o["st"]); Title = Str(o["title"]); Sub = Str(o["sub"]); Hint = Str(o["hint"]); Q = Str(o["q"]); Ph = Str(o["ph"]);
            Kind = Str(o["kind"], "table"); Search = Bool(o["search"]); ChunksExpected = (int)Num(o["chunks"]); N = (int)Num(o["n"]);
            if (o["notes"] is System.Text.Json.Nodes.JsonArray no) foreach (var x in no) Notes.Add(Str(x));
            // A group that is not an array still adds an empty tab list, which keeps group
            // positions in step.
            if (o["groups"] is System.Text.Json.Nodes.JsonArray go) foreach (var gr in go)
                {
                    var tabs = new List<NPTab>();
                    if (gr is System.Text.Json.Nodes.JsonArray tr) foreach (var t in tr)
                            tabs.Add(new NPTab { K = Str(t?["k"]), Label = Str(t?["label"]), N = (int)Num(t?["n"]), HasN = t?["n"] != null && t["n"]!.GetValueKind() == System.Text.Json.JsonValueKind.Number, On = Bool(t?["on"]) });
                    Groups.Add(tabs);
                }
            if (o["selects"] is System.Text.Json.Nodes.JsonArray so) foreach (var s in so)
                {
                    var ns = new NPSelect { K = Str(s?["k"]), Label = Str(s?["label"]), Value = Str(s?["value"]) };
                    // Each option is stored as [value, caption], read from "v" and "t".
                    if (s?["opts"] is System.Text.Json.Nodes.JsonArray op) foreach (var x in op) ns.Opts.Add(new[] { Str(x?["v"]), Str(x?["t"]) });
                    Selects.Add(ns);
                }
            if (o["acts"] is System.Text.Json.Nodes.JsonArray ao) foreach (var a in ao) Acts.Add(Act(a));
            if (o["panels"] is System.Text.Json.Nodes.JsonArray po) foreach (var p in po)
                {
                    var pn = new NPPanel { Title = Str(p?["title"]) };
                    if (p?["items"] is System.Text.Json.Nodes.JsonArray it) foreach (var i in it)
                        {
                            var item = new NPItem { T = Str(i?["t"]), S = Str(i?["s"]) };
                            if (i?["acts"] is System.Text.Json.Nodes.JsonArray ia) foreach (var a in ia) item.Acts.Add(Act(a));
                            pn.Items.Add(item);
                        }
                    Panels.Add(pn);
                }
            if (o["cols"] is System.Text.Json.Nodes.JsonArray coo) foreach (var c in coo) Cols.Add(new NPCol { Label = Str(c?["label"]), Num = Bool(c?["num"]) });
            if (o["lanes"] is System.Text.Json.Nodes.JsonArray lo) foreach (var l in lo) Lanes.Add(new NPLane { Label = Str(l?["label"]), N = (int)Num(l?["n"]) });
            if (o["foot"] is System.Text.Json.Nodes.JsonArray fo) Foot = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(fo, Cell));
            if (o["empty"] is System.Text.Json.Nodes.JsonObject empty) { EmptyT = Str(empty["t"]); EmptyS = Str(empty["s"]); }
            // Each theme entry falls back to the colour it already holds when empty.
            if (o["theme"] is System.Text.Json.Nodes.JsonObject th)
            {
                Bg = Col(th["bg"], Bg); Fg = Col(th["fg"], Fg); Mute = Col(th["mute"], Mute); Line = Col(th["line"], Line); Head = Col(th["head"], Head); Acc = Col(th["acc"], Acc); Card = Col(th["card"], Card); LaneBg = Col(th["lane"], LaneBg);
                Dark = Bool(th["dark"]); Font = Str(th["font"]);
            }
        }

        /// <summary>
        /// Appends one chunk's rows; ChunksIn rises even when the chunk has no "rows".
        /// </summary>
        public void AddChunk(System.Text.Json.Nodes.JsonNode o)
        {
            if (o["rows"] is System.Text.Json.Nodes.JsonArray ro) foreach (var r in ro)
                {
                    // Null entries are skipped and take no Web index.
                    if (r == null) continue;
                    // Web is Rows.Count before the add, so indices keep counting across chunks: a
                    // second chunk after 50 rows starts at 50.
                    var row = new NPRow { Id = Str(r["id"]), Lane = r["lane"] == null ? -1 : (int)Num(r["lane"], -1), H = Str(r["h"]).ToLowerInvariant(), Web = Rows.Count, Bar = r["bar"] == null ? -1 : Num(r["bar"], -1) };
                    if (r["cells"] is System.Text.Json.Nodes.JsonArray ce) row.Cells = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(ce, Cell));
                    if (Str(r["dot"]).Length > 0) { row.Dot = Css(Str(r["dot"])); row.HasDot = true; }
                    if (Str(r["bg"]).Length > 0) { row.Bg = Css(Str(r["bg"])); row.HasBg = true; }
                    // An array "mv" gives the two move flags Up and Down; any other value is read
                    // as a single Drag flag.
                    if (r["mv"] is System.Text.Json.Nodes.JsonArray mv) { row.Up = mv.Count > 0 && Bool(mv[0]); row.Down = mv.Count > 1 && Bool(mv[1]); }
                    else row.Drag = Bool(r["mv"]);
                    if (r["acts"] is System.Text.Json.Nodes.JsonArray ac) foreach (var a in ac) row.Acts.Add(Act(a));
                    Rows.Add(row);
                }
            ChunksIn++;
        }
    }
}
