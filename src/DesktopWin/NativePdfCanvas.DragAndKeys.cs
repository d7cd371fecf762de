/*
 * Handles the mouse, wheel and keys for the markup canvas. A mouse move goes to Track, which
 * updates whichever drag state is set: panning, boxFrom, lasso, edge, moving, groupMove or dpts.
 * Mouse-up finishes that same state, clears it, releases Capture and raises Changed only when
 * something really moved. Most drags take effect only past a few screen pixels, and Push runs
 * once, before the drag's first change. Right-click either puts a drawing tool down or builds a
 * menu for the markup under the pointer or for empty sheet. Shift and Alt run Track again at the
 * last position, so their constraints show without a mouse move.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace DesktopWin;

// The drawn page and the markup on it: picking, dragging grips and edges, the right-click menu, the wheel and the keys.
sealed partial class NativePdfCanvas : Control
{
    // Puts the held grip where the pointer is: a box corner against the fixed one, a callout box corner against the one across from it, or a single point.
    void SetGrip(double[] p, bool shift)
    {
        // Only called from Track while moving is set, so the null-forgiving access holds there.
        var n = moving!;
        if (gripFixed is not null)
        {
            // One corner held and the other to the cursor. Shift keeps the box square.
            var b = shift ? NativePdfEdit.SquareBox(gripFixed[0], gripFixed[1], p[0], p[1]) : p;
            // While dragging, the box is held as just its two opposite corners; mouse-up rebuilds
            // the full rectangle from them with RectPts.
            n.Pts = [[gripFixed[0], gripFixed[1]], [b[0], b[1]]];
        }
        else if (gripBox is not null)
        {
            // Grip 0 is the callout's arrow tip (Pts[0]) and moves alone. Grips 1 to 4 are box
            // corners, stored as Pts[1] (min) and Pts[2] (max).
            if (grip == 0) n.Pts[0] = p;
            else
            {
                var bx = gripBox;
                // gripBox is [x0, y0, x1, y1] and each grip picks its opposite corner: 1 gives
                // (x1, y1), 2 gives (x0, y1), 3 gives (x0, y0), 4 gives (x1, y0).
                var opp = new[] { new[] { bx[2], bx[3] }, new[] { bx[0], bx[3] }, new[] { bx[0], bx[1] }, new[] { bx[2], bx[1] } }[grip - 1];
                // Min and Max let the corner cross the fixed one. For example, box 0,0,10,10 with
                // grip 1 dragged to (12, -2) gives (10, -2) and (12, 10).
                n.Pts = new() { n.Pts[0], new[] { Math.Min(p[0], opp[0]), Math.Min(p[1], opp[1]) }, new[] { Math.Max(p[0], opp[0]), Math.Max(p[1], opp[1]) } };
            }
        }
        else
        {
            // Shift only constrains when the markup had at least two points before the drag.
            if (shift && moveOrig.Count >= 2)
            {
                // For a dimension, the anchor is the other end as it was before the drag
                // (moveOrig), squared to the sheet's rotation. Other kinds lock to 45° from the
                // previous point, or from Pts[1] for grip 0.
                if (n.K == "dim") p = NativePdfEdit.DimSquare(moveOrig[grip == 0 ? 1 : 0][0], moveOrig[grip == 0 ? 1 : 0][1], p[0], p[1], SheetRotDeg);
                else { var o = grip > 0 ? n.Pts[grip - 1] : n.Pts[1]; p = NativePdfEdit.Square45(o[0], o[1], p[0], p[1], p[0], p[1]); }
            }
            // A new array is stored rather than writing into p, so the caller's point is not
            // shared with the markup.
            n.Pts[grip] = [p[0], p[1]];
        }
    }

    // Asks for the real length between the two points and sets the scale from it.
    void AskScale(List<double[]> two)
    {
        // A null answer means the prompt was cancelled, and nothing changes.
        var s = NativePdfTextBox.Ask(FindForm(), "How long is that?", "Length (mm): the real length between the two points", "Add", "");
        if (s is null) return;
        // Commas are stripped, so "1,200" reads as 1200. A failed parse leaves mm at 0.
        double.TryParse(s.Replace(",", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mm);
        var cal = NativePdfMeasure.CalFromLength(mm, two.ToArray());
        // The negated test also rejects NaN, not only zero and negatives.
        if (!(cal > 0))
        {
            Say?.Invoke("Type a length in mm.");
            return;
        }
        // After calibration, the length tool is taken up and the host is told of the change.
        Tool = "len";
        ToolChanged?.Invoke();
        SetScale(cal, "measured", $"Scale set: about 1:{NativePdfMeasure.Ratio(cal)}");
    }

    public event Action? ToolChanged;

    /// <summary>
    /// at is the click in control pixels, for placing the menu. p is the same click in sheet units,
    /// for hit tests.
    /// </summary>
    void RightClick(Point at, double[] p)
    {
        // A drawing tool in hand: the right-click puts it down and takes up the hand instead of opening the menu.
        if (Tool != "select" && Tool != "hand" && !NoAid.Contains(Tool))
        {
            SetTool("hand");
            ToolChanged?.Invoke();
            Say?.Invoke("Tool put down: the hand is on.");
            return;
        }
        // A new menu is built on every right-click, so its items always match the current
        // selection.
        var cm = new ContextMenuStrip();
        // on=false shows the item greyed out. mods only sets the shortcut text shown beside the
        // item and binds no key.
        void Tip(string text, Action act, bool on = true, string? mods = null)
        {
            var item = new ToolStripMenuItem(text) { Enabled = on, ShortcutKeyDisplayString = mods };
            item.Click += (_, _) => act();
            cm.Items.Add(item);
        }
        // Right-click on the one selected markup, on a grip or its outline, keeps it; elsewhere the markup under the cursor is taken.
        var underThis = Sels.Count == 1 && Marks.Contains(Sels[0]) && (GripAt(Sels[0], p) >= 0 || NativePdfEdit.SegAt(Sels[0].P, ClosedK.Contains(Sels[0].K), p[0], p[1], 8 / z, Sels[0].W > 0 ? Sels[0].W : 2) >= 0)
            ? Sels[0] : null;
        // With no kept selection, the markup under the cursor (if any) becomes the target.
        var hit = underThis ?? HitAt(p);
        if (hit is not null)
        {
            // Picking an unselected markup replaces the selection with it and its group.
            if (!Sels.Contains(hit)) { Sels.Clear(); Sels.AddRange(WithGroup(hit, false)); Picked?.Invoke(); }
            if (hit.K is "poly" or "polyline")
            {
                // The vertex nearer the point is the one the line goes on from, so the next line starts where this one stopped and the corners meet.
                var near0 = NativePdfMeasure.Hyp(hit.Pts[0][0] - p[0], hit.Pts[0][1] - p[1]) < NativePdfMeasure.Hyp(hit.Pts[^1][0] - p[0], hit.Pts[^1][1] - p[1]);
                Tip("Continue this " + (hit.K == "poly" ? "polylength" : "polyline"), () => Continue(near0, Tool == "wall"));
                cm.Items.Add(new ToolStripSeparator());
            }
            if (EditK.Contains(hit.K))
            {
                // 8 / z is eight screen pixels in sheet units. At z = 2 the tolerance is 4 units.
                var gi = NativePdfEdit.CornerAt(hit.P, p[0], p[1], 8 / z);
                // A segment is looked up only when no corner is hit, so a click near a vertex
                // gives the corner commands.
                var si = gi < 0 ? NativePdfEdit.SegAt(hit.P, ClosedK.Contains(hit.K), p[0], p[1], 8 / z, hit.W > 0 ? hit.W : 2) : -1;
                if (gi >= 0)
                {
                    // Enabled only when a point can go: a closed shape keeps at least 3 corners
                    // and an open one at least 2.
                    Tip("Delete this corner", () => DeleteCorner(hit, gi), hit.Pts.Count > (ClosedK.Contains(hit.K) ? 3 : 2));
                    cm.Items.Add(new ToolStripSeparator());
                }
                if (si >= 0)
                {
                    Tip("Add a corner here", () => AddCornerAt(hit, si, p));
                    Tip("Delete this segment", () => DeleteSeg(hit, si));
                    cm.Items.Add(new ToolStripSeparator());
                }
            }
            if (hit.K is "text" or "callbox" or "dim") Tip(hit.K == "dim" ? "Type its own text" : "Change the words", () => EditText(hit));
            Tip("Copy", () => DoCopy(), mods: "Ctrl+C");
            Tip("Duplicate", Duplicate, mods: "Ctrl+D");
            Tip("Delete", DeleteSel, mods: "Del");
            cm.Items.Add(new ToolStripSeparator());
            Tip("Group", Group, CanGroup, "Ctrl+G");
            Tip("Ungroup", Ungroup, CanUngroup, "Ctrl+Shift+G");
            cm.Items.Add(new ToolStripSeparator());
            // These items only raise events and leave the dialogs to the host.
            Tip("Apply to pages…", () => AskPages?.Invoke());
            Tip("Multiply…", () => AskMultiply?.Invoke());
            // Lengths and polylengths can take a height to give a wall area.
            if (Sels.Any(m => m.K is "len" or "poly")) Tip("Height for wall area…", () => AskHeight?.Invoke());
            // A slope applies to a length, a polylength or an area.
            if (Sels.Any(m => m.K is "len" or "poly" or "area")) Tip("Slope…", () => AskSlope?.Invoke());
        }
        else
        {
            // Empty sheet under the cursor: clipboard, select-all and view commands.
            Tip("Paste", () => DoPaste(), CanPaste, "Ctrl+V");
            Tip("Paste in place", () => DoPaste(true), CanPaste, "Ctrl+Shift+V");
            Tip("Select all markups", SelectAll, Marks.Count > 0, "Ctrl+A");
            cm.Items.Add(new ToolStripSeparator());
            Tip("Select", () => SetTool("select"), mods: "V");
            Tip("Hand", () => SetTool("hand"));
            Tip("Fit", Fit);
        }
        // Redrawn before showing, because the selection may have just changed, and again on close.
        Invalidate();
        cm.Closed += (_, _) => { Invalidate(); BeginInvoke(new Action(cm.Dispose)); };
        cm.Show(this, at);
    }

    public event Action? AskPages;
    public event Action? AskMultiply;
    public event Action? AskHeight;
    public event Action? AskSlope;

    // Takes out the segment after corner i: a closed shape opens there, an open one splits in two.
    void DeleteSeg(NativePdfMark m, int i)
    {
        // Push runs before any point list is changed.
        Push();
        var ps = m.Pts;
        if (ClosedK.Contains(m.K))
        {
            // The run starts just after the removed segment and ends just before it.
            m.Pts = ps.Skip(i + 1).Concat(ps.Take(i + 1)).ToList();
            // An opened polygon becomes a polyline, an opened area or perimeter becomes a
            // polylength, and any other closed kind becomes a polyline.
            m.K = m.K == "polygon" ? "polyline" : m.K is "area" or "perim" ? "poly" : "polyline";
            Changed?.Invoke();
            return;
        }
        // For example, with 5 points and i = 1, a is [0, 1] and b is [2, 3, 4]. With i = 0, a has
        // one point, so the markup keeps only b.
        var a = ps.Take(i + 1).ToList();
        var b = ps.Skip(i + 1).ToList();
        if (a.Count >= 2 && b.Count >= 2)
        {
            // Both halves long enough: the second becomes a markup of its own, right after the first.
            m.Pts = a;
            var r = CopyOf(m, "split");
            // The points are cloned so the two markups share no arrays.
            r.Pts = b.Select(q => (double[])q.Clone()).ToList();
            r.Next = true;
            // The new part is inserted just after the original in Marks.
            Marks.Insert(Marks.IndexOf(m) + 1, r);
        }
        else if (a.Count >= 2) m.Pts = a;
        else if (b.Count >= 2) m.Pts = b;
        else { Marks.Remove(m); Sels.Clear(); }
        Changed?.Invoke();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The last position is kept so a modifier key alone can run the tracking again there.
        lastMove = e.Location;
        // Modifier keys are read live, because MouseEventArgs does not carry them.
        Track(e.Location, e.Button, Control.ModifierKeys);
    }

    /// <summary>
    /// The states are checked in a fixed order and only the first one set is acted on.
    /// </summary>
    void Track(Point at, MouseButtons buttons, Keys mods)
    {
        var shift = (mods & Keys.Shift) != 0;
        var alt = (mods & Keys.Alt) != 0;
        lastShift = shift;
        mouseAt = at;
        // mouseSheet is set only on a sheet page while over the page, and is null otherwise.
        mouseSheet = OnSheetPage && OverPage(at) ? ViewAt(at) : null;
        if (panning)
        {
            // The offset is taken from the values at the press, not added up per move, so the page
            // follows the pointer without drift.
            px = panX + (at.X - panFrom.X);
            py = panY + (at.Y - panFrom.Y);
            Moved();
            return;
        }
        var v = ViewAt(at);
        if (boxFrom is not null)
        {
            // The box is kept in screen points and turned into sheet units on mouse-up.
            boxTo = at;
            Invalidate();
        }
        else if (lasso is not null && (buttons & MouseButtons.Left) != 0)
        {
            // Lasso points are added only while the left button is held.
            lasso!.Add(v);
            Invalidate();
        }
        else if (edge is not null)
        {
            var ed = edge.Value;
            var dx = v[0] - ed.From[0];
            var dy = v[1] - ed.From[1];
            // Item8 marks that the edge drag has begun. Below 2 screen pixels nothing moves; at z
            // = 0.5, a 3-unit move is only 1.5 pixels.
            if (!ed.Item8)
            {
                if (Math.Sqrt(dx * dx + dy * dy) * z < 2) return;
                Push();
                ed.Item8 = true;
            }
            // Each move starts again from the points saved at the press (Start) and applies the
            // whole offset, so the changes don't pile up.
            ed.Mark.Pts = (ed.Kind == "seg" ? NativePdfEdit.MoveEdge(ed.Start.ToArray(), ed.I, ed.J, dx, dy, shift) : NativePdfEdit.MoveSide(ed.Start.ToArray(), ed.Side, dx, dy)).ToList();
            // edge holds a value copy, so the changed Item8 must be written back or the threshold
            // and Push would run again.
            edge = ed;
            Invalidate();
        }
        else if (moving is not null)
        {
            var dx = v[0] - moveFrom[0];
            var dy = v[1] - moveFrom[1];
            if (!movedYet)
            {
                // A grip must travel 3 screen pixels before the drag starts.
                if (Math.Sqrt(dx * dx + dy * dy) * z < 3) return;
                Push();
                movedYet = true;
            }
            SetGrip(v, shift);
            Invalidate();
        }
        else if (groupMove is not null && (buttons & MouseButtons.Left) != 0)
        {
            var dx = v[0] - moveFrom[0];
            var dy = v[1] - moveFrom[1];
            if (!movedYet)
            {
                if (Math.Sqrt(dx * dx + dy * dy) * z < 3) return;
                Push();
                movedYet = true;
            }
            // A callout dragged by its box keeps its arrow tip where it points.
            foreach (var (m, st) in groupMove)
                m.Pts = st.Select((q, i) => calloutOnBox && i == 0 ? new[] { q[0], q[1] } : new[] { q[0] + dx, q[1] + dy }).ToList();
            Invalidate();
        }
        else
        {
            {
                // On a sheet page, Pointer turns the screen point into the drawing point using
                // Shift and Alt. Elsewhere, the plain view point is used.
                var pt = OnSheetPage ? Pointer(at, shift, alt) : v;
                // Off the sheet, or with a picking tool, nothing is shown snapped.
                if (!OnSheetPage || Tool is "select" or "hand" or "lasso") snapHit = null;
                // A drawing in progress with the left button held: a freehand stroke or a pressed
                // two-point drag.
                if (dpts is not null && (buttons & MouseButtons.Left) != 0)
                {
                    if (Tool is "pen" or "hl")
                    {
                        // Shift keeps a pen stroke straight, from its first point to the pointer.
                        dpts.Add(pt);
                        // With Shift, the stroke is cut down to its first point and the pointer
                        // locked to 45°.
                        if (shift && dpts.Count > 1) dpts = [dpts[0], NativePdfEdit.Square45(dpts[0][0], dpts[0][1], dpts[^1][0], dpts[^1][1], dpts[^1][0], dpts[^1][1])];
                        Invalidate();
                        return;
                    }
                    if (Two.Contains(Tool) && dpts.Count == 2)
                    {
                        // Dimensions held with Shift square to the sheet's rotation, and other
                        // two-point tools take the pointer as it is.
                        dpts[1] = Tool == "dim" & shift ? NativePdfEdit.DimSquare(dpts[0][0], dpts[0][1], pt[0], pt[1], SheetRotDeg) : pt;
                        Invalidate();
                        return;
                    }
                }
                // Without a held button, cur is the preview point for a drawing placed click by
                // click.
                if (dpts is not null) cur = pt;
                // Hovering an edge of the single selection shows a resize cursor: SizeWE for a
                // box's l or r side, SizeNS for its other sides, and SizeAll for a segment.
                Cursor = !OnSheetPage || Tool == "hand" || spaceDown ? Cursors.Hand
                    : Tool is "select" or "lasso" ? (edge is null && Sel is not null && Sels.Count == 1 && EdgeAt(Sel, at) is var ed && ed is not null
                        ? (ed.Value.Item1 == "box" ? (ed.Value.Item4 is "l" or "r" ? Cursors.SizeWE : Cursors.SizeNS) : Cursors.SizeAll)
                        : Cursors.Default)
                    : Tool == "text" ? Cursors.IBeam : Cursors.Cross;
                Invalidate();
            }
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // All hover state is cleared, so no crosshair or snap mark is drawn once the pointer
        // leaves.
        mouseAt = null;
        mouseSheet = null;
        snapHit = null;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // The states are finished in the same order Track checks them.
        if (panning)
        {
            panning = false;
            Cursor = Tool == "hand" ? Cursors.Hand : Cursors.Default;
            return;
        }
        if (boxFrom is not null)
        {
            var from = boxFrom.Value;
            // With no move, boxTo is null, the box has no size and counts as a click.
            var to = boxTo ?? from;
            boxFrom = boxTo = null;
            Capture = false;
            // A drag of five pixels or less counts as a click and leaves the selection as it was.
            if (Math.Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y)) > 5)
            {
                var f = ViewAt(from);
                var t = ViewAt(to);
                // R is the box in sheet units, with min and max sorted whatever the drag
                // direction.
                var R = new[] { Math.Min(f[0], t[0]), Math.Min(f[1], t[1]), Math.Max(f[0], t[0]), Math.Max(f[1], t[1]) };
                // The drag's direction sets how the box picks; markups selected before the drag stay selected.
                var inside = to.X > from.X;
                // Markups that Gone4 or Shut4 report are left out of the pick.
                var picked = Marks.Where(m => !Gone4(m) && !Shut4(m) && Box(m) is { } bx && NativePdfEdit.InBox(bx, R, inside)).ToList();
                Sels.Clear();
                // Earlier picks come first. Duplicates and markups no longer in Marks are skipped.
                foreach (var m in boxWas.Concat(picked)) if (Marks.Contains(m) && !Sels.Contains(m)) Sels.Add(m);
                Say?.Invoke(Sels.Count > 0 ? $"{Sels.Count} markup{(Sels.Count == 1 ? "" : "s")} selected" : "Nothing in the box");
            }
            // Picked is raised even for a click-sized box.
            Picked?.Invoke();
            Invalidate();
            return;
        }
        if (lasso is not null)
        {
            // A markup is picked when the middle of its box lies inside the ring.
            var ring = lasso!.ToArray();
            lasso = null;
            Capture = false;
            Sels.Clear();
            // A ring of fewer than 3 points picks nothing, but the selection has still been
            // cleared.
            if (ring.Length > 2)
                foreach (var m in Marks.Where(x => !Gone4(x) && !Shut4(x)))
                    if (Box(m) is var bx && bx is not null && NativePdfEdit.InPoly((bx[0] + bx[2]) / 2, (bx[1] + bx[3]) / 2, ring))
                        Sels.Add(m);
            Say?.Invoke(Sels.Count > 0 ? $"{Sels.Count} markup{(Sels.Count == 1 ? "" : "s")} selected" : "Nothing inside");
            Picked?.Invoke();
            Invalidate();
            return;
        }
        if (edge is not null)
        {
            var ed = edge.Value;
            edge = null;
            Capture = false;
            // A segment clicked but not moved gets a corner where it was clicked, when the press asked for one.
            if (ed.Item8) Changed?.Invoke();
            else if (ed.Kind == "seg" && ed.Item9)
            {
                // The segment is found again at the press point to get its index for the new
                // corner.
                var atj = NativePdfEdit.SegAt(ed.Mark.P, ClosedK.Contains(ed.Mark.K), ed.From[0], ed.From[1], 8 / z, ed.Mark.W > 0 ? ed.Mark.W : 2);
                if (atj >= 0) AddCornerAt(ed.Mark, atj, ed.From);
            }
            return;
        }
        if (moving is not null)
        {
            var was = movedYet;
            var drag = moving!;
            moving = null;
            grip = -1;
            Capture = false;
            // Two opposite corners were held: the markup becomes the rectangle through them again.
            if (gripFixed is not null && was)
            {
                var fix = drag.Pts[0];
                var mov = drag.Pts[1];
                // RectPts rebuilds the four-corner rectangle from the fixed corner and the moved
                // one.
                drag.Pts = NativePdfMath.RectPts(fix[0], fix[1], mov[0], mov[1]).ToList();
            }
            gripFixed = null;
            gripBox = null;
            if (was) Changed?.Invoke();
            return;
        }
        if (groupMove is not null)
        {
            // A copy-drag counts as a change even if the pointer never moved.
            var was = movedYet || copyDrag;
            groupMove = null;
            copyDrag = false;
            calloutOnBox = false;
            Capture = false;
            if (was) Changed?.Invoke();
            return;
        }
        // Nothing was being drawn, so mouse-up has nothing to finish.
        if (dpts is null) return;
        {
            {
                if (Tool is "pen" or "hl")
                {
                    Capture = false;
                    var pts = dpts!;
                    dpts = null;
                    // Every other point of the stroke is kept, and always the last one.
                    if (pts.Count > 1) Add(Making(pts.Count == 2 ? pts : pts.Where((_, i) => i % 2 == 0 || i == pts.Count - 1).ToList()));
                    Invalidate();
                    return;
                }
                // When a two-point tool has only one point, dpts is left as it is, so a
                // click-click drawing goes on.
                if (Two.Contains(Tool) && dpts.Count == 2)
                {
                    Capture = false;
                    var endP = dpts[0];
                    var endC = dpts[1];
                    dpts = null;
                    // A drag shorter than four pixels on screen adds nothing.
                    if (Math.Sqrt((endC[0] - endP[0]) * (endC[0] - endP[0]) + (endC[1] - endP[1]) * (endC[1] - endP[1])) * z > 4)
                        Add(Making(Tool == "rect" ? NativePdfMath.RectPts(endP[0], endP[1], endC[0], endC[1]).ToList() : new() { endP, endC }));
                    Invalidate();
                }
            }
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Ctrl zooms at the pointer, Shift scrolls sideways, else the wheel scrolls up and down.
        if ((Control.ModifierKeys & Keys.Control) != 0) ZoomAt(Math.Pow(2, e.Delta / 600.0), e.Location);
        else if ((Control.ModifierKeys & Keys.Shift) != 0) ScrollBy(-e.Delta, 0);
        else ScrollBy(0, -e.Delta);
    }

    const int WM_MOUSEHWHEEL = 0x020E;

    // Tilting the wheel sideways scrolls across the page.
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_MOUSEHWHEEL)
        {
            // The signed tilt amount is the high word of wParam, and a positive value scrolls
            // right.
            var delta = (short)(((long)m.WParam >> 16) & 0xFFFF);
            ScrollBy(delta, 0);
            // A zero result marks the message handled, so it is not passed to the base class.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    // The arrows, Space and the page keys come to the canvas instead of moving focus.
    protected override bool IsInputKey(Keys k) =>
        k is Keys.Space or Keys.PageUp or Keys.PageDown or Keys.Left or Keys.Up or Keys.Right or Keys.Down || base.IsInputKey(k);

    public void ToggleSnap()
    {
        SnapOn = !SnapOn;
        if (!SnapOn) snapHit = null;
        Say?.Invoke("Snap " + (SnapOn ? "on" : "off"));
        Invalidate();
        // Changed is raised so the host learns of the new setting.
        Changed?.Invoke();
    }

    public void ToggleXhair()
    {
        Xhair = !Xhair;
        Say?.Invoke("Crosshair " + (Xhair ? "on" : "off"));
        Invalidate();
        Changed?.Invoke();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A modifier key alone brings no mouse move: the tracking runs again at the last position.
        if (e.KeyCode is Keys.ShiftKey or Keys.Menu)
        {
            // Control.MouseButtons is read live, so a drag held during the key press carries on
            // with the new constraint.
            if (mouseAt is not null) Track(lastMove, Control.MouseButtons, Control.ModifierKeys);
            return;
        }
        switch (e.KeyCode)
        {
            // The arrows scroll 60 pixels per press.
            case Keys.Up: ScrollBy(0, -60); break;
            case Keys.Down: ScrollBy(0, 60); break;
            case Keys.Left: ScrollBy(-60, 0); break;
            case Keys.Right: ScrollBy(60, 0); break;
            case Keys.PageUp:
                if (Page > 0) GoTo(Page - 1);
                break;
            case Keys.PageDown:
                if (Page < PageCount - 1) GoTo(Page + 1);
                break;
            // Space held puts the hand on. OnKeyUp clears spaceDown, and Track reads it for the
            // cursor.
            case Keys.Space: spaceDown = true; Cursor = Cursors.Hand; break;
            case Keys.Escape:
                // Escape ends a drawing in progress, else clears the selection, else puts the tool down.
                if (dpts is not null || openCount is not null || lasso is not null || boxFrom is not null) CancelDraw();
                else if (Sels.Count > 0) { Sels.Clear(); Invalidate(); Picked?.Invoke(); }
                else if (Tool is not ("hand" or "select")) { SetTool("hand"); ToolChanged?.Invoke(); }
                break;
            // Backspace deletes as Delete does.
            case Keys.Delete or Keys.Back: DeleteSel(); break;
            // Other keys return without setting Handled, so they pass on.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode == Keys.Space) spaceDown = false;
        // Releasing Shift or Alt also runs Track again, so the constraint drops at once.
        if (e.KeyCode is Keys.ShiftKey or Keys.Menu) { if (mouseAt is not null) Track(lastMove, Control.MouseButtons, Control.ModifierKeys); }
    }

    // True while a markup is being drawn, counted or typed.
    public bool Drawing => dpts is not null || openCount is not null || editing is not null;
}
