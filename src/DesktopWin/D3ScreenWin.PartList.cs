/*
 * Draws the left-hand part list, the status bar and the properties-panel key from the shared state
 * in V, Parts and Sel. PartsList walks Parts in order and hands each group or single part to
 * GroupRow or Row, and each returns the y where the next row starts. Row registers click zones and
 * adds right-click menu entries to rowMenus, which OnPaint clears and OnMouseUp reads. PartsList
 * stores listR, listTop and listH so OnMouseWheel can clamp the scroll offset. StatusW and
 * DrawStatus build the same text and badge, so their widths must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin;

public sealed partial class D3ScreenWin : NKScreen
{
    protected override void OnPaint(PaintEventArgs e)
    {
        var t0 = Stopwatch.GetTimestamp();
        // Row adds an entry for every visible row it draws, so clearing here first keeps
        // right-click lookups limited to the rows of the frame being painted.
        rowMenus.Clear();
        base.OnPaint(e);
        Ms["paint"] = DTJs.Ms(t0);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A left release ends a fold drag that was flagged through folding; other buttons fall
        // through to the right-click branch.
        if (folding && e.Button == MouseButtons.Left)
        {
            folding = false;
            // The last dragged value wins; without one the value comes from the release x through
            // FoldAt. foldDrag is reset so PanelKey stops including it.
            var at = foldDrag ?? FoldAt(e.X); foldDrag = null;
            Op("sm", foldId, "fold", at);
        }
        else if (e.Button == MouseButtons.Right)
        {
            // Only the first row whose box holds the click opens a menu. The hidden flag was
            // captured at draw time, so the Show/Hide label and the value it writes match what was
            // on screen.
            foreach (var (r, id, hidden) in rowMenus) if (r.Contains(e.Location))
                { NK.Pop(this, new (string, bool, Action?)[] { ("Copy it", false, (Action)(() => Op("dup", id))), (hidden ? "Show" : "Hide", false, (Action)(() => Edit(id, "hidden", JsonValue.Create(!hidden)))), ("", false, null), ("Delete", false, (Action)(() => Op("del", id))) }); return; }
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // The maximum scroll is the content height minus the visible height below listTop. For
        // example, listH 500 with rows from 100 to 400 gives a maximum of 200. Subtracting Delta
        // means wheeling up moves toward the top.
        if (listR.Contains(e.Location))
        { var mx = Math.Max(0, listH - (listR.Bottom - listTop)); listScroll = Math.Clamp(listScroll - e.Delta * 0.6f, 0, mx); Invalidate(); }
        else if (propsR.Contains(e.Location))
        { propsScroll = Math.Clamp(propsScroll - e.Delta * 0.6f, 0, Math.Max(0, propsH - propsR.Height)); Invalidate(); }
        else base.OnMouseWheel(e);
    }

    // -- the part list ---------------------------------------------------

    private void PartsList(Graphics g, RectangleF r)
    {
        // The list rectangle is kept for the wheel hit test and for the row visibility check in
        // Row.
        listR = r;
        var label = St("label");
        var expand = St("expand");
        var head = new DTStyle(11.5f, 700, 1f, true, label.Fg);
        float top = r.Y + 12 * Px, left = r.X + 10 * Px;
        // The returned title width places the part count right after "PARTS".
        var headW = NK.T(g, "PARTS", head, Px, left, top);
        NK.T(g, " " + Parts.Count, new DTStyle(12.5f, 500, 0f, false, label.Fg), Px, left + headW, top);

        var bw = NK.W(g, "Features", expand, Px) + 2 * expand.PadX * Px;
        var bh = H("expand", 25);
        // The button is right-aligned and vertically centred on the header's line height.
        var btn = new RectangleF(r.Right - 13 * Px - bw, top + (NK.LineH(head, Px) - bh) / 2, bw, bh);
        // A corner radius of half the height gives the button rounded ends.
        using (var path = NK.Round(btn, bh / 2))
        {
            if (expand.HasBg) { using var br = new SolidBrush(expand.BgC); g.FillPath(br, path); }
            if (expand.HasBorder) { using var pen = new Pen(expand.BorderC, expand.Bw * Px); g.DrawPath(pen, path); }
        }
        NK.T(g, "Features", expand, Px, btn.X + expand.PadX * Px, btn.Y + (bh - NK.LineH(expand, Px)) / 2);
        Hit(btn, () => OnPage?.Invoke("tool", "Features"), null, null);

        var listY = top + NK.LineH(head, Px) + 6 * Px;
        var saved = g.Save();
        // Clipping to the area below the header stops scrolled rows from painting over it. The
        // saved state is restored once all rows are drawn.
        g.SetClip(new RectangleF(r.X, listY, r.Width, r.Bottom - listY));
        // Rows start above listY by the scroll amount, so scrolled-off rows fall outside the clip.
        float y = listY - listScroll, x = r.X + 10 * Px, w = r.Width - 21 * Px;
        var groups = NK.A(V["groups"]).OfType<JsonObject>().ToList();
        var seen = new HashSet<string>();
        foreach (var p in Parts.OfType<JsonObject>())
        {
            if (NK.B(p["tool"])) continue;
            var grp = NK.S(p["grp"]);
            // A part whose grp names a known group triggers drawing of the whole group at the
            // first member's place. Its non-tool members follow, indented 14 px. A part whose grp
            // names no group is drawn as an ordinary row.
            if (grp.Length > 0 && groups.FirstOrDefault(q => NK.S(q["id"]) == grp) is { } gq)
            {
                // seen makes later members of an already drawn group skip, so each group appears
                // once.
                if (!seen.Add(grp)) continue;
                y = GroupRow(g, gq, x, y, w);
                foreach (var member in Parts.OfType<JsonObject>().Where(q => NK.S(q["grp"]) == grp && !NK.B(q["tool"])))
                    y = Row(g, member, x + 14 * Px, y, w - 14 * Px, true);
                continue;
            }
            y = Row(g, p, x, y, w, false);
        }
        // Adding the scroll back gives the content height regardless of scroll. For example, listY
        // 50, scroll 30 and a final y of 420 give 400.
        listH = y + listScroll - listY;
        listTop = listY;
        g.Restore(saved);
    }

    private float GroupRow(Graphics g, JsonObject gq, float x, float y, float w)
    {
        var eye = St("eye");
        var id = NK.S(gq["id"]);
        // The member ids include every part whose grp matches, tool parts too, and are used both
        // for the highlight and for the click selection.
        var ids = Parts.OfType<JsonObject>().Where(p => NK.S(p["grp"]) == id).Select(p => NK.S(p["id"])).ToList();
        var r = new RectangleF(x, y, w, 36 * Px);
        // The group is tinted when any of its members is selected.
        if (ids.Any(Sel.Contains))
        {
            using var path = NK.Round(r, 8 * Px);
            using var br = new SolidBrush(Color.FromArgb(20, Green(Dark)));
            g.FillPath(br, path);
        }
        var nameSt = new DTStyle(15f, 600, 0f, false, St("win").Fg);
        NK.T(g, "▾", new DTStyle(9f, 400, 0f, false, eye.Fg), Px, x + 6 * Px, y + (r.Height - 9 * 1.47f * Px) / 2);
        var info = $"{(int)NK.N(gq["n"])} parts · {Kg(NK.N(gq["kg"]), 1)} kg";
        var infoSt = new DTStyle(12.5f, 400, 0f, false, eye.Fg);
        var infoW = NK.W(g, info, infoSt, Px);
        // The name's width is capped to leave room for the info text, and the width it returns
        // positions that text.
        var nameW = NK.T(g, NK.S(gq["name"]), nameSt, Px, x + 20 * Px, y + (r.Height - NK.LineH(nameSt, Px)) / 2, w - 34 * Px - infoW);
        NK.T(g, info, infoSt, Px, x + 28 * Px + nameW, y + (r.Height - NK.LineH(infoSt, Px)) / 2);
        // Clicking a group header selects all of its members at once.
        if (y + r.Height > listTop && y < listR.Bottom)
            Hit(r, () => Pick(ids), null, null);
        return y + r.Height + 2 * Px;
    }

    private float Row(Graphics g, JsonObject p, float x, float y, float w, bool inGroup)
    {
        var id = NK.S(p["id"]);
        var on = Sel.Contains(id);
        var row = St(on ? "rowOn" : "row");
        var ki = St("ki");
        var eye = St("eye");
        var size = NK.S(p["size"]);
        var sizeSt = new DTStyle(12.5f, 400, 0f, false, row.Fg);
        var tag = NK.S(p["tag"]);
        // A width of 0 means no tag, which switches the text width and the wrap limit below.
        var tagW = tag.Length > 0 ? BadgeW(g, tag) : 0f;
        var eyeX = x + w - row.PadX * Px - 9 * Px - 2 * eye.PadX * Px;
        // Grouped rows need less indent because GroupRow's caller already shifted x by 14 px.
        var indent = inGroup ? 3 : 17;
        var textX = x + row.PadX * Px + indent * Px + 8 * Px + (ki.W > 0 ? ki.W : 26) * Px + 8 * Px;
        // With a tag, the text column is whatever fits before the tag and the eye, clamped to
        // 24–90 px. For example, with Px 1, textX 60, eyeX 300 and tagW 50, 168 px are free, which
        // clamps to 90. Without a tag it is a fixed 90.
        var textW = tagW > 0 ? Math.Max(24 * Px, Math.Min(90 * Px, eyeX - 12 * Px - tagW - 10 * Px - textX)) : 90 * Px;
        var lines = NK.Wrap(g, size, sizeSt, Px, textW, tagW > 0 ? 6 : 3);
        var nameSt = new DTStyle(14f, 700, 0f, false, row.Fg);
        // The row height is at least 26 px: the name line, plus the size lines at 0.95 spacing,
        // plus 6, plus the vertical padding.
        var h = Math.Max(26 * Px, NK.LineH(nameSt, Px) + lines.Count * NK.LineH(sizeSt, Px) * 0.95f + 6 * Px) + 2 * row.PadY * Px;
        var box = new RectangleF(x, y, w, h);
        // A selected row takes the style's border colour if it has one and green otherwise.
        // Unselected rows pass Color.Empty.
        NK.Box(g, box, row, Px, null, on ? row.HasBorder ? row.BorderC : Green(Dark) : Color.Empty);

        var cx = box.X + row.PadX * Px;
        var hidden = NK.B(p["hidden"]);
        if (!inGroup)
            NK.T(g, "·", new DTStyle(10f, 400, 0f, false, eye.Fg), Px, cx + 5 * Px, y + (h - 10 * 1.47f * Px) / 2);
        cx += indent * Px + 8 * Px;
        var iconS = (ki.W > 0 ? ki.W : 26) * Px;
        var icon = new RectangleF(cx, y + (h - iconS) / 2, iconS, (ki.H > 0 ? ki.H : 26) * Px);
        NK.Box(g, icon, ki, Px);
        KindIcon(g, NK.S(p["kind"]), icon, eye.FgC);
        cx += iconS + 8 * Px;

        // Hidden parts are faded. The size lines are faded further by 204/255, so a hidden part's
        // size lines get alpha 92 and a shown part's get 204.
        var alpha = hidden ? 115 : 255;
        var ty = y + row.PadY * Px + 3 * Px;
        var nameW = NK.T(g, NK.S(p["name"]), nameSt, Px, cx, ty, textW, Color.FromArgb(alpha, nameSt.FgC));
        var n = (int)NK.N(p["n"]);
        if (n > 1)
            NK.T(g, "×" + n, new DTStyle(12f, 500, 0f, false, eye.Fg), Px, cx + nameW + 5 * Px, ty + 2 * Px);
        ty += NK.LineH(nameSt, Px);
        foreach (var line in lines)
        {
            NK.T(g, line, sizeSt, Px, cx, ty, textW, Color.FromArgb(alpha * 204 / 255, sizeSt.FgC));
            ty += NK.LineH(sizeSt, Px) * 0.95f;
        }
        // Every tag except "Faceted" gets the positive badge style. The badge sits 10 px past the
        // text column, centred on the row.
        if (tagW > 0) Badge(g, tag, tag != "Faceted", cx + textW + 10 * Px, y + h / 2);

        // All issue texts are joined with line breaks into the tooltip of one marker dot, placed
        // left of the eye.
        var issues = NK.A(p["issues"]).Select(q => NK.S(q)).ToList();
        if (issues.Count > 0)
        {
            using var warn = new SolidBrush(Color.FromArgb(245, 166, 35));
            var dot = new RectangleF(eyeX - 26 * Px, y + (h - 18 * Px) / 2, 18 * Px, 18 * Px);
            g.FillEllipse(warn, dot);
            Hit(dot, null, string.Join("\n", issues), null);
        }
        var eyeS = 9 * Px + 2 * eye.PadX * Px;
        var eyeR = new RectangleF(eyeX, y + (h - eyeS) / 2, eyeS, eyeS);
        using (var br = new SolidBrush(Color.FromArgb(hidden ? 77 : 255, eye.FgC)))
            g.FillEllipse(br, eyeR.X + eye.PadX * Px, eyeR.Y + eye.PadX * Px, 9 * Px, 9 * Px);

        // Click zones and menu entries are only registered for rows that overlap the visible list,
        // so rows clipped away cannot be hit.
        if (y + h > listTop && y < listR.Bottom)
        {
            Hit(box, () =>
            {
                // A plain click selects only this part. With Shift or Ctrl it toggles this id
                // within the current selection.
                var pick = (ModifierKeys & (Keys.Shift | Keys.Control)) == 0 ? new List<string> { id }
                    : !on ? Sel.Append(id).ToList()
                    : Sel.Where(q => q != id).ToList();
                Pick(pick);
            }, null, null);
            Hit(eyeR, () => Edit(id, "hidden", JsonValue.Create(!hidden)), hidden ? "Show" : "Hide", null);
            rowMenus.Add((box, id, hidden));
        }
        return y + h + 2 * Px;
    }

    private void KindIcon(Graphics g, string kind, RectangleF r0, Color c)
    {
        // The icon is inset by 22% of its width and 30% of its height on each side. A 26×26 box
        // becomes about 14.6×10.4.
        var r = RectangleF.Inflate(r0, -r0.Width * 0.22f, -r0.Height * 0.3f);
        using var pen = new Pen(c, 1.6f * Px) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        switch (kind)
        {
            case "section":
                g.DrawRectangle(pen, r.X, r.Y + r.Height * 0.1f, r.Width, r.Height * 0.8f);
                g.DrawLine(pen, r.X, r.Y + r.Height / 2, r.Right, r.Y + r.Height / 2);
                return;
            case "fold":
                // "fold" draws three sides of the box, left open at the top.
                g.DrawLines(pen, new[] { new PointF(r.X, r.Y), new PointF(r.X, r.Bottom), new PointF(r.Right, r.Bottom), new PointF(r.Right, r.Y) });
                return;
            case "revolve":
                g.DrawEllipse(pen, r.X + r.Width * 0.1f, r.Y, r.Width * 0.8f, r.Height);
                return;
            case "sweep":
                using (var path = new GraphicsPath())
                {
                    // The curve runs from bottom-left to top-right, with control points two-thirds
                    // of the way along each side.
                    path.AddBezier(r.X, r.Bottom, r.X, r.Bottom + (r.Y - r.Bottom) * 2 / 3, r.Right + (r.X - r.Right) * 2 / 3, r.Y, r.Right, r.Y);
                    g.DrawPath(pen, path);
                }
                return;
            default:
                using (var path = NK.Round(r, 2 * Px)) g.DrawPath(pen, path);
                break;
        }
        // Every named kind returns early, so only the default rounded box gets this middle stroke.
        g.DrawLine(pen, r.X + 3 * Px, r.Y + r.Height / 2, r.Right - 3 * Px, r.Y + r.Height / 2);
    }

    /// <summary>
    /// The width is measured on the uppercased text, as drawn, plus 6 px padding on each side.
    /// </summary>
    private float BadgeW(Graphics g, string t) => NK.W(g, t.ToUpperInvariant(), BadgeSt, Px) + 12 * Px;

    private float Badge(Graphics g, string t, bool ok, float x, float cy)
    {
        var text = t.ToUpperInvariant();
        var w = BadgeW(g, t);
        var r = new RectangleF(x, cy - 9 * Px, w, 18 * Px);
        Color fg, bg, line;
        // The positive style has no outline. The other style uses fixed colours and an outline
        // drawn only when line is set.
        if (ok) { fg = Green(Dark); bg = Color.FromArgb(41, Green(Dark)); line = Color.Empty; }
        else { fg = Color.FromArgb(154, 91, 0); bg = Color.FromArgb(255, 243, 220); line = Color.FromArgb(240, 199, 122); }
        using (var path = NK.Round(r, 5 * Px))
        {
            using (var br = new SolidBrush(bg)) g.FillPath(br, path);
            if (line != Color.Empty) { using var pen = new Pen(line, 1); g.DrawPath(pen, path); }
        }
        NK.T(g, text, BadgeSt, Px, x + 6 * Px, r.Y + (r.Height - NK.LineH(BadgeSt, Px)) / 2, 1e6f, fg);
        return w;
    }

    // -- the status bar --------------------------------------------------

    private (string text, bool ok) StatBadge()
    {
        // A stat object in V overrides the computed badge. Otherwise "all exact" appears only when
        // AllExact holds, and empty text means no badge is drawn.
        if (V["stat"] is JsonObject s) return (NK.S(s["text"]), NK.B(s["ok"]));
        return AllExact() ? ("all exact", true) : ("", false);
    }

    private float StatusW(Graphics g)
    {
        var st = St("stat");
        var hint = St("hint");
        var text = StatusText();
        var badge = StatBadge();
        // This repeats DrawStatus's status width and hint width plus 4 px. A change to either
        // layout must be made in both places.
        return st.PadX * 2 * Px + NK.W(g, text, st, Px) + (badge.text.Length > 0 ? BadgeW(g, badge.text) + 6 * Px : 0f)
            + hint.PadX * 2 * Px + NK.W(g, HintText(), hint, Px) + 4 * Px;
    }

    private string StatusText()
    {
        var n = Parts.Count;
        // Weights under 10 kg are passed to Kg with 2 decimals and larger ones with 1. The noun is
        // singular only for exactly one part.
        return $"{n} part{(n == 1 ? "" : "s")} · {Kg(NK.N(V["kg"]), NK.N(V["kg"]) < 10 ? 2 : 1)} kg ·";
    }

    private string HintText() => Sel.Count != 0
        ? "Change the part in the panel on the right · Delete removes · Ctrl+D copies"
        : "Click a part to change it · drag to turn the view · scroll to zoom";

    private bool AllExact()
    {
        var shown = Parts.OfType<JsonObject>().Where(p => !NK.B(p["hidden"]) && !NK.B(p["tool"])).ToList();
        // This is false when no visible non-tool parts exist, so an empty design shows no "all
        // exact" badge.
        return shown.Count > 0 && shown.All(p => NK.B(p["exact"]));
    }

    private void DrawStatus(D3Over o, Graphics g)
    {
        var st = St("stat");
        var hint = St("hint");
        float x = 0, h = o.Height;
        var text = StatusText();
        var badge = StatBadge();
        var statW = st.PadX * 2 * Px + NK.W(g, text, st, Px) + (badge.text.Length > 0 ? BadgeW(g, badge.text) + 6 * Px : 0f);
        NK.Box(g, new RectangleF(x, 0, statW, h - 1), st, Px);
        NK.T(g, text, st, Px, x + st.PadX * Px, (h - NK.LineH(st, Px)) / 2);
        if (badge.text.Length > 0)
            Badge(g, badge.text, badge.ok, x + st.PadX * Px + NK.W(g, text, st, Px) + 6 * Px, h / 2);
        x += statW;
        var hintW = hint.PadX * 2 * Px + NK.W(g, HintText(), hint, Px);
        // The hint box is cut to the width left in the bar, and its text is limited to that box
        // minus padding.
        var hintR = new RectangleF(x, 0, Math.Min(hintW, o.Width - x - 1), h - 1);
        NK.Box(g, hintR, hint, Px);
        NK.T(g, HintText(), hint, Px, x + hint.PadX * Px, (h - NK.LineH(hint, Px)) / 2, hintR.Width - 2 * hint.PadX * Px);
    }

    private float NavW()
    {
        var ns = St("nav");
        var nb = St("navBtn");
        var bw = (nb.W > 0 ? nb.W : 36) * Px;
        return 2 * ns.PadX * Px + 4 * bw + 40 * Px + 72 * Px + 72 * Px + 72 * Px + 28 * Px + 36 * Px + 90 * Px;
    }

    // -- the properties panel's change key -------------------------------

    private string PanelKey()
    {
        // On the mass tab the key holds all of V, so any change to the design alters it.
        if (Tab == "mass") return "mass|" + propsScroll + "|" + V.ToJsonString();
        if (Picked is not { } p) return "none";
        var id = NK.S(p["id"]);
        var part = (JsonObject)p.DeepClone();
        // Quantity, count and weight are dropped from the part, and qty, pos and name from the
        // body, so changes in those fields leave the key unchanged.
        foreach (var k in new[] { "qty", "n", "kg" }) part.Remove(k);
        var body = (JsonObject)Body(id).DeepClone();
        body.Remove("qty");
        body.Remove("pos");
        body.Remove("name");
        // The key joins scroll, selection size, the trimmed part and body, this part's sm and
        // place panel state, and the pending fold, move, gap and turn values. Any change among
        // them gives a different string.
        return $"design|{propsScroll}|{Sel.Count}|{part.ToJsonString()}|{body.ToJsonString()}|{Panel(id)["sm"]?.ToJsonString()}|{Panel(id)["place"]?.ToJsonString()}|{foldDrag}|{string.Join(",", moveBy)}|{putGap}|{turnDeg}";
    }
}
