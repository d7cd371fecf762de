/*
 * Draws the design editor's chrome (top bar, tab strip, tool ribbon, splitter grips) with GDI+ and
 * lays out the child controls over the 3D view. Each helper paints at a running x position and
 * registers clickable rectangles through Hit, in screen coordinates. Layer wraps a drawing
 * callback so that its pixels, hit areas and shown fields are captured once and replayed from a
 * cached bitmap until the cache key changes. The cached bitmaps stay alive across paints and are
 * released in Dispose.
 */
using System.Drawing.Drawing2D;

namespace DesktopWin;

public sealed partial class D3ScreenWin : NKScreen
{
    /// Draws `draw` (in SCREEN coordinates) into a cached layer of its own, and reuses the cached
    /// image while the area is unchanged.
    private void Layer(Graphics g, string name, RectangleF r, string key, Action<Graphics> draw)
    {
        var rect = Rectangle.Ceiling(r);
        if (rect.Width <= 0 || rect.Height <= 0) return;
        // The key also folds in the pixel rectangle, dark mode, scale and the current theme, so a
        // resize, theme switch or DPI change forces a fresh render. For example, moving the area
        // by one pixel changes `{rect}` and misses the cache.
        key = $"{key}|{rect}|{Dark}|{Px}|{DTTheme.Cur(Dark).GetHashCode()}";

        // On a miss L is the default tuple, so L.img is null and the dispose below does nothing.
        if (!layers.TryGetValue(name, out var L) || L.key != key)
        {
            L.img?.Dispose();
            var img = new Bitmap(rect.Width, rect.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            img.SetResolution(g.DpiX, g.DpiY);
            // Marks how many hits and which fields existed before drawing, so exactly those added
            // by `draw` can be stored with the layer and replayed later.
            int hi0 = Hits.Count; var set0 = new HashSet<string>(shownFields);
            using (var lg = Graphics.FromImage(img))
            {
                NK.Smooth(lg);
                lg.TextRenderingHint = g.TextRenderingHint;
                // Shifts the origin so `draw` works in screen coordinates while writing into a
                // bitmap that starts at (0,0); the stored hits then match the screen.
                lg.TranslateTransform(-rect.X, -rect.Y);
                // The opaque fill matters because the blit below uses SourceCopy, which would
                // otherwise copy transparent pixels straight onto the screen.
                using (var bg = new SolidBrush(PageBg)) lg.FillRectangle(bg, rect);   // opaque under everything
                draw(lg);
            }
            L = (key, img, Hits.Skip(hi0).ToList(), shownFields.Where(f => !set0.Contains(f)).ToList());
            layers[name] = L;
            LayersDrawn++;
        }
        else
        {
            // On a cache hit nothing is drawn, so the stored hit areas and fields must be
            // re-registered or the cached controls would stop responding.
            Hits.AddRange(L.hits);                 // still clickable, same coordinates
            foreach (var f in L.fields) shownFields.Add(f);
        }
        var clip = g.ClipBounds;
        // Hits are registered even when the layer lies outside the clip; only the pixel copy is
        // skipped.
        if (clip.IntersectsWith(rect))
        {
            var mode = g.CompositingMode;
            var interp = g.InterpolationMode; var pix2 = g.PixelOffsetMode;
            // SourceCopy, nearest-neighbour sampling and a half-pixel offset together give an
            // exact one-to-one pixel copy with no blending or smoothing.
            g.CompositingMode = CompositingMode.SourceCopy;          // straight blit, no blending
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(L.img, new Rectangle(rect.X, rect.Y, L.img.Width, L.img.Height),
                0, 0, L.img.Width, L.img.Height, GraphicsUnit.Pixel);
            // Restores the caller's modes so later drawing on `g` is unaffected.
            g.CompositingMode = mode; g.InterpolationMode = interp; g.PixelOffsetMode = pix2;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The cached bitmaps belong to this screen and are freed only here or when a layer is
        // rebuilt.
        if (disposing) { foreach (var L in layers.Values) L.img?.Dispose(); layers.Clear(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Positions N3 over viewR, then places nav and status using coordinates local to that
    /// rectangle (no r.X or r.Y offset). Each Bounds is assigned only when it differs, so repeated
    /// paints don't trigger extra layout.
    /// </summary>
    private void PlaceKids(Graphics g)
    {
        var r = Rectangle.Round(viewR);
        if (N3.Bounds != r) N3.Bounds = r;
        int sw = (int)Math.Ceiling(StatusW(g)), sh = (int)Math.Ceiling(28 * Px);
        int nw = (int)Math.Ceiling(NavW()), nh = (int)Math.Ceiling(H("nav", 46));
        // Nav is centred horizontally and sits 14*Px above the bottom; with r.Width 1000 and nw
        // 300 its left edge is 350.
        var no = new Rectangle((r.Width - nw) / 2, r.Height - nh - (int)(14 * Px), nw, nh);
        if (nav.Bounds != no) nav.Bounds = no;
        // Status sits 6*Px above nav, and its width is capped so it stays inside the view's 14*Px
        // margins, but never drops below 10.
        var s = new Rectangle((int)(14 * Px), no.Y - sh - (int)(6 * Px), Math.Min(sw, Math.Max(10, r.Width - (int)(28 * Px))), sh);
        if (status.Bounds != s) status.Bounds = s;
    }

    /// A column of six grip dots in the middle of a splitter.
    private void Splitter(Graphics g, RectangleF r)
    {
        using (var b = new SolidBrush(Color.FromArgb(128, St("eye").FgC)))
        {
            // Starts 15*Px above centre; six dots 5.5*Px apart, each 2.5*Px tall, end 15*Px below
            // centre, so the column is centred.
            float y = r.Y + r.Height / 2 - 15 * Px;
            for (int i = 0; i < 6; i++)
                g.FillEllipse(b, r.X + r.Width / 2 - 1.25f * Px, y + i * 5.5f * Px, 2.5f * Px, 2.5f * Px);
        }
    }

    /// A text button (with an optional icon) centred vertically in [y, y+h]. Returns its width.
    private float Btn(Graphics g, string t, DTStyle s, float x, float y, float h, Action go, float w = 0, Color? fg = null, string? icon = null, string? tip = null)
    {
        float bh = (s.H > 0 ? s.H : 34) * Px;
        float iw = icon != null ? 18 * Px + 8 * Px : 0;
        // A given w is in unscaled units and is multiplied by Px; otherwise the width comes from
        // the text, the icon slot and padding on both sides.
        if (w <= 0) w = NK.W(g, t, s, Px) + iw + s.PadX * 2 * Px; else w *= Px;
        var b = new RectangleF(x, y + (h - bh) / 2, w, bh);
        NK.Box(g, b, s, Px, null, null);
        // The icon and text are centred together as one block inside the box.
        float cw = NK.W(g, t, s, Px) + iw, cx = b.X + (w - cw) / 2;
        if (icon != null) DTSvg.Draw(g, Ico(icon), new RectangleF(cx, b.Y, 18 * Px, bh), fg ?? s.FgC, Px, 0);
        NK.T(g, t, s, Px, cx + iw, b.Y + (bh - NK.LineH(s, Px)) / 2, w, fg, false);
        if (go != null) Hit(b, go, tip, null);
        return w;
    }

    /// A square icon (or glyph) button. Returns its width.
    private float IconBtn(Graphics g, string? icon, string? text, float x, float y, float h, Action go, bool on = true, Color? tint = null, bool flat = false, string? tip = null)
    {
        var s = St("ib");
        float bw = (s.W > 0 ? s.W : 34) * Px, bh = (s.H > 0 ? s.H : 34) * Px;
        var b = new RectangleF(x, y + (h - bh) / 2, bw, bh);
        if (!flat) NK.Box(g, b, s, Px, null, null);
        var c = tint ?? s.FgC;
        // A disabled button is drawn at low alpha and gets no hit area below.
        if (!on) c = Color.FromArgb(90, c);
        if (icon != null) DTSvg.Draw(g, Ico(icon), b, c, Px, 0);
        else NK.T(g, text!, s, Px, b.X + (bw - NK.W(g, text!, s, Px)) / 2, b.Y + (bh - NK.LineH(s, Px)) / 2, bw, c, false);
        if (on && go != null) Hit(b, go, tip, null);
        return bw;
    }

    private void TopBar(Graphics g, RectangleF r)
    {
        var bar = St("bar");
        // Colours are parsed from theme strings, and any that fail to parse fall back to black.
        FillGrad(g, r, "bar", bar);
        if (bar.HasBorder)
            using (var p = new Pen(bar.BorderC, Math.Max(1, bar.Bw * Px))) g.DrawLine(p, r.X, r.Bottom - 0.5f, r.Right, r.Bottom - 0.5f);
        float x = r.X + Math.Max(bar.PadX, 14) * Px, y = r.Y, h = r.Height, gap = 10 * Px;

        // logo tile + wordmark
        var li = St("logoIco");
        float lw = (li.W > 0 ? li.W : 30) * Px;
        var lr = new RectangleF(x, y + (h - lw) / 2, lw, (li.H > 0 ? li.H : 30) * Px);
        using (var path = NK.Round(lr, (li.Radius > 0 ? li.Radius : 9) * Px))
        using (var bg = new SolidBrush(li.HasBg ? li.BgC : Green(Dark))) g.FillPath(bg, path);
        DTSvg.Draw(g, Ico("logo"), lr, li.FgC, Px, 0);
        x += lw + gap;
        var ns = St("name");
        var font = DTTheme.Font(700, 17, Px);
        float ty = y + (h - font.GetHeight(g)) / 2;
        using (var b = new SolidBrush(ns.FgC)) g.DrawString("Driven", font, b, x, ty, StringFormat.GenericTypographic);
        float dw = g.MeasureString("Driven", font, PointF.Empty, StringFormat.GenericTypographic).Width;
        using (var b = new SolidBrush(Green(Dark))) g.DrawString("3D", font, b, x + dw, ty, StringFormat.GenericTypographic);
        // The wordmark takes a fixed 78*Px slot rather than its measured width.
        x += 78 * Px + gap;

        // right edge: Done
        float right = r.Right - Math.Max(bar.PadX, 14) * Px;
        var ds = St("done");
        float dnw = ds.W > 0 ? ds.W : 80;
        // The Done button is placed first from the right edge so the name field can size itself
        // from the space left between x and it.
        right -= dnw * Px;
        Btn(g, "Done", ds, right, y, h, Finish, dnw, null, null, null);

        // the design's name
        float nw = Math.Min((ns.W > 0 ? ns.W : 252) * Px, Math.Max(60 * Px, right - x - 1080 * Px));
        var nr = new RectangleF(x, y + (h - H("name", 34)) / 2, nw, H("name", 34));
        Field(g, "@name", nr, ns, ProjectName, Rename, "");
        x += nw + gap;

        // Simple / Advanced pill
        var ms = St("mode");
        bool adv = NK.S(V["mode"]) == "adv";
        float mh = 34 * Px, mx = x;
        DTStyle on = St("modeOn"), off = St("modeOff");
        // The pill width is the sum of both segment widths plus a 3*Px inset on each side.
        float mw = Seg("Simple", adv ? off : on) + Seg("Advanced", adv ? on : off) + 6 * Px;
        var mr = new RectangleF(mx, y + (h - mh) / 2, mw, mh);
        using (var path = NK.Round(mr, mh / 2))
        using (var b = new SolidBrush(ms.HasBg ? ms.BgC : Color.FromArgb(30, 128, 128, 128))) g.FillPath(b, path);
        float sx = mx + 3 * Px;
        foreach (var (key, label) in new[] { ("simple", "Simple"), ("adv", "Advanced") })
        {
            // A segment is selected when its key matches the current mode; only the unselected one
            // is clickable.
            bool sel = adv == (key == "adv");
            var st = sel ? on : off;
            float sw = Seg(label, st);
            var sr = new RectangleF(sx, mr.Y + 3 * Px, sw, mh - 6 * Px);
            if (sel)
                using (var path = NK.Round(sr, sr.Height / 2))
                using (var b = new SolidBrush(st.BgC)) g.FillPath(b, path);
            NK.T(g, label, st, Px, sr.X + (sw - NK.W(g, label, st, Px)) / 2, sr.Y + (sr.Height - NK.LineH(st, Px)) / 2, 1e6f, null, false);
            if (!sel) Hit(sr, () => SetMode(key), null, null);
            sx += sw;
        }
        x = mr.Right + 9 * Px + gap;

        // Undo and redo are enabled only while the counts in V are above zero.
        x += IconBtn(g, null, Txt("undo", "↶"), x, y, h, Undo, NK.N(V["undo"]) > 0, null, false, "Undo (Ctrl+Z)") + gap;
        x += IconBtn(g, null, Txt("redo", "↷"), x, y, h, Redo, NK.N(V["redo"]) > 0, null, false, "Redo (Ctrl+Y)") + gap;
        var bs = St("btn");
        x += Btn(g, "Reference", bs, x, y, h, OpenReference, St("refB").W, null, "ref", null) + gap;
        x += Btn(g, "File ▾", bs, x, y, h, FileMenu, St("fileB").W, null, null, null) + gap;
        x += IconBtn(g, "chat", null, x, y, h, ToggleChat, true, null, true, null) + gap;
        x += IconBtn(g, Dark ? "theme.dark" : "theme.light", null, x, y, h, ToggleTheme, true, null, false, null) + gap;
        x += IconBtn(g, "focus", null, x, y, h, TogglePop, true, null, false, Popped ? "Back into the main window" : "Pop out: its own window (a second screen)") + gap;
        x += Btn(g, "Download ▾", bs, x, y, h, DownloadMenu, St("expB").W, null, null, null) + gap;

        // the one filled call to action
        var js = St("toJob"); var jon = St("modeOn");
        float jw = (js.W > 0 ? js.W : 145) * Px, jh = (bs.H > 0 ? bs.H : 34) * Px;
        var jr = new RectangleF(x, y + (h - jh) / 2, jw, jh);
        using (var path = NK.Round(jr, jh / 2))
        using (var b = new SolidBrush(jon.BgC)) g.FillPath(b, path);
        NK.T(g, "Add to the takeoff", bs, Px, jr.X + (jw - NK.W(g, "Add to the takeoff", bs, Px)) / 2, jr.Y + (jh - NK.LineH(bs, Px)) / 2, jw, jon.FgC, false);
        Hit(jr, AddToTakeoff, null, null);
        x += jw + gap;
        x += Btn(g, "Save to library", bs, x, y, h, SaveToLibrary, St("lib").W, null, null, null) + gap;
        x += Btn(g, "Help", St("help"), x, y, h, OpenHelp, St("help").W, null, null, null) + gap;
        x += IconBtn(g, "apps", null, x, y, h, OpenApps, true, Green(Dark), false, null) + gap;
        // The last button's width isn't added, since nothing follows it.
        IconBtn(g, null, Txt("dock", "–"), x, y, h, DockAway, true, null, false, null);

        // A local helper: a segment is its text width plus horizontal padding on both sides.
        float Seg(string t, DTStyle s) => NK.W(g, t, s, Px) + 2 * s.PadX * Px;
    }

    /// Fills `r` with the theme's gradient for `k`, or flat with the style's background.
    private void FillGrad(Graphics g, RectangleF r, string k, DTStyle s)
    {
        if (r.Height <= 0 || r.Width <= 0) return;
        if (T.Grad.TryGetValue(k, out var gr) && gr.Stops.Length >= 2)
        {
            // Builds a vertical gradient stretched half a pixel past each edge; the two black
            // colours are placeholders that InterpolationColors replaces.
            using (var lb = new LinearGradientBrush(new PointF(0, r.Y - 0.5f), new PointF(0, r.Bottom + 0.5f), Color.Black, Color.Black))
            {
                var blend = new ColorBlend(gr.Stops.Length)
                {
                    Colors = gr.Stops.Select(z => DTTheme.Parse(z.Item1) ?? Color.Black).ToArray(),
                    Positions = gr.Stops.Select(z => Math.Clamp(z.Item2, 0f, 1f)).ToArray()
                };
                // ColorBlend needs the first position at 0 and the last at 1, so the ends are
                // forced there even if the theme gives other values.
                blend.Positions[0] = 0;
                blend.Positions[^1] = 1;
                lb.InterpolationColors = blend;
                g.FillRectangle(lb, r);
            }
        }
        else
            using (var b = new SolidBrush(s.HasBg ? s.BgC : PageBg)) g.FillRectangle(b, r);
    }

    private void Tabs(Graphics g, RectangleF r)
    {
        using (var bg = new SolidBrush(Color.FromArgb(14, 17, 16))) g.FillRectangle(bg, r);
        DTStyle ts = St("tabs"), tb = St("tab");
        string name = NK.S(V["name"]);
        // The tab holds the design name, the ×, a 10*Px gap between them, padding and borders on
        // both sides.
        float w = NK.W(g, name, tb, Px) + NK.W(g, "×", tb, Px) + 10 * Px + 2 * tb.PadX * Px + 2 * tb.Bw * Px;
        float h = H("tab", 31);
        var t = new RectangleF(r.X + ts.PadX * Px, r.Y + 4 * Px, w, h);
        NK.Box(g, t, tb, Px, null, null);
        NK.T(g, name, tb, Px, t.X + tb.PadX * Px, t.Y + (h - NK.LineH(tb, Px)) / 2, 1e6f, null, false);
        NK.T(g, "×", tb, Px, t.Right - tb.PadX * Px, t.Y + (h - NK.LineH(tb, Px)) / 2, 1e6f, Color.FromArgb(178, tb.FgC), true);
        var plus = DTTheme.Font(400, 17, Px);
        using (var b = new SolidBrush(Color.FromArgb(89, 255, 255, 255)))
            g.DrawString("+", plus, b, t.Right + 8 * Px, t.Y + (h - plus.GetHeight(g)) / 2, StringFormat.GenericTypographic);
    }

    /// The tool ribbon: one group per theme section, advanced-only tools hidden in Simple mode.
    private void Ribbon(Graphics g, RectangleF r)
    {
        DTStyle rib = St("rib"), rt = St("rt"), rg = St("rg"), lab = St("label");
        bool adv = NK.S(V["mode"]) == "adv";
        using (var bg = new SolidBrush(rib.HasBg ? rib.BgC : PageBg)) g.FillRectangle(bg, r);
        if (rib.HasBorder)
            using (var p = new Pen(rib.BorderC, Math.Max(1, rib.Bw * Px))) g.DrawLine(p, r.X, r.Bottom - 0.5f, r.Right, r.Bottom - 0.5f);
        // Clipping to the ribbon keeps long groups from spilling out; the saved state is restored
        // at the end so later drawing is not clipped.
        var state = g.Save();
        g.SetClip(r);
        float x = r.X + rib.PadX * Px, y = r.Y + rib.PadY * Px;
        // The group-title style is built here from the label colour rather than read from the
        // theme.
        var grp = new DTStyle(10.5f, 600, 1f, true, lab.Fg, "", "", 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
        foreach (var (title, tools) in DTTheme.D3Ribbon)
        {
            // Item4 marks a tool as advanced-only; a group left with no tools is skipped entirely,
            // with no title or separator.
            var shown = tools.Where(z => adv || !z.Item4).ToArray();
            if (shown.Length == 0) continue;
            float x0 = x;
            x += rg.PadX * Px;
            foreach (var t in shown)
            {
                // Sizing each tool to its longest word keeps wrapping from splitting a word.
                float w = RibW(g, t.Item2, rt);
                var tr = new RectangleF(x, y + rt.PadY * Px, w, r.Bottom - y - rt.PadY * Px - 22 * Px);
                DTSvg.Draw(g, Ico("rib." + t.Item1), new RectangleF(x, tr.Y, w, 20 * Px), Green(Dark), Px, 0);
                float ly = tr.Y + 25 * Px;
                foreach (var line in NK.Wrap(g, t.Item2, rt, Px, w - 2 * Px, 2))
                {
                    NK.T(g, line, rt, Px, x + (w - NK.W(g, line, rt, Px)) / 2, ly, w, null, false);
                    // Lines are spaced at 92% of the line height to keep the two-line labels
                    // compact.
                    ly += NK.LineH(rt, Px) * 0.92f;
                }
                // The hit area spans from 4*Px above the icon to 4*Px below the last text line.
                Hit(new RectangleF(x, tr.Y - 4 * Px, w, ly - tr.Y + 8 * Px), () =>
                {
                    // Kinds in NativeKinds are added through Op("add"); any other tool is passed
                    // out through OnPage with its label.
                    if (NativeKinds.Contains(t.Item1)) { Op("add", new object[] { t.Item1 }); return; }
                    OnPage?.Invoke("tool", t.Item2);
                }, t.Item3, null);
                x += w + 2 * Px;
            }
            x += rg.PadX * Px - 2 * Px;
            float tw = NK.W(g, title, grp, Px);
            // The group title is centred under the span from x0 to the end of its tools, sitting
            // 4*Px above the ribbon's bottom.
            NK.T(g, title, grp, Px, x0 + (x - x0 - tw) / 2, r.Bottom - 4 * Px - NK.LineH(grp, Px), 1e6f, null, false);
            using (var p = new Pen(rib.HasBorder ? rib.BorderC : Color.FromArgb(40, 128, 128, 128), 1))
                g.DrawLine(p, x + 0.5f, r.Y + 10 * Px, x + 0.5f, r.Bottom - 10 * Px);
            x++;
        }
        g.Restore(state);
    }

    /// Width of a ribbon tool: wide enough for its longest word, never under the style's minimum.
    private float RibW(Graphics g, string l, DTStyle rt)
    {
        float widest = l.Split(' ').Select(z => NK.W(g, z, rt, Px)).DefaultIfEmpty(0f).Max();
        // For example, at Px=1 with PadX 4 and Bw 1, a widest word of 61.3 gives ceil 62 + 8 + 2 =
        // 72, which beats the 58 minimum.
        return Math.Max((rt.W > 0 ? rt.W : 58) * Px, (float)Math.Ceiling(widest) + 2 * rt.PadX * Px + 2 * rt.Bw * Px);
    }
}
