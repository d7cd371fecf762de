/*
 * Renders one markup object onto a Graphics surface by switching on the m.K string and drawing
 * geometry from its point list, using the mark's color, width, dash and fill settings. Measurement
 * labels are added where Cal is positive. DrawMark is the entry point: it sets the shared fade
 * field for reviewed marks and draws text through LabelUnits, Label, Words and WordsMid. It calls
 * Captions last, so caption lines use the same fade, and only then resets fade to 1. LabelUnits
 * draws text as a filled path over a white halo stroke, and Rounded builds the stamp frame.
 */
namespace DesktopWin;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

// The PDF review surface as a native Control drawing markup in real content units.
// DrawMark = the geometry dispatch per mark kind; Captions/LabelUnits/WordsMid = the caption
// and label drawing helpers.
internal sealed partial class NativePdfCanvas
{
    // ---- geometry dispatch per mark kind ----
    private void DrawMark(Graphics g, NativePdfMark m)
    {
        var P = m.Pts;
        // A mark with no points draws nothing and returns before fade is touched, so fade keeps
        // its previous value.
        if (P.Count == 0)
        {
            return;
        }
        // Reviewed states are dimmed.
        fade = m.Status == "Done" || m.Status == "Rejected" ? 0.55 : 1;
        Style4(g, m);
        // A zero or negative width falls back to 2.0 for every kind that reads w.
        var w = m.W > 0 ? m.W : 2.0;
        var c = Col(m.Meas ? ItemColor(m) : m.Color, 255);
        var px = Px;
        var fill = !string.IsNullOrEmpty(m.Fill) && m.Fill != "none";
        // FillOp is clamped to 0..1 before scaling, defaulting to 0.25 when null. For example,
        // 0.25 gives 63.75, which rounds to 64, and 1.5 clamps to 255. A fill of "none" or an
        // empty string leaves fillCol empty and fill false.
        var fillCol = fill ? Col(m.Fill, (int)Math.Round(255 * Math.Max(0, Math.Min(1, m.FillOp ?? 0.25)))) : System.Drawing.Color.Empty;
        switch (m.K)
        {
            // With the when guard, a one-point "pen" mark matches no section and draws nothing.
            case "pen" when P.Count > 1:
            using (var pen = MakePen(c, w, null, true))
            {
                g.DrawLines(pen, Pts(P));
            }
            break;
            case "hl":
            if (P.Count > 1)
            {
                // The stroke is at least 10 wide and otherwise six times w, so w = 2 gives 12.
                using (var pen = MakePen(Col(m.Color ?? "#FFE600", 115), Math.Max(10, w * 6), null, true)) // yellow #FFE600 as an alpha-blended highlighter stroke
                {
                    g.DrawLines(pen, Pts(P));
                }
            }
            break;
            // These two labels share one section, so all five kinds share the
            // fewer-than-two-points exit. Line and arrow then leave early, and rectangle, ellipse
            // and cloud continue to the box code.
            case "rect" or "ellipse" or "cloud":
            case "line" or "arrow":
            if (P.Count < 2)
            {
                break;
            }
            if (m.K == "line" || m.K == "arrow")
            {
                using (var pen = MakePen(c, w, m.Dash, false))
                {
                    g.DrawLine(pen, Pt(P[0]), Pt(P[1]));
                }
                if (m.K == "arrow")
                {
                    // Head is given the tip P[1] and the tail P[0]. Its four returned values are
                    // used as the two base corners of the filled triangle whose apex is P[1].
                    var h = NativePdfMeasure.Head(P[1][0], P[1][1], P[0][0], P[0][1], w);
                    using (var br = new SolidBrush(c))
                    using (var pen = MakePen(c, w, null, false))
                    {
                        var pts = new[] { new PointF((float)h[0], (float)h[1]), Pt(P[1]), new PointF((float)h[2], (float)h[3]) };
                        g.FillPolygon(br, pts);
                        g.DrawPolygon(pen, pts);
                    }
                }
                break;
            }
            // The box is normalised from the two corners, so dragging in any direction gives a
            // positive width and height.
            var x = (float)Math.Min(P[0][0], P[1][0]);
            var y = (float)Math.Min(P[0][1], P[1][1]);
            var rw = (float)Math.Abs(P[1][0] - P[0][0]);
            var rh = (float)Math.Abs(P[1][1] - P[0][1]);
            using (var pen = MakePen(c, w, m.Dash, false))
            using (var fb = fill ? new SolidBrush(fillCol) : null)
            {
                if (m.K == "rect")
                {
                    if (fb != null) g.FillRectangle(fb, x, y, rw, rh);
                    g.DrawRectangle(pen, x, y, rw, rh);
                }
                else if (m.K == "ellipse")
                {
                    if (fb != null) g.FillEllipse(fb, x, y, rw, rh);
                    g.DrawEllipse(pen, x, y, rw, rh);
                }
                else
                {
                    // The cloud outline comes from CloudPts over the same two corners. It is
                    // stroked with DrawLines rather than DrawPolygon, so it closes only if those
                    // points do.
                    var cloud = Pts(NativePdfMeasure.CloudPts(P[0][0], P[0][1], P[1][0], P[1][1]));
                    pen.LineJoin = LineJoin.Round;
                    if (fb != null) g.FillPolygon(fb, cloud);
                    g.DrawLines(pen, cloud);
                }
            }
            break;
            case "area":
            if (P.Count < 2)
            {
                break;
            }
            // The outline is drawn even for two points, but the fill and the area label need at
            // least three.
            using (var fb2 = new SolidBrush(A(c, 46)))
            using (var pen = new Pen(c, 2 * px))
            {
                if (P.Count > 2)
                {
                    g.FillPolygon(fb2, Pts(P));
                }
                g.DrawPolygon(pen, Pts(P));
                if (Cal > 0 && P.Count > 2)
                {
                    // The label sits at the plain average of the vertices, not the area centroid.
                    // On irregular shapes it can therefore land off-centre or outside the polygon.
                    var cx = P.Average((p) => p[0]);
                    var cy = P.Average((p) => p[1]);
                    Label(g, cx, cy, RT(m, () => NativePdfMeasure.FmtArea(NativePdfMeasure.AreaMm2(m.P, Cal))), c, false, 12.0, 800, 3.0);
                }
            }
            break;
            case "dim":
            if (P.Count < 2)
            {
                break;
            }
            var a = P[0];
            var b = P[1];
            var ang = Math.Atan2(b[1] - a[1], b[0] - a[0]);
            // Arrowhead barb length grows with width: w = 2 gives 7 + 4 = 11.
            var seg = 7 + w * 2;
            // (nx, ny) is the unit normal to the dimension line. It places the ±8 extension ticks
            // and the −6 label offset.
            var nx = -Math.Sin(ang);
            var ny = Math.Cos(ang);
            using (var pen = MakePen(c, w, m.Dash, true))
            using (var head = MakePen(c, w, null, true))
            using (var ext = new Pen(c, (float)(w * 0.7)))
            {
                g.DrawLine(pen, Pt(a), Pt(b));
                // The sign s points the barbs at a along the line toward b and the barbs at b back
                // toward a. Each barb sits 0.35 radians off the line, so both heads open inward.
                foreach (var (p, s) in new[] { (a, 1.0), (b, -1.0) })
                {
                    g.DrawLines(head, new[] { new PointF((float)(p[0] + s * seg * Math.Cos(ang - 0.35)), (float)(p[1] + s * seg * Math.Sin(ang - 0.35))), Pt(p), new PointF((float)(p[0] + s * seg * Math.Cos(ang + 0.35)), (float)(p[1] + s * seg * Math.Sin(ang + 0.35))) });
                }
                foreach (var p in new[] { a, b })
                {
                    g.DrawLine(ext, (float)(p[0] - nx * 8), (float)(p[1] - ny * 8), (float)(p[0] + nx * 8), (float)(p[1] + ny * 8));
                }
            }
            if (editing?.Item1 == m) // inline input replaces the label while editing
            {
                break;
            }
            var mx = (a[0] + b[0]) / 2;
            var my = (a[1] + b[1]) / 2;
            var deg = ang * 180 / Math.PI;
            // Angles beyond ±90° are flipped by 180° so the text never renders upside down. For
            // example, 135° becomes 315° (the same as −45°) and −120° becomes 60°.
            var normalized = deg > 90 || deg < -90 ? deg + 180 : deg;
            var st = g.Save();
            g.TranslateTransform((float)(mx + nx * -6), (float)(my + ny * -6));
            g.RotateTransform((float)normalized);
            var ds = m.Fs > 0 ? m.Fs : 12.0;
            // Text set on the mark overrides the computed DimLabel.
            var dimLabel = string.IsNullOrEmpty(m.Text) ? NativePdfEdit.DimLabel(m.P, Cal) : m.Text;
            LabelUnits(g, 0, 0, dimLabel, c, ds, 700, 3);
            g.Restore(st);
            break;
            case "arc" when P.Count >= 2:
            using (var pen = MakePen(c, w, m.Dash, true))
            {
                if (P.Count == 3)
                {
                    var circle = NativePdfEdit.Circle(P[0].ToArray(), P[1].ToArray(), P[2].ToArray());
                    // When Circle returns an empty array, only the chord from P[0] to P[2] is
                    // drawn. Otherwise the 64 arc points are preceded by P[0] so the stroke starts
                    // exactly at the first point. Any count other than 3 is drawn as a straight
                    // polyline.
                    if (circle.Length > 0) { g.DrawLines(pen, Pts(NativePdfEdit.ArcPts(P[0], P[1], P[2], 64).Prepend(P[0]))); }
                    else { g.DrawLine(pen, Pt(P[0]), Pt(P[2])); }
                }
                else
                {
                    g.DrawLines(pen, Pts(P));
                }
            }
            break;
            case "ang":
            using (var pen = MakePen(c, w, null, false))
            {
                if (P.Count > 1)
                {
                    g.DrawLines(pen, Pts(P));
                }
                if (P.Count == 3)
                {
                    var start = Math.Atan2(P[0][1] - P[1][1], P[0][0] - P[1][0]);
                    var end = Math.Atan2(P[2][1] - P[1][1], P[2][0] - P[1][0]);
                    var radius = 18 * px;
                    // Adding 2π before the modulo keeps delta in 0..2π. The sweep then takes the
                    // shorter way round. For example, start 0 and end −π/2 give delta 3π/2, which
                    // is at least π, so the sweep is −π/2 (−90°).
                    var delta = ((end - start) + Math.PI * 2) % (Math.PI * 2);
                    var sweep = delta < Math.PI ? delta : delta - Math.PI * 2;
                    using (var arc = new Pen(c, 1.5f * px))
                    {
                        g.DrawArc(arc, (float)(P[1][0] - radius), (float)(P[1][1] - radius), 2 * radius, 2 * radius, (float)(start * 180 / Math.PI), (float)(sweep * 180 / Math.PI));
                        Label(g, P[1][0] + 22 * px, P[1][1] - 6 * px, RT(m, () => NativePdfMeasure.FmtAng(NativePdfMeasure.AngleDeg(m.P))), c, false, 12.0, 800, 3.0);
                    }
                }
            }
            break;
            case "count":
            using (var dotFill = new SolidBrush(A(c, 217)))
            using (var stroke = new Pen(System.Drawing.Color.White, 1.5f * px))
            {
                // Each dot is numbered from 1 in point order, so deleting or reordering points
                // renumbers the ones that follow.
                for (var i = 0; i < P.Count; i++)
                {
                    var pt = P[i];
                    g.FillEllipse(dotFill, (float)(pt[0] - 6 * px), (float)(pt[1] - 6 * px), 12 * px, 12 * px);
                    g.DrawEllipse(stroke, (float)(pt[0] - 6 * px), (float)(pt[1] - 6 * px), 12 * px, 12 * px);
                    WordsMid(g, (i + 1).ToString(CultureInfo.InvariantCulture), pt[0], pt[1] + 3 * px, 8 * px);
                }
            }
            break;
            case "text":
            // Only P[0] is used. Missing text shows "Text", and a non-positive Fs falls back to
            // 12.
            Words(g, m.Text ?? "Text", P[0][0], P[0][1], m.Fs > 0 ? m.Fs : 12.0, c, 700, true);
            break;
            case "callbox" when P.Count >= 2:
            {
                var tip = P[1];
                // The box spans P[1] and P[2]. With only two points pos equals P[1], so the box
                // has zero size while the leader still draws.
                var pos = P.Count >= 3 ? P[2] : P[1];
                var bx1 = Math.Min(tip[0], pos[0]);
                var by1 = Math.Min(tip[1], pos[1]);
                var bx2 = Math.Max(tip[0], pos[0]);
                var by2 = Math.Max(tip[1], pos[1]);
                var cfs = m.Fs > 0 ? m.Fs : 12.0;
                var cw = m.W > 0 ? m.W : 1.5;
                // Callout-box leader: head at tip, tail on the box edge.
                var hit = NativePdfMeasure.Join(P[0][0], P[0][1], bx1, by1, bx2, by2);
                using (var pen = MakePen(c, cw, m.Dash, true))
                {
                    g.DrawLine(pen, Pt(P[0]), new PointF((float)hit[0], (float)hit[1]));
                }
                var head = NativePdfMeasure.Head(P[0][0], P[0][1], hit[0], hit[1], cw);
                using (var br = new SolidBrush(c))
                {
                    g.FillPolygon(br, new[] { new PointF((float)head[0], (float)head[1]), Pt(P[0]), new PointF((float)head[2], (float)head[3]) });
                }
                // Box fill + stroke, wrapped text in the box’s own size + color.
                using (var bg = new SolidBrush(fill ? Col(m.Fill, (int)Math.Round(255 * (m.FillOp ?? 1.0))) : Col("#FFFFFF", (int)Math.Round(255 * (m.FillOp ?? 0.92)))))
                {
                    g.FillRectangle(bg, (float)bx1, (float)by1, (float)(bx2 - bx1), (float)(by2 - by1));
                }
                using (var pen = MakePen(c, cw, m.Dash, false))
                {
                    g.DrawRectangle(pen, (float)bx1, (float)by1, (float)(bx2 - bx1), (float)(by2 - by1));
                }
                if (editing?.Item1 == m)
                {
                    break;
                }
                // The wrap width and the +4 offsets leave 4 units of padding on each side. With
                // cfs = 12 the first baseline is by1 + 4 + 13.8 − 3 = by1 + 14.8, and each further
                // line adds 13.8.
                var lines = Wrap(m.Text ?? "", (bx2 - bx1 - 8), cfs);
                for (var i = 0; i < lines.Count; i++)
                {
                    Words(g, lines[i], bx1 + 4, by1 + 4 + cfs * (i + 1) * 1.15 - cfs * 0.25, cfs, c, 500, true);
                }
                break;
            }
            // The when guard applies to both "poly" and "len".
            case "poly" or "len" when P.Count >= 1:
            using (var stroke = new Pen(A(c, 217), 3 * px))
            {
                if (P.Count > 1)
                {
                    g.DrawLines(stroke, Pts(P));
                }
                using (var dot = new SolidBrush(c))
                {
                    foreach (var v in P)
                    {
                        g.FillEllipse(dot, (float)(v[0] - 2.5 * px), (float)(v[1] - 2.5 * px), 5 * px, 5 * px);
                    }
                    if (Cal > 0 && P.Count > 1)
                    {
                        // The label goes on the middle segment. Four points give mid = 1 and use
                        // P[1]–P[2], while two points give mid = 0 and use P[0]–P[1].
                        var mid = (P.Count - 1) / 2;
                        var a1 = P[mid];
                        var b1 = P[Math.Min(mid + 1, P.Count - 1)];
                        Label(g, (a1[0] + b1[0]) / 2 + 4 * px, (a1[1] + b1[1]) / 2 - 4 * px, RT(m, () => NativePdfMeasure.FmtLen(NativePdfMeasure.LenMm(m.P, Cal))), c, false, 12.0, 800, 3.0);
                    }
                }
            }
            break;
            case "polyline" when P.Count > 1: // simple polyline (one-stroke path); never shows total-length text
            using (var pen = MakePen(c, w, m.Dash, false))
            {
                g.DrawLines(pen, Pts(P));
            }
            break;
            case "diam" when P.Count >= 2:
            {
                var u = P[0];
                var v = P[1];
                var cx = (u[0] + v[0]) / 2;
                var cy = (u[1] + v[1]) / 2;
                // The two points are the ends of a diameter, so the circle is centred on their
                // midpoint with radius half their distance.
                var r = NativePdfMeasure.Hyp(v[0] - u[0], v[1] - u[1]) / 2;
                using (var fb2 = new SolidBrush(A(c, 20)))
                {
                    g.FillEllipse(fb2, (float)(cx - r), (float)(cy - r), (float)(2 * r), (float)(2 * r));
                }
                using (var pen = new Pen(c, 2 * px))
                {
                    g.DrawEllipse(pen, (float)(cx - r), (float)(cy - r), (float)(2 * r), (float)(2 * r));
                }
                using (var pen = new Pen(c, 1.5f * px))
                {
                    g.DrawLine(pen, Pt(u), Pt(v));
                }
                if (Cal > 0)
                {
                    Label(g, cx + 6 * px, cy - 6 * px, NativePdfEdit.DiamLabel(m.P, Cal), c, false, 12.0, 800, 3.0);
                }
                break;
            }
            case "vol" or "perim" when P.Count >= 2:
            // The fill strength differs by kind, and the fill needs three or more points. The
            // outline below is drawn even for two.
            using (var fb2 = new SolidBrush(A(c, m.K == "vol" ? 38 : 13)))
            {
                if (P.Count > 2)
                {
                    g.FillPolygon(fb2, Pts(P));
                }
            }
            using (var pen = new Pen(c, 2 * px))
            {
                g.DrawPolygon(pen, Pts(P));
                // No label is drawn while m is the same object as liveMark.
                if (Cal > 0 && P.Count > 2 && m != liveMark)
                {
                    var cx = P.Average((p) => p[0]);
                    var cy = P.Average((p) => p[1]);
                    if (m.K == "perim")
                    {
                        Label(g, cx, cy, NativePdfEdit.PerimLabel(m.P, Cal), c, false, 12.0, 800, 3.0);
                    }
                    else
                    {
                        Label(g, cx, cy, NativePdfEdit.VolLabel(m.P, Cal, m.Depth), c, false, 12.0, 800, 3.0);
                        // The second volume line is offset 14 × px below the first so the two
                        // labels stack.
                        Label(g, cx, cy + 14 * px, NativePdfEdit.VolLabel2(m.P, Cal, m.Depth), c, false, 12.0, 800, 3.0);
                    }
                }
            }
            break;
            case "polygon" when P.Count > 1: // stroke plus optional fill
            using (var pen = MakePen(c, w, m.Dash, false))
            {
                if (fill && P.Count > 2)
                {
                    using (var fb2 = new SolidBrush(fillCol))
                    {
                        g.FillPolygon(fb2, Pts(P));
                    }
                }
                g.DrawPolygon(pen, Pts(P));
            }
            break;
            case "stamp":
            var sm = m.Text ?? "APPROVED";
            var st2 = g.Save();
            g.TranslateTransform((float)P[0][0], (float)P[0][1]);
            // Translating to P[0] first makes the −8° tilt pivot on the stamp's anchor point.
            g.RotateTransform(-8);
            using (var pen = new Pen(c, 2.5f))
            using (var path = Rounded(0, -22, sm.Length * 9 + 20, 30, 4))
            {
                g.DrawPath(pen, path);
            }
            Words(g, sm, 10, 0, 15, c, 800, true);
            // A mark without a positive At timestamp shows the current time, formatted in local
            // time.
            Words(g, m.Author + " · " + DateTimeOffset.FromUnixTimeMilliseconds(m.At > 0 ? m.At : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).LocalDateTime.ToString("d/MM/yyyy", CultureInfo.InvariantCulture), 10, 18, 8, c, 600, true);
            g.Restore(st2);
            break;
        }

        // An arc with m.Am set gets captions even when Caps is empty. Captions itself only adds
        // the arc line when there are exactly three points.
        if ((m.Caps is { Length: > 0 }) || (m.K == "arc" && m.Am != null))
        {
            Captions(g, m);
        }
        // Resetting here restores full strength for the next mark, since fade is shared state.
        fade = 1;
    }

