/*
 * Draws one sheet of a cut layout at a time with GDI+ and turns mouse input into view changes,
 * picks and move requests. The view is a world point (Vx, Vy) at the canvas centre plus S; Scr and
 * World convert between inches with y up and pixels with y down, through K. The mouse handlers
 * share the down, moved, panning and dragPart state: a press either starts a pan or, in edit mode
 * on an unlocked part, a drag whose ghost OnPaint previews. Release turns a drag into a "move" op
 * through Edited, or a still click into a pick through Picked. SetData later swaps in the
 * resulting layout and re-finds the pick.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin;

// The reference image (cut path, remnant shading, labels, pick), drawn natively
// with GDI+: shapes from the nest data, plus the operator's drag ghost.
sealed class NativeNestCanvas : Control
{
    /// <summary>
    /// Current layout, replaced only by SetData; drawing and hit tests read it through Cur.
    /// </summary>
    NativeNestData d;
    public NativeNestData Data { get { return d; } }
    /// <summary>
    /// Reads the old sheet and picked part before d is replaced, drops hover, drag and wait-ghost
    /// state, and refits only when the sheet size changes, so a move that returns a same-size sheet
    /// keeps pan and zoom.
    /// </summary>
    public void SetData(NativeNestData nd)
    {
        NNSheet old = Cur;
        // Null when nothing is picked (-1) or the stored indices fall outside the old data.
        NNPart oldPart = (PickSheet >= 0 && PickSheet < d.Sheets.Count && PickPart >= 0 && PickPart < d.Sheets[PickSheet].Parts.Count) ? d.Sheets[PickSheet].Parts[PickPart] : null;
        d = nd;
        // Clamps into the new sheet count, so a layout with fewer sheets lands on its last sheet.
        Sheet = Math.Max(0, Math.Min(d.Sheets.Count - 1, Sheet));
        Hover = -1; dragPart = -1; waitGhost = null;
        // the operator's part keeps its colour scheme across operations
        NNPart oneMine = d.Sheets.SelectMany(s => s.Parts).FirstOrDefault(x => x.Me);
        // With no part flagged Me, PickMark keeps its previous value.
        if (oneMine != null) PickMark = oneMine.Mark;
        PickSheet = PickPart = -1;
        // Matches on Mark and K together and the first match wins; break leaves only the inner
        // loop, and the outer loop then stops because PickSheet is set.
        if (oldPart != null)   // re-find it after our own move: same layout, same part
            for (int i = 0; i < d.Sheets.Count && PickSheet < 0; i++)
                for (int j = 0; j < d.Sheets[i].Parts.Count; j++)
                    if (d.Sheets[i].Parts[j].Mark == oldPart.Mark && d.Sheets[i].Parts[j].K == oldPart.K) { PickSheet = i; PickPart = j; break; }
        // The 1e-6 inch tolerance ignores float noise. Example: a 48 x 96 sheet replaced by a 60 x
        // 120 one refits, while a same-size sheet keeps Vx, Vy and S. Fit itself invalidates and
        // raises Changed.
        if (Math.Abs(old.W - Cur.W) > 1e-6 || Math.Abs(old.L - Cur.L) > 1e-6) Fit();
        else { Invalidate(); Changed?.Invoke(); }
    }
    public event Action Changed;   // proportions/data changed -> re-measure
    public double LastFrameMs;     // GDI render time, sampled each repaint
    public event Action<JsonObject> Picked;    // details for the pick card
    public event Action<JsonObject> Edited;    // operator action (move)
    public event Action<string> Said;          // note for the reading pane/log
    public double S = 1;           // CSS pixels per inch; see K
    public int Sheet;             // current sheet
    public double Vx, Vy;          // world (in) at canvas centre
    /// <summary>
    /// -1 in both means no pick; the pick may sit on a sheet other than the one shown, which
    /// PickedHere filters out.
    /// </summary>
    public int PickSheet = -1, PickPart = -1;
    public int Hover = -1;
    public string PickMark;   // the painted "your" part, independent of what's clicked
    int dragPart = -1;       // part being dragged on the current sheet (-1 = none)
    double dragDx, dragDy;   // drag delta in world inches
    double[] waitGhost;      // [x0,y0,x1,y1] while a placement commits - cleared by ClearWait/SetData
    public void ClearWait() { waitGhost = null; Invalidate(); }
    bool fitted;
    public int PickedHere { get { return PickSheet == Sheet ? PickPart : -1; } }
    /// <summary>
    /// Last pointer position in device pixels; null once the pointer leaves while no button is
    /// held.
    /// </summary>
    System.Drawing.Point? mouse;
    /// <summary>
    /// down: a left or middle press is in progress; moved: it passed the 3 * K threshold (middle
    /// presses start as moved); panning: the movement scrolls the view instead of dragging a part.
    /// </summary>
    bool down, moved, panning;
    System.Drawing.Point downAt;
    /// <summary>
    /// View centre at press time; panning offsets from these, so the per-event error does not build
    /// up.
    /// </summary>
    double downVx, downVy;

    public NativeNestCanvas(NativeNestData data)
    {
        d = data;
        // Opens on the layout's own current sheet, clamped into range.
        Sheet = Math.Max(0, Math.Min(d.Sheets.Count - 1, d.Cur));
        // Double-buffered user painting avoids flicker on each repaint; Selectable with TabStop
        // lets the canvas take focus, so the keys in IsInputKey reach it.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        DoubleBuffered = true;
        TabStop = true;
        BackColor = Color.FromArgb(255, 20, 24, 28);
        Cursor = Cursors.Default;
        // Prefers a Me part on the opening sheet and falls back to the first on any sheet; with
        // none, PickMark stays null and no part gets the pick colour.
        NNPart me = d.Sheets[Sheet].Parts.FirstOrDefault(p => p.Me) ?? d.Sheets.SelectMany(s => s.Parts).FirstOrDefault(p => p.Me);
        PickMark = me != null ? me.Mark : null;
    }
    double K { get { return this.ScreenDpi() / 96.0; } }                // device px per CSS px
    /// <summary>
    /// Client size in CSS pixels, the unit that S and the NativeNestMath calls work in.
    /// </summary>
    double Wd { get { return ClientSize.Width / K; } }
    double Hd { get { return ClientSize.Height / K; } }
    /// <summary>
    /// Clamps Sheet again, so a stale index still reads a valid sheet.
    /// </summary>
    public NNSheet Cur { get { return d.Sheets[Math.Max(0, Math.Min(d.Sheets.Count - 1, Sheet))]; } }

    /// <summary>
    /// The pointer goes in as CSS pixels after dividing by K.
    /// </summary>
    double[] World(System.Drawing.Point q) { return NativeNestMath.ToWorld(q.X / K, q.Y / K, Vx, Vy, S, Wd, Hd); }

    /// <summary>
    /// Centres (Vx, Vy) on the client area and flips y. Example: with S = 2 and K = 1.5 there are 3
    /// device px per inch, so (Vx + 10, Vy + 10) lands 30 px right of and 30 px above the centre.
    /// </summary>
    PointF Scr(double x, double y)   // world inches -> device px
    {
        double spx = S * K;
        return new PointF((float)((x - Vx) * spx + ClientSize.Width / 2.0), (float)(ClientSize.Height / 2.0 - (y - Vy) * spx));
    }

    public void Fit()
    {
        // Below 10 px in either direction nothing changes and fitted stays false, so the next
        // OnResize tries again.
        if (ClientSize.Width < 10 || ClientSize.Height < 10) return;
        double[] f = NativeNestMath.Fit(Cur.W, Cur.L, Wd, Hd);
        Vx = f[0]; Vy = f[1]; S = f[2]; fitted = true; Invalidate(); Changed?.Invoke();
    }

    public void ShowSheet(int i)
    {
        // Out-of-range indices and the sheet already shown are ignored, so re-selecting it keeps
        // its pan and zoom.
        if (i < 0 || i >= d.Sheets.Count || i == Sheet) return;
        Sheet = i; Hover = -1; Fit();   // a sheet is one unit: the whole sheet, centred
    }

    /// <summary>
    /// Clears only the pick indices; PickMark stays, so the operator's parts keep the pick colour.
    /// </summary>
    public void DropPick() { PickSheet = PickPart = -1; Invalidate(); Changed?.Invoke(); }

    /// <summary>
    /// Details come from the data for the stored sheet and part, which need not be the shown sheet.
    /// </summary>
    public JsonObject PickInfo { get { return PickSheet < 0 ? null : d.PickInfo(PickSheet, PickPart); } }

    public double[] PointerWorld
    {   // world point under the pointer
        get { var m = mouse; return m == null ? null : World(m.Value); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        mouse = e.Location;
        // A middle double click refits and starts no pan.
        if (e.Button == MouseButtons.Middle && e.Clicks == 2) { Fit(); return; }
        if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Middle) return;
        // A middle press counts as moved at once and pans from the first pixel; a left press waits
        // for the threshold in OnMouseMove, which tells a click from a drag.
        down = true; moved = e.Button == MouseButtons.Middle; panning = moved; downAt = e.Location;
        // Capture keeps move and up events coming when the pointer leaves the control mid-gesture.
        downVx = Vx; downVy = Vy; Capture = true;
        dragPart = -1;
        if (e.Button == MouseButtons.Left && d.Edit)
        {
            double[] w0 = World(e.Location);
            int part = Cur.HitPart(w0[0], w0[1]);
            // Only parts with HasBox can drag; other hits fall through to pan or click handling.
            if (part >= 0 && Cur.Parts[part].HasBox)
            {
                // This return comes after down and Capture are set and with dragPart still -1, so
                // moving away from a locked part pans the view, and releasing without moving picks
                // it.
                if (Cur.Parts[part].Lock) { Said?.Invoke(Cur.Parts[part].Mark + " is locked: unlock it to move it."); return; }   // a locked part never drags
                dragPart = part; dragDx = dragDy = 0;
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        mouse = e.Location;
        if (down)
        {
            // Manhattan distance against 3 CSS px: at K = 1.5 that is 4.5 device px, so 3 px right
            // and 2 px down (5) starts a move.
            if (!moved && Math.Abs(e.X - downAt.X) + Math.Abs(e.Y - downAt.Y) >= 3 * K)
            {
                moved = true;
                // The choice between dragging and panning is made once, here, from what the press
                // hit.
                panning = dragPart < 0;
                Cursor = panning ? Cursors.SizeAll : Cursors.Hand;
            }
            if (moved && dragPart >= 0)
            {
                // The delta is measured from the press point, not from the last event. Example: 60
                // device px right at K = 1.5 and S = 4 is 60 / 1.5 / 4 = 10 inches.
                dragDx = (e.X - downAt.X) / K / S;
                dragDy = -(e.Y - downAt.Y) / K / S;   // screen y is inverted
                Invalidate(); Changed?.Invoke(); return;
            }
            if (panning)
            {
                // Moving the pointer right lowers Vx so the sheet follows the hand; y takes the
                // opposite sign because screen y points down.
                Vx = downVx - (e.X - downAt.X) / K / S;
                Vy = downVy + (e.Y - downAt.Y) / K / S;
                Invalidate(); Changed?.Invoke(); return;
            }
        }
        // Reached with no button held, or held but still under the threshold: only hover is
        // updated.
        LookHover(); Invalidate(); Changed?.Invoke();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Taken before base.OnMouseUp and before the reset below, which clear the drag index and
        // flags this test needs.
        bool wasDrag = down && moved && dragPart >= 0 && e.Button == MouseButtons.Left;
        int p = dragPart; dragPart = -1;
        base.OnMouseUp(e);
        bool click = down && !moved && e.Button == MouseButtons.Left;
        down = moved = panning = false; Capture = false;
        Cursor = Cursors.Default;
        // The count check keeps a stale index from reading past the parts list.
        if (wasDrag && p < Cur.Parts.Count)
        {
            NNPart pt = Cur.Parts[p];
            // The result holds the new box in [0..3] and the new position in [4] and [5]; the box
            // becomes the wait ghost and the position goes into the op.
            double[] np = NativeNestMath.Dragged(pt.Box, pt.X, pt.Y, dragDx, dragDy);
            waitGhost = new double[] { np[0], np[1], np[2], np[3] };   // ghost stays until ClearWait or new data
            PickSheet = Sheet; PickPart = p; PickMark = pt.Mark;       // keep the pick card current
            // Picked fires before Edited, so the pick card already shows the moved part when the
            // move op goes out.
            Picked?.Invoke(PickInfo);
            // Rounds to thousandths of an inch: 12.34567 becomes 12.346.
            var op = d.Op("move", Sheet, p); op["x"] = Math.Round(np[4] * 1000) / 1000; op["y"] = Math.Round(np[5] * 1000) / 1000;
            Edited?.Invoke(op);
            Invalidate(); Changed?.Invoke();
            return;
        }
        // A middle release, or a left release after movement, ends here.
        if (!click) return;
        double[] w = World(e.Location);
        int hit = Cur.HitPart(w[0], w[1]);
        // A click on empty space does not clear the pick; DropPick does that.
        if (hit < 0) return;   // empty space: the pick stays
        PickSheet = Sheet; PickPart = hit; PickMark = Cur.Parts[hit].Mark;
        Invalidate(); Changed?.Invoke();
        Picked?.Invoke(PickInfo);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // While a button is held the pointer is captured, so mouse and Hover are kept for the
        // ongoing pan or drag.
        if (!down) { mouse = null; Hover = -1; Invalidate(); Changed?.Invoke(); }
    }

    void LookHover()
    {
        double[] w = mouse is System.Drawing.Point m ? World(m) : null;
        // With no pointer position, Hover is -1 and the cursor goes back to the default.
        Hover = w == null ? -1 : Cur.HitPart(w[0], w[1]);
        Cursor = Hover >= 0 ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        mouse = e.Location;
        // Shift alone pans sideways and a Delta that is not a whole notch pans vertically. A whole
        // notch, or any wheel turn with Ctrl held, zooms.
        bool ctrl = (ModifierKeys & Keys.Control) != 0;
        if (!ctrl && (ModifierKeys & Keys.Shift) != 0) PanBy(e.Delta, 0);                      // horizontal pan
        else if (!ctrl && e.Delta % 120 != 0) PanBy(0, e.Delta);                               // precision pad scrolls pan
        else if (e.Delta != 0)   // notched wheel zooms to the pointer
        {
            // The pointer goes in as CSS px; Hover is re-tested afterwards because the world point
            // under the pointer changes with the zoom.
            double[] z = NativeNestMath.ZoomAt(NativeNestMath.WheelFactor(e.Delta), e.X / K, e.Y / K, Vx, Vy, S, Wd, Hd);
            Vx = z[0]; Vy = z[1]; S = z[2];
            LookHover(); Invalidate(); Changed?.Invoke();
        }
    }

    /// <summary>
    /// Takes device px and divides by K and S to get inches. Example: 120 at K = 1 and S = 6 shifts
    /// the view 20 inches.
    /// </summary>
    void PanBy(double dxPx, double dyPx) { Vx -= dxPx / K / S; Vy += dyPx / K / S; Invalidate(); Changed?.Invoke(); }

    protected override void WndProc(ref Message m)
    {
        // The high word of WParam is the signed tilt delta; negating it for PanBy makes a positive
        // delta raise Vx by d / K / S. Returning without base.WndProc marks the message handled.
        if (m.Msg == 0x20E)   // WM_MOUSEHWHEEL: horizontal pan
        {
            short d = (short)(((long)m.WParam >> 16) & 0xffff);
            PanBy(-d, 0);
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Fits only until the first Fit succeeds; later resizes keep Vx, Vy and S, so the same
        // world point stays centred.
        if (!fitted) Fit();
        Invalidate();
    }

    /// <summary>
    /// S is counted per CSS px, so after a DPI change K keeps the sheet's apparent size and only a
    /// repaint is needed.
    /// </summary>
    protected override void OnDpiChangedAfterParent(EventArgs e) { base.OnDpiChangedAfterParent(e); Invalidate(); }

    GraphicsPath FillPath(NNPart p)
    {
        // Loops are flat x, y arrays in inches. Alternate fill leaves a loop lying inside another
        // loop unfilled, which renders holes; loops with fewer than 3 points are skipped.
        var gp = new GraphicsPath(FillMode.Alternate);
        foreach (double[] lp in p.Loops)
        {
            var pts = new PointF[lp.Length / 2];
            for (int i = 0; i < pts.Length; i++) pts[i] = Scr(lp[2 * i], lp[2 * i + 1]);
            if (pts.Length >= 3) gp.AddPolygon(pts);
        }
        return gp;
    }

    GraphicsPath OutlinePath(NNPart p)   // exactly what the build drew
    {
        // Parts without strokes fall back to their fill loops.
        if (p.Strokes.Count == 0) return FillPath(p);
        var gp = new GraphicsPath();
        double spx = S * K;
        // Each stroke starts its own figure, so separate strokes are not joined. st[0] == 2 is a
        // line from (st[1], st[2]) to (st[3], st[4]); st[0] == 4 is a full circle at (st[1],
        // st[2]) with radius st[3]; any other value is an arc on that circle with start st[4] and
        // sweep st[5], negated because GDI+ angles run clockwise on the y-down screen.
        foreach (double[] st in p.Strokes)
        {
            gp.StartFigure();
            if (st[0] == 2) gp.AddLine(Scr(st[1], st[2]), Scr(st[3], st[4]));
            else
            {
                PointF c = Scr(st[1], st[2]);
                float rr = (float)(st[3] * spx);
                // Radii of zero or less, or above 1e6 device px, are skipped and never reach GDI+.
                if (rr <= 0 || rr > 1e6) continue;
                if (st[0] == 4) gp.AddEllipse(c.X - rr, c.Y - rr, 2 * rr, 2 * rr);
                else gp.AddArc(c.X - rr, c.Y - rr, 2 * rr, 2 * rr, (float)(-st[4]), (float)(-st[5]));
            }
        }
        return gp;
    }

    /// <summary>
    /// Paints back to front: sheet, remnant areas, parts with outlines and labels, cut path,
    /// remnant label, padlocks, the drag or wait ghost, then the hover tooltip. Each layer stays
    /// visible over the ones before it.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        long t0 = Stopwatch.GetTimestamp();
        NNSheet sh = Cur;
        double dpr = K;                       // device px per CSS px
        double spp = S * dpr;                 // device px per inch
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // The sheet spans 0..W by 0..L inches; its screen top-left is world (0, L) because y is
        // flipped.
        PointF so = Scr(0, sh.L), sc = new PointF((float)((sh.W * spp)), (float)((sh.L * spp)));
        var sr = new RectangleF(so.X, so.Y, sc.X, sc.Y);
        using (var b = new SolidBrush(d.CSheet)) g.FillRectangle(b, sr);
        using (var pe = new Pen(d.CEdge, (float)dpr)) g.DrawRectangle(pe, sr.X, sr.Y, sr.Width, sr.Height);

        foreach (double[] rr in sh.RemRects)
        {
            // rr is x, y, width, height in inches, with (x, y) the lower-left corner, so the
            // screen top-left comes from y + height; the fill alpha of 20 gives only a faint tint.
            PointF o = Scr(rr[0], rr[1] + rr[3]), c = new PointF((float)(rr[2] * spp), (float)(rr[3] * spp));
            var rect = new RectangleF(o.X, o.Y, c.X, c.Y);
            using (var f = new SolidBrush(Color.FromArgb(20, d.CRem)))
            {
                g.FillRectangle(f, rect);
                using (var rp = new Pen(d.CRem, (float)dpr) { DashStyle = DashStyle.Dash }) g.DrawRectangle(rp, rect.X, rect.Y, rect.Width, rect.Height);
            }
        }

        // Parts whose screen box misses the client area grown by 8 px on each side are skipped.
        var clip = new RectangleF(-8, -8, ClientSize.Width + 16, ClientSize.Height + 16);
        using (var font = new Font(SystemFonts.MessageBoxFont.FontFamily, (float)(11 * dpr), FontStyle.Bold, GraphicsUnit.Pixel))
        using (var tb = new SolidBrush(d.CText))
        {
            for (int i = 0; i < sh.Parts.Count; i++)
            {
                NNPart p = sh.Parts[i];
                // A part without geometry gets no fill, outline, label or padlock.
                if (double.IsNaN(p.X0)) continue;   // no geometry
                PointF o = Scr(p.X0, p.Y1), c = new PointF((float)((p.X1 - p.X0) * spp), (float)((p.Y1 - p.Y0) * spp));
                var pr = new RectangleF(o.X, o.Y, c.X, c.Y);
                if (!pr.IntersectsWith(clip)) continue;
                // Every part that shares PickMark gets the pick colour, not only the clicked one.
                Color fc = PickMark != null && p.Mark == PickMark ? d.CPick : d.CPart;
                // Hover lowers alpha to 200, so the sheet shows through a little.
                if (i == Hover) fc = Color.FromArgb(200, fc);
                using (var fp = FillPath(p)) using (var fb = new SolidBrush(fc)) g.FillPath(fb, fp);
                using (var ol = OutlinePath(p)) using (var stp = new Pen(i == Hover ? Color.FromArgb(230, 255, 255, 255) : d.CStroke, (float)((i == Hover ? 1.5 : 1) * dpr))) g.DrawPath(stp, ol);
                // The picked part gets a second outline, white and 2 px wide, over its normal
                // stroke.
                if (PickSheet == Sheet && PickPart == i) using (var ol = OutlinePath(p)) using (var stp = new Pen(Color.White, (float)(2 * dpr))) g.DrawPath(stp, ol);
                // A label needs a box larger than 34 x 16 CSS px and text that fits with 4 px to
                // spare; otherwise the part stays unlabelled.
                if (pr.Width > 34 * dpr && pr.Height > 16 * dpr)
                {
                    string line = $"{p.Mark} {p.K}/{p.Qty}";
                    SizeF ts = g.MeasureString(line, font);
                    if (ts.Width < pr.Width - 4 * dpr) g.DrawString(line, font, tb, pr.X + (pr.Width - ts.Width) / 2, pr.Y + (pr.Height - ts.Height) / 2);
                }
            }

            // Drawn after the parts, so cut lines, joints and order numbers sit over the fills.
            if (d.CutPath && sh.HasCut) CutPath(g, sh, dpr, spp);

            // remnant text, centred in the biggest remnant area
            if (sh.RemRects.Count > 0 && sh.RemText.Length > 0)
            {
                // Largest area by width times height; on a tie the first rectangle wins, since
                // OrderByDescending keeps the original order of equal keys.
                double[] big = sh.RemRects.OrderByDescending(r => r[2] * r[3]).First();
                PointF o = Scr(big[0], big[1] + big[3]);
                var rr = new RectangleF(o.X, o.Y, (float)(big[2] * spp), (float)(big[3] * spp));
                using (var f = new Font(SystemFonts.MessageBoxFont.FontFamily, (float)(12 * dpr), FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    string t = "Remnant " + sh.RemText;
                    SizeF ts = g.MeasureString(t, f);
                    // The label is drawn only with 8 px of room in both directions.
                    if (ts.Width < rr.Width - 8 * dpr && ts.Height < rr.Height - 8 * dpr)
                        using (var rt = new SolidBrush(d.CRem)) g.DrawString(t, f, rt, rr.X + (rr.Width - ts.Width) / 2, rr.Y + (rr.Height - ts.Height) / 2);
                }
            }

            // locked parts: a padlock, drawn over the fill
            foreach (NNPart lkp in sh.Parts) if (lkp.Lock && !double.IsNaN(lkp.X0)) Padlock(g, Scr(lkp.X0, lkp.Y1), dpr);

            // operator drag: live ghost at the new spot, green free / red blocked
            if (dragPart >= 0 && dragPart < sh.Parts.Count && moved)
            {
                NNPart dp = sh.Parts[dragPart];
                double[] nb = NativeNestMath.Dragged(dp.Box, dp.X, dp.Y, dragDx, dragDy);   // unclipped
                // Free gets every part box plus dragPart's index, and its result picks the ghost
                // colour.
                Ghost(g, nb, NativeNestMath.Free(sh.W, sh.L, d.Margin, d.Gap, sh.Parts.Select(x => x.Box).ToList(), dragPart, nb[0], nb[1], nb[2], nb[3]), spp);
            }
            else if (waitGhost != null) Ghost(g, waitGhost, true, spp);      // placement commit wait

            if (Hover >= 0 && Hover < sh.Parts.Count)
            {   // tooltip for the hovered part
                if (mouse is System.Drawing.Point m)
                {
                    string line = NativeNestData.HoverLine(sh.Parts[Hover]);
                    using var hf = new Font(SystemFonts.MessageBoxFont.FontFamily, (float)(12 * dpr), FontStyle.Regular, GraphicsUnit.Pixel);
                    var sz = g.MeasureString(line, hf);
                    // Placed 14 px right of and 16 px below the pointer, then flipped to the left
                    // or above it when it would come within 4 px of the right or bottom edge.
                    var box = new RectangleF((float)(m.X + 14 * dpr), (float)(m.Y + 16 * dpr), sz.Width + (float)(14 * dpr), sz.Height + (float)(8 * dpr));
                    if (box.Right > ClientSize.Width - 4) box.X = (float)(m.X - box.Width - 10 * dpr);
                    if (box.Bottom > ClientSize.Height - 4) box.Y = (float)(m.Y - box.Height - 10 * dpr);
                    using (var bg = new SolidBrush(Color.FromArgb(240, 18, 20, 26))) g.FillRectangle(bg, box);
                    g.DrawString(line, hf, Brushes.White, box.X + (float)(7 * dpr), box.Y + (float)(4 * dpr));
                }
            }

            LastFrameMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        }
    }

    /// <summary>
    /// b is [x0, y0, x1, y1] in inches, so the screen top-left is (x0, y1); the fill alpha is 77
    /// when free and 90 when blocked.
    /// </summary>
    void Ghost(Graphics g, double[] b, bool free, double sp)
    {
        PointF o = Scr(b[0], b[3]);
        var rr = new RectangleF(o.X, o.Y, (float)((b[2] - b[0]) * sp), (float)((b[3] - b[1]) * sp));
        Color col = free ? Color.FromArgb(255, 57, 181, 74) : Color.FromArgb(255, 229, 57, 53);   // green free, red blocked
        using var f = new SolidBrush(Color.FromArgb(free ? 77 : 90, col)); g.FillRectangle(f, rr);
        using var p = new Pen(col, (float)(1.5 * K)); g.DrawRectangle(p, rr.X, rr.Y, rr.Width, rr.Height);
    }

    void Padlock(Graphics g, PointF at, double k)   // tiny padlock at the part's corner
    {
        // u = 5 CSS px sets the scale: a half-ellipse shackle above a 2u by 1.5u body, inset 4 px
        // from the corner.
        float u = (float)(5 * k);
        float x = at.X + 4 * (float)k, y = at.Y + 4 * (float)k;
        using var fb = new SolidBrush(Color.FromArgb(255, 255, 196, 0)); using var p = new Pen(Color.FromArgb(255, 255, 196, 0), (float)(1.4 * k));
        g.DrawArc(p, x + u * 0.35f, y, u * 1.3f, u * 1.4f, 180, 180);
        g.FillRectangle(fb, x, y + u * 0.7f, u * 2, u * 1.5f);
    }

    /// <summary>
    /// Draws travel moves as thin dashes, then common lines thickest, then leads and joint dots,
    /// and the circled order numbers last so they stay on top.
    /// </summary>
    void CutPath(Graphics g, NNSheet sh, double k, double sp)
    {
        PointF[] Pts(double[] a) { var r = new PointF[a.Length / 2]; for (int i = 0; i < r.Length; i++) r[i] = Scr(a[2 * i], a[2 * i + 1]); return r; }
        using (var p = new Pen(d.CTravel, (float)k) { DashStyle = DashStyle.Dash }) foreach (double[] t in sh.Travels) g.DrawLine(p, Scr(t[0], t[1]), Scr(t[2], t[3]));
        using (var p = new Pen(d.CCommon, (float)(3.5 * k))) foreach (double[] c in sh.Common) { var pts = Pts(c); if (pts.Length >= 2) g.DrawLines(p, pts); }
        using (var p = new Pen(d.CLead, (float)(2.4 * k))) foreach (double[] c in sh.Leads) { var pts = Pts(c); if (pts.Length >= 2) g.DrawLines(p, pts); }
        // The joint radius is min(W, L) / 160 inches at the current scale, clamped to 2.5 to 8 CSS
        // px. Example: a 48 x 96 sheet at 4 device px per inch gives 1.2 px, which is raised to
        // 2.5 * k.
        float jr = (float)Math.Max(2.5 * k, Math.Min(8 * k, Math.Min(sh.W, sh.L) / 160.0 * sp));
        using (var jb = new SolidBrush(d.CJoint)) foreach (double[] j in sh.Joints) { PointF o = Scr(j[0], j[1]); g.FillEllipse(jb, o.X - jr, o.Y - jr, 2 * jr, 2 * jr); }
        // The order font scales the same way from min(W, L) / 40, clamped to 9 to 16 CSS px.
        float fs = (float)Math.Max(9 * k, Math.Min(16 * k, Math.Min(sh.W, sh.L) / 40.0 * sp));
        using (var f = new Font(SystemFonts.MessageBoxFont.FontFamily, fs, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var tb = new SolidBrush(d.COrder))
        using (var bg = new SolidBrush(BackColor))
        using (var p = new Pen(d.COrder, (float)k))
            foreach (double[] o in sh.Orders)
            {
                PointF a = Scr(o[0], o[1]); float r = fs * 0.75f;
                // The circle is first filled with the background colour, so lines under it do not
                // cross the number.
                g.FillEllipse(bg, a.X - r, a.Y - r, 2 * r, 2 * r); g.DrawEllipse(p, a.X - r, a.Y - r, 2 * r, 2 * r);
                // o[2] is truncated to an integer and printed with invariant digits.
                string s = ((int)o[2]).ToString(CultureInfo.InvariantCulture);
                SizeF sz = g.MeasureString(s, f); g.DrawString(s, f, tb, a.X - sz.Width / 2, a.Y - sz.Height / 2);
            }
    }

    protected override bool IsInputKey(Keys k)
    {   // Esc and the left/right arrows reach the focused canvas
        // Without this, Windows Forms handles these keys as dialog navigation and does not raise
        // key events for them here.
        return k == Keys.Escape || k == Keys.Left || k == Keys.Right || base.IsInputKey(k);
    }
}
