/*
 * Parses SVG path data into stroked GraphicsPaths, caches each result by its path string, and
 * draws it scaled from a 24-unit box. Path walks the string one command at a time, using local
 * helpers that read tokens and append segments. It tracks the current point, the subpath start and
 * the previous curve control points so that S and T can reflect them. Draw calls Path on every
 * paint, so repeated icons reuse the cached path.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace DesktopWin;

// 1745 PDF: 24×24 SVG icon paths rendered as stroked GraphicsPaths. WinForms
// has no SVG control, so the <path d> strings are parsed here by a small
// dependency-free SVG path mini-engine covering M/L/H/V/C/S/Q/T/A/Z.
// Paths cache by 'd'.
public static class Pdf1745Icon {
	/// <summary>
	/// Keyed by the exact path text, with null folded into the empty string first. Every caller
	/// receives the same instance, so any change made to a returned path shows in all later draws
	/// of that string.
	/// </summary>
	private static readonly Dictionary<string, GraphicsPath> cache = new();

	/// <summary>
	/// Signed angle in radians from vector u to vector v, in the range (-π, π], taken as atan2 of
	/// the cross and dot products; u=(1,0), v=(0,1) gives π/2.
	/// </summary>
	private static double Ang(double ux, double uy, double vx, double vy)
		=> Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);

	// Parse SVG path data into a GraphicsPath (lenient, never throws).
	public static GraphicsPath Path(string? d) {
		d ??= "";
		if (cache.TryGetValue(d, out var hit)) return hit;
		var g = new GraphicsPath();
		int i = 0;
		// Starting at 'M' means data that opens with bare numbers is read as a moveto.
		char cmd = 'M';
		// cx, cy is the current point; sx, sy is the subpath start that Z returns to.
		double cx = 0, cy = 0, sx = 0, sy = 0;
		(double x, double y)? last = null, lastQ = null;
		// Figures start lazily on the first drawn segment, so a lone moveto adds nothing to the
		// path.
		bool open = false;

		void Skip() { while (i < d.Length && (d[i] == ' ' || d[i] == ',' || d[i] == '\n' || d[i] == '\t' || d[i] == '\r')) i++; }
		// Reads an optional sign, digits, at most one dot before the exponent and one exponent
		// with its own sign. "1.2.3" yields 1.2 and then .3. It returns null when nothing was
		// consumed.
		double? Num() {
			Skip();
			int s = i;
			bool dot = false, exp = false;
			if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
			while (i < d.Length) {
				char ch = d[i];
				if (char.IsDigit(ch)) i++;
				else if (ch == '.' && !dot && !exp) { dot = true; i++; }
				else if ((ch == 'e' || ch == 'E') && !exp) {
					exp = true; i++;
					if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
				} else break;
			}
			if (i == s) return null;
			// Invariant culture keeps '.' as the decimal separator whatever the user's locale is.
			return double.TryParse(d.AsSpan(s, i - s), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
		}
		// Flags are a single 0/1 char and may abut the next number ("011 0" = 0,1 1 0).
		double? Flag() {
			Skip();
			if (i < d.Length && (d[i] == '0' || d[i] == '1')) return d[i++] == '1' ? 1 : 0;
			return Num();
		}
		void Line(double x, double y) {
			// Segments are drawn from the current point; callers must update cx, cy afterwards.
			if (!open) { g.StartFigure(); open = true; }
			g.AddLine((float)cx, (float)cy, (float)x, (float)y);
		}
		void Arc(double x, double y, double rx, double ry, double rotDeg, bool large, bool sweep) {
			rx = Math.Abs(rx); ry = Math.Abs(ry);
			// A zero radius degrades the arc to a straight line to the endpoint.
			if (rx == 0 || ry == 0) { Line(x, y); return; }
			double phi = rotDeg * Math.PI / 180, cp = Math.Cos(phi), sp = Math.Sin(phi);
			double dx = (cx - x) / 2, dy = (cy - y) / 2;
			// Endpoint-to-center conversion: half the chord, rotated into the ellipse's own axes.
			double x1 = cp * dx + sp * dy, y1 = -sp * dx + cp * dy;
			double lam = (x1 * x1) / (rx * rx) + (y1 * y1) / (ry * ry);
			// lam > 1 means the radii cannot span the chord, so both are scaled up until the
			// ellipse just fits. A chord from (0,0) to (10,0) with radius 2 gives lam=6.25, so the
			// radii become 5: a semicircle.
			if (lam > 1) { rx *= Math.Sqrt(lam); ry *= Math.Sqrt(lam); }
			double den = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
			double num = rx * rx * y1 * y1 + ry * ry * x1 * x1;
			// The Max(0) absorbs tiny negative rounding left after that scaling; num is 0 only
			// when the endpoints coincide.
			double sq = num == 0 ? 0 : Math.Sqrt(Math.Max(0, den / num));
			// Of the two possible centers, the sign picks the one matching the large-arc and sweep
			// flags.
			if (large == sweep) sq = -sq;
			double cxp = sq * rx * y1 / ry, cyp = -sq * ry * x1 / rx;
			double ccx = cp * cxp - sp * cyp + (cx + x) / 2;
			double ccy = sp * cxp + cp * cyp + (cy + y) / 2;
			double a0 = Ang(1, 0, (x1 - cxp) / rx, (y1 - cyp) / ry);
			double da = Ang((x1 - cxp) / rx, (y1 - cyp) / ry, (-x1 - cxp) / rx, (-y1 - cyp) / ry);
			// Forces the sweep direction to match the sweep flag, wrapping by a full turn when
			// needed.
			if (!sweep && da > 0) da -= 2 * Math.PI; else if (sweep && da < 0) da += 2 * Math.PI;
			// Approximated as a polyline with one piece per π/16 and at least 4; a semicircle
			// takes 16.
			int segs = Math.Max(4, (int)Math.Ceiling(Math.Abs(da) / (Math.PI / 16)));
			for (int s = 1; s <= segs; s++) {
				double t = a0 + da * s / segs;
				double px = ccx + rx * Math.Cos(t) * cp - ry * Math.Sin(t) * sp;
				double py = ccy + rx * Math.Cos(t) * sp + ry * Math.Sin(t) * cp;
				Line(px, py);
				cx = px; cy = py;
			}
		}

		try {
			while (true) {
				Skip();
				if (i >= d.Length) break;
				char c0 = d[i];
				// Any letter except an exponent starts a new command; otherwise the previous
				// command repeats with fresh numbers.
				if (char.IsLetter(c0) && c0 != 'e' && c0 != 'E') {
					cmd = d[i]; i++;
					if (cmd == 'Z' || cmd == 'z') { if (open) g.CloseFigure(); open = false; cx = sx; cy = sy; last = null; lastQ = null; continue; }
				}
				bool rel = char.IsLower(cmd);
				// Offsets that make lowercase (relative) coordinates relative to the current
				// point.
				double ox = rel ? cx : 0, oy = rel ? cy : 0;
				switch (char.ToUpperInvariant(cmd)) {
					case 'M': {
						// Missing numbers jump i to the end, which ends parsing but keeps the
						// segments already added.
						double? x0 = Num(), y0 = Num(); if (x0 == null || y0 == null) { i = d.Length; break; }
						cx = ox + x0.Value; cy = oy + y0.Value; sx = cx; sy = cy;
						// Extra coordinate pairs after a moveto are read as lineto, keeping the
						// same relativity.
						open = false; cmd = rel ? 'l' : 'L'; last = null; lastQ = null;
						break;
					}
					case 'L': { double? x0 = Num(), y0 = Num(); if (x0 == null || y0 == null) { i = d.Length; break; } Line(ox + x0.Value, oy + y0.Value); cx = ox + x0.Value; cy = oy + y0.Value; last = null; lastQ = null; break; }
					case 'H': { double? x0 = Num(); if (x0 == null) { i = d.Length; break; } double nx = (rel ? cx : 0) + x0.Value; Line(nx, cy); cx = nx; last = null; lastQ = null; break; }
					case 'V': { double? y0 = Num(); if (y0 == null) { i = d.Length; break; } double ny = (rel ? cy : 0) + y0.Value; Line(cx, ny); cy = ny; last = null; lastQ = null; break; }
					case 'C': {
						double? x1 = Num(), y1 = Num(), x2 = Num(), y2 = Num(), x = Num(), y = Num();
						if (y == null || x1 == null || y1 == null || x2 == null || y2 == null || x == null) { i = d.Length; break; }
						if (!open) { g.StartFigure(); open = true; }
						g.AddBezier((float)cx, (float)cy, (float)(ox + x1.Value), (float)(oy + y1.Value), (float)(ox + x2.Value), (float)(oy + y2.Value), (float)(ox + x.Value), (float)(oy + y.Value));
						last = (ox + x2.Value, oy + y2.Value); cx = ox + x.Value; cy = oy + y.Value; lastQ = null;
						break;
					}
					case 'S': {
						double? x2 = Num(), y2 = Num(), x = Num(), y = Num();
						if (x == null || x2 == null || y2 == null || y == null) { i = d.Length; break; }
						// Reflects the previous cubic's second control point about the current
						// point.
						double rx1 = last != null ? 2 * cx - last.Value.x : cx, ry1 = last != null ? 2 * cy - last.Value.y : cy;
						if (!open) { g.StartFigure(); open = true; }
						g.AddBezier((float)cx, (float)cy, (float)rx1, (float)ry1, (float)(ox + x2.Value), (float)(oy + y2.Value), (float)(ox + x.Value), (float)(oy + y.Value));
						last = (ox + x2.Value, oy + y2.Value); cx = ox + x.Value; cy = oy + y.Value; lastQ = null;
						break;
					}
					case 'Q': {
						double? x1 = Num(), y1 = Num(), x = Num(), y = Num();
						if (x == null || x1 == null || y1 == null || y == null) { i = d.Length; break; }
						double qx = ox + x1.Value, qy = oy + y1.Value, nx = ox + x.Value, ny = oy + y.Value;
						if (!open) { g.StartFigure(); open = true; }
						// Converts the quadratic to a cubic by placing the control points two
						// thirds of the way toward the quadratic control. From (0,0) to (3,0) with
						// control (0,3), that gives (0,2) and (1,2).
						g.AddBezier((float)cx, (float)cy, (float)(cx + (2.0 / 3) * (qx - cx)), (float)(cy + (2.0 / 3) * (qy - cy)), (float)(nx + (2.0 / 3) * (qx - nx)), (float)(ny + (2.0 / 3) * (qy - ny)), (float)nx, (float)ny);
						lastQ = (qx, qy); cx = nx; cy = ny; last = null;
						break;
					}
					case 'T': {
						double? x = Num(), y = Num(); if (x == null || y == null) { i = d.Length; break; }
						(double x, double y) q = lastQ != null ? (2 * cx - lastQ.Value.x, 2 * cy - lastQ.Value.y) : (cx, cy);
						double nx = ox + x.Value, ny = oy + y.Value;
						if (!open) { g.StartFigure(); open = true; }
						g.AddBezier((float)cx, (float)cy, (float)(cx + (2.0 / 3) * (q.x - cx)), (float)(cy + (2.0 / 3) * (q.y - cy)), (float)(nx + (2.0 / 3) * (q.x - nx)), (float)(ny + (2.0 / 3) * (q.y - ny)), (float)nx, (float)ny);
						lastQ = q; cx = nx; cy = ny; last = null;
						break;
					}
					case 'A': {
						double? rx = Num(), ry = Num(), rot = Num(), laf = Flag(), swf = Flag(), x = Num(), y = Num();
						if (rx == null || ry == null || rot == null || laf == null || swf == null || x == null || y == null) { i = d.Length; break; }
						Arc(ox + x.Value, oy + y.Value, rx.Value, ry.Value, rot.Value, laf.Value != 0, swf.Value != 0);
						// Arc advanced cx, cy sample by sample; setting the exact endpoint here
						// drops any float drift.
						cx = ox + x.Value; cy = oy + y.Value; last = null; lastQ = null;
						break;
					}
					default: i = d.Length; break; // unknown command — stop (lenient)
				}
			}
		} catch {
			// Keep whatever rendered; the icon is cosmetic. Never crash repaint.
		}
		// Partial or empty results are cached too, so the same string is never parsed twice.
		cache[d] = g;
		return g;
	}

	// Centered stroked draw into a size×size box at (cx, cy): the SVG viewBox
	// is 24 and stroke is 1.8 round-capped, so scale by size/24.
	public static void Draw(Graphics g, string? d, float cx, float cy, float size, Color c) {
		// Null or empty data, or a size of zero or less, draws nothing.
		if (string.IsNullOrEmpty(d) || size <= 0) return;
		// Save and Restore keep the translate and scale from leaking into the caller's transform.
		var st = g.Save();
		g.TranslateTransform(cx - size / 2, cy - size / 2);
		// The pen width scales as well: size 48 gives scale 2 and a 3.6-pixel stroke.
		g.ScaleTransform(size / 24f, size / 24f);
		using var pen = new Pen(c, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
		g.DrawPath(pen, Path(d));
		g.Restore(st);
	}
}