    // Caption lines below the mark's box. fade is reset by the caller after the pass.
    private void Captions(Graphics g, NativePdfMark m)
    {
        var lines = new List<string>();
        // The arc label comes first, so it sits above the lines from Caption.
        if (m.K == "arc" && m.Am != null && m.Pts.Count == 3)
        {
            var label = NativePdfEdit.ArcLabel(m.P, Cal, m.Am);
            if (label.Length > 0)
            {
                lines.Add(label);
            }
        }
        if (m.Caps != null)
        {
            lines.AddRange(NativePdfEdit.Caption(m.Caps, m.K, m.P, Cal, m.H, m.SlopeKind ?? "", m.SlopeV, m.SlopeRise, m.SlopeRun, m.Subject ?? "", m.Comment ?? ""));
        }
        if (lines.Count == 0)
        {
            return;
        }
        var b = Box(m);
        // Without a box from Box there is no place to put captions, so nothing is drawn.
        if (b == null)
        {
            return;
        }
        // The size never drops below 11 because Px is floored at 1. Lines start 1.4 sizes past
        // b[3] and step 1.25 sizes apart, so at size 11 they fall at b[3] + 15.4, + 29.15 and so
        // on.
        var size = 11f * Math.Max(1, Px);
        var cx = (b[0] + b[2]) / 2;
        var top = b[3] + size * 1.4;
        var color = Col(string.IsNullOrEmpty(m.Color) ? "#1E63C4" : m.Color, 255);
        for (var i = 0; i < lines.Count; i++)
        {
            LabelUnits(g, cx, top + i * size * 1.25, lines[i], color, size, 700, 3 * Px);
        }
    }

