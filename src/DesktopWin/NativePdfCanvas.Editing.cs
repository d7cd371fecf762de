/*
 * Handles the selection boxes and grips, the live preview while drawing, how shapes are finished,
 * undo and redo, the change summary, and copy, paste, duplicate and grouping. Box and Grips work
 * out bounds and grip points from a mark's points each time; DrawSel and DrawLive paint from them.
 * Making builds a mark from the corners in dpts, both for the preview and for Finish, which passes
 * the mark to Add. Every change calls Push first, which saves clones of all marks plus Cal and
 * CalBy in hist, so one Ctrl+Z undoes exactly that change. Copies get a fresh Nid and keep Src
 * pointing at where they came from.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DesktopWin;

// The working page: a GDI+ canvas that draws and measures, and keeps every markup as
// plain data so it can survive a re-layout and travel with an offline save.
internal sealed partial class NativePdfCanvas : Control
{
    // Wraps text to a width the way a text control would, spaces included, for the word
    // popup. Greedy breaks at whitespace, which is all that ever wraps a word: breaking
    // inside one made the widest line the longest unbreakable word, so the box measured
    // its own wall and widened forever.
    private List<string> Wrap(string text, double width, double fs)
    {
        var lines = new List<string>();
        // A 1x1 bitmap gives a Graphics object to measure text with, without drawing anything; the
        // bitmap, the Graphics and the font are all disposed when the method returns.
        using var bmp = new Bitmap(1, 1);
        using var gx = Graphics.FromImage(bmp);
        using var f = NativePdfFonts.Font(500, fs);
        // Each newline-separated paragraph wraps on its own and always adds at least one line, so
        // an empty paragraph still yields an empty line.
        foreach (var para in text.Split('\n'))
        {
            var line = "";
            foreach (var tok in Regex.Split(para, @"(\s+)")) // keeps the runs of space between words
            {
                var t = line + tok;
                // The line.Length > 0 guard always lets the first token onto an empty line, even
                // one wider than width. Trailing space is trimmed before measuring. Example: at
                // width 100, "alpha " plus "beta" measuring 120 pushes "alpha" and starts a new
                // line with "beta".
                if (line.Length > 0 && gx.MeasureString(t.TrimEnd(), f, PointF.Empty, StringFormat.GenericTypographic).Width > width)
                {
                    lines.Add(line.TrimEnd());
                    // TrimStart drops the whitespace that forced the break, so a new line never
                    // opens with spaces.
                    line = tok.TrimStart();
                    continue;
                }
                line = t;
            }
            lines.Add(line.TrimEnd());
        }
        return lines;
    }

    // The bounds a click can hit. Computed, not stored, so it can't drift from the points.
    public static double[] Box(NativePdfMark m)
    {
        var pts = m.Pts;
        // A mark with no points has no box, and DrawSel then draws nothing for it.
        if (pts.Count == 0) return null;
        var xs = pts.Select(p => p[0]).ToList();
        var ys = pts.Select(p => p[1]).ToList();
        if (m.K == "text")
        {
            // The text grows to the right of its anchor, so the hit box covers it,
            // not the single anchor point that used to make this thing unreachable.
            xs.Add(pts[0][0] + (m.Text ?? "Text").Length * 7 * (m.Fs > 0 ? m.Fs / 14.0 : 1));
            ys.Add(pts[0][1] - 12 * (m.Fs > 0 ? m.Fs / 14.0 : 1));
        }
        if (m.K == "stamp")
        {
            // A stamp's box reaches 9 units per character plus 20 to the right, 26 above and 20
            // below the anchor.
            xs.Add(pts[0][0] + (m.Text ?? "").Length * 9 + 20); ys.Add(pts[0][1] - 26); ys.Add(pts[0][1] + 20);
        }
        // A circle is boxed by the circle its two points span.
        if (m.K == "diam" && pts.Count > 1)
        {
            // The radius is half the distance between the two points and the centre is their
            // midpoint. Example: (0,0) and (6,8) give r 5 and centre (3,4), so the box is
            // [-2,-1,8,9]. Any further points are ignored.
            var rr = NativePdfMeasure.Hyp(pts[1][0] - pts[0][0], pts[1][1] - pts[0][1]) / 2.0;
            var (cxd, cyd) = ((pts[0][0] + pts[1][0]) / 2.0, (pts[0][1] + pts[1][1]) / 2.0);
            return new[] { cxd - rr, cyd - rr, cxd + rr, cyd + rr };
        }
        // The order is [minX, minY, maxX, maxY]; every caller indexes it that way.
        return new[] { xs.Min(), ys.Min(), xs.Max(), ys.Max() };
    }

    // A call-out's own box as the two drag-points stand for it: point one is the anchor
    // (where the leader points), point two is a corner. Corners are in any order.
    private static double[] CallB(NativePdfMark m)
    {
        // The box spans Pts[1] and Pts[2]. With only two points both corners are Pts[1], so the
        // box shrinks to a point. The caller must ensure there are at least two points.
        var (ax, ay) = (m.Pts[1][0], m.Pts[1][1]);
        var corner = m.Pts.Count >= 3 ? m.Pts[2] : m.Pts[1];
        var (bx, by) = (corner[0], corner[1]);
        return new[] { Math.Min(ax, bx), Math.Min(ay, by), Math.Max(ax, bx), Math.Max(ay, by) };
    }

    // The points that stand for a shape's edges and corners, for dragging a side.
    private static List<double[]> Grips(NativePdfMark m)
    {
        // These kinds get no grips, so DrawSel draws only their box.
        if (m.K == "text" || m.K == "stamp" || m.K == "pen" || m.K == "hl")
            return new List<double[]>();
        if (BoxK.Contains(m.K) && m.Pts.Count >= 2)
        {
            // The corners are normalised before they are listed. Example: (10,40) and (30,5) give
            // (10,5), (30,5), (30,40), (10,40).
            var (ga, gc) = (Math.Min(m.Pts[0][0], m.Pts[1][0]), Math.Max(m.Pts[0][0], m.Pts[1][0]));
            var (gb, gd) = (Math.Min(m.Pts[0][1], m.Pts[1][1]), Math.Max(m.Pts[0][1], m.Pts[1][1]));
            return new List<double[]> { new[] { ga, gb }, new[] { gc, gb }, new[] { gc, gd }, new[] { ga, gd } };
        }
        if (m.K == "callbox" && m.Pts.Count >= 2)
        {
            // A call-out's grips sit on its box's corners (in any order) so every side
            // still pulls, while the leader still stands from the first point.
            var b = CallB(m);
            // The first grip is the leader point Pts[0]; the four after it are the CallB corners.
            return new List<double[]>
                { m.Pts[0], new[] { b[0], b[1] }, new[] { b[2], b[1] }, new[] { b[2], b[3] }, new[] { b[0], b[3] } };
        }
        // Any other kind returns its own point list, not copies, so each grip is that mark's
        // actual point.
        return m.Pts;
    }

    private void DrawSel(Graphics g, NativePdfMark m, bool only)
    {
        var b = Box(m);
        if (b == null) return;
        // Every size below is multiplied by k. The outline stands 4k out from each side, so its
        // width is b[2]-b[0]+8k.
        var k = Px;
        if (only)
        {
            using var dash = new Pen(Blue, 1.2f * k) { DashPattern = new float[] { 4, 3 } };
            g.DrawRectangle(dash, (float)(b[0] - 4 * k), (float)(b[1] - 4 * k), (float)(b[2] - b[0] + 8 * k), (float)(b[3] - b[1] + 8 * k));
        }
        else
        {
            using (var tint = new SolidBrush(System.Drawing.Color.FromArgb(18, Blue)))
            using (var thick = new Pen(Blue, 2f * k) { DashPattern = new float[] { 3, 1.5f } })
            {
                g.FillRectangle(tint, (float)(b[0] - 4 * k), (float)(b[1] - 4 * k), (float)(b[2] - b[0] + 8 * k), (float)(b[3] - b[1] + 8 * k));
                g.DrawRectangle(thick, (float)(b[0] - 4 * k), (float)(b[1] - 4 * k), (float)(b[2] - b[0] + 8 * k), (float)(b[3] - b[1] + 8 * k));
            }
        }
        // Grips
        using var pen = new Pen(Blue, 1.4f * k);
        foreach (var p in Grips(m))
        {
            // Each grip is a 7k square centred on its point, filled white and then outlined.
            g.FillRectangle(Brushes.White, (float)(p[0] - 3.5 * k), (float)(p[1] - 3.5 * k), 7 * k, 7 * k);
            g.DrawRectangle(pen, (float)(p[0] - 3.5 * k), (float)(p[1] - 3.5 * k), 7 * k, 7 * k);
        }
    }

    private void DrawLive(Graphics g)
    {
        // Live rubber band
        if (dpts == null || dpts.Count == 0) return;
        var k = Px;
        // The shape that follows the cursor is built from copies of the corners; an arc
        // still short of three corners takes the cursor as its next one.
        var pts = dpts.Select(p => (double[])p.Clone()).ToList();
        // The points are cloned so the preview mark never shares arrays with dpts. For an arc with
        // one corner, the cursor becomes the second point; with two corners, the cursor becomes
        // the third, so the arc bends through the pointer.
        if (Tool == "arc" && cur != null && pts.Count < 3) pts.Add(cur);
        var b = Making(pts);
        // Making returns null for tools with no shape to preview. A callbox is left out here
        // because its preview is drawn at the end of this method.
        if (b != null && b.K != "callbox")
        {
            // liveMark points at the preview only while this one DrawMark call runs, and is
            // cleared straight afterwards.
            liveMark = b;
            DrawMark(g, b);
            liveMark = null;
        }
        if (cur != null && Tool is "polyline" or "polygon" or "callbox" or "len" or "cal" or "ang" or "vol" or "poly" or "area" or "perim")
        {
            var p0 = dpts[^1];
            using (var halo = new Pen(System.Drawing.Color.FromArgb(204, 255, 255, 255), 4f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(halo, Pt(p0), Pt(cur));
            }
            using var rub = new Pen(Blue, 2f * k) { DashPattern = new float[] { 3, 2 } };
            g.DrawLine(rub, Pt(p0), Pt(cur));
            // No live length is shown until a scale exists, because LenMm needs Cal.
            if (Cal > 0 && Tool is "len" or "vol" or "poly" or "area" or "polyline" or "polygon" or "perim")
                // The live length counts the segments already laid and the one to the cursor
                Label(g, cur[0] + 14 * k, cur[1] - 12 * k, NativePdfMeasure.FmtLen(NativePdfMeasure.LenMm(dpts.Concat(new[] { cur }).ToArray(), Cal)), Blue, false, 12, 700, 3);
        }
        // Callout closing preview: leader to the cursor, and the box that clicking will drop.
        if (Tool == "callbox" && cur != null)
        {
            // The preview panel is 90k by 24k. Its left edge sits at the cursor and it is centred
            // on the cursor vertically, drawn translucent with a dashed border.
            var (lx, ly) = (cur[0], cur[1]);
            using var line = MakePen(Col(Color), LineW, null, true);
            g.DrawLine(line, Pt(dpts[0]), Pt(cur));
            using var panel = new SolidBrush(System.Drawing.Color.FromArgb(178, 255, 255, 255));
            using var border = new Pen(Col(Color), 1f * k) { DashPattern = new float[] { 4, 3 } };
            g.FillRectangle(panel, (float)lx, (float)(ly - 12 * k), 90 * k, 24 * k);
            g.DrawRectangle(border, (float)lx, (float)(ly - 12 * k), 90 * k, 24 * k);
        }
    }

    /// <summary>
    /// SetTool uses this to warn when a measuring tool is picked before a scale is set.
    /// </summary>
    public static bool NeedsScale(string t) => t is "len" or "poly" or "area" or "diam" or "perim" or "vol";

    // The shape the current corners describe, exactly as Add() would build it: what the
    // rubber band follows and what Finish hands to the edit window.
    private NativePdfMark Making(List<double[]> pts)
    {
        var t = Tool;
        // These tools build no shape from corners, so both the preview and Finish get null for
        // them.
        if (t is "hand" or "text" or "select" or "cal" or "count" or "stamp" or "lasso" or "callbox") return null;
        // Pts is the list passed in, not a copy, and At is stamped with the current time.
        var m = new NativePdfMark { K = t, Pts = pts, Color = Color, W = LineW, At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        // Only the exact string "#E53935" is replaced with "#FFE600"; any other colour is kept.
        if (t == "hl") m.Color = Color == "#E53935" ? "#FFE600" : Color;
        // A fill is added only when FillC is set, and always at 0.25 opacity.
        if (t is "rect" or "ellipse" or "cloud" or "polygon") { if (FillC != null) { m.Fill = FillC; m.FillOp = 0.25; } }
        if (t is "len" or "poly" or "area") { m.Meas = true; m.Status = "Done"; } // they measure themselves
        if (t is "ang" or "diam" or "perim" or "vol") m.Status = "Done";
        if (t == "dim") { m.Fs = 12; }
        if (t == "arc") m.Am = ArcAm;
        return m;
    }

    // ---- undo / scale ----

    private void Push()
    {
        // The snapshot holds clones, so later edits to the live marks cannot alter a saved state.
        hist.Add((Marks.Select(x => x.Clone()).ToList(), Cal, CalBy));
        // History is capped at 120 entries by dropping the oldest.
        if (hist.Count > 120) hist.RemoveAt(0);
        // Any new change clears the redo list, so Redo never replays a branch that has been
        // overwritten.
        fut.Clear();
    }
    public bool CanUndo => hist.Count > 0;
    public bool CanRedo => fut.Count > 0;
    /// <summary>
    /// Marks becomes the snapshot list itself. The selection is cleared because the old selected
    /// objects are no longer on the page.
    /// </summary>
    private void Restore((List<NativePdfMark> marks, double cal, string by) s)
        { Marks = s.marks; Cal = s.cal; CalBy = s.by; Sels.Clear(); openCount = null; Invalidate(); Changed?.Invoke(); }
    public void Undo()
    {
        // Mid-draw it takes the latest corner back; finishing the draw is one step, and
        // only then does another Ctrl+Z reach the page. Never the scale or a click.
        if (dpts is { Count: > 0 } && (Many.Contains(Tool) || Tool is "len" or "cal" or "ang" or "arc"))
        {
            // The removed corner goes onto redoPts so that Redo can append it again.
            redoPts.Add(dpts[^1]); dpts.RemoveAt(dpts.Count - 1);
            if (dpts.Count == 0)
            {
                // A null dpts ends the draw; DrawLive and Finish both treat null as nothing in
                // progress.
                dpts = null;
                // Extending an existing mark and backing out of the first corner gives the
                // whole mark back, picked as it was.
                if (resumeMark != null)
                {
                    Sels.Clear(); Sels.Add(resumeMark); resumeMark = null;
                    Say?.Invoke("Back to it as it was.");
                }
                else Say?.Invoke("Nothing left of it: your earlier markups are untouched.");
            }
            else Say?.Invoke($"Last corner taken off ({dpts.Count} left). Ctrl+Z again for the one before, Ctrl+Y to put it back.");
            Invalidate(); return;
        }
        if (!CanUndo) return;
        // The current state goes onto fut before the last history entry is restored and popped.
        fut.Add((Marks.Select(x => x.Clone()).ToList(), Cal, CalBy));
        Restore(hist[^1]); hist.RemoveAt(hist.Count - 1);
    }
    public void Redo()
    {
        // Corner redo works only while drawing. Finish and CancelDraw clear redoPts, so old
        // corners cannot reappear later.
        if (dpts != null && redoPts.Count > 0)
        {
            dpts.Add(redoPts[^1]); redoPts.RemoveAt(redoPts.Count - 1);
            Say?.Invoke("Corner put back."); Invalidate(); return;
        }
        if (!CanRedo) return;
        // The state is added to hist directly rather than through Push, because Push would clear
        // fut and lose the other redo steps.
        hist.Add((Marks.Select(x => x.Clone()).ToList(), Cal, CalBy));
        var s = fut[^1]; fut.RemoveAt(fut.Count - 1); Restore(s);
    }
    private void Add(NativePdfMark m)
    {
        Stamp4(m);
        // Push runs before the mark is added, so undo returns to the page without it.
        Push();
        if (m.At == 0) m.At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A new Nid is assigned only when the mark has neither an Id nor a Nid.
        if (m.Id == null && m.Nid == null) m.Nid = NewNid();
        Marks.Add(m);
        Sels.Clear();
        // The count tool leaves nothing selected after each add.
        if (Tool != "count") Sels.Add(m);
        Invalidate();
        Changed?.Invoke();
    }
    public void DeleteSel()
    {
        // Only selected marks still on the page count. With none, nothing happens and no history
        // entry is made.
        var doomed = Sels.Where(Marks.Contains).ToList();
        if (doomed.Count == 0) return;
        Push();
        // If the deleted mark is the open count, openCount is cleared so Finish doesn't try to
        // close it.
        foreach (var m in doomed) { Marks.Remove(m); if (ReferenceEquals(openCount, m)) openCount = null; }
        Sels.Clear(); Invalidate(); Changed?.Invoke();
    }
    public void Restyle(Action<NativePdfMark> f)
    {
        // One Push covers the whole batch, so a single undo reverts f on every selected mark.
        var alive = Sels.Where(Marks.Contains).ToList();
        if (alive.Count == 0) return;
        Push();
        foreach (var m in alive) f(m);
        Invalidate(); Changed?.Invoke();
    }
    public void SetScale(double cal, string by, string said)
    {
        // Zero or infinite (from changing the plan size while that choice stays put) means
        // there is no scale to set, and dividing by it everywhere came out as dashes.
        if (!(cal > 0) || double.IsInfinity(cal)) return;
        // Push runs before Cal changes, so undo brings back the previous scale together with
        // CalBy.
        Push(); Cal = cal; CalBy = by; Invalidate(); Changed?.Invoke(); Say?.Invoke(said);
    }
    public void CancelDraw()
    {
        // Finishing and backing out of the first corner put the mark back as it was,
        // for every tool, not only the ones with a corner undo.
        if (resumeMark != null) { Sels.Clear(); Sels.Add(resumeMark); resumeMark = null; }
        // All in-progress state is reset here; arcAt goes back to -1, the same value Finish sets.
        dpts = null; cur = null; openCount = null; arcAt = -1; redoPts.Clear(); lasso = null; boxFrom = boxTo = null;
        if (Capture) Capture = false; Invalidate();
    }
    public void SetTool(string t)
    {
        // Any pending edit is closed before the drawing state and tool change.
        FinishEdit(true);
        // The selection survives only a switch to the select tool.
        CancelDraw(); Tool = t; if (t != "select") Sels.Clear();
        snapHit = null; Invalidate();
        if (NeedsScale(t) && !(Cal > 0)) Say?.Invoke("Set the scale first: Scale ▸ Calibrate, or pick 1:100.");
    }
    // Enter, double-click or Esc. Esc that cancels the in-progress polyline rather than
    // throwing away the measurement the reviewer is working on (which Ctrl+Z recovers anyway).
    // Returns false when there was nothing in progress to finish: a callout box, say, is
    // ready the moment its two corners are down, so Esc means "cancel" and must reach the
    // form's Esc accelerator instead of being swallowed here.
    public bool Finish()
    {
        // With an open count, Enter or Esc just closes that count.
        if (openCount != null) { openCount = null; Invalidate(); return true; }
        if (dpts == null) return false;
        var t = Tool;
        var pts = NativePdfMeasure.Dedup(dpts.ToArray()).ToList();   // a click twice in the same spot isn't a corner, and isn't a zero-length leg
        arcAt = -1; redoPts.Clear();
        // Extending an existing mark: Enter keeps it where it was made, the old state
        // goes to the history so Ctrl+Z gives it back. If nothing was added, nothing changes.
        if (resumeMark != null)
        {
            var m0 = resumeMark; resumeMark = null;
            dpts = null; cur = null;
            // Fewer than two points leaves the resumed mark exactly as it was.
            if (pts.Count >= 2)
            {
                // When resumeRev is set the points are reversed first, so both the comparison and
                // the stored order use the reversed list.
                if (resumeRev) pts.Reverse();
                // The points are compared coordinate by coordinate. A history entry is added and
                // At re-stamped only when the count or a coordinate differs.
                if (pts.Count != m0.Pts.Count || !pts.Select((q, i) => q[0] == m0.Pts[i][0] && q[1] == m0.Pts[i][1]).All(x => x))
                {
                    Push(); m0.Pts = pts; m0.At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
            }
            Sels.Clear(); Sels.Add(m0); Invalidate(); Changed?.Invoke();
            return true;
        }
        // Open shapes need two points, closed shapes three.
        if ((t is "polyline" or "poly") && pts.Count >= 2 || (t is "polygon" or "area" or "perim") && pts.Count >= 3)
        {
            var m = Making(pts); dpts = null; cur = null; Add(m); return true;
        }
        // Volume asks for a depth when the corners come down, not when the shape is born.
        if (t == "vol" && pts.Count >= 3)
        {
            dpts = null; cur = null; Invalidate();
            var dd = NativePdfTextBox.Ask(FindForm(), "Volume", "How deep (or thick, or high) is it? Depth in mm", "Add", "100");
            // A cancelled prompt returns null and gives depth 0. Depth's result must be positive
            // for a mark to be added.
            var depth = dd == null ? 0 : NativePdfEdit.Depth(dd);
            if (depth > 0)
            {
                var m = Making(pts); m.Depth = depth; Add(m);
            }
            // Cancelled, or not a usable depth: the corners drop rather than a depthless volume.
            return true;
        }
        // Nothing added, nothing lost; whatever was picked stays.
        dpts = null; cur = null; Invalidate();
        return true;
    }

    // ---- persistence ----

    // One line that says what a save would change, read from the same fingerprints that
    // decide it, so the label is honest in both directions (see Dirty4).
    public string Counts()
    {
        // A mark without an Id counts as new.
        int a = Marks.Count(m => m.Id == null);
        // A mark with an Id counts as changed only if Orig holds that Id and Diff reports a
        // difference; an Id missing from Orig is not counted.
        int d = Marks.Count(m => m.Id != null && Orig.TryGetValue(m.Id, out var o0) && m.Diff(o0) != null);
        // Worked example: with Orig {A,B}, and Marks holding a changed A plus one mark without an
        // Id, the result is "1 new · 1 changed · 1 deleted".
        int gone = Orig.Keys.Count(id => !Marks.Any(m => m.Id == id));
        var bits = new List<string>();
        if (a > 0) bits.Add($"{a} new");
        if (d > 0) bits.Add($"{d} changed");
        if (gone > 0) bits.Add($"{gone} deleted");
        // This is an exact comparison, so any change of scale from Cal0 is reported.
        if (Cal != Cal0) bits.Add("scale set");
        if (Pages1712.Count > 0) bits.Add("put on other pages");
        return bits.Count == 0 ? "No changes" : string.Join(" · ", bits);
    }
    // The markups, the scale AND what was put on other pages: copying across pages
    // counts as new content, so leaving the app can't pass it off as a no-op.
    // The fingerprints in Orig are what decide, not m.W == 0: a loaded multi-layer save
    // keeps per-layer widths, so "saved as one layer" wrongly read as unsaved changes.
    public bool Dirty => Counts() != "No changes" || Dirty4();
    public string Picked3()
    {
        var sel = Sels.Where(Marks.Contains).ToList();
        // The empty string means nothing on the page is selected.
        if (sel.Count == 0) return "";
        var t = NativePdfEdit.Totals(sel.Select(m => m.K).ToArray(), sel.Select(m => m.P).ToArray(), Cal);
        return $"{sel.Count} selected" + (t.Length > 0 ? " · Totals: " + t : "");
    }

    // ---- copy and paste ----
    // A copy keeps where it came from (src), so every place it has ever been put
    // is one copy, and how it got there is a fact about that place.

    private string Ref(NativePdfMark m) => m.Id ?? (m.Nid ??= NewNid());
    private NativePdfMark CopyOf(NativePdfMark m, string how)
    {
        // Ref(m) may assign a Nid to the original as a side effect when it had none, so Src always
        // has a value.
        var c = m.Clone();
        c.Src = Ref(m); c.Id = null; c.Nid = NewNid(); c.How = how; c.Next = false;
        c.At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return c;
    }

    public bool CanPaste => clip.Count > 0;

    // to the clipboard; cut afterwards takes them off the page
    public void Copy(bool cut)
    {
        var alive = Sels.Where(Marks.Contains).ToList();
        if (alive.Count == 0) return;
        // Keep the reference to where it was copied FROM, so any number of places the
        // markup has ever been put is the same copy.
        clip = alive.Select(m => { var c = m.Clone(); c.Src = Ref(m); return c; }).ToList();
        // A cut goes through DeleteSel, which adds the history entry; a plain copy adds none.
        if (cut) DeleteSel();
        Say?.Invoke($"{alive.Count} {(cut ? "cut" : "copied")}");
    }

    // ctrl-V: right where the pointer is; ctrl-shift-V: in the same place it came from
    public void Paste(bool inPlace, double[] at = null)
    {
        if (clip.Count == 0) return;
        // Ctrl+V takes the point of the drawing the pointer is on; otherwise where the
        // pointer last met the page, falling back to where the page was last clicked.
        var target = at ?? mouseSheet ?? lastClick;
        double dx = 0, dy = 0;                      // a paste in place has no shift
        if (!inPlace)
        {
            if (target == null) return;
            // PasteBy gives the shift for the whole clip as dx, dy; an empty result cancels the
            // paste.
            var sh = NativePdfEdit.PasteBy(clip.Select(m => m.P).ToArray(), target[0], target[1]);
            if (sh.Length == 0) return;
            dx = sh[0]; dy = sh[1];
        }
        // Push comes after every early return, so a paste that is abandoned leaves no history
        // entry.
        Push();
        var grp = new Dictionary<string, string>();   // old group → the pasted copy's new group
        Sels.Clear();
        foreach (var m in clip)
        {
            var c = m.Clone();
            // Every paste gets fresh Nids while clip itself is kept, so pasting again makes new
            // distinct copies; Src stays as set by Copy.
            c.Id = null; c.Nid = NewNid();
            // "how it got here" is the whole story of a copy
            c.How = inPlace ? "pastein" : "paste";
            c.At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The points become new arrays offset by the shift, so the copy never shares points
            // with the clip.
            c.Pts = m.Pts.Select(q => new[] { q[0] + dx, q[1] + dy }).ToList();
            // A copied group pastes as a group of its own, so the copy moves apart whole.
            // A paste in place stays in the group it was copied from, so a copy and its
            // original don't become two sets of groups when it's put straight back;
            // and where it came from is kept, not rewritten.
            if (!inPlace && !string.IsNullOrEmpty(m.Grp))
                c.Grp = grp.TryGetValue(m.Grp, out var ng) ? ng : grp[m.Grp] = NewGroup();
            // The pasted copies become the selection.
            Marks.Add(c); Sels.Add(c);
        }
        Invalidate(); Changed?.Invoke();
        // In place it lands exactly on the mark already there, and nothing else changes,
        // so say what it did.
        if (inPlace) Say?.Invoke($"{clip.Count} pasted in place");
    }

    // ctrl-D: a copy just beside itself
    public void Duplicate()
    {
        var alive = Sels.Where(Marks.Contains).ToList();
        if (alive.Count == 0) return;
        Push();
        Sels.Clear();
        foreach (var m in alive)
        {
            var c = CopyOf(m, "dup");
            // Each duplicate is offset 20 units right and 20 down from its original.
            c.Pts = m.Pts.Select(q => new[] { q[0] + 20, q[1] + 20 }).ToList();
            Marks.Add(c); Sels.Add(c);
        }
        Invalidate(); Changed?.Invoke();
    }

    // ---- grouping (Ctrl+G / Ctrl+Shift+G) ----
    // A group is a shared Grp ID, so members keep their own labels and colours: grouping
    // records that these go together, it doesn't flatten them into one object.

    private static string NewGroup() => "g" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Only selected marks still on the page are counted.
    /// </summary>
    public bool CanGroup => Sels.Count(Marks.Contains) >= 2;
    public bool CanUngroup => Sels.Any(m => Marks.Contains(m) && !string.IsNullOrEmpty(m.Grp));
    public void Group()
    {
        if (!CanGroup) { Say?.Invoke("Pick two or more markups to group."); return; }
        Push();
        var g = NewGroup();
        var picked = Sels.Where(Marks.Contains).ToList();
        // Any earlier group of these marks is overwritten by the new id.
        foreach (var m in picked) m.Grp = g;
        Say?.Invoke($"{picked.Count} markups grouped");
        Invalidate(); Changed?.Invoke();
    }
    public void Ungroup()
    {
        var groups = Sels.Where(m => Marks.Contains(m) && !string.IsNullOrEmpty(m.Grp)).Select(m => m.Grp).ToHashSet();
        if (groups.Count == 0) { Say?.Invoke("Nothing picked is in a group."); return; }
        Push();
        int n = 0;
        // Every mark in a touched group is freed, including members that are not selected.
        // Example: picking one of four members of g1 ungroups all four.
        foreach (var m in Marks) if (m.Grp != null && groups.Contains(m.Grp)) { m.Grp = null; n++; }
        Say?.Invoke($"{n} markups ungrouped");
        Invalidate(); Changed?.Invoke();
    }
}
