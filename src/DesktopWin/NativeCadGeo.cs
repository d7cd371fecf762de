/*
 * Turns drawing entities into line, arc and circle segments and answers geometric questions about
 * them: nearest points, intersections, hit distances, bounding boxes and text outlines. FindSnap
 * and the richer FindSnap3 use these to score candidate points by kind rank plus cursor distance.
 * Point3 chains FindSnap3, Constrain3 and Track into one cursor resolution. SnapCtx is the shared
 * mutable state: the base point, the parallel reference that FindSnap3 writes and Constrain3
 * reads, and the tracking points kept by Acquire. Box must have filled each entity's bounds before
 * the snap and pick searches, which cull on them. ParsePt and Arc3 turn typed input and three
 * clicks into geometry, and the Dyn functions lay out dynamic-input labels and dimension lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DesktopWin
{
	// ═══════════════════════ Native CAD geometry core ═══════════════════════
	// Object snap, point constraints, tracking and dynamic-input geometry.
	// Rounding is Math.round style (half toward +inf) throughout.
	//
	// Entity model (NCEnt.T, NCEnt.V):
	//   T=1 line    : V = [x1,y1,x2,y2]
	//   T=2 circle  : V = [cx,cy,r]
	//   T=3 arc     : V = [cx,cy,r,a0,a1]  (degrees, swept counter-clockwise a0→a1)
	//   T=4 polyline: V = [x,y,bulge]*n ; Closed
	//   T=5 text    : V = [x,y,height,rotation,width factor] ; S, Just
	// Bounding boxes (X0..Y1, Bx flag) are filled in by Box.
	public static class NativeCadGeo
	{
		/// <summary>
		/// E guards near-zero lengths, determinants and sweeps; TOL is the slack for segment
		/// parameters, for arc angles in degrees and for point coincidence.
		/// </summary>
		private const double E = 1e-9, TOL = 1e-6;
		/// <summary>
		/// Offset used by the dynamic-input layouts below to push a label clear of its dimension
		/// line or arc.
		/// </summary>
		private const double GAP = 34.0;

		// ---------------------------------------------------------------
		// Angles
		public static double Rad(double d) { return d * Math.PI / 180.0; }
		/// <summary>
		/// C# % keeps the dividend's sign, so a negative remainder is lifted by 360 to land in
		/// [0,360); for example -30 gives 330 and 725 gives 5.
		/// </summary>
		public static double Nd(double a) { a %= 360; if (a < 0) a += 360; return a; }
		/// <summary>
		/// A point on the centre gives Atan2(0,0), so its angle is 0.
		/// </summary>
		public static double Ang(double cx, double cy, double px, double py)
		{ return Nd(Math.Atan2(py - cy, px - cx) * 180.0 / Math.PI); }
		// sweep a0→a1 CCW = Nd(d); a 0.0 sweep means full circle (360).
		public static double Sweep(double a0, double a1)
		{ var s = Nd(a1 - a0); if (s < E) s = 360.0; return s; }
		/// <summary>
		/// A point is inside when its offset from a0 is within the sweep plus tol, or within tol
		/// short of a full turn, so angles just before a0 count too. Example: a0=350, a1=10 give
		/// sweep 20; a=5 has offset 15 and is inside, while a=20 has offset 30 and is outside.
		/// </summary>
		public static bool InArc(double a, double a0, double a1, double tol)
		{ var s = Sweep(a0, a1); var d = Nd(a - a0); return d <= s + tol || d >= 360 - tol; }
		public static double Dist(double ax, double ay, double bx, double by)
		{ return Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by)); }
		// JS Math.round ties toward +Infinity (C# MidpointRounding.ToEven is
		// NOT this).
		public static double JsRound(double v) { return Math.Floor(v + 0.5); }

		// ---------------------------------------------------------------
		// Segmentation (output: NCSeg list)
		public static bool BulgeArc(double px, double py, double qx, double qy, double b, out NCSeg s)
		{
			// The out value stays default whenever false is returned; callers then emit a straight
			// segment instead.
			s = default;
			// A bulge is the tangent of a quarter of the included angle, so theta is that angle in
			// radians; b=1 gives π, a half circle.
			var theta = 4 * Math.Atan(Math.Abs(b));
			var chord = Dist(px, py, qx, qy);
			// Coincident ends or a near-zero bulge cannot define an arc.
			if (chord < E || Math.Abs(b) < E) return false;
			// Radius from chord and included angle: chord 2 with b=1 gives 2/(2·sin(π/2)) = 1.
			var r = chord / (2 * Math.Sin(theta / 2));
			var mx = px + (qx - px) * 0.5; var my = py + (qy - py) * 0.5;
			// Signed distance from the chord midpoint to the centre. For |b| > 1 the angle exceeds
			// π, the cosine turns negative and the centre moves to the other side of the chord,
			// giving the major arc. With b=1 it is 0, so the centre is the midpoint.
			var h = r * Math.Cos(theta / 2);
			// Left-hand perpendicular of the direction p→q, normalised on the next lines.
			var nx0 = -(qy - py); var ny0 = qx - px;
			var nl = Math.Sqrt(nx0 * nx0 + ny0 * ny0);
			if (nl < E) { nx0 = 0; ny0 = 0; } else { nx0 /= nl; ny0 /= nl; }
			// A positive bulge puts the centre on the left of p→q, a negative one on the right.
			var s2 = b > 0 ? 1 : -1;
			var cx = mx + nx0 * (s2 * h); var cy = my + ny0 * (s2 * h);
			s = new NCSeg { T = 1, Cx = cx, Cy = cy, R = r };
			// Arcs are stored counter-clockwise, so a negative bulge swaps the ends and sets Rev
			// to mark that the polyline runs the stored arc backwards.
			if (b > 0) { s.A0 = Ang(cx, cy, px, py); s.A1 = Ang(cx, cy, qx, qy); s.Rev = false; }
			else { s.A0 = Ang(cx, cy, qx, qy); s.A1 = Ang(cx, cy, px, py); s.Rev = true; }
			return true;
		}

		/// <summary>
		/// Segment kinds differ from entity kinds: T=0 line, T=1 arc, T=2 full circle. Text and
		/// unknown kinds yield an empty list, which later makes their hit distance infinite.
		/// </summary>
		public static List<NCSeg> Segs(NCEnt e)
		{
			var out_ = new List<NCSeg>(); var v = e.V;
			if (e.T == 1 && v.Length >= 4) { out_.Add(new NCSeg { T = 0, Ax = v[0], Ay = v[1], Bx = v[2], By = v[3] }); }
			else if (e.T == 2 && v.Length >= 3) { out_.Add(new NCSeg { T = 2, Cx = v[0], Cy = v[1], R = v[2] }); }
			else if (e.T == 3 && v.Length >= 5) { out_.Add(new NCSeg { T = 1, Cx = v[0], Cy = v[1], R = v[2], A0 = v[3], A1 = v[4] }); }
			else if (e.T == 4)
			{
				// Vertices are triples; trailing values that do not complete a triple are ignored.
				var n = v.Length / 3;
				// A closed polyline adds the edge from the last vertex back to the first, using
				// the last vertex's bulge.
				var lim = e.Closed ? n : n - 1;
				for (var i = 0; i < lim; ++i)
				{
					// Each vertex's bulge describes the edge leaving it, towards vertex j.
					var j = (i + 1) % n; var ax = v[3 * i]; var ay = v[3 * i + 1]; var bx = v[3 * j]; var by = v[3 * j + 1]; var b0 = v[3 * i + 2];
					// Zero-length edges are dropped so no degenerate segment reaches the
					// intersection and projection code.
					if (Dist(ax, ay, bx, by) <= E) continue;
					NCSeg arc;
					// A bulge that BulgeArc rejects falls back to a straight edge.
					if (b0 != 0 && BulgeArc(ax, ay, bx, by, b0, out arc)) out_.Add(arc);
					else out_.Add(new NCSeg { T = 0, Ax = ax, Ay = ay, Bx = bx, By = by });
				}
			}
			return out_;
		}
		// ---------------------------------------------------------------
		public static void OnC(double cx, double cy, double r, double a, out double x, out double y)
		{
			// Point on the circle at angle a degrees, measured counter-clockwise from +X.
			x = cx + r * Math.Cos(Rad(a)); y = cy + r * Math.Sin(Rad(a));
		}

		/// <summary>
		/// Returns the distance from (px,py) to the closest point of the segment and writes that
		/// point to qx,qy.
		/// </summary>
		public static double SegNear(in NCSeg s, double px, double py, out double qx, out double qy)
		{
			if (s.T == 0)
			{
				var ax = s.Ax; var ay = s.Ay; var bx = s.Bx; var by = s.By;
				var dx = bx - ax; var dy = by - ay; var len = dx * dx + dy * dy;
				// The projection parameter is clamped to [0,1] so the result stays on the segment;
				// a degenerate segment takes t=0, its start point.
				var t = len < E ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((px - ax) * dx + (py - ay) * dy) / len));
				qx = ax + dx * t; qy = ay + dy * t;
				return Dist(px, py, qx, qy);
			}
			var cx = s.Cx; var cy = s.Cy;
			// Radial projection: the closest circle point lies on the ray from the centre through
			// p.
			var a = Ang(cx, cy, px, py); OnC(cx, cy, s.R, a, out qx, out qy);
			// Full circles always accept it; arcs accept it only when that angle lies within the
			// sweep.
			if (s.T == 2 || InArc(a, s.A0, s.A1, TOL)) return Dist(px, py, qx, qy);
			// Otherwise the nearest point is whichever arc end is closer. Example: arc 0→90, r=1
			// at the origin, p=(-2,-0.1) at about 183°; the ends (1,0) and (0,1) are about 3.00
			// and 2.28 away, so (0,1) is returned.
			double ex0, ey0, ex1, ey1; OnC(cx, cy, s.R, s.A0, out ex0, out ey0); OnC(cx, cy, s.R, s.A1, out ex1, out ey1);
			double d0 = Dist(px, py, ex0, ey0), d1 = Dist(px, py, ex1, ey1);
			if (d0 < d1) { qx = ex0; qy = ey0; return d0; }
			else { qx = ex1; qy = ey1; return d1; }
		}
		// ---------------------------------------------------------------

		private static bool OnArc(in NCSeg s, double x, double y)
		{ return s.T != 1 || InArc(Ang(s.Cx, s.Cy, x, y), s.A0, s.A1, 1e-4); }

		// Line-circle.
		private static void LineCirc(in NCSeg L, in NCSeg C, List<double[]> o)
		{
			// Solves |A + t·(B−A) − C|² = R² as a·t² + b·t + c = 0, with t measured along the line
			// segment.
			var dx = L.Bx - L.Ax; var dy = L.By - L.Ay; var fx = L.Ax - C.Cx; var fy = L.Ay - C.Cy;
			var a = dx * dx + dy * dy; var b = 2 * (fx * dx + fy * dy); var c = fx * fx + fy * fy - (C.R * C.R);
			var disc = b * b - 4 * a * c;
			// A zero-length line or a clearly negative discriminant means no intersection.
			if (a < E || disc < -1e-9) return;
			var sr = Math.Sqrt(Math.Max(0, disc));
			// tiny negative disc (grazing tangency, FP error) clamps to ONE point
			var ts = disc < 1e-12 ? new[] { -b / (2 * a) } : new[] { (-b - sr) / (2 * a), (-b + sr) / (2 * a) };
			// Example: line (-2,0)→(2,0) against the unit circle at the origin gives a=16, b=-16,
			// c=3, disc=64, so t=0.25 and 0.75, the points (-1,0) and (1,0).
			foreach (var t in ts)
			{
				// Only parameters on the segment, with TOL slack at each end, are kept; arc
				// segments then filter by angle.
				if (t < -TOL || t > 1 + TOL) continue;
				var x = L.Ax + dx * t; var y = L.Ay + dy * t;
				if (OnArc(in C, x, y)) o.Add(new[] { x, y });
			}
		}

		/// <summary>
		/// Appends every intersection of two segments to o without clearing it, so callers can
		/// gather several pairs into one list.
		/// </summary>
		public static void SegX(in NCSeg a, in NCSeg b, List<double[]> o)
		{
			if (a.T == 0 && b.T == 0)
			{
				var dx1 = a.Bx - a.Ax; var dy1 = a.By - a.Ay;
				var dx2 = b.Bx - b.Ax; var dy2 = b.By - b.Ay;
				// Parallel and collinear lines give no points, even when they overlap.
				var d = dx1 * dy2 - dy1 * dx2; if (Math.Abs(d) < E) return;
				var rx = b.Ax - a.Ax; var ry = b.Ay - a.Ay;
				// t is the parameter along a and u along b; both must lie within [0,1] give or
				// take TOL.
				var t = (rx * dy2 - ry * dx2) / d; var u = (rx * dy1 - ry * dx1) / d;
				if (t >= -TOL && t <= 1 + TOL && u >= -TOL && u <= 1 + TOL) o.Add(new[] { a.Ax + dx1 * t, a.Ay + dy1 * t });
				return;
			}
			// Mixed pairs are routed with the line first, since LineCirc takes the line as its
			// first argument.
			if (a.T == 0) { LineCirc(in a, in b, o); return; }
			if (b.T == 0) { LineCirc(in b, in a, o); return; }
			var dd = Dist(a.Cx, a.Cy, b.Cx, b.Cy);
			// No points for concentric circles, for circles too far apart, or for one lying inside
			// the other.
			if (dd < E || dd > a.R + b.R + TOL || dd < Math.Abs(a.R - b.R) - TOL) return;
			// tt is the distance from a's centre along the centre line to the common chord, and h
			// is half that chord. Example: r=5 at (0,0) and r=5 at (8,0) give tt=4, h=3 and the
			// points (4,3) and (4,-3).
			var tt = (a.R * a.R - b.R * b.R + dd * dd) / (2 * dd);
			var h = Math.Sqrt(Math.Max(0, a.R * a.R - tt * tt));
			var ux = (b.Cx - a.Cx) / dd; var uy = (b.Cy - a.Cy) / dd;
			var ix = a.Cx + ux * tt; var iy = a.Cy + uy * tt;
			// tangent (1 pt)
			var cands = h < E ? new[] { new[] { ix, iy } }
				: new[] { new[] { ix - uy * h, iy + ux * h }, new[] { ix + uy * h, iy - ux * h } };
			// Each candidate must lie within both arcs; full circles accept anything.
			foreach (var p in cands)
				if (OnArc(in a, p[0], p[1]) && OnArc(in b, p[0], p[1])) o.Add(p);
		}

		// ---------------------------------------------------------------
		// TextBox — text outline as 4 corner points [x,y]*4.
		public static double[] TextBox(NCEnt e)
		{
			// Requires V to hold at least height and rotation; a null string counts as one empty
			// line.
			var lines = (e.S ?? "").Split('\n'); var ht = e.V[2];
			// V[4] scales the width only when present and positive, otherwise the factor is 1.
			var hPath = e.V.Length > 4 && e.V[4] > 0 ? e.V[4] : 1.0;
			// Width estimate from the longest line at 0.62 of the height per character, never less
			// than one character.
			var wid = Math.Max(1, lines.Max(l => l.Length)) * ht * 0.62 * hPath;
			// Extra height for the lines after the first, 1.6 heights each, extending downwards.
			var totH = (lines.Length - 1) * ht * 1.6;
			var cosR = Math.Cos(Rad(e.V[3])); var sinR = Math.Sin(Rad(e.V[3]));
			var just = e.Just ?? "";
			// Justification is read as a vertical letter (T, M, B) then a horizontal one (C or R);
			// anything else keeps the left edge at the insertion point.
			var sx = just.Length > 1 && just[1] == 'C' ? -wid / 2 : just.Length > 1 && just[1] == 'R' ? -wid : 0;
			var sy = just.Length > 0 && just[0] == 'T' ? -ht : just.Length > 0 && just[0] == 'M' ? -ht + (ht + totH) / 2 : just.Length > 0 && just[0] == 'B' ? totH : 0;
			var pp = new double[8];
			// Local rectangle with the insertion point at the origin, from 0.15 height below the
			// last baseline to one height above the first. It is listed as a closed loop:
			// bottom-left, bottom-right, top-right, top-left.
			var loc = new[] { 0.0, -ht * 0.15 - totH, wid, -ht * 0.15 - totH, wid, ht, 0.0, ht };
			// Each corner is shifted by the justification offset, rotated by V[3] degrees and
			// moved to the insertion point. Example: "AB", height 10, factor 1, justification
			// "BC", no rotation: width 12.4, offset -6.2, corners from (x-6.2, y-1.5) to (x+6.2,
			// y+10).
			for (var i = 0; i < 4; ++i)
			{
				var px = loc[2 * i] + sx; var py = loc[2 * i + 1] + sy;
				pp[2 * i] = e.V[0] + px * cosR - py * sinR; pp[2 * i + 1] = e.V[1] + px * sinR + py * cosR;
			}
			return pp;
		}

		/// <summary>
		/// Even-odd ray test towards +X over a flat [x,y]*n polygon; a point exactly on an edge may
		/// fall either way.
		/// </summary>
		public static bool InPoly(double px, double py, double[] q)
		{
			var inside = false; var n = q.Length / 2;
			for (int i = 0, j = n - 1; i < n; j = i++)
			{
				var xi = q[2 * i]; var yi = q[2 * i + 1]; var xj = q[2 * j]; var yj = q[2 * j + 1];
				// The straddle test ensures yj ≠ yi before the division, and the x test checks
				// whether the edge crosses to the right of the point.
				if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi) inside = !inside;
			}
			return inside;
		}

		// hitDist: text → interior 0 else min seg dist; else segment min (|.|)
		public static double HitDist(NCEnt e, double px, double py)
		{
			if (e.T == 5) // 5 = text
			{
				var qq = TextBox(e);
				if (InPoly(px, py, qq)) return 0;
				var m = double.PositiveInfinity;
				for (int i = 0; i < 4; ++i)
				{
					var j = (i + 1) % 4;
					double t1x, t1y;
					m = Math.Min(m, SegNear(new NCSeg { T = 0, Ax = qq[2 * i], Ay = qq[2 * i + 1], Bx = qq[2 * j], By = qq[2 * j + 1] }, px, py, out t1x, out t1y));
				}
				return m;
			}
			// Entities with no segments keep +∞ and so never pass a tolerance test.
			var best = double.PositiveInfinity;
			foreach (var s in Segs(e)) { double sx, sy; best = Math.Min(best, SegNear(in s, px, py, out sx, out sy)); }
			return best;
		}

		// ---------------------------------------------------------------
		// Box — bounding box, stored on NCEnt (X0..Y1, Bx = true).
		public static void Box(NCEnt e)
		{
			// Bounds start inverted so the first included point sets them. An entity that adds no
			// point keeps X0=+∞ and X1=−∞, a box every cull test rejects.
			var minx = double.PositiveInfinity; var miny = double.PositiveInfinity;
			var maxx = double.NegativeInfinity; var maxy = double.NegativeInfinity;
			void Inc(double x, double y) { if (x < minx) minx = x; if (y < miny) miny = y; if (x > maxx) maxx = x; if (y > maxy) maxy = y; }
			var v = e.V;
			// Arcs use the full circle's square, which encloses the arc but can be larger than its
			// true extent.
			if (e.T == 1) { Inc(v[0], v[1]); Inc(v[2], v[3]); } // line
			else if (e.T == 2 || e.T == 3) { Inc(v[0] - v[2], v[1] - v[2]); Inc(v[0] + v[2], v[1] + v[2]); } // circle / arc
			else if (e.T == 5) { var pp = TextBox(e); for (int i = 0; i < 4; i++) Inc(pp[2 * i], pp[2 * i + 1]); }
			else
			{
				foreach (var s in Segs(e))
				{
					if (s.T == 0) { Inc(s.Ax, s.Ay); Inc(s.Bx, s.By); continue; }
					// Polyline arcs add their start, their end at A0 plus the sweep, and each axis
					// angle 0, 90, 180, 270 inside the sweep, the only places the extent can go
					// past the end points.
					var sw = Sweep(s.A0, s.A1);
					double bx, by; OnC(s.Cx, s.Cy, s.R, s.A0, out bx, out by); Inc(bx, by);
					double ex, ey; OnC(s.Cx, s.Cy, s.R, s.A0 + sw, out ex, out ey); Inc(ex, ey);
					foreach (var ax in new[] { 0.0, 90, 180, 270 })
						if (InArc(ax, s.A0, s.A1, TOL))
						{ double xx, yy; OnC(s.Cx, s.Cy, s.R, ax, out xx, out yy); Inc(xx, yy); }
				}
			}
			e.X0 = minx; e.Y0 = miny; e.X1 = maxx; e.Y1 = maxy; e.Bx = true;
		}

		// ---------------------------------------------------------------
		// FindSnap — lowest rank-weighted distance wins; ties keep the first
		// candidate.
		// KindKey order exported for result mapping.
		public static readonly double[] Rank = { 0 /*end*/, 2 /*mid*/, 1 /*cen*/, 3 /*qua*/, 0 /*int*/, 4 /*per*/, 6 /*nea*/, 0 /*ins*/ };
		/// <summary>
		/// KindKey and KindName run parallel to Rank, so one index names one snap kind in all
		/// three.
		/// </summary>
		public static readonly string[] KindKey = { "end", "mid", "cen", "qua", "int", "per", "nea", "ins" };
		public static readonly string[] KindName = { "Endpoint", "Midpoint", "Center", "Quadrant", "Intersection", "Perpendicular", "Nearest", "Insertion" };

		// pts: flat [x,y, kindIdx, layerIdx] per snap point; ptEnt maps each to its entity.
		public static NCSnapHit FindSnap(double wx, double wy, double tol, IList<NCEnt> ents, double[] pts, int npts, int[] ptEnt, double[] entBox, bool[] layerOn, bool[] on, bool hasBase, double bx, double by)
		{
			// Best-so-far starts empty with an infinite score, so a later candidate replaces it
			// only when it scores strictly lower.
			var best = new NCSnapHit { Ok = false, Score = double.PositiveInfinity };
			// direct shape-pt phase (kind index 0..7 on/off)
			void Consider(double bw, double cd, int ch)
			{
				// Kinds outside 0..7 or switched off in on are ignored, as are candidates farther
				// than tol from the cursor.
				if (ch < 0 || ch >= 8 || !on[ch]) return;
				var cdist = Dist(bw, cd, wx, wy); if (cdist > tol) return;
				// The score adds Rank·tol/4 to the cursor distance. With tol=12 an endpoint 5 away
				// scores 5 and beats a midpoint right under the cursor, which scores 6. Nearest
				// (rank 6) adds 1.5·tol, so it wins only when nothing else scores lower.
				var sc = Rank[ch] * tol * 0.25 + cdist;
				if (sc < best.Score) best = new NCSnapHit { Ok = true, X = bw, Y = cd, Kind = ch, Score = sc };
			}
			// npts counts doubles, four per point; a trailing partial group is skipped. A layer
			// index outside layerOn counts as visible.
			for (int i = 0; i + 4 <= npts; i += 4)
			{
				var li = (int)pts[i + 3]; if (li >= 0 && li < layerOn.Length && !layerOn[li]) continue;
				var ei = ptEnt != null && i / 4 < ptEnt.Length ? ptEnt[i / 4] : -1;
				// When the point's entity has a known box (NaN marks an unknown one), points of
				// entities whose box lies more than tol from the cursor are skipped before any
				// distance work.
				if (ei >= 0 && entBox != null && 4 * ei + 3 < entBox.Length && !double.IsNaN(entBox[4 * ei]) && (wx < entBox[4 * ei] - tol || wx > entBox[4 * ei + 2] + tol || wy < entBox[4 * ei + 1] - tol || wy > entBox[4 * ei + 3] + tol)) continue;
				Consider(pts[i], pts[i + 1], (int)pts[i + 2]);
			}
			// near-entity list with shown+box filter
			var near = new List<NCEnt>();
			// near relies on the X0..Y1 bounds filled by Box; an entity is kept when its layer is
			// shown and the cursor lies within tol of its box.
			foreach (var e in ents)
			{
				if (e.L >= 0 && e.L < layerOn.Length && !layerOn[e.L]) continue;
				if (wx < e.X0 - tol || wx > e.X1 + tol || wy < e.Y0 - tol || wy > e.Y1 + tol) continue;
				near.Add(e);
			}
			foreach (var e in near)
			{
				// Quadrants: all four for circles, only those inside the sweep for arcs; text
				// offers its insertion point. Proxy entities give none of these, but still take
				// part in nearest and intersection below.
				if (e.Proxy) continue;
				if (e.T == 2) foreach (var ax in new[] { 0.0, 90, 180, 270 }) { double px, py; OnC(e.V[0], e.V[1], e.V[2], ax, out px, out py); Consider(px, py, 3); }
				else if (e.T == 3) foreach (var ax in new[] { 0.0, 90, 180, 270 }) { if (InArc(ax, e.V[3], e.V[4], TOL)) { double px, py; OnC(e.V[0], e.V[1], e.V[2], ax, out px, out py); Consider(px, py, 3); } }
				else if (e.T == 5) Consider(e.V[0], e.V[1], 7);
			}
			foreach (var e in near)
			{
				// Nearest uses a tighter 0.6·tol window and skips text and entities flagged
				// NoNear.
				if (e.T == 5 || e.NoNear) continue;
				foreach (var s in Segs(e)) { double qx, qy; if (SegNear(in s, wx, wy, out qx, out qy) <= tol * 0.6) Consider(qx, qy, 6); }
			}
			var hits = new List<NCEnt>();
			// Intersections are tried between at most eight entities within 1.5·tol, taken in list
			// order, which caps the pairwise work at 28 pairs.
			foreach (var e in near) { if (HitDist(e, wx, wy) < tol * 1.5) { hits.Add(e); if (hits.Count == 8) break; } }
			var xs = new List<double[]>();
			for (int i = 0; i < hits.Count; i++)
				for (int j = i + 1; j < hits.Count; j++)
				{
					// xs is reused per pair, so it must be cleared; intersections within a single
					// entity are never looked for.
					xs.Clear();
					var si = Segs(hits[i]); var sj = Segs(hits[j]);
					foreach (var a in si) foreach (var b in sj) SegX(in a, in b, xs);
					foreach (var p in xs) Consider(p[0], p[1], 4);
				}
			// Perpendicular: the foot of the base point on each straight segment of a hit entity,
			// kept only when it falls on the segment and still subject to the tol test around the
			// cursor.
			if (hasBase)
				foreach (var e in hits)
					foreach (var s in Segs(e))
						if (s.T == 0) { double dx = s.Bx - s.Ax, dy = s.By - s.Ay, dd = dx * dx + dy * dy; if (dd <= 0) continue; var t = ((bx - s.Ax) * dx + (by - s.Ay) * dy) / dd; if (t > -1e-6 && t < 1 + 1e-6) Consider(s.Ax + dx * t, s.Ay + dy * t, 5); }
			return best;
		}

		// ---------------------------------------------------------------
		// Constrain — ortho, polar and grid constraints relative to the base point.
		public static double[] Constrain(double wx, double wy, bool hasBase, double bx, double by, bool box, bool ortho, bool polar, double polarInc, bool gsnap, double gstep)
		{
			// Grid snap rounds each coordinate to the nearest multiple of gstep, ties upward; with
			// grid snap off the cursor passes through.
			double[] Grid() { return gsnap ? new[] { JsRound(wx / gstep) * gstep, JsRound(wy / gstep) * gstep } : new[] { wx, wy }; }
			// Without a base point, or while dragging a box, only the grid applies.
			if (!hasBase | box) return Grid();
			// A cursor on the base point has no direction, so it is returned untouched, without
			// grid rounding.
			var dx0 = wx - bx; var dy0 = wy - by; if (Math.Sqrt(dx0 * dx0 + dy0 * dy0) < E) return new[] { wx, wy };
			var ang = Math.Atan2(dy0, dx0) * 180.0 / Math.PI;
			if (ortho)
			{
				// Ortho picks the nearest multiple of 90° and projects the offset onto it; the
				// grid then rounds the distance along that axis, not the coordinates. Example:
				// base (0,0), cursor (10,3) at about 16.7° locks to 0° with pr=10; with gstep 4,
				// 2.5 rounds up to 3, giving (12,0).
				var lk = JsRound(ang / 90) * 90; var cs = Math.Cos(Rad(lk)); var sn = Math.Sin(Rad(lk));
				var pr = dx0 * cs + dy0 * sn; if (gsnap) pr = JsRound(pr / gstep) * gstep;
				return new[] { bx + cs * pr, by + sn * pr };
			}
			if (polar && polarInc > 0)
			{
				// Polar locks only within 3.5° of the nearest multiple of polarInc, and the locked
				// point is not grid-rounded; outside that window the grid rule applies.
				var la = JsRound(ang / polarInc) * polarInc;
				if (Math.Abs(ang - la) < 3.5)
				{ var cs = Math.Cos(Rad(la)); var sn = Math.Sin(Rad(la)); var pr = dx0 * cs + dy0 * sn; return new[] { bx + cs * pr, by + sn * pr }; }
			}
			return Grid();
		}

		// ---------------------------------------------------------------
		// ParsePt — typed point input: x,y  @dx,dy  d<a  @d<a  or a distance
		// along the cursor direction. Returns absolute [x,y] or null.
		static readonly Regex rxPolar = new Regex(@"^(@)?(-?\d*\.?\d+)<(-?\d*\.?\d+)$");
		/// <summary>
		/// Number tokens take an optional minus, digits and an optional fraction; exponents and a
		/// leading plus do not match, so such input returns null.
		/// </summary>
		static readonly Regex rxXY = new Regex(@"^(@)?(-?\d*\.?\d+),(-?\d*\.?\d+)$");
		static readonly Regex rxN = new Regex(@"^(-?\d*\.?\d+)$");
		/// <summary>
		/// rxDyn allows spaces around the separator, since it runs before whitespace is stripped.
		/// </summary>
		static readonly Regex rxDyn = new Regex(@"^-?\d*\.?\d+\s*(,|<)\s*-?\d*\.?\d+$");
		/// <summary>
		/// Invariant culture keeps '.' as the decimal separator whatever the system locale.
		/// </summary>
		static double Pn(string s) { return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

		public static double[] ParsePt(string text, bool hasBase, double bx, double by, bool hasCur, double cx, double cy, bool dyn)
		{
			var s0 = (text ?? "").Trim();
			// A leading # forces absolute input and suppresses the automatic @ below.
			if (s0.StartsWith("#")) s0 = s0.Substring(1);
			else if (!s0.StartsWith("@") && dyn && hasBase && rxDyn.IsMatch(s0)) s0 = "@" + s0;
			// In dynamic mode with a base point, plain "x,y" or "d<a" has just been made relative;
			// all whitespace is removed only after that test.
			var s = Regex.Replace(s0, @"\s+", "");
			Match mm;
			// Relative input measures from the base point, or from the origin when there is none.
			var ox = hasBase ? bx : 0.0; var oy = hasBase ? by : 0.0;
			// Polar form is a distance, then an angle in degrees. Example: base (10,10) and
			// "@5<90" give (10,15) up to rounding.
			if ((mm = rxPolar.Match(s)).Success)
			{
				var rx = mm.Groups[1].Success ? ox : 0.0; var ry = mm.Groups[1].Success ? oy : 0.0;
				var di = Pn(mm.Groups[2].Value) * Math.Cos(Rad(Pn(mm.Groups[3].Value)));
				var dj = Pn(mm.Groups[2].Value) * Math.Sin(Rad(Pn(mm.Groups[3].Value)));
				return new[] { rx + di, ry + dj };
			}
			if ((mm = rxXY.Match(s)).Success)
			{
				var px = Pn(mm.Groups[2].Value); var py = Pn(mm.Groups[3].Value);
				return mm.Groups[1].Success ? new[] { ox + px, oy + py } : new[] { px, py };
			}
			// A bare number needs a base point and is a distance along the base-to-cursor
			// direction, or along +X when there is no cursor or it sits on the base point.
			if ((mm = rxN.Match(s)).Success && hasBase)
			{
				var ux = 1.0; var uy = 0.0;
				if (hasCur) { double dx0 = cx - bx, dy0 = cy - by, dd = Math.Sqrt(dx0 * dx0 + dy0 * dy0); if (dd >= E) { ux = dx0 / dd; uy = dy0 / dd; } }
				var dist = Pn(mm.Groups[1].Value);
				return new[] { bx + ux * dist, by + uy * dist };
			}
			// Anything else, including a bare number without a base point, yields null.
			return null;
		}

		// Arc3 — arc through three points: [cx,cy,r,a0,a1], start and end
		// chosen by the turn direction so the arc sweeps counter-clockwise.
		public static double[] Arc3(double ax, double ay, double bx, double by, double cx, double cy)
		{
			// This determinant is near zero when the three points are collinear, and then no
			// circle exists.
			var d = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
			if (Math.Abs(d) < E) return null;
			// Circumcentre from the determinant formula. Example: (1,0), (0,1), (-1,0) give d=4,
			// centre (0,0), r=1.
			var ux = ((ax * ax + ay * ay) * (by - cy) + (bx * bx + by * by) * (cy - ay) + (cx * cx + cy * cy) * (ay - by)) / d;
			var uy = ((ax * ax + ay * ay) * (cx - bx) + (bx * bx + by * by) * (ax - cx) + (cx * cx + cy * cy) * (bx - ax)) / d;
			var r = Dist(ux, uy, ax, ay);
			// A positive cross means a→b→c turns left, so the counter-clockwise arc from a to c
			// passes b; otherwise the arc runs from c to a. In the example cross is 2, giving
			// a0=0, a1=180.
			var cross = (bx - ax) * (cy - by) - (by - ay) * (cx - bx);
			return new[] { ux, uy, r, cross > 0 ? Ang(ux, uy, ax, ay) : Ang(ux, uy, cx, cy), cross > 0 ? Ang(ux, uy, cx, cy) : Ang(ux, uy, ax, ay) };
		}

		// ---------------------------------------------------------------
		// Pick — index of the closest shown entity within tol (AABB pre-cull);
		// on equal distance the first one wins. -1 if none.
		public static int Pick(IList<NCEnt> ents, double wx, double wy, double tol, bool[] layerOn)
		{
			// Strict < lets the first entity at a given distance keep the pick.
			int best = -1; var bd = double.PositiveInfinity;
			for (int i = 0; i < ents.Count; i++)
			{
				var e = ents[i];
				if (e.L >= 0 && e.L < layerOn.Length && !layerOn[e.L]) continue;
				if (wx < e.X0 - tol || wx > e.X1 + tol || wy < e.Y0 - tol || wy > e.Y1 + tol) continue;
				// HitDist runs only for entities that pass the layer and box culls, which need
				// bounds filled by Box.
				var dv = HitDist(e, wx, wy);
				if (dv <= tol && dv < bd) { bd = dv; best = i; }
			}
			return best;
		}

		/// <summary>
		/// Layer indices outside layerOn, including negative ones, count as visible.
		/// </summary>
		private static bool Shown(bool[] layerOn, int L) { return L < 0 || L >= layerOn.Length || layerOn[L]; }

		// ===============================================================
		// Overrule values: OvrNone = -1, OvrNon = 99, otherwise a kind index.
		public const int KNea = 6, KPer = 5, KTan = 8, KExt = 9, KPar = 10, KNod = 11, KGcn = 12, KApp = 13;
		/// <summary>
		/// OvrNone means no overrule and uses the kind switches, OvrNon suppresses snapping
		/// entirely, and any other value restricts snapping to that one kind.
		/// </summary>
		public const int OvrNone = -1, OvrNon = 99;
		// --- SnapCtx: snap settings plus the acquired tracking points.
		public sealed class SnapCtx
		{
			/// <summary>
			/// Base point used for perpendicular, tangent and parallel work and for constraints.
			/// </summary>
			public bool HasBase; public double Bx, By;
			/// <summary>
			/// Parallel reference line written by FindSnap3 and read by Constrain3; it persists
			/// across calls until cleared.
			/// </summary>
			public bool HasPar; public NCSeg Par;
			/// <summary>
			/// Osnap is the master snap switch, E1 gates the geometric-centre and
			/// apparent-intersection search, and Otrack enables tracking in Point3.
			/// </summary>
			public bool Osnap = true, E1 = true, Otrack = true;
			/// <summary>
			/// Osm decides which kinds may win the ranked search and is all on by default; OsmOn
			/// separately selects geometric centre and apparent intersection and is all off by
			/// default.
			/// </summary>
			public bool[] Osm = Enumerable.Repeat(true, 14).ToArray();
			public bool[] OsmOn = new bool[14];
			public int Ovr = OvrNone;
			/// <summary>
			/// Acquired tracking points, oldest first; Acquire keeps at most four.
			/// </summary>
			public readonly List<(double X, double Y, int Kind)> Acq = new List<(double, double, int)>();
		}
		// Extended kind order (scoring through Rank3).
		public static readonly double[] Rank3 = { 0 /*end*/, 2 /*mid*/, 1 /*cen*/, 3 /*qua*/, 0 /*int*/, 4 /*per*/, 6 /*nea*/, 0 /*ins*/, 3 /*tan*/, 5 /*ext*/, 6 /*par*/, 0 /*nod*/, 1 /*gcn*/, 0 /*app*/ };
		/// <summary>
		/// KindKey3, KindName3 and Rank3 extend the kinds 0..7 with indices 8..13 that match the K
		/// constants above.
		/// </summary>
		public static readonly string[] KindKey3 = { "end", "mid", "cen", "qua", "int", "per", "nea", "ins", "tan", "ext", "par", "nod", "gcn", "app" };
		public static readonly string[] KindName3 = { "Endpoint", "Midpoint", "Center", "Quadrant", "Intersection", "Perpendicular", "Nearest", "Insertion", "Tangent", "Extension", "Parallel", "Node", "Geometric Center", "Apparent Intersection" };
		// Base3 — point, quadrant, insertion, nearest, intersection and
		// perpendicular candidates, ranked by rk; fills near with the
		// entities whose box contains the cursor.
		static NCSnapHit Base3(double wx, double wy, double tol, IList<NCEnt> ents, double[] pts, int npts, int[] ptEnt, double[] entBox, bool[] layerOn, double[] rk, SnapCtx c, List<NCEnt> near)
		{
			var best = new NCSnapHit { Ok = false, Score = double.PositiveInfinity };
			// Unlike FindSnap, switched-off kinds are not rejected here. The caller gives them
			// rank 1e9, so they lose to any enabled kind but can still come out best when nothing
			// else is in range.
			void Consider(double bw, double cd, int ch)
			{ if (ch < 0 || ch >= 14) return; var cdist = Dist(bw, cd, wx, wy); if (cdist > tol) return; var sc = rk[ch] * tol * 0.25 + cdist; if (sc < best.Score) best = new NCSnapHit { Ok = true, X = bw, Y = cd, Kind = ch, Score = sc }; }
			for (int i = 0; i + 4 <= npts; i += 4)
			{
				if (!Shown(layerOn, (int)pts[i + 3])) continue;
				var ei = ptEnt != null && i / 4 < ptEnt.Length ? ptEnt[i / 4] : -1;
				if (ei >= 0 && entBox != null && 4 * ei + 3 < entBox.Length && !double.IsNaN(entBox[4 * ei]) && (wx < entBox[4 * ei] - tol || wx > entBox[4 * ei + 2] + tol || wy < entBox[4 * ei + 1] - tol || wy > entBox[4 * ei + 3] + tol)) continue;
				Consider(pts[i], pts[i + 1], (int)pts[i + 2]);
			}
			// near is the caller's list and is filled here as a side effect, for the parallel
			// search in FindSnap3.
			foreach (var e in ents)
			{
				if (!Shown(layerOn, e.L)) continue;
				if (wx < e.X0 - tol || wx > e.X1 + tol || wy < e.Y0 - tol || wy > e.Y1 + tol) continue;
				near.Add(e);
			}
			foreach (var e in near)
			{
				if (e.Proxy) continue;
				if (e.T == 2) foreach (var ax in new[] { 0.0, 90, 180, 270 }) { double px, py; OnC(e.V[0], e.V[1], e.V[2], ax, out px, out py); Consider(px, py, 3); }
				else if (e.T == 3) foreach (var ax in new[] { 0.0, 90, 180, 270 }) { if (InArc(ax, e.V[3], e.V[4], TOL)) { double px, py; OnC(e.V[0], e.V[1], e.V[2], ax, out px, out py); Consider(px, py, 3); } }
				else if (e.T == 5) Consider(e.V[0], e.V[1], 7);
			}
			foreach (var e in near)
			{
				if (e.T == 5 || e.NoNear) continue;
				foreach (var s in Segs(e)) { double qx, qy; if (SegNear(in s, wx, wy, out qx, out qy) <= tol * 0.6) Consider(qx, qy, 6); }
			}
			// first 8 hits in list order, not distance order
			var hits = new List<NCEnt>();
			foreach (var e in near) { if (HitDist(e, wx, wy) < tol * 1.5) { hits.Add(e); if (hits.Count == 8) break; } }
			var xs = new List<double[]>();
			for (int i = 0; i < hits.Count; i++)
				for (int j = i + 1; j < hits.Count; j++)
				{
					xs.Clear(); var si = Segs(hits[i]); var sj = Segs(hits[j]);
					foreach (var a in si) foreach (var b in sj) SegX(in a, in b, xs);
					foreach (var p in xs) Consider(p[0], p[1], 4);
				}
			if (c.HasBase)
				foreach (var e in hits)
					foreach (var s in Segs(e))
						if (s.T == 0) { double dx = s.Bx - s.Ax, dy = s.By - s.Ay, dd = dx * dx + dy * dy; if (dd <= 0) continue; var t = ((c.Bx - s.Ax) * dx + (c.By - s.Ay) * dy) / dd; if (t > -1e-6 && t < 1 + 1e-6) Consider(s.Ax + dx * t, s.Ay + dy * t, 5); }
			return best;
		}
		public static NCSnapHit FindSnap3(double wx, double wy, double tol, IList<NCEnt> ents, double[] pts, int npts, int[] ptEnt, double[] entBox, IList<string> entTypes, bool[] layerOn, SnapCtx c)
		{
			var ov = c.Ovr; // overrule (OvrNone/KindKey3 order/OvrNon)
			// The "none" overrule returns no snap and also drops the parallel reference.
			if (ov == OvrNon) { c.HasPar = false; return new NCSnapHit { Ok = false, Score = double.PositiveInfinity }; }
			// With the master switch off and no overrule nothing is snapped, and the parallel
			// reference is left as it was.
			if (ov == OvrNone && !c.Osnap) return new NCSnapHit { Ok = false, Score = double.PositiveInfinity };
			// Clk decides which kinds may win: the Osm switches normally, only nearest under the
			// parallel overrule so the parallel search below can run, and otherwise just the
			// overruled kind.
			bool Clk(int k) { if (ov == OvrNone) return c.Osm[k]; if (ov == KPar) return k == KNea; return k == ov; }
			double DistToCursor(double x, double y) { return double.Hypot(wx - x, wy - y); }
			// Disabled kinds get a 1e9 rank, far above any real score.
			var rk = new double[14]; for (int k = 0; k < 14; k++) rk[k] = Clk(k) ? Rank3[k] : 1e9;
			var near = new List<NCEnt>();
			var best = Base3(wx, wy, tol, ents, pts, npts, ptEnt, entBox, layerOn, rk, c, near);
			var cand = new List<NCSnapHit>();
			bool[] OsOn = c.OsmOn;
			// SelOn gates the selectable extras: OsmOn under the master switch, or an exact
			// overrule match.
			bool SelOn(int k) { if (ov == OvrNone) return c.Osnap && OsOn[k]; return ov == k; }
			// tan arm — tangent points from the base point to circles and arcs
			if (c.HasBase)
				foreach (var e in ents)
				{
					// Tangent candidates come from all shown circles and arcs except proxies, not
					// only from the near list.
					if (e.Proxy || (e.T != 2 && e.T != 3)) continue;
					if (!Shown(layerOn, e.L)) continue;
					var cx0 = e.V[0]; var cy0 = e.V[1]; var rr = e.V[2];
					var ddx = wx - cx0; var ddy = wy - cy0; var dr = rr + tol;
					// A cheap square test on the cursor offset runs before the exact check that
					// the cursor lies within tol of the circumference.
					if (rr <= 0 || ddx > dr || ddx < -dr || ddy > dr || ddy < -dr) continue;
					if (Math.Abs(double.Hypot(ddx, ddy) - rr) > tol) continue;
					var D = double.Hypot(c.Bx - cx0, c.By - cy0);
					// A base point on or inside the circle has no tangent.
					if (D <= rr + 1e-9) continue;
					// The tangent points lie at u ± acos(r/D) from the centre-to-base direction.
					// Example: centre (0,0), r=5, base (10,0): D=10 and dl=60°, so (2.5, 4.33) and
					// (2.5, -4.33).
					var u = Ang(cx0, cy0, c.Bx, c.By); var dl = Math.Acos(rr / D) * 180.0 / Math.PI;
					foreach (var h in new[] { u + dl, u - dl })
					{
						if (e.T == 3 && !InArc(Nd(h), e.V[3], e.V[4], TOL)) continue;
						double px, py; OnC(cx0, cy0, rr, h, out px, out py);
						var dtr = double.Hypot(px - wx, py - wy);
						// Score holds the plain distance here and is re-ranked with rk after both
						// arms.
						if (dtr <= tol) cand.Add(new NCSnapHit { Ok = true, X = px, Y = py, Kind = KTan, Score = dtr });
					}
				}
			// ext arm — extensions of lines ending at an acquired point, tried
			// only when nothing better than nearest was found.
			if ((!best.Ok || best.Kind == KNea) && c.Acq.Count > 0)
			{
				// Only entities on shown layers count. When an entity's box is known, it is
				// skipped unless some acquired point lies inside that box.
				foreach (var ent in ents)
				{
					if (!Shown(layerOn, ent.L)) continue;
					var ei0 = ent.Ent;
					if (ei0 >= 0 && entBox != null && 4 * ei0 + 3 < entBox.Length && !double.IsNaN(entBox[4 * ei0]))
					{
						var onA = false;
						foreach (var ac in c.Acq) if (ac.X >= entBox[4 * ei0] - TOL && ac.X <= entBox[4 * ei0 + 2] + TOL && ac.Y >= entBox[4 * ei0 + 1] - TOL && ac.Y <= entBox[4 * ei0 + 3] + TOL) { onA = true; break; }
						if (!onA) continue;
					}
					foreach (var s in Segs(ent))
						if (s.T == 0)
						{
							// Only straight segments with an end at an acquired point are
							// extended.
							var en = false;
							foreach (var ac in c.Acq) if (double.Hypot(ac.X - s.Ax, ac.Y - s.Ay) <= TOL || double.Hypot(ac.X - s.Bx, ac.Y - s.By) <= TOL) { en = true; break; }
							if (!en) continue;
							var ddx = s.Bx - s.Ax; var ddy = s.By - s.Ay; var lenSq = ddx * ddx + ddy * ddy;
							if (lenSq < E) continue;
							var t = ((wx - s.Ax) * ddx + (wy - s.Ay) * ddy) / lenSq;
							// t outside [0,1] means the cursor projects beyond the segment, onto
							// its extension.
							if (t >= -1e-6 && t <= 1 + 1e-6) continue; // only extension
							var sx = s.Ax + ddx * t; var sy = s.Ay + ddy * t;
							var dist = double.Hypot(sx - wx, sy - wy);
							// From, Fx and Fy record the end the extension leaves from: A when the
							// projection lies before the segment, B when after.
							if (dist <= tol * 0.6) cand.Add(new NCSnapHit { Ok = true, X = sx, Y = sy, Kind = KExt, Score = dist, From = true, Fx = t < 0 ? s.Ax : s.Bx, Fy = t < 0 ? s.Ay : s.By });
						}
				}
			}
			// rank the tan/ext candidates against the base result
			foreach (var cd in cand) { var sc2 = rk[cd.Kind] * tol * 0.25 + cd.Score; if (!best.Ok || sc2 < best.Score) { best = cd; best.Score = sc2; } }
			// par — remember the closest line (not through the base point) as
			// the parallel reference when the result is a nearest snap.
			if (c.HasBase && best.Ok && best.Kind == KNea)
			{
				// Runs only for a nearest result with a base point; the closest straight segment
				// among the near entities is tried first.
				NCSeg pC = default; var hasSeg = false;
				double BestDist = double.PositiveInfinity;
				void Lin2(IEnumerable<NCEnt> L)
				{
					foreach (var e in L)
						foreach (var s in Segs(e))
							if (s.T == 0) { double dd = SegNear(in s, wx, wy, out _, out _); if (dd < BestDist) { BestDist = dd; pC = s; hasSeg = true; } }
				}
				Lin2(near);
				// If none lies within tol, the search restarts over every shown entity and takes
				// the closest line at any distance.
				if (!(BestDist <= tol)) { hasSeg = false; BestDist = double.PositiveInfinity; Lin2(ents.Where(e => Shown(layerOn, e.L))); }
				// A line ending at the base point is not taken; when no line qualifies, any
				// earlier reference stays in place.
				if (hasSeg && double.Hypot(pC.Ax - c.Bx, pC.Ay - c.By) > TOL && double.Hypot(pC.Bx - c.Bx, pC.By - c.By) > TOL) { c.Par = pC; c.HasPar = true; }
			}
			var finalc = best;
			// The parallel overrule never returns a point; it only updates the reference that
			// Constrain3 uses.
			if (ov == KPar) finalc = new NCSnapHit { Ok = false, Score = double.PositiveInfinity };
			else if (finalc.Ok && !Clk(finalc.Kind)) finalc = new NCSnapHit { Ok = false, Score = double.PositiveInfinity };
			if (ov == OvrNone && !c.Osm[KPar]) c.HasPar = false; // stale par cleared
			// overrule to a point kind: closest matching point of an entity under the cursor
			if ((ov >= 0 && ov <= 3) || ov == 7 || ov == KNod)
			{
				// Overrules to endpoint, midpoint, centre, quadrant, insertion or node search the
				// precomputed points directly and compete with the ranked result by plain
				// distance.
				var bp = finalc.Ok; var bx = finalc.X; var by = finalc.Y;
				var d2 = finalc.Ok ? double.Hypot(finalc.X - wx, finalc.Y - wy) : double.PositiveInfinity;
				int nEnt = entBox == null ? 0 : entBox.Length / 4;
				var pd = new double[nEnt]; var pl = new int[nEnt];
				Array.Fill(pd, double.PositiveInfinity); Array.Fill(pl, -1);
				// Several NCEnt pieces may share one Ent index; pd keeps their smallest hit
				// distance and pl the first layer seen.
				foreach (var e in ents) { if (e.Ent < 0 || e.Ent >= nEnt) continue; pd[e.Ent] = Math.Min(pd[e.Ent], HitDist(e, wx, wy)); if (pl[e.Ent] < 0) pl[e.Ent] = e.L; }
				// Points supply the layer when no piece did, and for entities typed "point" their
				// own distance to the cursor counts as a hit.
				for (int i = 0; i + 4 <= npts; i += 4) { var pe0 = ptEnt != null && i / 4 < ptEnt.Length ? ptEnt[i / 4] : -1; if (pe0 >= 0 && pe0 < nEnt) { if (pl[pe0] < 0) pl[pe0] = (int)pts[i + 3]; if (entTypes != null && pe0 < entTypes.Count && entTypes[pe0] == "point") pd[pe0] = Math.Min(pd[pe0], double.Hypot(pts[i] - wx, pts[i + 1] - wy)); } }
				for (int ei = 0; ei < nEnt; ei++)
				{
					if (pl[ei] < 0 || !Shown(layerOn, pl[ei])) continue;
					// Entities whose known box is more than tol from the cursor are skipped; an
					// unknown NaN box passes.
					if (!(double.IsNaN(entBox[4 * ei]) || !(wx < entBox[4 * ei] - tol) && !(wx > entBox[4 * ei + 2] + tol) && !(wy < entBox[4 * ei + 1] - tol) && !(wy > entBox[4 * ei + 3] + tol))) continue;
					// Only entities within tol of the cursor offer their points, and the closest
					// point of the overruled kind wins.
					if (pd[ei] > tol) continue;
					for (int i = 0; i + 4 <= npts; i += 4)
						if (ptEnt[i / 4] == ei && (int)pts[i + 2] == ov)
						{ var dd2 = double.Hypot(pts[i] - wx, pts[i + 1] - wy); if (!bp || dd2 < d2) { bp = true; bx = pts[i]; by = pts[i + 1]; d2 = dd2; } }
				}
				if (bp) finalc = new NCSnapHit { Ok = true, X = bx, Y = by, Kind = ov, Score = d2 };
			}
			// geometric center / apparent intersection
			if (!c.E1 || (!SelOn(KGcn) && !SelOn(KApp))) return finalc;
			// Geometric centre and apparent intersection compete only with an endpoint or
			// intersection result; a result of any other kind is replaced whenever one of them is
			// found.
			var gp = finalc.Ok && (finalc.Kind == 0 || finalc.Kind == 4) ? finalc : new NCSnapHit { Ok = false, Score = double.PositiveInfinity };
			if (SelOn(KGcn))
			{
				foreach (var e in ents)
				{ if (e.Proxy || e.T != 4 || !e.Closed) continue; if ((e.V.Length / 3) <= 2) continue; if (!Shown(layerOn, e.L)) continue;
				  // Only closed polylines with at least three vertices qualify, and only when they
				  // are on shown layers and their box is within tol of the cursor.
				  if (!(wx >= e.X0 - tol && wx <= e.X1 + tol && wy >= e.Y0 - tol && wy <= e.Y1 + tol)) continue;
					var nn = e.V.Length / 3; double ar = 0, sx = 0, sy = 0;
					// Shoelace sums: ar is twice the signed area and sx, sy the first moments, so
					// the centroid is their ratio over 3·ar. Bulges are ignored, so arced edges
					// count as straight. Example: square (0,0),(2,0),(2,2),(0,2) gives ar=8,
					// sx=sy=24 and centre (1,1).
					for (int i = 0; i < nn; i++) { var j = (i + 1) % nn; var x1 = e.V[3 * i]; var y1 = e.V[3 * i + 1]; var x2 = e.V[3 * j]; var y2 = e.V[3 * j + 1]; var cross = x1 * y2 - x2 * y1; ar += cross; sx += (x1 + x2) * cross; sy += (y1 + y2) * cross; }
					// Zero-area outlines are skipped to avoid dividing by zero.
					if (Math.Abs(ar) < 1e-12) continue;
					var cgx = sx / (3 * ar); var cgy = sy / (3 * ar);
					var onEdge = false;
					// The centre is offered when the cursor is near a straight edge, even if the
					// centre itself is far off, or when the cursor is near the centre.
					foreach (var s in Segs(e)) { if (s.T != 0) continue; double edx = s.Bx - s.Ax, edy = s.By - s.Ay, elenSq = edx * edx + edy * edy; var tt = Math.Max(0.0, Math.Min(1.0, ((wx - s.Ax) * edx + (wy - s.Ay) * edy) / elenSq)); if (DistToCursor(s.Ax + edx * tt, s.Ay + edy * tt) < tol) { onEdge = true; break; } }
					// Among the offers, the one closest to the cursor replaces gp.
					if (onEdge || DistToCursor(cgx, cgy) < tol)
					{ if (!gp.Ok || DistToCursor(cgx, cgy) < DistToCursor(gp.X, gp.Y)) gp = new NCSnapHit { Ok = true, X = cgx, Y = cgy, Kind = KGcn }; }
				}
			}
			if (SelOn(KApp))
			{
				// lines passing near the cursor (up to 40), intersected as infinite lines
				var segs = new System.Collections.Generic.List<NCEnt>();
				// Only line entities count. The distance used is to the infinite line, so a line
				// far off along its own direction still qualifies, and at most the first 40 are
				// kept.
				foreach (var e in ents)
				{ if (e.Proxy || e.T != 1 || !Shown(layerOn, e.L)) continue;
					var ax = e.V[0]; var ay = e.V[1]; var bx0 = e.V[2]; var by0 = e.V[3];
					var dex = bx0 - ax; var dey = by0 - ay; var elen = double.Hypot(dex, dey);
					// A degenerate line gets a 1e9 distance so it is never chosen.
					var cr = elen < 1e-12 ? 1e9 : Math.Abs((wx - ax) * dey - (wy - ay) * dex) / elen;
					if (cr < tol) { segs.Add(e); if (segs.Count == 40) break; }
				}
				for (int i = 0; i < segs.Count; i++)
					for (int j = i + 1; j < segs.Count; j++)
					{
						var s1 = segs[i].V; var s2 = segs[j].V;
						// Pairs are intersected as infinite lines; parallel pairs are skipped.
						var d1 = (s1[2] - s1[0]) * (s2[3] - s2[1]) - (s1[3] - s1[1]) * (s2[2] - s2[0]);
						if (Math.Abs(d1) < 1e-12) continue;
						var u1 = ((s2[0] - s1[0]) * (s2[3] - s2[1]) - (s2[1] - s1[1]) * (s2[2] - s2[0])) / d1;
						var gx = s1[0] + (s1[2] - s1[0]) * u1; var gy = s1[1] + (s1[3] - s1[1]) * u1;
						// An apparent intersection must lie within tol of the cursor and closer
						// than the current gp.
						if (DistToCursor(gx, gy) < tol && (!gp.Ok || DistToCursor(gx, gy) < DistToCursor(gp.X, gp.Y))) gp = new NCSnapHit { Ok = true, X = gx, Y = gy, Kind = KApp };
					}
			}
			return gp.Ok ? gp : finalc;
		}
		public static double[] Constrain3(double wx, double wy, bool box, bool ortho, bool polar, double polarInc, bool gsnap, double gstep, SnapCtx c)
		{
			// base constraint, then the parallel reference if close in angle
			var p = Constrain(wx, wy, c.HasBase, c.Bx, c.By, box, ortho, polar, polarInc, gsnap, gstep);
			// The parallel lock needs a base point, a reference, the master snap switch and ortho
			// off; it overrides the polar or grid result.
			if (c.HasBase && c.HasPar && c.Osnap && !ortho)
			{
				var vx = wx - c.Bx; var vy = wy - c.By; var pv = double.Hypot(vx, vy);
				if (pv >= 1e-9)
				{
					var sbx = c.Par.Bx - c.Par.Ax; var sby = c.Par.By - c.Par.Ay; var len = double.Hypot(sbx, sby);
					if (len < 1e-9) { sbx = 0; sby = 0; } else { sbx /= len; sby /= len; }
					// The projection is signed, so the lock works in either direction along the
					// reference.
					var proj = vx * sbx + vy * sby;
					var ax_ = vx / pv; var ay_ = vy / pv;
					// Locks when the angle between the cursor direction and the reference is at
					// most 2.5°, tested with the cross product of unit vectors. Example: reference
					// along +X, base (0,0), cursor (10,0.3): cross 0.03 ≤ 0.044, so the point
					// becomes (10,0).
					if (Math.Abs(ax_ * sby - ay_ * sbx) <= Math.Sin(Rad(2.5))) p = new[] { c.Bx + sbx * proj, c.By + sby * proj };
				}
			}
			return p;
		}
		// Track — polar tracking from acquired points; two crossing tracks
		// give their intersection.
		public struct NCTrack { public bool Ok; public double X, Y, Ux, Uy, D, U2x, U2y; public int A, Two; }
		public static NCTrack Track(double wx, double wy, double s, SnapCtx c, bool polar, double polarInc, bool gsnap, double gstep)
		{
			// The tolerance is 8 divided by s; without polar tracking, tracks run every 90°.
			var tol = 8.0 / s; var polarStep = polar ? polarInc : 90.0;
			// A non-positive step would never advance the angle loop, so no track is returned.
			if (!(polarStep > 0)) return new NCTrack { A = -1, Two = -1 };
			var hits = new List<(int Acq, double Ux, double Uy, double Along, double Perp)>();
			for (int i = 0; i < c.Acq.Count; i++)
				for (double ang = 0; ang < 360; ang += polarStep)
				{
					var rx = Math.Cos(Rad(ang)); var ry = Math.Sin(Rad(ang));
					var vx = wx - c.Acq[i].X; var vy = wy - c.Acq[i].Y;
					var along = vx * rx + vy * ry;
					// Only rays the cursor lies ahead on, by more than half the tolerance, are
					// considered.
					if (along <= tol * 0.5) continue;
					// Perpendicular distance from the cursor to the ray, the cross product of the
					// unit direction and the offset.
					var perp = Math.Abs(rx * vy - ry * vx);
					if (perp < tol) hits.Add((i, rx, ry, along, perp));
				}
			if (hits.Count == 0) return new NCTrack { A = -1, Two = -1 };
			// OrderBy is stable, so equal distances keep acquisition and angle order; f is the
			// closest track.
			hits = hits.OrderBy(x => x.Perp).ToList();
			var f = hits[0];
			// The second track is the first hit from another acquired point whose direction
			// differs by more than about 11.5° (|sin| > 0.2).
			foreach (var g in hits)
				if (g.Acq != f.Acq && Math.Abs(g.Ux * f.Uy - g.Uy * f.Ux) > 0.2)
				{
					var den = f.Ux * g.Uy - f.Uy * g.Ux;
					var du = c.Acq[g.Acq].X - c.Acq[f.Acq].X; var dv = c.Acq[g.Acq].Y - c.Acq[f.Acq].Y;
					// u is the distance along f to the crossing, found by Cramer's rule on the two
					// rays.
					var u = (du * g.Uy - dv * g.Ux) / den;
					var px = c.Acq[f.Acq].X + f.Ux * u; var py = c.Acq[f.Acq].Y + f.Uy * u;
					if (double.Hypot(px - wx, py - wy) < tol * 1.5)
						return new NCTrack { Ok = true, X = px, Y = py, Ux = f.Ux, Uy = f.Uy, D = u, A = f.Acq, Two = g.Acq, U2x = g.Ux, U2y = g.Uy };
					break; // first eligible g decides (found else too far)
				}
			// A single track projects the cursor onto f, and grid snap rounds the distance along
			// it. Example: acquired (0,0), step 90, cursor (50,2): the 0° track gives (50,0); with
			// gstep 20, 2.5 rounds up and gives (60,0).
			var d4 = f.Along;
			if (gsnap) d4 = JsRound(d4 / gstep) * gstep;
			return new NCTrack { Ok = true, X = c.Acq[f.Acq].X + f.Ux * d4, Y = c.Acq[f.Acq].Y + f.Uy * d4, Ux = f.Ux, Uy = f.Uy, D = d4, A = f.Acq, Two = -1 };
		}
		// Acquire — toggles a point (within TOL of an existing one removes it), keeps at most 4
		public static void Acquire(SnapCtx c, double x, double y, int k)
		{
			// Acquiring a point within TOL of an existing one removes that point instead.
			for (int i = 0; i < c.Acq.Count; i++)
				if (double.Hypot(c.Acq[i].X - x, c.Acq[i].Y - y) <= TOL) { c.Acq.RemoveAt(i); return; }
			// Beyond four points the oldest is dropped.
			c.Acq.Add((x, y, k)); if (c.Acq.Count > 4) c.Acq.RemoveAt(0);
		}
		// Point3 — full cursor resolution: snap (FindSnap3), constraint
		// (Constrain3), then tracking (Track) when no real snap was found.
		public static double[] Point3(double wx, double wy, double s, IList<NCEnt> all, double[] pts, int[] ptEnt, double[] entBox, IList<string> entTypes, bool[] layerOn, SnapCtx c, bool box, bool ortho, bool polar, double polarInc, bool gsnap, double gstep,
			out NCSnapHit sh, out NCTrack tr, out NCSnapHit raw)
		{
			// The snap tolerance is 12 divided by s, and all of pts is searched.
			sh = FindSnap3(wx, wy, 12.0 / s, all, pts, pts.Length, ptEnt, entBox, entTypes, layerOn, c);
			tr = new NCTrack { A = -1, Two = -1 };
			raw = sh; // raw = snap hit before tracking
			// A real snap is used as is, bypassing ortho, polar, grid and parallel constraints.
			var pt = sh.Ok ? new double[] { sh.X, sh.Y } : Constrain3(wx, wy, box, ortho, polar, polarInc, gsnap, gstep, c);
			// Tracking may still replace a nearest or perpendicular snap, or fill in when nothing
			// snapped.
			if (!sh.Ok || sh.Kind == KNea || sh.Kind == KPer)
			{
				if (c.Otrack && c.Acq.Count > 0)
				{
					var o = Track(wx, wy, s, c, polar, polarInc, gsnap, gstep);
					// A track hit clears sh so callers see no snap, while raw keeps what FindSnap3
					// returned.
					if (o.Ok) { pt = new[] { o.X, o.Y }; tr = o; sh = new NCSnapHit { Ok = false, Score = double.PositiveInfinity }; }
				}
			}
			return pt;
		}
		// ---------------------------------------------------------------
		// Dynamic input — label positions (B), extension/dimension lines (Ln),
		// angle arc and prompt position.
		static double Sg(double v) { var s = Math.Sign(v); return s == 0 ? 1 : s; }
		/// <summary>
		/// Lays out an aligned dimension from a to c at offset d. It returns the label point at the
		/// offset midpoint and three lines [x1,y1,x2,y2]: two extension lines from 4 to d+9 off
		/// each end, and the dimension line.
		/// </summary>
		static (double[] P, List<double[]> L) Along(double ax, double ay, double cx, double cy, double d)
		{
			// A zero length is replaced by 1 to avoid dividing by zero; the direction and the
			// offset then collapse to zero.
			var L = double.Hypot(cx - ax, cy - ay); if (L == 0) L = 1;
			var ux = (cx - ax) / L; var uy = (cy - ay) / L; var nx = uy; var ny = -ux;
			// The normal is first turned so that ny ≤ 0 (nx < 0 when horizontal), then reversed
			// when c has the larger y. Example: a=(0,0), c=(100,0), d=30: normal (0,-1), label
			// (50,-30), dimension line at y=-30.
			if (ny > 0 || (ny == 0 && nx > 0)) { nx = -nx; ny = -ny; } if (cy > ay) { nx = -nx; ny = -ny; }
			var R = new List<double[]>();
			R.Add(new[] { ax + nx * 4, ay + ny * 4, ax + nx * (d + 9), ay + ny * (d + 9) });
			R.Add(new[] { cx + nx * 4, cy + ny * 4, cx + nx * (d + 9), cy + ny * (d + 9) });
			R.Add(new[] { ax + nx * d, ay + ny * d, cx + nx * d, cy + ny * d });
			return (new[] { (ax + cx) / 2 + nx * d, (ay + cy) / 2 + ny * d }, R);
		}
		/// <summary>
		/// Sg treats zero as positive, so labels fall on the side of c away from a, or on the
		/// positive side when c lines up with a.
		/// </summary>
		public static NCDyn DynRect(double ax, double ay, double cx, double cy)
		{
			var sx = Sg(cx - ax); var sy = Sg(cy - ay);
			// The width label sits GAP beyond c vertically and the height label 48 beyond c
			// horizontally. Example: a=(0,0), c=(100,50) give labels at (50,84) and (148,25).
			var dy2 = cy + sy * GAP; var dx2 = cx + sx * 48;
			var r = new NCDyn();
			r.B.Add(new[] { (ax + cx) / 2, dy2 }); r.B.Add(new[] { dx2, (ay + cy) / 2 });
			// Extension lines start 4 off the corner and overrun the dimension line by 9, as in
			// Along.
			r.Ln.Add(new[] { ax, cy + sy * 4, ax, dy2 + sy * 9 }); r.Ln.Add(new[] { cx, cy + sy * 4, cx, dy2 + sy * 9 });
			r.Ln.Add(new[] { ax, dy2, cx, dy2 });
			r.Ln.Add(new[] { cx + sx * 4, ay, dx2 + sx * 9, ay }); r.Ln.Add(new[] { cx + sx * 4, cy, dx2 + sx * 9, cy });
			r.Ln.Add(new[] { dx2, ay, dx2, cy });
			// The prompt sits 64 beyond c vertically on the sy side, with a further 22 subtracted
			// when sy is negative.
			r.Pr = new[] { cx + 20, cy + sy * 64 - (sy < 0 ? 22 : 0) };
			return r;
		}
		public static NCDyn DynLine(double ax, double ay, double cx, double cy)
		{
			var len = double.Hypot(cx - ax, cy - ay);
			// Lines shorter than 6 get no dynamic input.
			if (len < 6) return null;
			var g = Along(ax, ay, cx, cy, 30);
			// The angle arc radius is 0.6 of the length, clamped to 26..70; da is in radians,
			// unlike entity angles. Example: length 100 gives radius 60.
			var da = Math.Atan2(cy - ay, cx - ax); var ar = Math.Max(26, Math.Min(len * 0.6, 70));
			// The angle label sits at the half angle, GAP outside the arc.
			var am = da / 2;
			var result = new NCDyn(); result.Arc = new[] { ax, ay, ar, da };
			result.Pr = new[] { cx + 20, cy + 22 };
			result.B.Add(g.P); result.B.Add(new[] { ax + Math.Cos(am) * (ar + GAP), ay + Math.Sin(am) * (ar + GAP) });
			// The last line is the +X reference the angle is measured from, running 12 past the
			// arc.
			result.Ln.AddRange(g.L); result.Ln.Add(new[] { ax, ay, ax + ar + 12, ay });
			return result;
		}
		public static NCDyn DynRad(double ax, double ay, double cx, double cy)
		{
			if (double.Hypot(cx - ax, cy - ay) < 6) return null;
			// Same layout as a line's length label, at offset 24 and without the angle arc.
			var g = Along(ax, ay, cx, cy, 24);
			var result = new NCDyn(); result.Pr = new[] { cx + 20, cy + 22 };
			result.B.Add(g.P); result.Ln.AddRange(g.L);
			return result;
		}
		/// <summary>
		/// Arc is [x, y, radius, angle in radians] and Pr is the prompt position; each stays null
		/// when a layout does not set it.
		/// </summary>
		public sealed class NCDyn { public List<double[]> B = new List<double[]>(); public List<double[]> Ln = new List<double[]>(); public double[] Arc; public double[] Pr; }
		/// <summary>
		/// Rounds to two decimals with ties upward and prints with '.' regardless of locale. x == 0
		/// also holds for negative zero, and the assignment makes it positive so "-0" never
		/// appears. Example: 3.14159 prints as "3.14".
		/// </summary>
		public static string Fmt(double v) { var x = JsRound(v * 100) / 100; if (x == 0) x = 0; return x.ToString(CultureInfo.InvariantCulture); }
	}
}