    private void LabelUnits(Graphics g, double x, double y, string t, Color c, double size, int weight, double halo, bool middle = true)
    {
        // Empty text, or size × z below 1, draws nothing.
        if (string.IsNullOrEmpty(t) || size * z < 1)
        {
            return;
        }
        var (family, style) = NativePdfFonts.Of(weight);
        using (var path = new GraphicsPath())
        {
            // The path is built at the origin and moved afterwards, so its bounds can centre it
            // before placement.
            path.AddString(t, family, (int)style, (float)size, new PointF(0, 0), StringFormat.GenericTypographic);
            // baseline = y → map the path so its baseline lands on (x - centered width/2, y - ascent)
            var ascent = size * family.GetCellAscent(style) / family.GetEmHeight(style);
            var bounds = path.GetBounds();
            using (var m = new Matrix())
            {
                // With middle set, x becomes the horizontal centre of the text; otherwise x is its
                // left edge.
                m.Translate((float)(x - (middle ? bounds.Width / 2 : 0f)), (float)(y - ascent));
                path.Transform(m);
                using (var pen = new Pen(System.Drawing.Color.FromArgb((int)Math.Round(255 * fade), 255, 255, 255), (float)halo) { LineJoin = LineJoin.Round })
                {
                    // The halo is stroked before the fill. The fill then covers the inner half of
                    // the stroke, leaving a white outline whose alpha follows fade.
                    g.DrawPath(pen, path);
                    using (var brush = new SolidBrush(c))
                    {
                        g.FillPath(brush, path);
                    }
                }
            }
        }
    }

