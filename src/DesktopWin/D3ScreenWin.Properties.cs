/*
 * Draws the properties side panel of the design screen and handles dragging a fold track. Props
 * paints a two-tab header, clips to the area below it, and draws either the job's mass list or the
 * selected part's editor. It records the content height in propsH and offsets everything by
 * propsScroll. Each layout helper returns the next y, so rows stack top to bottom. Click regions
 * go to Hit; their callbacks either edit the part's Body object and Push, or Send a command object
 * to the model. The mouse handlers share foldId, foldHit, foldTr, folding and foldDrag with the
 * drawing code, which sets them each frame.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using static DesktopWin.NK;

namespace DesktopWin;

public sealed partial class D3ScreenWin : NKScreen
{
    /// <summary>
    /// Maps a mouse x to a fraction of the fold track, clamped to 0..1 and rounded to twentieths.
    /// For example, with track X=100, Width=200 and mx=167 the fraction is 0.335; times 20 is 6.7,
    /// which rounds to 7, giving 0.35. Math.Max(1f, …) keeps a zero-width track from dividing by
    /// zero.
    /// </summary>
    double FoldAt(int mx) => Math.Round(Math.Clamp((mx - foldTr.X) / Math.Max(1f, foldTr.Width), 0f, 1f) * 20f) / 20d;
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A drag starts only with the left button, on a track drawn this frame, inside its hit
        // area, and only when the track's part is the first selected one.
        if (e.Button != MouseButtons.Left || foldId is null || !foldHit.Contains(e.Location) || Sel.FirstOrDefault() != foldId) return;
        // The value jumps to the click point at once, so a single click already moves the fold.
        folding = true; foldDrag = FoldAt(e.X); Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // During a drag the base handler is skipped, and the panel repaints only when the snapped
        // value changes, which is at most 21 distinct positions.
        if (folding)
        {
            var nv = FoldAt(e.X);
            if (nv != foldDrag) { foldDrag = nv; Invalidate(); }
            return;
        }
        base.OnMouseMove(e);
        // Outside a drag, the cursor becomes a hand whenever it is over the fold track.
        if (foldId is not null && foldHit.Contains(e.Location) && Cursor != Cursors.Hand) Cursor = Cursors.Hand;
    }

    // --- Panels -------------------------------------------------------------

    void Props(Graphics g, RectangleF r)
    {
        pg = g;
        var bg = St("props");
        if (bg.HasBg) using (var b = new SolidBrush(bg.BgC)) g.FillRectangle(b, r);
        // The Design / Mass tabs are a segmented pair on a card, an accent fill on the chosen half.
        var card = new RectangleF(r.X + 2 * Px, r.Y + 2 * Px, r.Width - 4 * Px, 32 * Px + 2 * St("mtabs").PadX * Px);
        Box(g, card, St("mtabs"), Px);
        // The inner width, without the card padding on both sides, is split equally; x walks from
        // the left padding to place each half.
        float half = (card.Width - 2 * St("mtabs").PadX * Px) / 2, x = card.X + St("mtabs").PadX * Px;
        foreach (var (key, text) in new[] { ("design", "Design"), ("mass", "Mass and towing") })
        {
            var on = Tab == key; var s = St(on ? "mtabOn" : "mtab");
            var b = new RectangleF(x, card.Y + St("mtabs").PadX * Px, half, 32 * Px);
            Box(g, b, s, Px);
            T(g, text, s, Px, b.X + (half - W(g, text, s, Px)) / 2, b.Y + (b.Height - LineH(s, Px)) / 2, half);
            // Switching tabs resets propsScroll so the new tab opens at its top.
            var k = key; Hit(b, () => { Tab = k; propsScroll = 0; Invalidate(); });
            x += half;
        }
        propsR = new(r.X, card.Bottom, r.Width, r.Bottom - card.Bottom);   // the scroll area is the rest
        var gs = g.Save(); g.SetClip(propsR);
        // Content starts shifted up by propsScroll; top keeps that shifted start, so propsH below
        // measures content height regardless of scroll.
        float x0 = r.X + 16 * Px, w = r.Width - 32 * Px; float y = propsR.Y + 12 * Px - propsScroll; float top = y;
        foldId = null;                                 // only a track drawn this frame stays live
        if (Tab == "mass") y = Mass(g, x0, y, w);
        else if (Picked is { } p) y = PartPanel(g, p, x0, y, w);
        else T(g, "Pick a part to change it, or add one from the ribbon.", St("label"), Px, x0, y, w);
        // Content height gets a 24 px bottom margin; restoring the saved state removes the clip
        // set above.
        propsH = y - top + 24 * Px; g.Restore(gs);
    }

    float Mass(Graphics g, float x, float y, float w)
    {
        var gray = St("label");
        var bold = new DTStyle(16, 700, 0, false, St("win").Fg, "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0);
        T(g, "Total " + Kg(N(V["kg"]), 1) + " kg", bold, Px, x, y, 1e6f);
        y += LineH(bold, Px) + 8 * Px;
        var body = new DTStyle(13, 600, 0, false, St("win").Fg, "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0);
        // Parts flagged tool are left out of the per-part list.
        foreach (var p in Parts.OfType<JsonObject>().Where(p => !B(p["tool"])))
        {
            // Each row reads count × mass each = row mass, from the part's n, each and kg fields.
            var right = $"{(int)N(p["n"])} × {Kg(N(p["each"]), 2)} = {Kg(N(p["kg"]), 2)} kg";
            var rw = W(g, right, gray, Px);
            // The name's width is capped so it stops 8 px short of the measured right-hand text.
            T(g, S(p["name"]), body, Px, x, y, w - rw - 8 * Px);
            // The quantity text is anchored at x + w, the panel's right edge; its width rw was
            // measured above to reserve room.
            T(g, right, gray, Px, x + w, y, w, null, true);
            // The row advances by the taller of the two styles plus 8 px.
            y += Math.Max(LineH(body, Px), LineH(gray, Px)) + 8 * Px;
        }
        return y;
    }

    /// <summary>
    /// The panel for one part: what it is, its section, its material, where it sits.
    /// </summary>
    float PartPanel(Graphics g, JsonObject p, float x, float y, float w)
    {
        // foldId is cleared before drawing, so the mouse handlers only see a track the drawing
        // sets again this frame.
        foldId = null;                                 // the drawing sets its track when it draws one; forget last frame's
        var L = St("label"); var I = St("select"); string id = S(p["id"]), kind = S(p["kind"]);
        // P is the part's Body object; the grounding toggle edits it directly and then calls Push.
        var P = Body(id);
        float ih = H("select", 34), gap = 10 * Px;
        // When the pbtn style has no background or height, a button style is built from the select
        // style so buttons still match the inputs.
        var pb = St("pbtn"); if (!pb.HasBg || pb.H == 0) pb = new(I.Size, 600, I.Track, false, I.Fg, I.Bg, I.Border, I.Bw, I.Radius, 11, 0, 32, 0, 0, 0, 0);

        var ki = St("ki");
        // The 26 px kind badge is centred vertically within one input height ih.
        var badge = new RectangleF(x, y + (ih - 26 * Px) / 2, 26 * Px, 26 * Px);
        using (var rr = Round(badge, 7 * Px)) using (var b = new SolidBrush(ki.HasBg ? ki.BgC : Color.Transparent)) g.FillPath(b, rr);
        KindIcon(g, kind, badge, St("eye").FgC);
        // The name input starts 34 px in, just right of the badge.
        y = Input("", "name", y, x + 34 * Px, w - 34 * Px) + gap;

        if (kind is "section" or "plate")
        {
            ActionButton("⌒  Roll…", x, y, () => Roll(id), null);
            y += 32 * Px + gap;
        }
        var shape = $"{S(p["kindName"])} · {S(p["size"])} · {Kg(N(p["each"]), 2)} kg";
        var f = new DTStyle(13, 500, 0, false, St("win").Fg, "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0);
        // The kind, size and mass summary wraps to at most two lines.
        foreach (var line in Wrap(g, shape, f, Px, w, 2))
        {
            T(g, line, f, Px, x, y, w);
            y += LineH(f, Px);
        }
        if (B(p["exact"]))
        {
            T(g, "EXACT", new DTStyle(10.5f, 700, 0, false, "", "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0), Px, x, y, 1e6f, Green(Dark));
            y += 16 * Px;
        }
        if (kind == "plate")
        {
            // Plates show the card value from the panel's sm object as a badge when it is present.
            var card = Panel(id)["sm"]?["card"];
            if (card is not null) { Badge(g, S(card), true, x, y + 10 * Px); y += 22 * Px; }
        }
        y += gap;
        foreach (var bad in A(p["issues"]).Select(S))
        {
            // Each issue wraps to at most three lines in orange, with 4 px between issues.
            foreach (var line in Wrap(g, bad, L, Px, w, 3)) { T(g, line, L, Px, x, y, w, Color.FromArgb(217, 128, 26)); y += LineH(L, Px); }
            y += 4 * Px;
        }

        string grp = S(p["grp"]);
        // The sub-assembly card appears only when the part's grp equals the id of an entry in
        // V["groups"].
        if (A(V["groups"]).OfType<JsonObject>().FirstOrDefault(G => S(G["id"]) == grp) is { } sub)
        {
            // top marks the card's start so the outline at the end can wrap everything drawn in
            // between.
            var top = y;
            y += 8 * Px;
            float ix = x + 8 * Px, iw = w - 16 * Px;
            y = Heading("Sub-assembly (" + (int)N(sub["n"]) + " parts, " + Kg(N(sub["kg"]), 1) + " kg)", y, ix);
            BoxText(g, S(sub["name"]), new(ix, y, iw, ih), false);
            y += ih + 6 * Px;
            y = Heading("Part of", y, ix); BoxText(g, "Nothing (a top assembly)", new(ix, y, iw, ih), true); y += ih + 6 * Px;
            float bx = ix;
            // The member ids are collected when the panel is drawn, so Pick all of it selects the
            // group as it was at that frame.
            var ids = Parts.OfType<JsonObject>().Where(q => S(q["grp"]) == grp).Select(q => S(q["id"])).ToList();
            bx += ActionButton("Pick all of it", bx, y, () =>
            {
                // The local selection and tab change first, then the model is told of the pick.
                Sel = ids; Tab = "design"; Send(new { k = "pick", v = ids });
            }) + 6 * Px;
            // Copy and Ungroup send the part's id, not the group id.
            bx += ActionButton("Copy it", bx, y, () => Send(new { k = "dupgrp", v = id })) + 6 * Px;
            ActionButton("Ungroup", bx, y, () => Send(new { k = "ungroup", v = id }));
            y += 32 * Px + 8 * Px;
            using (var rr = Round(new(x, top, w, y - top), 10 * Px)) using (var pen = new Pen(Color.FromArgb(89, Green(Dark)), 1)) g.DrawPath(pen, rr);
            y += gap;
        }

        bool gnd = B(p["ground"]);
        var gr = new RectangleF(x, y + 2 * Px, 16 * Px, 16 * Px);
        using (var rr = Round(gr, 3 * Px))
        {
            using (var fill = new SolidBrush(gnd ? Green(Dark) : (I.HasBg ? I.BgC : Color.Transparent)))
                g.FillPath(fill, rr);
            using (var pen = new Pen(I.HasBorder ? I.BorderC : Color.Gray, 1.5f * Px)) g.DrawPath(pen, rr);
        }
        var gL = new DTStyle(13, 600, 0, false, St("win").Fg, "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0);
        // The returned value is used as the offset that places the grey note after the word.
        float gx = T(g, "Grounded", gL, Px, gr.Right + 8 * Px, y);
        T(g, "(stays where it is)", new DTStyle(13, 400, 0, false, L.Fg, "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0), Px, gr.Right + 14 * Px + gx, y);
        // The whole 20 px row toggles grounding: it flips ground on the Body, pushes it and
        // repaints.
        Hit(new(x, y, w, 20 * Px), () => { P["ground"] = !gnd; Push(); Invalidate(); });
        y += 20 * Px + gap;

        float half = (w - 8 * Px) / 2;
        float my = Heading("Material", y);
        // A part with no material shows as mild.
        string mat = S(P["mat"]); if (mat.Length == 0) mat = "mild";
        // Each material is a two-item array, value then label.
        var mats = A(V["mats"]).Select(m => (S((m as JsonArray)?[0]), S((m as JsonArray)?[1]))).ToList();
        var fr = new RectangleF(x, my, half, ih);
        // If no entry matches, the tuple default has a null label, so Mild steel is shown.
        BoxText(g, (mats.FirstOrDefault(mt => mt.Item1 == mat).Item2) ?? "Mild steel", fr, true);
        Hit(fr, () => Picker("Material", mats.Select(mt => (L: mt.Item2, V: (object)mt.Item1)).ToList(), mat, v => Send(new { k = "mat", v }), fr));
        // The row ends at the lower of the material box and the grade input.
        y = System.Math.Max(my + ih, Input("Grade", "grade", y, x + half + 8 * Px, half, false, "", "e.g. 316, 4140, 6061")) + gap;

        // P2 is the panel data for the part; its kind-specific fields drive the controls below.
        var P2 = Panel(id); float half2 = (w - 8 * Px) / 2;
        switch (kind)
        {
            case "plate":
                y = System.Math.Max(Input("Quantity", "qty", y, x, half2, true), Input("Thickness", "t", y, x + half2 + 8 * Px, half2, true, "mm")) + gap;
                if (P2["rect"] is JsonObject rc)
                    y = System.Math.Max(RectInput("w", "Width", x), RectInput("l", "Length", x + half2 + 8 * Px)) + gap;
                var style = St("modeOn");
                var mr = new RectangleF(x, y, w, 38 * Px);
                using (var rr = Round(mr, 10 * Px)) using (var b = new SolidBrush(style.BgC)) g.FillPath(b, rr);
                T(g, "✎ Edit the shape", new DTStyle(15, 700, 0, false, style.Fg, "", "", 0, 0, 0, 0, 0, 0, 0, 0, 0), Px, x + 16 * Px, y + (38 * Px - 22.05f * Px) / 2);
                // The view is switched to flat before the part is sent as the entity to edit.
                Hit(mr, () => { Send(new { k = "view", v = "flat" }); Send(new { k = "entity", v = id }); });
                y += 38 * Px + gap;
                string hls = S(P2["holes"]);
                // The word is singular only when the count text is 1; for example 0 gives 0 holes.
                T(g, $"{hls} hole{(hls == "1" ? "" : "s")} · outline {S(P2["outline"])}", L, Px, x, y, w);
                y += LineH(L, Px) + gap;
                if (P2["sm"] is JsonObject sma)
                    y = SheetMetal(g, id, sma, x, y, w, ih, gap, pb);
                break;
            case "section":
                y = Input("Quantity", "qty", y, x, 145 * Px, true) + 6 * Px;
                // Families are [value, label] arrays; a one-item array uses its value as the label
                // too.
                var fams = A(P2["fams"]).OfType<JsonArray>().Select(a => (S(a[0]), S(a.Count > 1 ? a[1] : a[0]))).ToList();
                var sizes = A(P2["sizes"]).Select(S).ToList();
                var used = A(P2["used"]).Select(S).ToList();
                float faY = Heading("Type", y);
                var fb = new RectangleF(x, faY, w, ih);
                // If the panel's family is not in the list, the part's own famName is shown.
                BoxText(g, fams.FirstOrDefault(t => t.Item1 == S(P2["famName"])).Item2 ?? S(p["famName"]), fb, true);
                Hit(fb, () =>
                {
                    var fo = fams.Select(a => (L: a.Item2, V: (object)a.Item1)).ToList();
                    Picker("Type", fo, S(P2["famName"]), v => Send(new { k = "setf", v }), fb);
                });
                y = faY + ih + 6 * Px;
                float szY = Heading("Size", y);
                var sb = new RectangleF(x, szY, w, ih);
                BoxText(g, S(P2["label"]), sb, true);
                Hit(sb, () =>
                {
                    var so = sizes.Select(s => (L: s, V: (object)s)).ToList();
                    // Choosing a size sends setf with the current family in v and the size in v2;
                    // the job chips below send the same shape.
                    Picker("Size", so, S(P2["label"]), v => Send(new { k = "setf", v = S(P2["famName"]), v2 = v }), sb);
                });
                y = szY + ih + 6 * Px;
                if (used.Count > 0)
                    y = Chips(g, "On this job:", used, x, y, w, sec => Send(new { k = "setf", v = S(P2["famName"]), v2 = sec })) + 6 * Px;
                // A typed section goes through the sec field instead of the pickers.
                y = Input("Or type it", "sec", y, x, w, false, "", "100x100x4 SHS") + 6 * Px;
                y = Input("Length", "len", y, x, 145 * Px, true, "mm") + gap;
                break;
            case "fold":
                y = Input("Quantity", "qty", y, x, 145 * Px, true) + 6 * Px;
                y = System.Math.Max(Input("Thickness", "thk", y, x, half2, true, "mm"), Input("Length", "len", y, x + half2 + 8 * Px, half2, true, "mm")) + gap;
                break;
            case "revolve":
                y = Input("Quantity", "qty", y, x, 145 * Px, true) + 6 * Px;
                y = Input("Spin", "angle", y, x, w, true, "°") + gap;
                break;
            case "sweep":
                y = Input("Quantity", "qty", y, x, 145 * Px, true) + 6 * Px;
                y = System.Math.Max(Input("Outside Ø", "od", y, x, half2, true, "mm"), Input("Wall (0 = solid bar)", "wall", y, x + half2 + 8 * Px, half2, true, "mm")) + gap;
                break;
            default: y = Input("Quantity", "qty", y, x, 145 * Px, true) + gap; break;
        }
        // A place object gets the placing editor; without one, plain X, Y, Z inputs are shown.
        var place = P2["place"] as JsonObject;
        if (place is not null)
            y = Placing(g, id, place, x, y, w, ih, gap, pb);
        else
        {
            y = Heading("Where it sits (mm)", y);
            float pbw = (w - 16 * Px) / 3, ey = y;
            // Three equal columns share w minus two 8 px gaps and bind pos.0 to pos.2; ey keeps
            // the lowest bottom among them.
            for (int n = 0; n < 3; n++) ey = System.Math.Max(ey, Input(new[] { "X", "Y", "Z" }[n], "pos." + n, y, x + n * (pbw + 8 * Px), pbw, true));
            y = ey + gap;
        }

        float bx2 = x;
        // Copy sends no id, while Delete names the part and is drawn in red.
        bx2 += ActionButton("Copy", bx2, y, () => Send(new { k = "dup" })) + 8 * Px;
        ActionButton("Delete", bx2, y, () => Send(new { k = "del", v = id }), Color.FromArgb(220, 38, 38));
        y += 32 * Px + 6 * Px;
        // Without the overall text, y still ends 32 px plus one gap below the buttons, the same
        // spacing the text branch leaves before its line.
        if (P2["place"]?["overall"] is {} ovl && S(ovl).Length > 0) { T(g, S(ovl), L, Px, x, y, w); y += LineH(L, Px) + gap; } else y += gap - 6 * Px;
        return y;
    }
}
