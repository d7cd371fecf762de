/*
 * Paints a job page onto a scrolling screen and lays real text boxes over the places where fields
 * are edited. Draw lays out a header bar, tabs and a step row across the top. Below them, a left
 * column holds either the per-line editor or the quote table, chosen by M.Line, and a right column
 * holds totals, tiles and a cost breakdown. Each boxed section is laid out twice: Measure runs its
 * body with dry set to get its height, then the background is filled and the body drawn for real.
 * Text boxes are cached by key and marked in shown whenever Field places them; Draw hides the
 * unplaced ones at the end, and click targets pass actions to M.Do, M.Edit or M.QEdit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using Label = System.Windows.Forms.Label;

namespace DesktopWin;

/// <summary>
/// The job page, drawn natively. Where text is edited in place, a text box is
/// placed over the rectangle the renderer gave it, so the caret, selection and
/// keyboard shortcuts are the operating system's.
/// </summary>
public sealed class JobPageWin : NKScreen
{
    /// <summary>
    /// Job values are read from this model, and clicks and committed edits are passed to it.
    /// </summary>
    public readonly JobModelWin M;
    /// <summary>
    /// True only while Measure runs a body; the body methods then skip their guarded drawing steps
    /// and every Field call, so no text box is created or moved during a sizing pass.
    /// </summary>
    private bool dry;
    /// <summary>
    /// Text boxes keyed by field, such as "&lt;line id&gt;|desc" or "&lt;row
    /// index&gt;|&lt;key&gt;|qty"; each is created once and then reused on later frames.
    /// </summary>
    private readonly Dictionary<string, TextBox> boxes = new();
    /// <summary>
    /// Keys of the boxes placed during the current Draw; Draw clears it first and hides every box
    /// whose key is absent at the end.
    /// </summary>
    private readonly HashSet<string> shown = new();

    public JobPageWin(JobModelWin m) => M = m;

    /// <summary>
    /// Page styles all sit under the "job." prefix, so St("bar") looks up "job.bar".
    /// </summary>
    private DTStyle St(string k) => T.St("job." + k);
    protected override Color PageBg => T.Color("--bg");
    /// <summary>
    /// Line height of a style at the current scale; used throughout to stack rows and to centre
    /// text vertically.
    /// </summary>
    private float L(DTStyle s) => NK.LineH(s, Px);

    /// <summary>
    /// Places an editable text box over r when on is true, or paints the value read-only in a muted
    /// colour when it is false. The box for a key is made on first use. Later calls only refresh
    /// its commit action, text, font, colours, alignment and bounds, and record the key in shown so
    /// Draw keeps it visible. right anchors the value at the right edge and right-aligns the box
    /// text.
    /// </summary>
    private void Field(Graphics g, string key, string val, RectangleF r,
                       DTStyle s, bool on, Action<string> commit, bool right = false)
    {
        NK.Box(g, r, s, Px, on ? null : T.Color("--surface-2"));
        if (!on)
        {
            // The anchor x is the inner right edge for right-aligned values and the inner left
            // edge otherwise; y centres one line in r.
            NK.T(g, val, s, Px, right ? r.Right - s.PadX * Px : r.X + s.PadX * Px, r.Y + (r.Height - L(s)) / 2,
                r.Width - s.PadX * 2 * Px, Color.FromArgb(190, s.FgC), right);
            return;
        }
        if (!boxes.TryGetValue(key, out var t))
        {
            // Tag holds the last value the box and the model agreed on, and Apply compares against
            // it, so unchanged text commits nothing.
            t = new TextBox { BorderStyle = BorderStyle.None, Tag = val };
            Controls.Add(t);
            boxes[key] = t;
            t.Text = val;
            void Apply()
            {
                // Tag is updated before the commit runs, so a second Leave or Return with the same
                // text does nothing.
                if (t.Text != (string)t.Tag!)
                {
                    t.Tag = t.Text;
                    // The action is fetched from JobBoxExt when applying, not captured when the
                    // box is made, and Field hands the current frame's commit to SetCommit on
                    // every call.
                    JobBoxExt.Commit(t)?.Invoke(t.Text);
                    Invalidate();   // the repriced totals
                }
            }
            // Leaving the field is what applies the edit, as on the web's "change".
            t.Leave += (_, _) => Apply();
            t.KeyDown += (_, e) =>
            {
                // Return applies the edit without making a newline.
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    Apply();
                }
            };
        }
        JobBoxExt.SetCommit(t, commit);
        // A model change reaches the box only while it is not focused, so a redraw never
        // overwrites text being typed; Tag moves with it so the refreshed value is not taken for
        // an edit.
        if (!t.Focused && (string)t.Tag! != val) { t.Tag = val; t.Text = val; }
        t.Font = s.Font(Px);
        t.BackColor = s.HasBg ? s.BgC : T.Color("--surface");
        t.ForeColor = s.FgC;
        t.TextAlign = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // The box sits inside the horizontal padding, centred on the font's height and two pixels
        // taller than it, rather than filling r.
        var b = Rectangle.Round(new RectangleF(r.X + s.PadX * Px, r.Y + (r.Height - t.Font.GetHeight()) / 2,
                                               r.Width - s.PadX * 2 * Px, t.Font.GetHeight() + 2));
        // Bounds are assigned only when they differ, so repaints do not keep moving the control.
        if (t.Bounds != b) t.Bounds = b;
        t.Visible = true;
        shown.Add(key);
    }

    /// <summary>
    /// When the page scrolls, any focused box hands focus to the page, which raises its Leave
    /// handler and so applies its pending edit.
    /// </summary>
    protected override void Scrolled()
    {
        foreach (var t in boxes.Values)
            if (t.Focused) Focus();
    }

    protected override void Draw(Graphics g)
    {
        shown.Clear();
        if (!M.Ok)
        {
            NK.T(g, $"This job opens on the web page ({M.Why}).", St("hint"), Px, 36 * Px, 30 * Px, 1e6f);
            foreach (var t in boxes.Values) t.Visible = false;
            return;
        }
        // Content keeps a 36 * Px margin on each side; y starts at 8 * Px less ScrollY so
        // everything shifts with the scroll.
        float x = 36 * Px, w = Width - 72 * Px, y = 8 * Px - ScrollY;
        y = JobBar(g, x, y, w) + 12 * Px;
        y = Tabs(g, x, y, w) + 24 * Px;

        var qs = St("qcard");
        // The summary column uses the qcard style's width when it sets one, else 330, and the left
        // column takes the rest less a 22 * Px gap. With Px 1, Width 1200 and no qcard width: w =
        // 1128 and colW = 1128 - 330 - 22 = 776.
        float sw = (qs.W > 0 ? qs.W : 330) * Px;
        float colW = w - sw - 22 * Px;
        float sy = Steps(g, x, y, colW) + 16 * Px;
        sy = M.Line ? Lines(g, x, sy, colW) : Quote(g, x, sy, colW);
        // The summary starts at the same y as the step row, beside the left column, and is laid
        // out independently of it.
        float ty = Summary(g, x + colW + 22 * Px, y, sw);

        // The taller column sets the content height; ScrollY is added back because every y was
        // shifted by it, and 40 * Px leaves space at the bottom.
        ContentH = Math.Max(sy, ty) + ScrollY + 40 * Px;

        // Fields that were not drawn this frame are hidden.
        foreach (var (key, t) in boxes)
            if (!shown.Contains(key)) t.Visible = false;
    }

    // ─── Bar: name, chips, status ───
    private float JobBar(Graphics g, float x, float y, float w)
    {
        // Makes a bar whose height is the larger of 36 and the bar style's height, plus 16, all
        // scaled, with text centred on its middle line cyb. On the left: the name, or "Untitled
        // job" when empty, then the job number and client joined with " · ", with empty ones
        // skipped. On the right, placed right to left: the bar value, then the status chip.
        // Returns the bar's bottom.
        var s = St("bar");
        float h = Math.Max(36, s.H) * Px + 16 * Px;
        var r = new RectangleF(x, y, w, h);
        using (var p = NK.Round(r, 16 * Px))
        using (var bg = new SolidBrush(T.Color("--surface")))
            g.FillPath(bg, p);

        string name = NK.S(M.O["name"]);
        float nx = x + 18 * Px, cyb = y + h / 2;
        // nx advances by the value returned for the name plus a 12 * Px gap, so the number and
        // client start after it.
        nx += NK.T(g, name.Length == 0 ? "Untitled job" : name, St("name"), Px,
                nx, cyb - L(St("name")) / 2, w * 0.4f, null) + 12 * Px;
        NK.T(g, string.Join(" · ", (new[] { NK.S(M.O["no"]), NK.S(M.O["client"]) })
                                .Where(s2 => s2.Length > 0)), St("sub"), Px,
          nx, cyb - L(St("sub")) / 2, w * 0.3f, null);

        // right moves leftward: the value is right-aligned at the inner edge, then right steps
        // past it and a 12 * Px gap to where the chip ends.
        float right = r.Right - 18 * Px;
        string val = NK.S(M.O["barValue"]);
        float vw = NK.W(g, val, St("value"), Px);
        NK.T(g, val, St("value"), Px, right - vw, cyb - L(St("value")) / 2, 1e6f, null);
        right -= vw + 12 * Px;

        string st = NK.S(M.O["status"]);
        // A per-status style such as job.chip.<status> is used when it defines a height; otherwise
        // the generic chip style.
        var chip0 = T.St($"job.chip.{st}");
        var chip = chip0.H > 0 ? chip0 : St("chip");
        string chipT = $"{NK.S(M.O["statusLabel"])} ▾";
        float cw2 = NK.W(g, chipT, chip, Px) + chip.PadX * 2 * Px;
        float ch = L(chip) + chip.PadY * 2 * Px;
        var cr = new RectangleF(right - cw2, cyb - ch / 2, cw2, ch);
        NK.Box(g, cr, chip, Px);
        NK.T(g, chipT, chip, Px, cr.X + chip.PadX * Px, cr.Y + chip.PadY * Px, 1e6f);
        // Clicking the chip sends the "act" action with k set to "status".
        Hit(cr, () => M.Do("act", "k", "status"));
        return r.Bottom;
    }

    // ─── Tabs: the active tab has a strong line beneath it ───
    private static readonly (string k, string t, bool none)[] TabsDefault =
        { ("overview", "Overview", false), ("quote", "Quote", false),
          ("production", "Production", false), ("delivery", "Delivery", false),
          ("billing", "Billing", false) };

    /// <summary>
    /// Lays out tabs left to right from M.UI["tabs"], or from TabsDefault when that list is empty.
    /// The "quote" tab always takes the tabOn style, is never dimmed and gets no click target;
    /// other tabs marked none take tabNone and are drawn at alpha 140. Each tab's height includes
    /// its border width so the underline fits below the text, and a --line rule spans the full
    /// width under the tallest tab. Returns that rule's y.
    /// </summary>
    private float Tabs(Graphics g, float x, float y, float w)
    {
        var raw = NK.A(M.UI["tabs"]).Select(t => (k: NK.S(t?["k"]), t: NK.S(t?["t"]), none: NK.B(t?["none"])))
                                    .ToArray();
        if (raw.Length == 0) raw = TabsDefault;
        float fx = x, bottom = y;
        foreach (var (k, t, none) in raw)
        {
            var ts = k == "quote" ? St("tabOn") : none ? St("tabNone") : St("tab");
            float tw = NK.W(g, t, ts, Px) + ts.PadX * 2 * Px;
            float th = L(ts) + ts.PadY * 2 * Px + ts.Bw * Px;
            NK.T(g, t, ts, Px, fx + ts.PadX * Px, y + ts.PadY * Px, 1e6f,
              none && k != "quote" ? Color.FromArgb(140, ts.FgC) : null);
            if (ts.HasBorder)
                using (var br = new SolidBrush(ts.BorderC))
                    g.FillRectangle(br, fx + ts.PadX * Px, y + th - ts.Bw * Px,
                                    tw - ts.PadX * 2 * Px, ts.Bw * Px);
            if (k != "quote") Hit(new RectangleF(fx, y, tw, th), () => M.Do("tab", "k", k));
            fx += tw;
            bottom = Math.Max(bottom, y + th);
        }
        using (var p = new Pen(T.Color("--line")))
            g.DrawLine(p, x, bottom, x + w, bottom);
        return bottom;
    }

    // ─── Steps: done, current, upcoming ───
    private float Steps(Graphics g, float x, float y, float w)
    {
        // n is the number of job lines; the default lines step and the current step on the lines
        // view show it as their subtitle.
        int n = NK.A(M.O["lines"]).Count;
        // Steps come from M.UI["steps"]; when that is empty, three defaults are used, with the
        // first done and the lines step carrying the line count.
        var raw = NK.A(M.UI["steps"]).Select(s =>
            (k: NK.S(s?["k"]), t: NK.S(s?["t"]), sub: NK.S(s?["sub"]),
             on: NK.B(s?["on"]), done: NK.B(s?["done"]))).ToArray();
        if (raw.Length == 0)
            raw = new[] { ("s1", "Job setup", "", false, true),
                          ("s3", "Quote lines", $"{n}", true, false),
                          ("s4", "Quote", "", false, false) };
        var rowS = St("stepsRow");
        // The row style's height counts only when the style is at least 300 wide and has a height;
        // otherwise the row is 80 * Px tall. Each step box is centred vertically in the row.
        float rowH = (rowS.W >= 300 && rowS.H > 0 ? rowS.H : 80) * Px;
        string status = NK.S(M.O["status"]);
        if (rowS.HasBorder)
            using (var p = new Pen(rowS.BorderC, rowS.Bw * Px))
                g.DrawLine(p, x, y, x + w, y);
        float sx = x + rowS.PadX * Px;
        for (int i = 0; i < raw.Length; i++)
        {
            // The on flag is discarded here; the current step is the one whose key equals M.Page.
            var (k, t, sub, _, done) = raw[i];
            bool here = k == M.Page;
            // Style order: the current step; then done steps, which use a per-status
            // job.stepDone.<status> style when it has a height and stepDone otherwise; then the
            // plain step style.
            var s = here ? St("stepOn") : done ? (T.St($"job.stepDone.{status}").H > 0
                        ? T.St($"job.stepDone.{status}") : St("stepDone")) : St("step");
            // Width is the title plus padding, the 24 circle, a 10 gap and 4 spare, but at least
            // the style width when that is 120 or more, else 175. With Px 1, a title 90 wide and
            // PadX 12: 90 + (24 + 24 + 10 + 4) = 152, so the 175 minimum wins.
            float sw = Math.Max(NK.W(g, t, s, Px) + (s.PadX * 2 + 24 + 10 + 4) * Px,
                                (s.W >= 120 ? s.W : 175) * Px);
            // The style height is used only when the style's width is at least 120 and its height
            // is between 0 and 64, both exclusive; otherwise 52.
            float sh = (s.W >= 120 && s.H > 0 && s.H < 64 ? s.H : 52) * Px;
            var box = new RectangleF(sx, y + (rowH - sh) / 2, sw, sh);
            NK.Box(g, box, s, Px);

            var circ = new RectangleF(box.X + s.PadX * Px, box.Y + (sh - 24 * Px) / 2, 24 * Px, 24 * Px);
            using (var ci = new SolidBrush(here ? T.Color("--go") : done ? T.Color("--go-soft") : T.Color("--surface-2")))
                g.FillEllipse(ci, circ);
            // A done step shows a check instead of its number, except when it is also the current
            // step.
            string no = done && !here ? "✓" : $"{i + 1}";
            var ds = new DTStyle(12, 700, caps: false);
            NK.T(g, no, ds, Px, circ.X + (circ.Width - NK.W(g, no, ds, Px)) / 2,
                circ.Y + (circ.Height - L(ds)) / 2, 1e6f, here ? T.Color("--go-ink") : done ? T.Color("--go-txt") : T.Color("--ink-2"));

            // The current step without a subtitle shows the line count on the lines page.
            string note = here ? sub.Length == 0 ? M.Line ? $"{n}" : "" : sub : sub;
            // The title moves up by half of 16 * Px when a note follows, so title and note stay
            // centred together.
            float ty = box.Y + (sh - L(s) - (note.Length > 0 ? 16 * Px : 0)) / 2;
            NK.T(g, t, s, Px, circ.Right + 10 * Px, ty, box.Right - circ.Right - 14 * Px, null);
            if (note.Length > 0)
                NK.T(g, note, new DTStyle(11f, caps: false), Px,
                  circ.Right + 10 * Px, ty + L(s), 200 * Px, Color.FromArgb(180, s.FgC));

            // The current step gets no click target; the others send "step" with their key.
            if (!here) Hit(box, () => M.Do("step", "k", k));
            sx += sw + 10 * Px;
        }
        return y + rowH;
    }

    // ─── The amber strip above the quote ───
    private float Note(Graphics g, float x, float y, float w, string t,
                       string? btn = null, Action? go = null)
    {
        // The strip is a fixed 46 * Px tall. The optional button is right-aligned with a 12 * Px
        // inset and falls back to the "web" action when go is null. Returns the strip's bottom so
        // callers can stack the next block below it.
        var r = new RectangleF(x, y, w, 46 * Px);
        using (var p = NK.Round(r, 12 * Px))
        using (var bg = new SolidBrush(T.Color("--warn-soft")))
            g.FillPath(bg, p);
        var ns = new DTStyle(14f, 500, caps: false);
        NK.T(g, t, ns, Px, x + 12 * Px, y + (r.Height - L(ns)) / 2, w * 0.7f, T.Color("--ink"));
        if (btn != null)
        {
            var bs = St("btnWhite");
            float bw = NK.W(g, btn, bs, Px) + bs.PadX * 2 * Px;
            var br = new RectangleF(r.Right - 12 * Px - bw, y + (r.Height - L(bs) - 10 * Px) / 2,
                bw, L(bs) + 10 * Px);
            NK.Box(g, br, bs, Px);
            NK.T(g, btn, bs, Px, br.X + bs.PadX * Px, br.Y + 5 * Px, 1e6f);
            Hit(br, go ?? (() => M.Do("web")));
        }
        return r.Bottom;
    }

    // ─── Totals: ex tax, the tax, and the total ───
    private float Totals(Graphics g, float x, float y, float w)
    {
        // Fits one row with three groups: the subtotal from the left padding, the tax from the
        // middle less 40 * Px, and the total right-aligned at the inner right edge. The row height
        // follows the total style, and the other two groups are centred on it through mid.
        var s = St("totals");
        // Only a missing taxWord falls back to "GST" here; a present but empty value leaves the
        // word empty, whereas Summary replaces both.
        string tax = M.O["taxWord"] == null ? "GST" : NK.S(M.O["taxWord"]);
        float cy = L(St("total")) + s.PadY * 2 * Px;
        var r = new RectangleF(x, y, w, cy);
        NK.Box(g, r, s, Px);

        var v = new DTStyle(s.Size, 600);
        float mid = y + (cy - L(s)) / 2;
        float px = x + s.PadX * Px;
        var fg = T.Color("--ink-2");
        px += NK.T(g, $"Subtotal ex {tax}", s, Px, px, mid, 1e6f, fg) + 14 * Px;
        NK.T(g, M.M("sub"), v, Px, px, mid, 1e6f, T.Color("--ink"));

        string one = $"{tax} {JobModelWin.Plain(M.O["gstPct"])}%";
        float op = x + w / 2 - 40 * Px;
        op += NK.T(g, one, s, Px, op, mid, 1e6f, fg) + 14 * Px;
        NK.T(g, M.M("gst"), v, Px, op, mid, 1e6f, T.Color("--ink"));

        string tot = M.M("tot");
        float rx = r.Right - s.PadX * Px;
        float tw = NK.W(g, tot, St("total"), Px);
        NK.T(g, tot, St("total"), Px, rx - tw, y + s.PadY * Px, 1e6f);
        // The total's label is right-aligned 14 * Px to the left of the total.
        NK.T(g, $"Total inc {tax}", v, Px, rx - tw - 14 * Px, mid, 1e6f, T.Color("--ink"), true);
        return r.Bottom;
    }

    // ─── Items added that no line shows on its own ───
    private float Extra(Graphics g, float x, float y, float w)
    {
        // Makes one filled row per item in M.O["extra"], each two lines of the added style tall,
        // with a rule below it. The note line depends only on whether the label starts with
        // "Transport". The money is right-aligned at the inner right edge and the basis 100 * Px
        // to its left. With no items, y comes back unchanged.
        var s = St("added");
        foreach (var o in NK.A(M.O["extra"]))
        {
            float ah = L(s) * 2 + s.PadY * 2 * Px;
            var r = new RectangleF(x, y, w, ah);
            using (var b = new SolidBrush(s.HasBg ? s.BgC : T.Color("--surface-2"))) g.FillRectangle(b, r);
            using (var p = new Pen(s.HasBorder ? s.BorderC : T.Color("--line")))
                g.DrawLine(p, x, r.Bottom, x + w, r.Bottom);

            string label = NK.S(o?["label"]);
            NK.T(g, label, s, Px, x + s.PadX * Px, y + s.PadY * Px, w / 2);
            NK.T(g, label.StartsWith("Transport") ? "From Transport" : "From the quote's discounts and extra items",
              St("addedNote"), Px, x + s.PadX * Px, y + s.PadY * Px + L(s), w / 2);
            string m = NK.S(o?["money"]);
            var bs = new DTStyle(s.Size, 700, fg: s.Fg);
            float mw = r.Right - s.PadX * Px;
            NK.T(g, m, bs, Px, mw, y + (ah - L(s)) / 2, 1e6f, null, true);
            NK.T(g, NK.S(o?["basis"]), St("addedNote"), Px, mw - 100 * Px, y + (ah - L(St("addedNote"))) / 2,
              1e6f, null, true);
            y = r.Bottom;
        }
        return y;
    }

    // Drawing's rectangle is measured twice, once to size it and once to paint.
    private float Measure(Func<Graphics, float> f)
    {
        // The sizing pass draws on a throwaway 1×1 bitmap. Click targets added during the pass are
        // removed and shown is restored to its earlier contents, so only the real pass leaves
        // targets behind; dry is reset in finally even when f throws.
        using var bm = new Bitmap(1, 1);
        using var gm = Graphics.FromImage(bm);
        NK.Smooth(gm);
        int h0 = Hits.Count;
        var sh0 = new HashSet<string>(shown);
        dry = true;
        try { return f(gm); }
        finally { dry = false; Hits.RemoveRange(h0, Hits.Count - h0); shown.Clear(); shown.UnionWith(sh0); }
    }

    // ─── One quote's lines ───
    private float Lines(Graphics g, float x, float y, float w)
    {
        // The background must be filled before the body is painted, but its height is known only
        // once the body is laid out, so the body is measured first. bodyH is the measured bottom
        // minus y plus the 22 * Px bottom padding: with Px 1, y 100 and a measured bottom of 400,
        // the box is 322 tall.
        var s = St("box");
        float bodyW = w - 44 * Px;
        float bodyH = Measure(gg => LinesBody(gg, x + 22 * Px, y + 22 * Px, bodyW)) - y + 22 * Px;
        using (var p = NK.Round(new RectangleF(x, y, w, bodyH), Math.Min(s.Radius, 40) * Px))
        using (var bg = new SolidBrush(s.HasBg ? s.BgC : T.Color("--surface")))
            g.FillPath(bg, p);
        return LinesBody(g, x + 22 * Px, y + 22 * Px, bodyW) + 22 * Px;
    }

    /// <summary>
    /// Lays out the lines editor and returns its bottom: title, revision tabs, an optional hint and
    /// lock note, one block per job line, then extra items, totals and, when editable, an add
    /// button. Every height accumulates into y, so the dry pass and the real pass take the same
    /// branches and reach the same bottom.
    /// </summary>
    private float LinesBody(Graphics g, float x, float y, float w)
    {
        NK.T(g, "Quote lines", St("boxTitle"), Px, x, y);
        NK.T(g, "Description, quantity and rate for each line.", St("hint"), Px, x + w, y + 4 * Px, 1e6f, null, true);
        y += L(St("boxTitle")) + 14 * Px;

        // ─── The quote's revisions, trimmed to their trailing revision numbers ───
        var revN = new List<string>();
        var labels = NK.A(M.UI["rev"]).Select(NK.S).Select((t, i) =>
        {
            // A label that ends in digits after a non-digit is split, so "Notes 3" gives the tab
            // "Notes" and the count "3". The first tab never shows a count, and labels that do not
            // match stay whole with an empty count; revN stays index-aligned with labels.
            var m = Regex.Match(t, @"^(.*?\D)\s*(\d+)$");
            revN.Add(m.Success && i > 0 ? m.Groups[2].Value : "");
            return m.Success ? m.Groups[1].Value.TrimEnd() : t;
        }).ToList();
        // With no revisions, a single "Quote lines" tab is shown.
        if (labels.Count == 0) { labels.Add("Quote lines"); revN.Add(""); }
        var cnt = new DTStyle(12f, 600);
        var tabs = St("boxTabs");
        float tx = x + tabs.PadX * Px;
        float th = L(St("boxTabOn")) + St("boxTabOn").PadY * 2 * Px;
        var nr = new RectangleF(x, y, 0, th + tabs.PadY * 2 * Px);
        // Each tab is its label's width in its own style, plus boxTab padding on both sides, plus
        // 6 * Px and the count's width when it has a count.
        float[] wids = labels.Select((t, i) => NK.W(g, t, St(i == 0 ? "boxTabOn" : "boxTab"), Px)
                    + St("boxTab").PadX * 2 * Px + (revN[i].Length > 0 ? 6 * Px + NK.W(g, revN[i], cnt, Px) : 0)).ToArray();
        // The strip holds all tabs, 2 * Px between neighbours, and its own padding on both sides.
        nr.Width = wids.Sum() + 2 * Px * (wids.Length - 1) + tabs.PadX * 2 * Px;
        if (!dry) NK.Box(g, nr, tabs, Px);
        for (int i = 0; i < labels.Count; i++)
        {
            var s = St(i == 0 ? "boxTabOn" : "boxTab");
            var r = new RectangleF(tx, y + tabs.PadY * Px, wids[i], th);
            if (!dry)
            {
                NK.Box(g, r, s, Px);
                float nw = NK.T(g, labels[i], s, Px, r.X + s.PadX * Px, r.Y + s.PadY * Px);
                if (revN[i].Length > 0) NK.T(g, revN[i], cnt, Px,
                    r.X + s.PadX * Px + nw + 6 * Px, r.Y + s.PadY * Px + (L(s) - L(cnt)) / 2, 1e6f, T.Color("--ink-2"));
            }
            int ii = i;
            // Only the second and third tabs act: index 1 opens the "notes" step and index 2 the
            // "revs" step.
            Hit(r, () => { if (ii == 1) M.Do("step", "k", "notes"); else if (ii == 2) M.Do("step", "k", "revs"); });
            tx += wids[i] + 2 * Px;
        }
        y = nr.Bottom + 14 * Px;

        string hint = NK.S(M.UI["hint"]);
        if (hint.Length > 0)
        {
            foreach (var c in NK.Wrap(g, hint, St("hint"), Px, w, 4))
            {
                NK.T(g, c, St("hint"), Px, x, y, w);
                y += L(St("hint"));
            }
            y += 14 * Px;
        }
        // A quote that cannot change gets the locked note. Otherwise, lines that are not editable
        // here get a note whose button uses the default "web" action.
        if (!M.Can) y = Note(g, x, y, w,
            "This quote is locked: Sent and Won quotes change in a new revision (Quote revisions).") + 14 * Px;
        else if (!M.Editable) y = Note(g, x, y, w, "This job's lines are changed on the web page.",
            "Edit on the web") + 14 * Px;

        var lines = NK.A(M.O["lines"]);
        var lab = St("label");
        var inp = St("input");
        float ih = L(inp) + inp.PadY * 2 * Px;

        // Each block stacks, in order, the description, the type selector, the qty, unit and price
        // columns, the money with its optional toggle, and notes when enabled; cy tracks the
        // position inside the block.
        for (int li = 0; li < lines.Count; li++)
        {
            var o = lines[li] as JsonObject;
            string id = NK.S(o?["id"]);
            var src = M.Src(li);
            var fields = M.Fields(li);
            var s = St("line");
            float ix = x + s.PadX * Px;
            float iw = w - (s.PadX * 2) * Px;
            float top = y;
            float cy = y + s.PadY * Px;

            NK.T(g, "Description", lab, Px, ix, cy);
            if (M.Editable)
            {
                // The × target sits at the block's inner right, level with the Description label.
                var del = new RectangleF(ix + iw - 18 * Px, cy - 4 * Px, 18 * Px, 22 * Px);
                NK.T(g, "×", new DTStyle(18, 400), Px, del.X, del.Y - 4 * Px,
                    1e6f, T.Color("--ink-2"));
                Hit(del, () => M.Do("del", "id", id), "Delete this line");
            }
            cy += L(lab) + 8 * Px;
            if (!dry) Field(g, $"{id}|desc", NK.S(o?["desc"]),
                new RectangleF(ix, cy, iw, ih), inp, M.Editable, v => M.Edit(id, "desc", v));
            cy += ih + 8 * Px;

            // ─── Type ───
            string ctype = fields.FirstOrDefault() == "rate" ? NK.S(src["ctype"]) : "split";
            var opts = new (string v, string t)[] { ("split", M.NoLab ? "Product or hire" : "Materials + labour"),
                ("transport", "Transport"), ("engineering", "Engineering") };
            // An unknown type falls back to the first option: FirstOrDefault on a value tuple
            // yields (null, null) when nothing matches, and ?? then takes opts[0].t.
            string cur = opts.FirstOrDefault(o => o.v == (ctype.Length == 0 ? "split" : ctype)).t ?? opts[0].t;
            var ts = St("select");
            // The selector is the select style's width, or 200 when it has none, but never under
            // 160, all scaled.
            var sr = new RectangleF(ix, cy, Math.Max(160 * Px, (ts.W > 0 ? ts.W : 200) * Px), L(ts) + ts.PadY * 2 * Px);
            if (!dry)
            {
                NK.Box(g, sr, ts, Px, M.Editable ? null : T.Color("--surface-2"));
                NK.T(g, cur, ts, Px, sr.X + ts.PadX * Px, sr.Y + ts.PadY * Px, sr.Width - 30 * Px);
                NK.Chevron(g, sr.Right - 14 * Px, sr.Y + sr.Height / 2, 4 * Px, ts.FgC);
            }
            // The menu opens just below the selector's left corner, with true passed for the
            // current label, and each choice sets ctype through M.Edit.
            if (M.Editable) Hit(sr, () => NK.Pop(this, opts.Select(o => (o.t, o.t == cur,
                (Action)(() => M.Edit(id, "ctype", o.v)))), new Point((int)sr.X, (int)sr.Bottom)));
            cy = sr.Bottom + 8 * Px;

            // Qty, unit and the price fields.
            float fx = ix;
            // Each column places its label, puts its field one label line plus 6 * Px below it,
            // then advances fx by its width and an 8 * Px gap; num also right-aligns the value.
            void Column(string label, string key, string val, float fw, bool num)
            {
                NK.T(g, label, lab, Px, fx, cy);
                if (!dry) Field(g, $"{id}|{key}", val, new RectangleF(fx, cy + L(lab) + 6 * Px, fw, ih), inp,
                    M.Editable, v => M.Edit(id, key, v), num);
                fx += fw + 8 * Px;
            }
            // Slot count: 4 with one price field, which spans two slots, and 5 with two fields
            // (the fifth slot holds the read-only Unit $) or with three; it never goes below 4.
            // With two fields, Px 1 and iw 600: gap = 4 * 8 = 32 and fcw = 568 / 5 = 113.6.
            float ax = 2 + (fields.Length == 1 ? 2 : fields.Length + (fields.Length == 2 ? 1 : 0));
            float gap = (Math.Max(4, ax) - 1) * 8 * Px;
            float fcw = (iw - gap) / Math.Max(4, ax);
            Column("Qty", "qty", JobModelWin.Plain(src["qty"]), fcw, true);
            Column("Unit", "unit", NK.S(src["unit"]), fcw, false);
            foreach (string f in fields)
                Column(f == "mat" ? fields.Length == 1 ? "Unit $" : "Materials $" : f == "lab" ? "Labour $"
                        : (NK.S(src["ctype"]) == "transport" ? "Transport" : "Engineering") + " $ per unit",
                       f, JobModelWin.Plain(src[f]), fields.Length == 1 ? fcw * 2 + 8 * Px : fcw, true);
            // With two price fields, the combined unit rate from rateMoney is shown read-only in
            // the fifth slot.
            if (fields.Length == 2)
            {
                NK.T(g, "Unit $", lab, Px, fx, cy);
                NK.T(g, NK.S(o?["rateMoney"]), inp, Px, fx, cy + L(lab) + 6 * Px + inp.PadY * Px);
            }
            cy += L(lab) + 6 * Px + ih + 8 * Px;

            // "Optional" toggle.
            var row = NK.A(M.UI["rows"]).FirstOrDefault(r => NK.S(r?["id"]) == id) as JsonObject;
            var opt = row?["opt"] as JsonObject;
            var os = St("opt");
            // The toggle's width is measured even in the dry pass, because the line money is
            // placed to its left.
            float okW = opt != null ? NK.W(g, NK.S(opt["t"]), os, Px) + Math.Max(os.PadX, 8) * 2 * Px : 0;
            if (opt != null && !dry)
            {
                var or = new RectangleF(ix + iw - okW, cy - 4 * Px, okW, L(os) + 8 * Px);
                NK.Box(g, or, os, Px, NK.B(opt["on"]) ? T.Color("--go-soft") : null);
                NK.T(g, NK.S(opt["t"]), os, Px, or.X + Math.Max(os.PadX, 8) * Px, or.Y + 4 * Px);
                Hit(or, () => M.Do("opt", "id", id));
            }
            // The money is right-aligned at the inner edge, or 10 * Px left of the toggle when
            // there is one.
            NK.T(g, NK.S(o?["money"]), St("lineSub"), Px, ix + iw - (okW > 0 ? okW + 10 * Px : 0), cy, 1e6f, null, true);
            cy += L(St("lineSub")) + 8 * Px;

            // Notes.
            if (row != null && NK.B(row["notes"]))
            {
                var nl = St("notesLabel").Size > 0 ? St("notesLabel") : lab;
                var np = St("notes").Size > 0 ? St("notes") : inp;
                float nw = NK.W(g, "Notes", nl, Px) + 14 * Px;
                // The notes box starts after the "Notes" label plus 14 * Px and fills the rest of
                // the row; an empty value shows a placeholder in --ink-2.
                var nbox = new RectangleF(ix + nw, cy, iw - nw, ih);
                if (!dry)
                {
                    NK.T(g, "Notes", nl, Px, ix, cy + (ih - L(nl)) / 2);
                    NK.Box(g, nbox, np, Px);
                    string notes = NK.S(o?["notes"]);
                    NK.T(g, notes.Length > 0 ? notes : "Notes for your team. Not on the quote.", np, Px,
                      nbox.X + Math.Max(np.PadX, 8) * Px, nbox.Y + (ih - L(np)) / 2, nbox.Width - 16 * Px,
                      notes.Length > 0 ? null : T.Color("--ink-2"));
                }
                cy += ih + 8 * Px;
            }

            // The block ends after its bottom padding, and a rule goes under it only when the line
            // style has a border.
            cy += s.PadY * Px;
            var block = new RectangleF(x, top, w, cy - top);
            if (!dry && s.HasBorder)
                using (var p = new Pen(s.BorderC, s.Bw * Px))
                    g.DrawLine(p, x, block.Bottom, x + w, block.Bottom);
            y = block.Bottom;
        }
        if (lines.Count == 0)
        {
            NK.T(g, "No lines yet.", St("hint"), Px, x, y);
            y += L(St("hint")) + 10 * Px;
        }

        y = Extra(g, x, y, w) + 14 * Px;
        y = Totals(g, x, y, w) + 14 * Px;

        // The add button and its click target exist only while the lines are editable.
        if (M.Editable)
        {
            var ad = St("add");
            float aw = NK.W(g, "+ Add line", ad, Px) + ad.PadX * 2 * Px;
            var ar = new RectangleF(x, y, aw, L(ad) + ad.PadY * 2 * Px);
            if (!dry)
            {
                NK.Box(g, ar, ad, Px);
                NK.T(g, "+ Add line", ad, Px, ar.X + ad.PadX * Px, ar.Y + ad.PadY * Px);
            }
            Hit(ar, () => M.Do("add"));
            y = ar.Bottom;
        }
        return y;
    }

    /// <summary>
    /// The same two-pass layout as Lines, around the quote table: the body is measured, the rounded
    /// background is filled to that height, then the body is painted over it.
    /// </summary>
    private float Quote(Graphics g, float x, float y, float w)
    {
        var s = St("box");
        float bodyW = w - 44 * Px;
        float bodyH = Measure(gg => QuoteBody(gg, x + 22 * Px, y + 22 * Px, bodyW)) - y + 22 * Px;
        using (var p = NK.Round(new RectangleF(x, y, w, bodyH), Math.Min(s.Radius, 40) * Px))
        using (var bg = new SolidBrush(s.HasBg ? s.BgC : T.Color("--surface")))
            g.FillPath(bg, p);
        return QuoteBody(g, x + 22 * Px, y + 22 * Px, bodyW) + 22 * Px;
    }

    /// <summary>
    /// Lays out the quote table and returns the totals' bottom: a note, a header, one row per entry
    /// in M.O["rows"], the frame, then extra items and totals. Row text comes from the matching
    /// M.UI["qrows"] entry when one lines up, otherwise from the row itself.
    /// </summary>
    private float QuoteBody(Graphics g, float x, float y, float w)
    {
        string style = NK.S(M.O["style"]);
        NK.T(g, "Quote", St("boxTitle"), Px, x, y);
        NK.T(g, style == "drawing" ? "A line for each drawing." : "Itemised: a line for each part.",
          St("hint"), Px, x + w, y + 4 * Px, 1e6f, null, true);
        y += L(St("boxTitle")) + 14 * Px;

        // An editable quote gets a note with a button to the "s3" step; a locked one gets the
        // locked note.
        y = (M.Can ? Note(g, x, y, w, "The plans and the takeoff itself are on the web page.",
                "Check the takeoff", () => M.Do("step", "k", "s3")) :
             Note(g, x, y, w, "This quote is locked: Sent and Won quotes change in a new revision (Quote revisions).")) + 14 * Px;

        var th = St("qth");
        var td = St("qtd");
        float headH = L(th) + th.PadY * 2 * Px;
        float tableY = y;

        // Unscaled column widths: #, type, description, qty, unit, line total, and the Opt column,
        // which is 0 when the quote is locked. The 0 at index 2 marks the description as the
        // column that takes the space left over.
        float[] fix = { 26, 92, 0, 70, 96, 104, M.Can ? 70 : 0 };
        float[] fr = fix;
        // With Can true, Px 1, w 800 and td PadX 12: the fixed widths sum to 458, six gaps of 10
        // add 60 and the padding 24, so fixedW = 542 and fit = 258.
        float fixedW = fr.Sum() * Px + 10 * Px * (fr.Length - 1) + td.PadX * 2 * Px;
        float fit = w - fixedW;
        float[] cx = new float[7];
        float qx = x + td.PadX * Px;
        // cx holds each column's left edge; index 2 advances by fit instead of a fixed width.
        for (int i = 0; i < 7; i++) { cx[i] = qx; qx += (i == 2 ? fit : fr[i] * Px) + 10 * Px; }

        if (!dry)
            using (var a = new SolidBrush(th.HasBg ? th.BgC : T.Color("--surface-2"))) g.FillRectangle(a, x, y, w, headH);
        var names = new[] { "#", style == "drawing" ? "Drawing" : "Type", "Description", "Qty", "Unit", "Line total" };
        for (int i = 0; i < names.Length; i++)
        {
            bool num = i >= 3;
            // Headers from Qty onward are right-aligned at their column's right edge; the Opt
            // column has no header.
            NK.T(g, names[i], th, Px, num ? (cx[i] + fr[i] * Px) : cx[i], y + th.PadY * Px,
              i == 2 ? fit : fr[i] * Px, null, num);
        }
        y += headH;

        var rows = NK.A(M.O["rows"]);
        var qrows = NK.A(M.UI["qrows"]);
        string? group = null;
        for (int ri = 0; ri < rows.Count; ri++)
        {
            var o = rows[ri] as JsonObject;
            string key = NK.S(o?["key"]);
            var r = ri < qrows.Count ? qrows[ri] as JsonObject : null;
            // A UI row is used only at the same index, and only when its key is empty or equals
            // this row's key. Otherwise the row's own ref, desc and grp are shown, with no
            // components and no earlier figures.
            bool via = r != null && (NK.S(r["key"]).Length == 0 || NK.S(r["key"]) == key);
            string col = via ? NK.S(r!["col"]) : NK.S(o?["ref"]);
            string desc = via ? NK.S(r!["desc"]) : NK.S(o?["desc"]);
            string comps = via ? NK.S(r!["comps"]) : "";
            string grp = via ? NK.S(r!["grp"]) : NK.S(o?["grp"]);
            string[] was = via ? NK.A(r!["was"]).Select(NK.S).ToArray() : Array.Empty<string>();
            bool optRow = NK.B(o?["opt"]);

            // Editable where the quote can change and the row has its own key.
            bool inline = M.Can && key.Length > 0 && !key.StartsWith("q:");

            // A heading appears when the group changes. group is updated on every row, so a row
            // without a group ends the run, and a later row of the same group repeats the heading.
            if (grp.Length > 0 && grp != group)
            {
                var gs = St("qgrp");
                NK.T(g, grp, gs, Px, x + gs.PadX * Px, y + gs.PadY * Px, w);
                y += L(gs) + gs.PadY * 2 * Px;
            }
            group = grp;

            // Wrapped to the column width.
            var dLines = NK.Wrap(g, desc, td, Px, fit, 3);
            var compLines = comps.Length > 0 ? NK.Wrap(g, comps, St("hint"), Px, fit, 3) : new List<string>();
            // Inline rows reserve one field line plus 12 * Px instead of the wrapped description,
            // and each row is at least one line tall. Component lines, one line for earlier
            // figures or the optional note, and the padding are added on top.
            float h = Math.Max(inline ? L(td) + 12 * Px : dLines.Count * L(td), L(td))
                    + compLines.Count * L(St("hint"))
                    + (was.Length > 0 || optRow ? L(St("was")) : 0) + td.PadY * 2 * Px;

            // Optional rows carry a light fill.
            if (!dry)
            {
                if (optRow)
                    using (var b = new SolidBrush(T.Color("--surface-2"))) g.FillRectangle(b, x, y, w, h);
                using (var p = new Pen(td.HasBorder ? td.BorderC : T.Color("--line"),
                                       Math.Max(1f, td.Bw)))
                    g.DrawLine(p, x, y, x + w, y);
            }
            float py = y + td.PadY * Px;

            NK.T(g, NK.S(o?["n"]), td, Px, cx[0], py, fr[0] * Px);
            NK.T(g, col, td, Px, cx[1], py, fr[1] * Px);
            if (inline && !dry)
            {
                // Field keys begin with the row index, so a row at another position gets another
                // box.
                Field(g, $"{ri}|{key}|desc", desc, new RectangleF(cx[2], py - 4 * Px, fit, L(td) + 10 * Px),
                      St("qdesc").H > 0 ? St("qdesc") : St("input"), true, v => M.QEdit(key, "desc", v));
            }
            else
            {
                float dy = py;
                foreach (var line in dLines) { NK.T(g, line, td, Px, cx[2], dy, fit); dy += L(td); }
            }
            // Components, small beneath the line.
            float cy = py + (inline ? L(td) + 12 * Px : dLines.Count * L(td));
            foreach (var c in compLines) { NK.T(g, c, St("hint"), Px, cx[2], cy, fit); cy += L(St("hint")); }
            // Qty is rounded to 3 decimals and the unit price to 2 before formatting, so 12.3456
            // becomes 12.346 as a qty and 12.35 as a unit price.
            string qty = JobModelWin.Plain(JsonValue.Create(Math.Round(NK.N(o?["qty"]) * 1000) / 1000.0));
            string unit = JobModelWin.Plain(JsonValue.Create(Math.Round(NK.N(o?["unit"]) * 100) / 100.0));
            if (inline && !dry)
            {
                var qn = St("qnum");
                var f = qn.H > 0 ? qn : St("input");
                Field(g, $"{ri}|{key}|qty", qty, new RectangleF(cx[3], py - 4 * Px, fr[3] * Px, L(td) + 10 * Px),
                      f, true, v => M.QEdit(key, "qty", v), true);
                Field(g, $"{ri}|{key}|unit", unit, new RectangleF(cx[4], py - 4 * Px, fr[4] * Px, L(td) + 10 * Px),
                      f, true, v => M.QEdit(key, "unit", v), true);
            }
            else if (!inline)
            {
                // Read-only rows show the qty and the row's own unitMoney text rather than the
                // rounded unit value.
                NK.T(g, qty, td, Px, cx[3] + fr[3] * Px, py, 1e6f, null, true);
                NK.T(g, NK.S(o?["unitMoney"]), td, Px, cx[4] + fr[4] * Px, py, 1e6f, null, true);
            }
            // sub is the y just below the first line, where the earlier figures go.
            float sub = py + (inline ? L(td) + 10 * Px : L(td));

            // Earlier figures: the one without $ under Qty, the one with $ under Unit.
            if (was.FirstOrDefault(s => !s.Contains('$')) is { } sixed)
                NK.T(g, sixed, St("was"), Px, cx[3] + fr[3] * Px, sub, 1e6f, null, true);
            if (was.FirstOrDefault(s => s.Contains('$')) is { } moneyed)
                NK.T(g, moneyed, St("was"), Px, cx[4] + fr[4] * Px, sub, 1e6f, null, true);
            NK.T(g, NK.S(o?["totalMoney"]), td, Px, cx[5] + fr[5] * Px, py, 1e6f, null, true);
            // Optional rows add "not in total" under the line total.
            if (optRow) NK.T(g, "not in total", St("was"), Px, cx[5] + fr[5] * Px, py + L(td), 1e6f, null, true);

            // Optional, on any row that has a line behind it.
            if (M.Can && key.Length > 0)
            {
                // qoptOn styles an active toggle and qopt an inactive one; when the chosen style
                // has neither a height nor a border, the shared opt style is used.
                var qs = St(optRow ? "qoptOn" : "qopt");
                var os = qs.H > 0 || qs.HasBorder ? qs : St("opt");
                string lab = optRow ? "Optional" : "Opt";
                float ow = NK.W(g, lab, os, Px) + os.PadX * 2 * Px;
                // The toggle is right-aligned to the Opt column's right edge, 2 * Px above the
                // row's text line.
                var or = new RectangleF(cx[6] + fr[6] * Px - ow, py - 2 * Px, ow, L(os) + os.PadY * 2 * Px);
                if (!dry)
                {
                    NK.Box(g, or, os, Px, optRow ? T.Color("--go-soft") : null);
                    NK.T(g, lab, os, Px, or.X + os.PadX * Px, or.Y + os.PadY * Px);
                }
                // Clicking sends "qopt" with the row key.
                Hit(or, () => M.Do("qopt", "key", key));
            }
            y += h;
        }
        if (rows.Count == 0)
        {
            NK.T(g, "Nothing to quote yet. Add the parts in Check the takeoff and the lines appear here.", St("hint"),
              Px, x + 12 * Px, y + 12 * Px, w - 24 * Px);
            y += L(St("hint")) + 24 * Px;
        }

        // Table frame.
        var frame = St("tframe");
        // The frame encloses the header and rows, from tableY down to the current y, and is drawn
        // only when tframe has a border.
        if (!dry && frame.HasBorder)
            using (var p = NK.Round(new RectangleF(x, tableY, w, y - tableY), Math.Min(frame.Radius, 40) * Px))
            using (var pen = new Pen(frame.BorderC, frame.Bw * Px))
                g.DrawPath(pen, p);
        y += 14 * Px;

        y = Extra(g, x, y, w) + 14 * Px;
        // Returns the totals' bottom without extra spacing; Quote adds the 22 * Px bottom padding.
        return Totals(g, x, y, w);
    }

    // ─── "Today's position" ───
    private float Summary(Graphics g, float x, float y, float w)
    {
        // Lays out the right column and returns the breakdown card's bottom: the total card with
        // its action buttons, tiles two to a row, then the cost breakdown. A missing or empty
        // taxWord becomes "GST".
        string tax = NK.S(M.O["taxWord"]);
        if (tax.Length == 0) tax = "GST";
        var card = St("qcard");
        var acts = NK.A(M.UI["acts"]);
        string est = NK.S(M.O["estNote"]);
        var bigS = St("qcardBig");
        // A line under the total when there is an estimate.
        float cardH = L(St("qcardKey")) + 6 * Px + L(bigS) + 6 * Px + L(St("qcardSub")) + (est.Length > 0 ? L(St("qcardSub")) : 0)
            + (acts.Count > 0 ? 10 * Px + acts.Count * (40 * Px + 10 * Px) : 0);
        // The card's height is summed up front from the same line heights the steps below add,
        // with each action taking 40 * Px plus a 10 * Px gap, so both must change together.
        var card1 = new RectangleF(x, y, w, cardH + card.PadY * 2 * Px);
        NK.Box(g, card1, card, Px);
        float cx = x + card.PadX * Px, cw = w - card.PadX * 2 * Px;
        float cy = y + card.PadY * Px;
        NK.T(g, $"Quote total ex {tax}", St("qcardKey"), Px, cx, cy);
        cy += L(St("qcardKey")) + 6 * Px;

        var big = St("qcardBig");
        string exBig = M.M("ex");
        int dot = exBig.LastIndexOf('.');
        // The amount is split at its last '.' so the cents come out smaller: "$12,480.00" gives
        // "$12,480" and ".00". With no dot, or a dot at index 0, the whole string stays in the
        // dollars part.
        string dollars = dot > 0 ? exBig[..dot] : exBig, cents = dot > 0 ? exBig[dot..] : "";
        float eh = L(big);
        float dw = NK.T(g, dollars, big, Px, cx, cy);
        // The cents move down by 80% of the height difference between the two styles, placing them
        // near the bottom of the large figures.
        if (cents.Length > 0) NK.T(g, cents, St("qcardCents"), Px, cx + dw, cy + (eh - L(St("qcardCents"))) * 0.8f);
        cy += eh + 6 * Px;
        NK.T(g, $"{M.M("inc")} inc {tax} · {NK.S(M.O["typeLabel"])}", St("qcardSub"), Px, cx, cy, cw);
        cy += L(St("qcardSub"));
        if (est.Length > 0)
        {
            NK.T(g, est, St("qcardSub"), Px, cx, cy, cw);
            cy += L(St("qcardSub"));
        }
        if (acts.Count > 0) cy += 10 * Px;
        for (int i = 0; i < acts.Count; i++)
        {
            var ai = acts[i];
            // A button flagged go uses btnGo; otherwise the second button uses btnWhite and the
            // rest use btnLine.
            var bs = NK.B(ai?["go"]) ? St("btnGo") : i == 1 ? St("btnWhite") : St("btnLine");
            var br = new RectangleF(cx, cy, cw, 40 * Px);
            NK.Box(g, br, bs, Px);
            string label = NK.S(ai?["t"]);
            // A print icon takes 15 * Px plus an 8 * Px gap, and the icon and label are centred
            // together in the button.
            float printer = NK.S(ai?["icon"]) == "print" ? 15 * Px : 0;
            float texW = NK.W(g, label, bs, Px) + (printer > 0 ? printer + 8 * Px : 0);
            float tx = br.X + (br.Width - texW) / 2;
            if (printer > 0)
            {
                NK.Printer(g, tx + printer / 2, br.Y + br.Height / 2, printer, bs.FgC);
                tx += printer + 8 * Px;
            }
            NK.T(g, label, bs, Px, tx, br.Y + (br.Height - L(bs)) / 2);
            int i1 = i;
            // i1 copies the loop index so each closure sends its own button index with "act".
            Hit(br, () => M.Do("act", "i", i1));
            // 50 * Px per button matches the 40 + 10 reserved in cardH.
            cy += 50 * Px;
        }
        y = card1.Bottom + 12 * Px;

        // Tiles two to a row, each row as tall as its tallest tile.
        var tiles = NK.A(M.O["tiles"]);
        var tile = St("tile");
        // Tiles are half the width less a 10 * Px gap; each tile is a [label, value] pair, and a
        // missing part reads as empty.
        float tw2 = (w - 10 * Px) / 2;
        var tNotes = M.O["tileNotes"] as JsonObject;
        for (int i = 0; i < tiles.Count; i += 2)
        {
            float rowH2 = 0;
            for (int j = i; j < Math.Min(i + 2, tiles.Count); j++)
            {
                var pair = NK.A(tiles[j]);
                string k = NK.S(pair.Count > 0 ? pair[0] : null);
                string v = NK.S(pair.Count > 1 ? pair[1] : null);
                // Tile notes are looked up by the tile's label and are shown only when M.Line is
                // false.
                string note = M.Line ? "" : NK.S(tNotes?[k]);
                var cns = note.Length > 0 ? NK.Wrap(g, note, St("tileNote"), Px, tw2 - tile.PadX * 2 * Px, 3) : new List<string>();
                float th = tile.PadY * 2 * Px + L(St("tileLabel")) + 4 * Px + L(St("tileValue")) + cns.Count * L(St("tileNote"));
                // Each tile box takes its own height, but the row advances by the tallest; with 3
                // tiles, the first row holds tiles 0 and 1 and the second holds tile 2 alone.
                rowH2 = Math.Max(rowH2, th);
                var tr = new RectangleF(x + (j - i) * (tw2 + 10 * Px), y, tw2, th);
                NK.Box(g, tr, tile, Px);
                float ty = y + tile.PadY * Px;
                NK.T(g, k, St("tileLabel"), Px, tr.X + tile.PadX * Px, ty, tw2 - tile.PadX * 2 * Px);
                ty += L(St("tileLabel")) + 4 * Px;
                NK.T(g, v, St("tileValue"), Px, tr.X + tile.PadX * Px, ty, tw2 - tile.PadX * 2 * Px);
                ty += L(St("tileValue"));
                foreach (var c2 in cns)
                {
                    NK.T(g, c2, St("tileNote"), Px, tr.X + tile.PadX * Px, ty);
                    ty += L(St("tileNote"));
                }
            }
            y += rowH2 + 10 * Px;
        }

        // ─── Cost breakdown ───
        var brow = NK.A(M.O["brk"]);
        var boxStyle = St("card");
        var boxS = St("brkRow");
        // Bars are at least 6 tall before scaling, and both track and fill use half the bar height
        // as their corner radius.
        float barH = Math.Max(St("brkBar").H, 6) * Px;
        // Per row the card reserves a 10 * Px gap, the row text, 5 * Px and the bar, the same
        // amounts the loop below adds to by.
        float boxH = boxStyle.PadY * 2 * Px + L(St("cardTitle"))
            + brow.Count * (10 * Px + L(boxS) + 5 * Px + barH);
        var br1 = new RectangleF(x, y, w, boxH);
        NK.Box(g, br1, boxStyle, Px);
        float bx = x + boxStyle.PadX * Px, bw = w - boxStyle.PadX * 2 * Px;
        float by = y + boxStyle.PadY * Px;
        NK.T(g, "Cost breakdown", St("cardTitle"), Px, bx, by);
        NK.T(g, $"ex {tax}", new DTStyle(12f, caps: false), Px, bx + bw, by + 2 * Px, 1e6f, T.Color("--ink-2"), true);
        by += L(St("cardTitle"));
        foreach (var o in brow)
        {
            by += 10 * Px;
            NK.T(g, NK.S(o?["label"]), boxS, Px, bx, by, bw * 0.6f);
            NK.T(g, NK.S(o?["money"]), new DTStyle(boxS.Size, 600, fg: boxS.Fg), Px, bx + bw, by, 1e6f, null, true);
            by += L(boxS) + 5 * Px;
            using (var p = NK.Round(new RectangleF(bx, by, bw, barH), barH / 2))
            using (var bb = new SolidBrush(St("brkBar").HasBg ? St("brkBar").BgC : T.Color("--surface-2")))
                g.FillPath(bb, p);
            // pct is a percentage clamped to the track: 40 fills 40% of it, 135 fills all of it,
            // and 0 or less draws no fill. Rows flagged neg fill with --bad.
            float f = (float)Math.Clamp(NK.N(o?["pct"]) / 100, 0, 1);
            if (f > 0)
                using (var p = NK.Round(new RectangleF(bx, by, bw * f, barH), barH / 2))
                using (var fb = new SolidBrush(NK.B(o?["neg"]) ? T.Color("--bad")
                        : St("brkFill").HasBg ? St("brkFill").BgC : T.Color("--go")))
                    g.FillPath(fb, p);
            by += barH;
        }
        return br1.Bottom;
    }
}