    private void WordsMid(Graphics g, string t, double x, double baseY, double size)
    {
        var (family, style) = NativePdfFonts.Of(700);
        using (var font = new Font(family, (float)size, style, GraphicsUnit.Pixel))
        {
            // The width is measured with the same typographic format used for drawing, so the text
            // centres exactly on x.
            var w = g.MeasureString(t, font, PointF.Empty, StringFormat.GenericTypographic).Width;
            var ascent = size * family.GetCellAscent(style) / family.GetEmHeight(style);
            // The text is always drawn white, regardless of the mark color. Count dots pass their
            // centre plus 3 × px as the baseline.
            g.DrawString(t, font, Brushes.White, (float)(x - w / 2), (float)(baseY - ascent), StringFormat.GenericTypographic);
        }
    }

    // Rounded rectangle path for the stamp frame
    private static GraphicsPath Rounded(float x, float y, float w, float h, float r)
    {
        var p = new GraphicsPath();
        // The four quarter arcs run clockwise from the top-left corner. GraphicsPath joins
        // consecutive arcs with straight edges, and CloseFigure adds the left edge. r must not
        // exceed half of w or h for the corners to stay separate.
        p.AddArc(x, y, 2 * r, 2 * r, 180, 90);
        p.AddArc(x + w - 2 * r, y, 2 * r, 2 * r, 270, 90);
        p.AddArc(x + w - 2 * r, y + h - 2 * r, 2 * r, 2 * r, 0, 90);
        p.AddArc(x, y + h - 2 * r, 2 * r, 2 * r, 90, 90);
        p.CloseFigure();
        return p;
    }
}
