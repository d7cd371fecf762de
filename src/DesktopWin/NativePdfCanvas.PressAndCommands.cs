/*
 * Handles presses on the PDF canvas and the commands that act on picked markups. A left press is
 * routed by Tool to panning, picking and dragging, a rubber band or lasso, or to growing the
 * in-progress point list dpts that later becomes a markup. Drawing tools take their point from
 * Pointer, which snaps to the sheet and applies the Shift lock, while picking uses the plain
 * clamped point. Sels can hold entries no longer in Marks, so commands filter it through
 * Marks.Contains. Edits call Push before changing geometry, which is what lets Ctrl+Z take them
 * back, then Invalidate and raise Changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
namespace DesktopWin
{
    sealed partial class NativePdfCanvas : Control
    {
        public void SelectAll()
        {
            FinishEdit(true);
            Sels.Clear();
            // Every entry of Marks is picked, including ones HitAt skips because Gone4 or Shut4
            // holds for them.
            Sels.AddRange(Marks);
            Invalidate();
            Picked?.Invoke();
            // The plural is built by hand: 1 gives "1 markup picked", 3 gives "3 markups picked";
            // an empty sheet says nothing.
            if (Marks.Count > 0) Say?.Invoke(Marks.Count + " markup" + (Marks.Count == 1 ? "" : "s") + " picked. "
                + "Shift+click to add or take one away.");
        }

        // Repeat the picked markups n times, each copy a step further across
        // and down; one Undo takes the lot.
        public int Multiply(double acrossMm, double downMm, int n)
        {
            // Picked entries already removed from Marks are dropped so they are not copied back
            // in.
            var src = Sels.Where(Marks.Contains).ToList();
            // Returning before Push means a call that makes nothing leaves no empty undo step.
            if (src.Count == 0 || n < 1) return 0;
            Push();
            int made = 0;
            // i starts at 1, so the original stays in place and copy i is i steps away; steps are
            // capped at 500, so 3 picked with n = 1000 makes 1500.
            for (int i = 1; i <= Math.Min(500, n); i++)
            {
                foreach (var m in src)
                {
                    var c = CopyOf(m, "mult");
                    // Each copy is placed from the original's P with its own index i, not from the
                    // previous copy, so steps do not build on one another.
                    c.Pts = NativePdfEdit.Multiply(m.P, acrossMm, downMm, Cal, i).ToList();
                    Marks.Add(c);
                    made++;
                }
            }
            Invalidate(); Changed?.Invoke();
            // The count is copies times picked markups, not steps.
            return made;
        }

        public void ApplyPages(string how, string range)
        {
            // Nothing is copied here and Push is not called; the request is only queued in
            // Pages1712 for later.
            var refs = Sels.Where(Marks.Contains).ToList();
            if (refs.Count == 0) return;
            var arr = new JsonArray();
            foreach (var m in refs) arr.Add(Ref(m));
            // A null range is stored as an empty string so the object always carries all three
            // keys.
            var obj = new JsonObject { ["refs"] = arr, ["how"] = how, ["range"] = range ?? "" };
            Pages1712.Add(obj);
            Changed?.Invoke();
            Say?.Invoke((refs.Count == 1 ? "This markup goes" : refs.Count + " markups go")
                + " on the other pages when you press Done (one Undo on the web takes them away).");
        }

        public void SetHeight(double h)
        {
            // Only markups whose K is len or poly take a height; others in the pick are left
            // alone.
            var take = Sels.Where(m => Marks.Contains(m)
                && (m.K == "len" || m.K == "poly")).ToList();
            if (take.Count == 0) { Say?.Invoke("Pick a length or polylength first."); return; }
            Push();
            foreach (var m in take)
            {
                // h == 0 takes the height off again.
                m.H = h > 0 ? h : 0;
                // A negative h is stored as 0 too, and Caps are filled only when none are set, so
                // captions already chosen are kept.
                if (h > 0 && m.Caps == null) m.Caps = new[] { "Length", "Wall area" };
            }
            Invalidate(); Changed?.Invoke();
        }

        public void SetSlope(string kind, double v, double rise, double run)
        {
            var take = Sels.Where(m => Marks.Contains(m) && (m.K == "len" || m.K == "poly"
                || m.K == "area")).ToList();
            if (take.Count == 0) { Say?.Invoke("Pick a length, polylength or area first."); return; }
            Push();
            foreach (var m in take)
            {
                m.SlopeKind = kind;
                // With kind "rise" the slope is kept as rise and run and SlopeV is NaN; any other
                // kind keeps v and sets rise and run to NaN, so exactly one form is live.
                m.SlopeV = kind == "rise" ? double.NaN : v;
                m.SlopeRise = kind == "rise" ? rise : double.NaN;
                m.SlopeRun = kind == "rise" ? run : double.NaN;
                // A null kind still overwrites the slope fields but adds no captions.
                if (kind != null && m.Caps == null)
                    m.Caps = m.K == "area" ? new[] { "Area", "True area" }
                        : new[] { "Length", "True length" };
            }
            Invalidate(); Changed?.Invoke();
        }

        // Carry on from where a polyline or polylength ended - or from where
        // it started, for the leg that was missed: the finished mark is
        // reopened for editing, so Ctrl+Z takes back ONE corner at a time
        // and Escape leaves it exactly as it was.
        public void Resume(NativePdfMark m, bool fromStart)
        {
            // Any other K is ignored, as is a null mark.
            if (m == null || (m.K != "poly" && m.K != "polyline")) return;
            // An open edit and any drawing in progress are ended first, so their points cannot mix
            // with the resumed ones.
            FinishEdit(true); CancelDraw();
            Tool = m.K; ToolChanged?.Invoke();
            // The points are cloned so clicks change dpts, not the mark, until it is finished;
            // reversing makes the start the last point, so new corners grow from there.
            var pts = m.Pts.Select(p => (double[])p.Clone()).ToList();
            if (fromStart) pts.Reverse();
            dpts = pts;
            resumeMark = m; resumeRev = fromStart;      // Esc puts it back the way it was
            Sels.Clear(); Sels.Add(m);
            Say?.Invoke("Carrying on this " + (m.K == "poly" ? "Polylength" : "Polyline") + ": click to add "
                + "corners, double-click to finish. Ctrl+Z takes the last corner off; Esc leaves it as it was.");
            Invalidate();
        }

        // Arc: the next two clicks are a point on the curve and the end of
        // it, and the corners along the curve are put in between.
        // Taken back with Ctrl+Z like any corner.
        public bool ArcNext()
        {
            // An arc needs a start corner already placed, and only the poly and area tools take
            // one.
            if (dpts == null || dpts.Count == 0 || (Tool != "poly" && Tool != "area")) return false;
            // arcAt is the index the first arc click will land on, so dpts[arcAt - 1] is where the
            // curve starts.
            arcAt = dpts.Count;
            Say?.Invoke("Arc: click a point on the curve, then where it ends.");
            return true;
        }
        void ArcCheck()
        {
            // This runs after every click and waits for the two arc clicks: with arcAt = 3, it
            // acts once dpts holds 5 points, using dpts[2], dpts[3] and dpts[4].
            if (arcAt < 0 || dpts == null || dpts.Count < arcAt + 2) return;
            double[] p0 = dpts[arcAt - 1], p1 = dpts[arcAt], p2 = dpts[arcAt + 1];
            var poly = NativePdfEdit.ArcPts(p0, p1, p2, 48);
            // The two clicks are replaced in place by the curve's corners, so later corners follow
            // on from the curve's end.
            dpts.RemoveRange(arcAt, 2);
            dpts.InsertRange(arcAt, poly);
            // Setting -1 disarms the check until ArcNext arms it again.
            arcAt = -1;
            Say?.Invoke("Arc added. Keep going, or A for another.");
            Invalidate();
        }

        /// <summary>
        /// Subtracts px and py, divides by z, then clamps to 0..Wv and 0..Hv, so a press off the
        /// page maps to the nearest edge point.
        /// </summary>
        private double[] ViewAt(Point p) => new[] { Math.Max(0, Math.Min(Wv, (p.X - px) / z)), Math.Max(0, Math.Min(Hv, (p.Y - py) / z)) };

        private bool OverPage(Point p)
        {
            // The same sum as ViewAt without the clamp, so a press past the edge is told apart.
            double x = (p.X - px) / z, y = (p.Y - py) / z;
            return x >= 0 && y >= 0 && x <= Wv && y <= Hv;
        }

        // Where the pointer is meant to be: where it IS, snapped to the sheet unless Alt was held,
        // and held straight from the last point while Shift is down. Snapping comes before the lock,
        // so holding a line straight holds the straight of the LINE you are pointing at, not a guess.
        private double[] Pointer(Point at, bool shift, bool alt)
        {
            double[] v = ViewAt(at);
            double[] cand = v;
            snapHit = null;
            if (SnapOn && !alt && snapF != null && NativePdfEdit.Snaps(Tool))
            {
                // The reach is 12 screen pixels in the units ViewAt produces, since offsets there
                // are divided by z too.
                double reach = 12 / z;
                snapGen++;
                // The seen-table is kept between queries and told apart by
                // generation; it is only cleared when the counter runs out.
                if (snapGen == int.MaxValue) { Array.Clear(snapSeen, 0, snapSeen.Length); snapGen = 1; }
                var hit = NativePdfEdit.SnapNear(snapF, snapMeta, snapStart, snapEnt, snapSeen, snapGen,
                    v[0], v[1], reach, 20000);
                double[] pt = NativePdfEdit.SnapAt(hit, v[0], v[1], reach);
                // An empty result means nothing in reach, and the unsnapped point stands.
                if (pt.Length > 0) { snapHit = pt; cand = new[] { pt[0], pt[1] }; }
            }
            if (shift && NativePdfEdit.Locks(Tool) && dpts != null)
            {
                // Lock gets both the raw and the snapped point plus whether a snap hit, so the
                // lock can keep a snapped point rather than override it.
                double[] a = NativePdfEdit.Anchor(Tool, dpts.ToArray());
                if (a.Length > 0)
                {
                    cand = NativePdfEdit.Lock(Tool, a[0], a[1], v[0], v[1], cand[0], cand[1], snapHit != null);
                }
            }
            return cand;
        }

        private NativePdfMark HitAt(double[] p)
        {
            // 8 screen pixels in page units; with z = 2 that is 4.
            double tol = 8 / z;
            // Walking backwards makes later markups win over earlier ones where they overlap.
            for (int i = Marks.Count - 1; i >= 0; i--)
            {
                var m = Marks[i];
                if (Gone4(m) || Shut4(m)) continue;
                var b = Box(m); if (b == null) continue;
                // The widened box is a cheap reject before any segment distance is worked out.
                if (p[0] < b[0] - tol || p[0] > b[2] + tol || p[1] < b[1] - tol || p[1] > b[3] + tol) continue;
                // A line's box is mostly empty, so lines are only hit near
                // their own segments.
                if (m.K is "line" or "poly" or "arrow" or "len" or "pen" or "ang" or "dim" or "hl" or "polyline")
                {
                    bool on = false;
                    for (int j = 1; j < m.Pts.Count; j++)
                        if (NativePdfMeasure.SegDist(p[0], p[1], m.Pts[j - 1][0], m.Pts[j - 1][1], m.Pts[j][0], m.Pts[j][1])
                            < tol + (m.K == "hl" ? 8 : m.K == "dim" ? 4 : 0)) { on = true; break; }
                    if (!on) continue;
                }
                return m;
            }
            return null;
        }

        // Clicking part of a group takes the lot, as the web's click does;
        // Alt takes just the one.
        List<NativePdfMark> WithGroup(NativePdfMark m, bool alt)
            => (!alt && !string.IsNullOrEmpty(m.Grp))
                ? Marks.Where(x => x.Grp == m.Grp).ToList()
                : new List<NativePdfMark> { m };

        // Where on a shape's own edges a press landed: the edge it is, which
        // of its two ends, and - for a box - which side.  null = not on one.
        (string kind, int a, int b, string dir)? EdgeAt(NativePdfMark m, Point e)
        {
            if (m == null || m.Pts.Count < 2) return null;
            // 9 is screen pixels, since q holds the points run through Scr.
            const int tol = 9;
            var q = m.Pts.Select(Scr).ToList();
            // A press on a corner is a grip, not an edge.
            if (q.Any(p => Math.Sqrt((p.X - e.X) * (p.X - e.X) + (p.Y - e.Y) * (p.Y - e.Y)) < tol)) return null;
            if (EditK.Contains(m.K))
            {
                // A closed kind counts the wrap segment from the last point back to the first, so
                // 4 points give 4 segments, the last being 3 to 0 via the modulo.
                int nn = m.Pts.Count, segs = ClosedK.Contains(m.K) ? nn : nn - 1;
                (double d, int a, int b)? hit = null;
                for (int k = 0; k < segs; k++)
                {
                    int b = (k + 1) % nn;
                    double vx = q[b].X - q[k].X, vy = q[b].Y - q[k].Y, vv = vx * vx + vy * vy;
                    // t is where the press projects onto the segment, from 0 at q[k] to 1 at q[b];
                    // a zero-length segment takes t = 0.
                    double t = vv > 0 ? ((e.X - q[k].X) * vx + (e.Y - q[k].Y) * vy) / vv : 0;
                    t = Math.Max(0, Math.Min(1, t));
                    double dist = Math.Sqrt((e.X - q[k].X - t * vx) * (e.X - q[k].X - t * vx)
                        + (e.Y - q[k].Y - t * vy) * (e.Y - q[k].Y - t * vy));
                    // Not too near an end, and only the line itself.
                    if (dist < 6 && t > 0.08 && t < 0.92 && (hit == null || dist < hit.Value.d)) hit = (dist, k, b);
                }
                if (hit != null) return ("seg", hit.Value.a, hit.Value.b, null);
                // EditK shapes do not go on to the box test even when no segment was hit.
                return null;
            }
            if (BoxK.Contains(m.K))
            {
                // The first two points are sorted into a box, so it works whichever corner was
                // drawn first.
                double x1 = Math.Min(q[0].X, q[1].X), x2 = Math.Max(q[0].X, q[1].X);
                double y1 = Math.Min(q[0].Y, q[1].Y), y2 = Math.Max(q[0].Y, q[1].Y);
                // The 6-pixel margins keep presses near the box's corners off its sides; sides are
                // tried in the order l, r, t, b.
                bool inY = e.Y > y1 + 6 && e.Y < y2 - 6;
                bool inX = e.X > x1 + 6 && e.X < x2 - 6;
                string side = inY && Math.Abs(e.X - x1) < 6 ? "l" : inY && Math.Abs(e.X - x2) < 6 ? "r"
                    : inX && Math.Abs(e.Y - y1) < 6 ? "t" : inX && Math.Abs(e.Y - y2) < 6 ? "b" : null;
                if (side != null) return ("box", 0, 1, side);
            }
            return null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            // Any open edit is ended before the press is read, whatever the button.
            FinishEdit(true);
            var km = ModifierKeys;
            bool shift = (km & Keys.Shift) != 0, ctrl = (km & Keys.Control) != 0, alt = (km & Keys.Alt) != 0;

            // Double-clicking is how you get INTO the things that have words on them.
            bool dbl = e.Button == MouseButtons.Left
                && (DateTime.UtcNow - lastDown).TotalMilliseconds < SystemInformation.DoubleClickTime
                && Math.Abs(e.X - lastDownAt.X) < 6 && Math.Abs(e.Y - lastDownAt.Y) < 6;
            // After a double, lastDown is set to MinValue so a third quick click starts over
            // rather than counting as another double.
            if (e.Button == MouseButtons.Left) { lastDown = dbl ? DateTime.MinValue : DateTime.UtcNow; lastDownAt = e.Location; }

            if (e.Button == MouseButtons.Middle || (e.Button == MouseButtons.Left && (spaceDown || !OnSheetPage)))
            {
                // The starting offsets px and py are saved so the drag can move relative to where
                // it began.
                panning = true; panFrom = e.Location; panX = px; panY = py; Cursor = Cursors.SizeAll; return;
            }
            // This clamped point is what picking uses; drawing tools replace it with the snapped
            // one below.
            double[] p = ViewAt(e.Location);

            if (e.Button == MouseButtons.Right)
            {
                // A right press first tries to finish a drawing in progress; only if Finish
                // returns false does the menu run.
                if (Finish()) return;
                RightClick(e.Location, p);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            lastClick = p;
            var tool = Tool;

            // The hand grabs blank page and pans around it, so it reads the sheet
            // the way it reads on the web. A finished mark under the cursor isn't
            // the page, so a press there falls through and picks that mark up -
            // the same rule the other tools follow.
            if (tool == "hand" && HitAt(p) == null
                && (Sel == null || GripAt(Sel, p) < 0))
            {
                panning = true; panFrom = e.Location; panX = px; panY = py; Cursor = Cursors.SizeAll; return;
            }

            if (tool == "select" || tool == "hand")
            {
                SelectDown(e.Location, p, shift, ctrl, alt, dbl); return;
            }
            if (tool == "lasso")
            {
                lasso = new List<double[]> { p }; Capture = true; return;
            }
            // The sheet check and the snap come after picking and lasso, so those take unsnapped
            // points even past the edge.
            if (!OverPage(e.Location)) return;      // draw only on the sheet
            p = Pointer(e.Location, shift, alt);    // past the snap and the lock - what a tool takes

            // !(Cal > 0) also turns away a NaN or unset scale, not just zero.
            if (NeedsScale(tool) && !(Cal > 0))
            {
                Say?.Invoke("Set the scale first: Scale ▸ Calibrate, or pick 1:100."); return;
            }

            if (tool == "pen" || tool == "hl")
            {
                dpts = new List<double[]> { p }; Capture = true; return;
            }
            if (Two.Contains(tool))
            {
                // The second half of it arrives with the move.
                dpts = new List<double[]> { p, (double[])p.Clone() }; Capture = true; return;
            }
            if (Many.Contains(tool))
            {
                // The first press of a double has already added its corner, so the double only
                // finishes.
                if (dbl && dpts != null) { Finish(); return; }
                // Clicking onto a polyline's end again carries on where it left off.
                if (tool == "poly" && dpts == null && Sel is { K: "poly" or "polyline" } && Sels.Count == 1)
                {
                    var sp = Sel.Pts;
                    double dEnd = NativePdfMeasure.Hyp(sp[^1][0] - p[0], sp[^1][1] - p[1]);
                    double dStart = NativePdfMeasure.Hyp(sp[0][0] - p[0], sp[0][1] - p[1]);
                    double tolS = 12 / z;
                    if (dEnd <= tolS && dEnd <= dStart) { Resume(Sel, false); return; }
                    if (dStart <= tolS) { Resume(Sel, true); return; }
                }
                if (dpts == null) dpts = new List<double[]>();
                dpts.Add(p);
                // A new corner clears redoPts, so redo cannot put back corners from before it.
                redoPts.Clear();
                ArcCheck();
                Invalidate();
                return;
            }
            if (tool == "len" || tool == "cal" || tool == "ang" || tool == "arc")
            {
                if (dpts == null) dpts = new List<double[]>();
                dpts.Add(p);
                redoPts.Clear();
                // ang and arc need 3 clicks, len and cal need 2; earlier clicks only redraw.
                int need = tool == "ang" || tool == "arc" ? 3 : 2;
                if (dpts.Count < need) { Invalidate(); return; }
                // dpts is cleared before the markup is made so the next press starts fresh.
                var pts = dpts; dpts = null; cur = null;
                if (tool == "cal") { Invalidate(); AskScale(pts); return; }
                Add(Making(pts));
                return;
            }
            if (tool == "count")
            {
                // A new pin is made when none is open or the open one has left Marks.
                if (openCount == null || !Marks.Contains(openCount))
                    openCount = new NativePdfMark { K = "count", Pts = new List<double[]> { p },
                        Color = Color, W = LineW, Meas = true, Status = "Done", Item = CountItem };
                else
                { // fold a same-type drop into the open pin, as the web does
                  // Only folding into the open pin calls Push here; a new pin goes through Add.
                  Push(); openCount.Pts.Add(p); Invalidate(); Changed?.Invoke(); }
                if (openCount != null && !Marks.Contains(openCount)) { Add(openCount); }
                return;
            }
            if (tool == "text")
            {
                var m = new NativePdfMark { K = "text", Pts = new List<double[]> { NativePdfMath.TextPt(V, p[0], p[1]) },
                    Text = "", Fs = 14, Color = Color, W = LineW, Status = "Open" };
                StartEdit(m, true); return;
            }
            if (tool == "stamp") { Add(new NativePdfMark { K = "stamp", Pts = new List<double[]> { p },
                Text = StampText, Color = Color, W = LineW, Author = Author }); return; }
            if (tool == "callbox")
            {
                // The first click only fixes the anchor; the second sets where the box goes.
                if (dpts == null) { dpts = new List<double[]> { p }; cur = p; Invalidate(); return; }
                var at = dpts[0]; dpts = null; cur = null;
                var box = NativePdfMeasure.CallBox(at[0], at[1], p[0], p[1], 8, 1, 12);
                // Pts holds the anchor followed by two box corners taken from CallBox's result.
                var cm = new NativePdfMark { K = "callbox", Pts = new List<double[]> { at, new[] { box[0], box[1] }, new[] { box[2], box[3] } },
                    Text = "", Fs = 12, Color = Color, W = LineW };
                calloutAt = p;
                StartEdit(cm, true);
            }
        }

        // Which grip is under the press, in VIEW pixels, so point sizes do not matter.
        int GripAt(NativePdfMark m, double[] p)
        {
            var g = Grips(m);
            int at = -1;
            // reach shrinks to the best distance found, so the nearest grip within 8 screen pixels
            // wins; on a tie the later grip wins, as the test is <=.
            double reach = 8 / z;
            for (int i = 0; i < g.Count; i++)
            {
                double d = NativePdfMeasure.Hyp(g[i][0] - p[0], g[i][1] - p[1]);
                if (d <= reach) { reach = d; at = i; }
            }
            return at;
        }

        // Plain click = just it, as the web; ctrl+click = a copy + move.
        void SelectDown(Point at, double[] p, bool shift, bool ctrl, bool alt, bool dbl)
        {
            // own is set only when exactly one markup is picked and it is still in Marks.
            var own = Sels.Count == 1 && Marks.Contains(Sels[0]) ? Sels[0] : null;
            if (dbl)
            {
                var hit = HitAt(p);
                if (hit != null && hit.K is "text" or "callbox" or "dim")
                { Sels.Clear(); Sels.Add(hit); StartEdit(hit, false); return; }
            }
            // Shift on a corner of the picked markup takes that corner off.
            if (own != null && shift && !ctrl && !alt && EditK.Contains(own.K) && own.K != "vol")
            {
                int sv = NativePdfEdit.CornerAt(own.P, p[0], p[1], 8 / z);
                if (sv >= 0)
                {
                    // Closed kinds keep at least 3 corners and open ones at least 2, so a closed
                    // shape with 3 is refused.
                    int floor2 = ClosedK.Contains(own.K) ? 3 : 2;
                    if (own.Pts.Count <= floor2) { Say?.Invoke($"It needs at least {floor2} corners."); return; }
                    Push();
                    own.Pts = NativePdfEdit.DropCorner(own.P, sv).ToList();
                    Say?.Invoke("Corner deleted. Ctrl+Z puts it back.");
                    Invalidate(); Changed?.Invoke(); return;
                }
                // Shift ON a segment's own line picks that segment up.
                var eg = EdgeAt(own, at);
                if (eg?.kind == "seg")
                {
                    edge = (own, "seg", eg.Value.a, eg.Value.b, null, own.Pts.Select(q => (double[])q.Clone()).ToList(), p, false, true);
                    Capture = true;
                    return;
                }
                // Otherwise a press near the line adds a corner there.
                int si = NativePdfEdit.SegAt(own.P, ClosedK.Contains(own.K), p[0], p[1], 8 / z, own.W > 0 ? own.W : 2);
                if (si >= 0) { AddCornerAt(own, si, p); return; }
            }
            // A grip of the CURRENT object is a resize.
            if (own != null && !shift && !ctrl)
            {
                // Grips are skipped with Shift or Ctrl so those keys can add to the pick or copy
                // instead.
                int gp = GripAt(own, p);
                if (gp >= 0) { StartGrip(own, gp, p); return; }
            }
            // A press on an edge of the picked shape drags that edge.
            if (own != null && !ctrl && !alt && Tool == "select")
            {
                var grab = EdgeAt(own, at);
                if (grab != null)
                {
                    edge = (own, grab.Value.kind, grab.Value.a, grab.Value.b, grab.Value.dir,
                        own.Pts.Select(q => (double[])q.Clone()).ToList(), p, false, shift);
                    Capture = true;
                    return;
                }
            }
            var m = HitAt(p);
            if (m != null)
            {
                var grp = WithGroup(m, alt);
                if (ctrl && !shift)
                {
                    // ctrl = copy+move, every one when more than one is active.
                    var src = Sels.Contains(m) ? Sels.Where(Marks.Contains).ToList() : grp;
                    Push();
                    Sels.Clear();
                    foreach (var s in src)
                    {
                        var c = CopyOf(s, "ctrl");
                        Marks.Add(c); Sels.Add(c);
                    }
                    StartMove(p, true);
                    Say?.Invoke("Copying: let go where the copy goes.");
                    return;
                }
                // Shift or ctrl picks more instead of replacing what is there.
                if (shift || ctrl)
                {
                    // Shift or Ctrl toggles the group as a whole: if all of it is picked it all
                    // goes, otherwise the missing ones are added.
                    if (grp.All(Sels.Contains)) foreach (var g in grp) Sels.Remove(g);
                    else foreach (var g in grp) if (!Sels.Contains(g)) Sels.Add(g);
                    Picked?.Invoke();
                    Invalidate();
                    return;
                }
                // A plain press on a markup already picked keeps the pick, so a drag moves all of
                // it.
                if (!Sels.Contains(m)) { Sels.Clear(); Sels.AddRange(grp); }
                Picked?.Invoke();
                Invalidate();
                // calloutOnBox records whether a lone callbox was grabbed by its drawn box rather
                // than elsewhere on the mark.
                calloutOnBox = m.K == "callbox" && Sels.Count == 1 && InCallBox(m, p);
                StartMove(p, false);
            }
            else
            {
                // An empty press starts a rubber band: a plain one clears the
                // pick, shift or ctrl keeps it and adds to it.
                var gap = shift || ctrl;
                // The old pick is saved so the rubber band can add its hits to it rather than
                // replace it.
                boxWas = gap ? Sels.ToList() : new List<NativePdfMark>();
                if (!gap) Sels.Clear();
                boxFrom = at; boxTo = at; Capture = true;
                Picked?.Invoke();
                Invalidate();
            }
        }

        static bool InCallBox(NativePdfMark m, double[] p)
        {
            var b = CallB(m); // the drawn box, not the whole mark's bounds
            return p[0] >= b[0] && p[0] <= b[2] && p[1] >= b[1] && p[1] <= b[3];
        }

        // Insert a fresh corner at the click, on the segment it landed on.
        void AddCornerAt(NativePdfMark m, int si, double[] p)
        {
            Push();
            m.Pts = NativePdfEdit.AddCorner(m.P, si, p[0], p[1]).ToList();
            Say?.Invoke("Corner added: drag it where you want it. Ctrl+Z takes it off.");
            Invalidate(); Changed?.Invoke();
        }

        // Snapshot every picked markup's geometry so the drag can slide them
        // all off their own origins.
        void StartMove(double[] p, bool copy)
        {
            // Only picked entries still in Marks are snapshot, each paired with its own point
            // copies.
            groupMove = Sels.Where(Marks.Contains)
                .Select(m => (m, m.Pts.Select(q => (double[])q.Clone()).ToList())).ToList();
            moveFrom = p;
            movedYet = copy;
            copyDrag = copy;     // a copy's first click holds still - see OnMouseUp
            Capture = true; Invalidate();
            // Changed is raised at the start of the drag, before any point has moved.
            Changed?.Invoke();
        }

        // Hold one corner (or a side) and drag it: reshape from the corner
        // you pulled, the rest stay put.
        void StartGrip(NativePdfMark m, int gi, double[] p)
        {
            moving = m;
            grip = gi;
            moveFrom = p;
            // The original points are kept so every drag step reshapes from them rather than from
            // the last step.
            moveOrig = m.Pts.Select(q => (double[])q.Clone()).ToList();
            movedYet = false;
            Capture = true;
            gripFixed = null;
            gripBox = null;
            // For box kinds the opposite grip, (gi + 2) % 4, stays fixed: pulling grip 0 holds
            // grip 2 still.
            if (BoxK.Contains(m.K)) gripFixed = Grips(m)[(gi + 2) % 4];
            // A callbox keeps its drawn box from CallB for the drag to work from.
            if (m.K == "callbox") gripBox = CallB(m);
        }
    }
}
