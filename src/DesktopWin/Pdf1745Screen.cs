/*
 * Draws a PDF editing screen around a separate drawing control and sends what the user does to the
 * model M. Draw paints the surrounding rows and strips in points, using St theme styles and Px as
 * the pixel scale. PlacePage positions the NativePdfCanvas child in MainArea, along with one
 * Pdf1745Float child per bar laid over it and the find bar. Clicks registered through Hit go to
 * Act, which calls M.Act and then Changed, and Changed re-reads the model, lays the children out
 * again and repaints. Toolbar edits go out as JSON through Tb. Bars() rebuilds the toolbar list
 * from M.V on every call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace DesktopWin
{
    /// The PDF screen: the bars the user has arranged, the drawing in the
    /// middle, the sheet list on the left, the panel on the right and the page
    /// navigation at the bottom. What the user does goes to the model, and the
    /// screen redraws from what it answers.
    public sealed class Pdf1745Screen : NKScreen
    {
        /// <summary>
        /// Read by nearly every draw method (Dark, Chrome, V, Tool, Mode, Sheet, Off). It receives
        /// every action, either through M.Act or through its OnAct callback as a JSON string.
        /// </summary>
        public readonly Pdf1745Model M;
        /// The drawing. It's the surface, so its bounds are the middle of the
        /// window, and everything around it is ours.
        internal NativePdfCanvas Page { get; private set; }
        public bool Popped;
        /// <summary>
        /// Starts as an empty action, so it can be invoked without a null check.
        /// </summary>
        public Action OnPop = () => { };
        /// <summary>
        /// One child control per bar laid over the drawing, reused by index. PlacePage grows or
        /// trims this list to match the bars it places, and Overlays paints these controls into
        /// screenshots.
        /// </summary>
        private readonly List<Pdf1745Float> floats = new List<Pdf1745Float>();

        // the find bar, made the first time it is asked for
        private Panel findBar;
        /// <summary>
        /// Created together the first time PlaceFind sees the search open, and never created again;
        /// closing the search only hides the panel.
        /// </summary>
        private TextBox findQ;
        private Label findN;
        private Button findUp;
        private Button findDown;
        private Button findX;

        // how far the status row is scrolled, how far it can be, and where it is
        private float statScroll;
        private float statMax;
        /// <summary>
        /// The status row's rectangle in pixels from the last paint. OnMouseWheel tests the pointer
        /// against it, so before the first StatusBar call it is empty and the wheel falls through.
        /// </summary>
        private RectangleF statRect;

        /// <summary>
        /// Dark is copied from the model here and again in Changed, so the base screen's dark flag
        /// follows M.Dark only at those two points.
        /// </summary>
        public Pdf1745Screen(Pdf1745Model m) { M = m; Dark = m.Dark; }

        /// Raised when the screen can't paint this sheet; the host hands back to the web screen.
        public event Action<Exception> Failed;
        /// <summary>
        /// An exception thrown while base.OnPaint runs is caught and passed to Failed instead of
        /// reaching WinForms. With no handler attached, the exception is dropped and that frame
        /// stays unpainted.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try { base.OnPaint(e); }
            catch (Exception ex) { Failed?.Invoke(ex); }
        }

        /// The screen's own drawing, toolbars and drawing together, at w by h.
        internal Bitmap Shot(int w, int h)
        {
            // Resizing first raises OnResize, which places the page and floats again, so the
            // picture matches the layout at the requested size. The control keeps the new size
            // afterwards, and the caller owns the returned bitmap.
            if (Width != w || Height != h) Size = new Size(w, h);
            var b = new Bitmap(w, h);
            DrawToBitmap(b, new Rectangle(0, 0, w, h));
            return b;
        }

        /// <summary>
        /// The style is looked up on each call under "pdf." plus k in the theme for the current
        /// M.Dark, so switching themes needs no cache to be reset.
        /// </summary>
        private DTStyle St(string k) => PdfTheme1745.Cur(M.Dark).St("pdf." + k);
        /// <summary>
        /// Returns null when the theme has no measured rectangle under id. Callers use the null to
        /// fall back to their own flowing position or default width.
        /// </summary>
        private RectangleF? At(string id) =>
            PdfTheme1745.At(M.Dark).TryGetValue(id, out var a) ? a : (RectangleF?)null;

        /// <summary>
        /// A theme without a page background gets a fixed dark colour.
        /// </summary>
        protected override Color PageBg => St("page").HasBg ? St("page").BgC : Color.FromArgb(21, 25, 30);

        /// <summary>
        /// Swapping canvases removes and disposes the old one. Passing the current canvas again
        /// keeps it and places it again, and passing null removes the old canvas and leaves Page
        /// null, which makes PlacePage do nothing.
        /// </summary>
        internal void SetPage(NativePdfCanvas c)
        {
            if (Page != null && Page != c) { Controls.Remove(Page); Page.Dispose(); }
            Page = c;
            if (c != null)
            {
                // With docking off, the Bounds that PlacePage sets stay in effect.
                c.Dock = DockStyle.None;       // it paints itself, in the middle
                Controls.Add(c);
                PlacePage();
            }
            Invalidate();
        }

        /// <summary>
        /// Refreshes after a model change: it re-reads dark mode, recolours the canvas's desk, lays
        /// out the children again (canvas, floats, find bar) and repaints the chrome. Act calls it
        /// after every action, whether or not the layout changed.
        /// </summary>
        public void Changed()
        {
            Dark = M.Dark;
            if (Page != null) { Page.Desk = St("desk").BgC; Page.Invalidate(); }
            PlacePage();
            Invalidate();
        }
        /// <summary>
        /// Child placement depends on Width and Height, so every resize places the children again;
        /// the chrome itself is repainted through Draw.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); PlacePage(); }

        /// The row of bars along the top, when there are any.
        private float TopRowH => Bars().Any(b => b.Where == "top" && b.Tools.Count > 0)
            ? (St("tbTop").H > 0 ? St("tbTop").H : 44f) : 0f;

        /// The drawing's area: left, top, width and height, in points.
        private (float, float, float, float) MainArea()
        {
            // Width / Px converts the window's pixels to points; R and Z multiply back by Px when
            // drawing.
            float W = Width / Px, H = Height / Px;
            // Five rows are stacked above the drawing: top bar, menu bar, props bar, the optional
            // row of top toolbars and tabs. Draw paints them in the same order.
            float top = St("top").H + St("menubar").H + St("props").H + TopRowH + St("tabs").H;
            float left = St("rail").W + St("side").W;
            // The width never drops below 200 points. A 900 pt window with 60+250 on the left and
            // 50+300 on the right gives 240. An 800 pt window would give 140, which is raised to
            // 200, so the area then reaches under the right-hand strips.
            float w = Math.Max(200f, W - left - St("tools").W - St("panel").W);
            // Height has a floor of 50 points; the area ends where the status row starts.
            return (left, top, w, Math.Max(50f, H - top - St("stat").H));
        }

        /// <summary>
        /// Returns exactly MainArea. PlacePage positions the canvas and floats with it, and
        /// FloatMoved converts back with MainArea, so both use the same rectangle.
        /// </summary>
        public (float, float, float, float) PageArea() => MainArea();

        /// The find bar in the drawing's top right corner, while the model has
        /// it open.
        private void PlaceFind(float x, float y, float w)
        {
            // A snapshot used for this layout only; the arrow handlers read M.Find again when
            // clicked.
            var find = M.Find;
            // Unless the model's find node exists and its "open" entry passes NK.B, the bar is
            // just hidden and kept for the next time the search opens.
            if (!(find != null && NK.B(find["open"])))
            {
                if (findBar != null) findBar.Visible = false;
                return;
            }
            // The query text is copied from the model only here, at creation. Later typing stays
            // in the box and reaches the model only when Enter is pressed.
            if (findBar == null)
            {
                findBar = new Panel { Height = 40, Width = 400 };
                findQ = new TextBox { PlaceholderText = "Find text on every sheet", Width = 220, Location = new Point(8, 8) };
                findN = new Label { AutoSize = false, Width = 90, Height = 24, Location = new Point(234, 10),
                    TextAlign = ContentAlignment.MiddleLeft };
                findUp = new Button { Text = "▲", Width = 28, Height = 26, Location = new Point(326, 7), FlatStyle = FlatStyle.Flat };
                findDown = new Button { Text = "▼", Width = 28, Height = 26, Location = new Point(354, 7), FlatStyle = FlatStyle.Flat };
                findX = new Button { Text = "✕", Width = 28, Height = 26, Location = new Point(382, 7), FlatStyle = FlatStyle.Flat };
                // Widened from 400 so the close button, which ends at 382 + 28 = 410, fits inside
                // with a margin.
                findBar.Width = 418;
                var tips = new ToolTip();
                tips.SetToolTip(findUp, "The one before");
                tips.SetToolTip(findDown, "The next one");
                tips.SetToolTip(findX, "Close Search");
                // Enter sends the query as {"q": text}, and Escape sends {"close": true}. Both set
                // SuppressKeyPress, so the TextBox does not also handle the key.
                findQ.KeyDown += (_, e) =>
                {
                    if (e.KeyCode == Keys.Enter)
                    {
                        e.SuppressKeyPress = true;
                        M.OnAct?.Invoke("find", new JsonObject { ["q"] = findQ.Text }.ToJsonString());
                        return;
                    }
                    if (e.KeyCode == Keys.Escape)
                    {
                        e.SuppressKeyPress = true;
                        M.OnAct?.Invoke("find", new JsonObject { ["close"] = true }.ToJsonString());
                    }
                };
                // Each arrow asks for the match one before or one after M.Find's "at", read at
                // click time; at 3 sends go 2 or go 4. The range of that number is left to whoever
                // handles the action.
                findUp.Click += (_, _) =>
                    M.OnAct?.Invoke("find", new JsonObject { ["go"] = (int)NK.N(M.Find?["at"]) - 1 }.ToJsonString());
                findDown.Click += (_, _) =>
                    M.OnAct?.Invoke("find", new JsonObject { ["go"] = (int)NK.N(M.Find?["at"]) + 1 }.ToJsonString());
                findX.Click += (_, _) =>
                    M.OnAct?.Invoke("find", new JsonObject { ["close"] = true }.ToJsonString());
                findBar.Controls.AddRange(new Control[] { findQ, findN, findUp, findDown, findX });
                Controls.Add(findBar);
                findQ.Text = S(find["q"]);
            }
            // Colours are applied again on every call, so a theme switch recolours the existing
            // controls.
            var look = St("tbG");
            findBar.BackColor = look.HasBg ? look.BgC : St("desk").BgC;
            findN.ForeColor = St("tbTool").FgC;
            foreach (var b in new[] { findUp, findDown, findX })
            {
                b.ForeColor = St("tbTool").FgC;
                b.FlatAppearance.BorderSize = 0;
                // Up and down are disabled while "n" is not above zero; close stays enabled.
                b.Enabled = b == findX || NK.N(find["n"]) > 0;
            }
            findN.Text = S(find["label"]);
            // The bar's right edge sits 10 points in from the drawing's right edge and its top 10
            // points down. The points are converted to pixels before the bar's pixel width is
            // subtracted.
            findBar.Location = Point.Round(new PointF((x + w - 10) * Px - findBar.Width, (y + 10) * Px));
            findBar.Visible = true;
            // This brings the bar above the canvas. PlacePage brings each float forward after
            // calling this, so floats stack above the find bar where they overlap.
            findBar.BringToFront();
        }

        /// The floating bars painted onto a picture of the screen, each
        /// clipped to its own shape.
        internal void Overlays(Bitmap b)
        {
            // Each visible float is rendered to its own bitmap and copied at its Left and Top.
            // Floats with zero size are skipped because a zero-sized Bitmap cannot be created.
            foreach (var f in floats)
            {
                if (!f.Visible || f.Width <= 0 || f.Height <= 0) continue;
                using var shot = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(shot, new Rectangle(0, 0, f.Width, f.Height));
                // Each float gets its own Graphics, so each float's clip starts fresh.
                using var g = Graphics.FromImage(b);
                // The Region is in the float's own coordinates. Translating it by Left and Top
                // turns it into the screenshot's coordinates, so only the bar's shape is copied.
                if (f.Region != null)
                {
                    using var clip = f.Region.Clone();
                    clip.Translate(f.Left, f.Top);
                    g.SetClip(clip, CombineMode.Replace);
                }
                g.DrawImageUnscaled(shot, f.Left, f.Top);
            }
        }

        /// The drawing in the middle, and the bars laid over it: floating where
        /// the user left them, along its bottom, and down its left and right.
        private void PlacePage()
        {
            // With no canvas, nothing is placed: no floats and no find bar.
            if (Page == null) return;
            var (x0, y0, W, H) = PageArea();
            var bounds = Rectangle.Round(new RectangleF(x0 * Px, y0 * Px, W * Px, H * Px));
            // Bounds is assigned only when it changes, so calls that leave the layout as it was do
            // not resize the canvas.
            if (Page.Bounds != bounds) Page.Bounds = bounds;

            // Bars with no tools are left out of every placement below and get no float.
            var bars = Bars().Where(b => b.Tools.Count > 0).ToList();
            var place = new List<(Bar1745 B, bool Across, RectangleF At)>();
            foreach (var b in bars.Where(b => b.Where == "float"))
            {
                // A float with no saved spot starts 4% across and 6% down the drawing. On a 1000
                // by 700 pt area, that is 40 and 42 pt from the corner.
                var at = b.At ?? new[] { 0.04f, 0.06f };
                // Wrap is the room from the bar's left edge to the drawing's right edge, at least
                // 80 pt. Grid turns it into a column count, so a bar placed further right wraps
                // into more rows.
                b.Wrap = Math.Max(80f, W - at[0] * W);
                var (bw, bh) = BarExtent(b, true, true);
                place.Add((b, true, new RectangleF(x0 + at[0] * W, y0 + at[1] * H, bw, bh)));
            }
            // A bar along the bottom may use half the drawing's width before it wraps.
            foreach (var b in bars.Where(b => b.Where == "bottom"))
                b.Wrap = Math.Max(80f, W / 2);

            var bottom = bars.Where(b => b.Where == "bottom").ToList();
            var ex = bottom.Select(b => BarExtent(b, true, true)).ToList();
            // Bottom bars sit side by side with 6 pt gaps and are centred as a group. Bars 200 and
            // 150 wide total 356, so on a 1000 pt drawing the first starts 322 pt in.
            float total = ex.Sum(e => e.Item1) + 6 * Math.Max(0, bottom.Count - 1);
            float x = x0 + (W - total) / 2;
            for (int i = 0; i < bottom.Count; i++)
            {
                // Each bottom bar's lower edge sits 10 pt above the drawing's bottom, whatever its
                // height.
                place.Add((bottom[i], true, new RectangleF(x, y0 + H - 10 - ex[i].Item2, ex[i].Item1, ex[i].Item2)));
                x += ex[i].Item1 + 6;
            }

            // West and east bars are measured with across set to false, so they grow downward.
            // They stack with 6 pt gaps, are centred vertically as a group and sit 10 pt in from
            // their side.
            foreach (var side in new[] { "west", "east" })
            {
                var bs = bars.Where(b => b.Where == side).ToList();
                var se = bs.Select(b => BarExtent(b, false, true)).ToList();
                float sh = se.Sum(e => e.Item2) + 6 * Math.Max(0, bs.Count - 1);
                float y = y0 + (H - sh) / 2;
                for (int i = 0; i < bs.Count; i++)
                {
                    float bx = side == "west" ? x0 + 10 : x0 + W - 10 - se[i].Item1;
                    place.Add((bs[i], false, new RectangleF(bx, y, se[i].Item1, se[i].Item2)));
                    y += se[i].Item2 + 6;
                }
            }

            // The find bar is placed after the canvas bounds are set and before the floats are
            // brought forward.
            PlaceFind(x0, y0, W);

            // Surplus floats are removed from the end and disposed, and missing ones are created.
            // Floats are then matched to places by index, so after a layout change a float can
            // carry a different bar.
            while (floats.Count > place.Count)
            {
                var f = floats[floats.Count - 1];
                floats.RemoveAt(floats.Count - 1);
                Controls.Remove(f);
                f.Dispose();
            }
            while (floats.Count < place.Count)
            {
                var f = new Pdf1745Float(this);
                floats.Add(f);
                Controls.Add(f);
            }
            for (int i = 0; i < place.Count; i++)
            {
                var f = floats[i];
                var (b, across, r) = place[i];
                f.B = b;
                f.Across = across;
                // Each float gets the current scale and dark flag so it can paint itself.
                f.Px = Px;
                f.Dark = M.Dark;
                // The placement in points becomes pixel bounds.
                f.Bounds = Rectangle.Round(new RectangleF(r.X * Px, r.Y * Px, r.Width * Px, r.Height * Px));
                f.BringToFront();
                f.Invalidate();
            }
        }

        // ---------------- the grid ----------------

        /// The bars as the model has them: each group with its tools, where it
        /// lives and whether the user moved it.
        internal List<Bar1745> Bars()
        {
            // Maps each tool key to its definition across all groups. A key defined in two groups
            // keeps the later definition.
            var defs = new Dictionary<string, JsonNode>();
            foreach (var g in NK.A(M.V?["groups"]))
                foreach (var t in NK.A(g?["tools"])) defs[S(t?["k"])] = t;
            var bs = new List<Bar1745>();

            // Every call builds new Bar1745 objects from M.V. Wrap set by PlacePage lives only on
            // that call's objects, so bars fetched fresh elsewhere have Wrap 0.
            var saved = NK.A(M.V?["bars"]);
            if (saved.Count == 0)   // no saved bars: one per group
            {
                // Each default bar falls back to "left" when "where" is missing or empty, has no
                // position, lists its tools in group order, and has All list every tool as not
                // hidden.
                foreach (var g in NK.A(M.V?["groups"]))
                    bs.Add(new Bar1745(S(g?["g"]), S(g?["label"]),
                        S(g?["where"]) is { Length: > 0 } w ? w : "left", null,
                        NK.A(g?["tools"]).ToList())
                    { All = NK.A(g?["tools"]).Select(t => (S(t?["k"]), S(t?["label"]), false)).ToList() });
                return bs;
            }
            foreach (var b in saved)
            {
                // A saved bar shows its tools in the saved order, without hidden ones and without
                // keys that no group defines.
                var all = NK.A(b?["tools"]).Where(t => !NK.B(t?["hidden"]))
                    .Select(t => defs.TryGetValue(S(t?["k"]), out var d) ? d : null)
                    .Where(d => d != null).ToList();
                // A position is kept only when "at" is an array of exactly two entries. Anything
                // else leaves it null, and PlacePage then uses its default corner.
                var at = (b?["at"] as JsonArray)?.Count == 2
                    ? new[] { (float)NK.N(b["at"][0]), (float)NK.N(b["at"][1]) } : null;
                var bar = new Bar1745(S(b?["g"]), S(b?["label"]),
                    S(b?["where"]) is { Length: > 0 } w ? w : "left", at, all);
                // the user's full order, so the chooser can put a hidden one back
                foreach (var t in NK.A(b?["tools"]))
                {
                    var k = S(t?["k"]);
                    // The label falls back to the key itself when no group defines it, so the
                    // chooser still lists unknown keys.
                    bar.All.Add((k, defs.TryGetValue(k, out var d) ? S(d?["label"]) : k,
                        NK.B(t?["hidden"])));
                }
                bs.Add(bar);
            }
            return bs;
        }

        /// <summary>
        /// All is the chooser's full ordered list, hidden tools included, while Tools holds only
        /// what is drawn. Wrap is the width in points that Grid may fill before wrapping; 0 means
        /// one row.
        /// </summary>
        internal sealed record Bar1745(string G, string Label, string Where, float[] At,
            List<JsonNode> Tools)
        {
            public List<(string K, string Label, bool Hidden)> All = new();
            public float Wrap;
        }

        /// <summary>
        /// Entries for moving a bar. GripMenu lists each one except where the bar already is, and
        /// the keys are the Where values that PlacePage, ToolBars and TopRow test.
        /// </summary>
        private static readonly (string K, string L)[] PLACES =
        {
            ("left", "Down the side"), ("top", "Along the top"),
            ("bottom", "Along the bottom of the drawing"),
            ("west", "Down the left of the drawing"),
            ("east", "Down the right of the drawing"), ("float", "Float it over the drawing")
        };

        /// <summary>
        /// Maps a top-bar chrome key to the id of its measured rectangle for At. Keys missing here
        /// keep the flowing x position.
        /// </summary>
        private static readonly Dictionary<string, string> TOPID = new()
        {
            ["file"] = "bmFileB", ["chat"] = "ch93M-bm", ["name"] = "bmName", ["modes"] = "modes",
            ["undo"] = "bmUndo", ["redo"] = "bmRedo", ["find"] = "bmFindB", ["live"] = "bmLiveB",
            ["marks"] = "bmList", ["export"] = "bmExp", ["add"] = "bmAdd", ["theme"] = "svTh",
            ["apps"] = "apps", ["min"] = "min", ["quote"] = "crq12Float", ["done"] = "bmDone"
        };

        /// The bar's styles for one look: the bar, a tool, the tool that is on,
        /// and whether the tools sit in a grid.
        private (DTStyle bs, DTStyle it, DTStyle on, bool grid) Looks(int kind) => kind switch
        {
            1 => (St("tbG"), St("tbTool"), St("tbToolOn"), true),
            2 => (St("tbTopG"), St("tbTopTool"), St("tbToolOn"), true),
            _ => (St("tg"), St("tool"), St("toolOn"), false)
        };

        /// The width and height a bar takes; `over` gives it the look of the
        /// bars laid over the drawing.
        internal ValueTuple<float, float> BarExtent(Bar1745 b, bool across, bool over = false)
            => BarExtentK(b, across, over ? 1 : 0);

        /// The width and height a bar takes in one look.
        internal ValueTuple<float, float> BarExtentK(Bar1745 b, bool across, int kind)
        {
            // kind 1 over the drawing, 2 along the top, 0 down the side
            var (bs, it, on, grid) = Looks(kind);
            // Grid looks (kinds 1 and 2) lay tools s wide and sz high, with a 14 pt grip strip
            // before them and grip (padding plus border) around everything.
            if (grid)
            {
                float s = it.W > 0 ? it.W : 32f, sz = it.H > 0 ? it.H : 32f;
                float gap = bs.Gap, n = b.Tools.Count, grip = bs.PadX + bs.Bw;
                if (across)
                {
                    // Across with s 32, gap 4, grip 6 and a 3 by 2 grid: width 12 + 14 + 4 + 96 +
                    // 8 = 134 and height 12 + 64 + 4 = 80.
                    var (cols, rows) = Grid(b, s, gap, grip);
                    return (2 * grip + 14f + gap + cols * s + (cols - 1) * gap,
                            2 * grip + rows * sz + (rows - 1) * gap);
                }
                // Going down, there is one column: the grip sits on top and each tool adds sz plus
                // gap.
                return (2 * grip + s, 2 * grip + 14 + n * (sz + gap));
            }
            // The plain look has a fixed bar width wT, a header strip hG tall, and one slot per
            // tool of its height plus 2.
            var gh = St("tgh");
            float w0 = it.W > 0 ? it.W : 42f, h0 = it.H > 0 ? it.H : 36f;
            float wT = bs.W > 0 ? bs.W : 50f, hG = gh.H > 0 ? gh.H : 18f;
            if (!across)
                return (wT, bs.PadY * 2 + hG + 2 + b.Tools.Count * (h0 + 2));
            // Across, the tool widths run along the bar. The height is the tool height plus
            // padding of at least 4 on each side.
            return (bs.PadY * 2 + hG + 2 + b.Tools.Count * (w0 + 2), h0 + 2 * Math.Max(4, bs.PadY));
        }

        /// <summary>
        /// Columns that fit in Wrap. With Wrap 200, pad 6, gap 4 and tw 32: floor((200 − 12 − 14) /
        /// 36) = 4 columns, so 10 tools give 3 rows. With Wrap 0, all tools go on one row.
        /// </summary>
        private static (int cols, int rows) Grid(Bar1745 b, float tw, float gap, float pad)
        {
            // n is at least 1, so a bar with no tools still gets one column and the row division
            // is safe.
            int n = Math.Max(1, b.Tools.Count);
            int cols = b.Wrap > 0
                ? Math.Max(1, (int)Math.Floor((b.Wrap - 2 * pad - 14 - gap + gap) / (tw + gap)))
                : n;
            // Never more columns than tools, so a short bar is only as wide as its tools.
            cols = Math.Min(cols, n);
            return (cols, (n + cols - 1) / cols);
        }

        /// <summary>
        /// Paints one bar at (x, y) in points, scaled by px. Each clickable rectangle goes through
        /// the hit callback the caller passes in; this screen's own callers forward it to Hit.
        /// </summary>
        internal void DrawBar(Graphics g, float px, Action<RectangleF, Action, string> hit,
            Bar1745 b, float x, float y, bool across, int kind = 0)
        {
            var (bs, it, on, grid) = Looks(kind);
            // The outer size comes from BarExtentK with the same kind, so the box drawn matches
            // the space the layout reserved.
            var (ow, oh) = BarExtentK(b, across, kind);
            NK.Box(g, Z(x, y, ow, oh), bs, px);

            float w, h, gap, grip;
            RectangleF gr;
            float tx, ty;

            if (grid)
            {
                w = it.W > 0 ? it.W : 32f;
                h = it.H > 0 ? it.H : 32f;
                float pad = bs.PadX + bs.Bw;
                gap = bs.Gap;
                grip = 14f;
                // The grip is a 14 pt strip before the tools: to their left when the bar runs
                // across, above them when it runs down.
                gr = across
                    ? Z(x + pad, y + pad, 14f, h)
                    : Z(x + pad, y + pad, w, 14f);
                // The grid reads across the top bar and down the side bars.
                tx = across ? x + pad + 14f + gap : x + pad;
                ty = across ? y + pad : y + pad + 14f + gap;
            }
            else
            {
                var gh = St("tgh");
                w = it.W > 0 ? it.W : 42f; h = it.H > 0 ? it.H : 36f;
                grip = gh.H > 0 ? gh.H : 18f; gap = 2f;
                // In the plain look, the grip strip covers the bar's full height across or its
                // full width down.
                gr = across ? Z(x, y, bs.PadY + grip + 2, oh) : Z(x, y, ow, bs.PadY + grip + 2);
                tx = across ? x + bs.PadY + grip + 2 : x + (ow - w) / 2;
                ty = across ? y + (oh - h) / 2 : y + bs.PadY + grip + 2;
            }
            // Clicking the grip opens GripMenu; a floating bar's tip also mentions dragging.
            hit(gr, () => GripMenu(b), b.Label + (b.Where == "float" ? ": drag to move (click for more)" : ": where it goes, its tools"));
            // The grip's centre in points, taken from the pixel rectangle gr.
            float cx = gr.X / px + gr.Width / px / 2, cy = gr.Y / px + gr.Height / px / 2;
            // Six 2 pt dots 5 apart: across, two columns by three rows; down, three columns by two
            // rows.
            using (var brp = new SolidBrush(grid ? Color.FromArgb(180, it.FgC) : St("tghI").FgC))
                for (int i = 0; i < 6; i++)
                    g.FillEllipse(brp, (cx + (across ? (i % 2) * 5 - 3.5f : (i / 2) * 5 - 6)) * px,
                        (cy + (across ? (i / 2) * 5 - 6 : (i % 2) * 5 - 3.5f)) * px, 2 * px, 2 * px);

            // Only a grid that runs across wraps. It uses the same Grid arguments as BarExtentK,
            // so tools land inside the measured box. Otherwise perRow is int.MaxValue and nothing
            // wraps.
            int perRow = grid && across ? Grid(b, w, gap, bs.PadX + bs.Bw).cols : int.MaxValue;
            int col = 0;
            float startX = tx;
            foreach (var t in b.Tools)
            {
                // Before every perRow-th tool after the first, the position returns to the row
                // start and drops one tool height plus the gap.
                if (col > 0 && col % perRow == 0)
                {
                    tx = startX;
                    ty += h + gap;
                }
                col++;
                var k = S(t?["k"]);
                // The shortcut in the tip comes from M.Keys when that entry is non-empty, else
                // from the tool's own "key".
                var key = M.Keys.TryGetValue(k, out var kk) && kk.Length > 0 ? kk : S(t?["key"]);
                // The tool equal to M.Tool is drawn in the "on" style.
                var st = M.Tool == k ? on : it;
                var r = Z(tx, ty, w, h);
                NK.Box(g, r, st, px);
                Pdf1745Icon.Draw(g, S(t?["path"]), r.X + r.Width / 2, r.Y + r.Height / 2, 20 * px, st.FgC);
                // The click goes through Act, which also switches the canvas to this tool.
                hit(r, () => Act("tool", k), S(t?["label"]) + (key.Length > 0 ? " (" + key + ")" : ""));
                if (across) tx += w + gap; else ty += h + gap;
            }

            // a rectangle in points, scaled by the px this bar is drawn at
            RectangleF Z(float zx, float zy, float zw, float zh) => new RectangleF(zx * px, zy * px, zw * px, zh * px);
        }

        // ---------------- doing things ----------------

        internal void Tb(JsonObject o) => M.OnAct?.Invoke("tb", o.ToJsonString());

        /// <summary>
        /// A new menu is built at the cursor for each click. It disposes itself after closing,
        /// deferred with BeginInvoke so the Closed event completes first.
        /// </summary>
        internal void GripMenu(Bar1745 b)
        {
            var cm = new ContextMenuStrip();
            foreach (var p in PLACES)
                if (p.K != b.Where)
                {
                    // Each entry sends {g, where} through Tb and leaves the move to the model.
                    var w = p.K;
                    cm.Items.Add(p.L, null, (_, _) => Tb(new JsonObject { ["g"] = b.G, ["where"] = w }));
                }
            cm.Items.Add(new ToolStripSeparator());

            // Which tools, and in what order.
            cm.Items.Add("Choose and order the tools…", null, (_, _) => Choose(b.G));
            // The reset carries no group, unlike every other Tb message here.
            cm.Items.Add("Put the toolbars back", null, (_, _) => Tb(new JsonObject { ["reset"] = true }));
            cm.Closed += (_, _) => BeginInvoke((Action)cm.Dispose);
            cm.Show(Cursor.Position);
        }

        /// The tools on one bar, ticked or not and put in any order — and the
        /// ticked ones are the only ones it shows.
        private void Choose(string g)
        {
            // The bar is fetched fresh; an unknown group id ends the dialog before it opens.
            var b = Bars().FirstOrDefault(x => x.G == g);
            if (b == null) return;
            // order, hidden and label are the dialog's working copies. Every edit changes them and
            // is sent at once through Tb; Done only closes.
            var order = b.All.Select(t => t.K).ToList();
            var hidden = new HashSet<string>(b.All.Where(t => t.Hidden).Select(t => t.K));
            // Keys in All must be distinct, because ToDictionary throws on a repeat.
            var label = b.All.ToDictionary(t => t.K, t => t.Label);

            using var f = new Form
            {
                Text = "Tools on the " + b.Label + " toolbar",
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(320, 380),
                ShowInTaskbar = false
            };
            var head = new Label { Text = "Tick the ones it shows. Use ▲ ▼ to change the order.",
                Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 8, 8, 0) };
            // CheckOnClick lets a single click toggle a tool.
            var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
            var bot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(6) };
            var done = new Button { Text = "Done", DialogResult = DialogResult.OK, AutoSize = true };
            var up = new Button { Text = "▲", Width = 36 };
            var dn = new Button { Text = "▼", Width = 36 };
            // The right-to-left flow puts Done at the far right, then ▼, then ▲.
            bot.Controls.AddRange(new Control[] { done, dn, up });
            f.Controls.Add(list); f.Controls.Add(head); f.Controls.Add(bot);
            f.AcceptButton = done;

            // While Fill rebuilds the list, filling stops ItemCheck from sending hide messages.
            bool filling = false;
            void Fill()
            {
                filling = true;
                // The selection index is kept across the rebuild and restored when it is still in
                // range.
                var keep = list.SelectedIndex;
                list.Items.Clear();
                foreach (var k in order)
                    list.Items.Add(label.TryGetValue(k, out var l) ? l : k, !hidden.Contains(k));
                if (keep >= 0 && keep < list.Items.Count) list.SelectedIndex = keep;
                filling = false;
            }
            void Move(int d)
            {
                // Swaps the selected item with its neighbour; with nothing selected, or at either
                // end, it does nothing. With order a, b, c and b selected, Move(1) gives a, c, b
                // and the selection follows b to index 2.
                int i = list.SelectedIndex, j = i + d;
                if (i < 0 || j < 0 || j >= order.Count) return;
                (order[i], order[j]) = (order[j], order[i]);
                Fill(); list.SelectedIndex = j;
                // The whole new order is sent, not just the swap.
                Tb(new JsonObject { ["g"] = g, ["order"] = new JsonArray(order.Select(x => (JsonNode)x).ToArray()) });
            }
            list.ItemCheck += (_, e) =>
            {
                if (filling) return;
                // ItemCheck fires before the state changes, so NewValue is the state the item is
                // about to take. The hide list is sent in the current order.
                var k = order[e.Index];
                if (e.NewValue == CheckState.Checked) hidden.Remove(k); else hidden.Add(k);
                // apply as it goes, and leave the dialog open
                Tb(new JsonObject { ["g"] = g, ["hide"] = new JsonArray(
                    order.Where(hidden.Contains).Select(x => (JsonNode)x).ToArray()) });
            };
            up.Click += (_, _) => Move(-1);
            dn.Click += (_, _) => Move(1);
            Fill();
            // The form is modal over the window that holds this screen, and the using declaration
            // disposes it when ShowDialog returns.
            f.ShowDialog(FindForm());
        }

        /// Where the user dropped a floating bar, as a share of the drawing's
        /// area.
        internal void FloatMoved(Bar1745 b, Rectangle at)
        {
            // Converts the float's pixel position back to fractions of the drawing area, rounded
            // to 4 places, which reverses the at mapping in PlacePage. With x0 at 300 pt, W at
            // 1000, Px at 1.5 and the float at 750 px: (500 − 300) / 1000 = 0.2.
            var (x0, y0, W, H) = MainArea();
            Tb(new JsonObject { ["g"] = b.G,
                ["at"] = new JsonArray((double)Math.Round((at.X / Px - x0) / W, 4),
                    (double)Math.Round((at.Y / Px - y0) / H, 4)) });
        }

        // ---------------- the tool bars ----------------

        /// The bars down the side, one under the other, centred in the strip.
        private void ToolBars(Graphics g, float x0, float y0, float w, float h)
        {
            // Only bars whose Where is "left" or empty are drawn here, in the plain look (kind 0).
            // Each is centred in the strip, 8 pt below the previous one, and clipped to the strip.
            var s = St("tools");
            BarBg(g, s, x0, y0, w, h, lineBottom: false, lineLeft: true, lineRight: false);
            float y = y0 + s.PadY;
            // g.Save lets the clip be undone after the loop without affecting later drawing.
            var save = g.Save(); g.SetClip(R(x0, y0, w, h));
            foreach (var b in Bars().Where(b => b.Where is "left" or ""))
            {
                var (bw, bh) = BarExtent(b, false);
                DrawBar(g, Px, (r, go, tip) => Hit(r, go, tip), b, x0 + (w - bw) / 2, y, false);
                y += bh + 8;
            }
            g.Restore(save);
        }

        /// The bars placed along the top, in their own row under the props bar,
        /// each centred in its height.
        private void TopRow(Graphics g, float W)
        {
            // h is zero when no top bar has tools, and MainArea and Tabs then leave no room for
            // the row.
            float h = TopRowH;
            if (h <= 0) return;
            var s = St("tbTop");
            float top = St("top").H + St("menubar").H + St("props").H;
            BarBg(g, s, 0, top, W, h, lineBottom: true, lineLeft: false, lineRight: false);
            var save = g.Save(); g.SetClip(R(0, top, W, h));
            float x = s.PadX;
            // kind 2, the top bar's own look
            foreach (var b in Bars().Where(b => b.Where == "top" && b.Tools.Count > 0))
            {
                // Kind 2 with bars fetched fresh, so Wrap is 0 and each bar's grid is a single
                // row.
                var (bw, bh) = BarExtentK(b, true, 2);
                DrawBar(g, Px, (r, go, tip) => Hit(r, go, tip), b, x, top + (h - bh) / 2, true, 2);
                // Bars are spaced by the style's Gap, but never less than 6 pt.
                x += bw + Math.Max(6, s.Gap);
            }
            g.Restore(save);
        }

        // ---------------- drawing helpers ----------------

        private RectangleF R(float x, float y, float w, float h) => new RectangleF(x * Px, y * Px, w * Px, h * Px);

        /// <summary>
        /// Rounds the edges rather than the size, so neighbouring boxes share pixel edges. With x
        /// 10.4 and width 20.4, left becomes 10, right becomes round(30.8) = 31 and width becomes
        /// 21.
        /// </summary>
        private static RectangleF Snap(RectangleF r)
        {
            float x = MathF.Round(r.X), y = MathF.Round(r.Y);
            return new RectangleF(x, y, MathF.Round(r.Right) - x, MathF.Round(r.Bottom) - y);
        }

        /// <summary>
        /// Measures in pixels at the current scale and returns points.
        /// </summary>
        private float TW(Graphics g, string t, DTStyle s) => NK.W(g, t, s, Px) / Px;

        private void Txt(Graphics g, string t, DTStyle s, float x, float y, float h, float maxW = 100000f, Color? fg = default)
            => NK.T(g, t, s, Px, x * Px, (y + (h - s.Size * 1.47f) / 2) * Px, maxW * Px, fg, false);

        /// <summary>
        /// A fully transparent colour draws nothing, so styles with no background need no brush.
        /// </summary>
        private void Fill(Graphics g, RectangleF r, Color c)
        {
            if (c.A == 0) return;
            using var b = new SolidBrush(c);
            g.FillRectangle(b, r);
        }

        /// <summary>
        /// Dimming keeps 40% of the alpha: 255 becomes 102.
        /// </summary>
        private static Color Dim(Color c, bool dim) => dim ? Color.FromArgb((int)(c.A * 0.4), c) : c;

        /// A button: an icon, a label, or both, with a trailing " ▾" drawn as a
        /// small triangle. Returns the width it took.
        private float Btn(Graphics g, DTStyle s, float x, float y, string label, string path, float icon, Action go,
            string tip = null, bool dim = false, float w = 0f, float h = 0f, Color? ink = default)
        {
            // Height falls back from the argument to the style's H, then to 28.
            h = h > 0 ? h : s.H > 0 ? s.H : 28f;
            float tw = string.IsNullOrEmpty(label) ? 0f : TW(g, label, s);
            // With no width given, an icon-only button uses the style's W when it is between 0 and
            // 60, else it is square. A labelled button is the text width plus padding and border
            // on both sides, plus the icon and 4 when there is an icon.
            if (w <= 0)
                w = tw == 0 ? (s.W > 0 && s.W < 60 ? s.W : h)
                    : tw + 2 * (s.PadX + s.Bw) + (string.IsNullOrEmpty(path) ? 0f : icon + 4);
            var r = Snap(R(x, y, w, h));
            NK.Box(g, r, s, Px);
            var fg = Dim(ink ?? s.FgC, dim);
            // Icon-only: the icon is centred, and its corner is rounded to whole pixels so it
            // lines up with the snapped box.
            if (tw == 0)
            {
                float sz = icon * Px;
                float ix = MathF.Round(r.X + (r.Width - sz) / 2), iy = MathF.Round(r.Y + (r.Height - sz) / 2);
                Pdf1745Icon.Draw(g, path, ix + sz / 2, iy + sz / 2, sz, fg);
            }
            else
            {
                float tx = x + s.PadX + s.Bw;
                if (!string.IsNullOrEmpty(path))
                {
                    Pdf1745Icon.Draw(g, path, (tx + icon / 2) * Px, r.Y + r.Height / 2, icon * Px, fg);
                    tx += icon + 4;
                }
                // A label ending in " ▾" is drawn without those two characters. A filled triangle
                // is painted just past where the space would end, its size 0.27 times the font
                // size.
                if (label.EndsWith(" ▾", StringComparison.Ordinal))
                {
                    var text = label.Substring(0, label.Length - 2);
                    Txt(g, text, s, tx, y, h, w, fg);
                    float ax = tx + TW(g, text + " ", s) + 0.5f, ay = y + h / 2 + 0.5f, a = s.Size * 0.27f;
                    using var br = new SolidBrush(fg);
                    g.FillPolygon(br, new[]
                    {
                        new PointF(ax * Px, (ay - a * 0.55f) * Px),
                        new PointF((ax + 2 * a) * Px, (ay - a * 0.55f) * Px),
                        new PointF((ax + a) * Px, (ay + a * 0.6f) * Px)
                    });
                }
                else Txt(g, label, s, tx, y, h, w, fg);
            }
            // A dimmed button keeps its tooltip but loses its action, and Hit is given the default
            // cursor for it.
            if (go != null && !dim) Hit(r, go, tip, null);
            else if (tip != null) Hit(r, null, tip, Cursors.Default);
            // Returns the width in points; callers add their own gaps.
            return w;
        }

        /// <summary>
        /// Fills the whole bar, then draws the requested edge lines inside it, at least 1 unit
        /// thick.
        /// </summary>
        private void BarBg(Graphics g, DTStyle s, float x, float y, float w, float h,
            bool lineBottom = true, bool lineLeft = false, bool lineRight = false)
        {
            Fill(g, R(x, y, w, h), s.BgC);
            if (!s.HasBorder) return;
            float bw = Math.Max(1f, s.Bw);
            if (lineBottom) Fill(g, R(x, y + h - bw, w, bw), s.BorderC);
            if (lineLeft) Fill(g, R(x, y, bw, h), s.BorderC);
            if (lineRight) Fill(g, R(x + w - bw, y, bw, h), s.BorderC);
        }

        /// <summary>
        /// Every chrome click ends here. M.Act runs first; a "tool" action also switches the canvas
        /// through NatWinPdf1745.ToolOn; then Changed lays out and repaints.
        /// </summary>
        private void Act(string op, string arg)
        {
            M.Act(op, arg);
            if (op == "tool") NatWinPdf1745.ToolOn(Page, arg);
            Changed();
        }

        /// <summary>
        /// Shorthand for NK.S, used for every JSON read in this class.
        /// </summary>
        private static string S(JsonNode n) => NK.S(n);

        /// <summary>
        /// Everything is drawn in points. Rail, side, tool strip and panel run from the drawing's
        /// top to the window's bottom, while the status row spans only the drawing's width.
        /// </summary>
        protected override void Draw(Graphics g)
        {
            float W = Width / Px, H = Height / Px;
            var (x0, y0, w, h) = MainArea();
            TopBar(g, W);
            MenuBar(g, W);
            PropsBar(g, W);
            Tabs(g, W);
            Rail(g, y0, H - y0);
            Side(g, St("rail").W, y0, St("side").W, H - y0);
            Fill(g, R(x0, y0, w, h), St("desk").BgC);
            TopRow(g, W);
            StatusBar(g, x0, H - St("stat").H, w);
            ToolBars(g, x0 + w, y0, St("tools").W, H - y0);
            RightPanel(g, W - St("panel").W, y0, St("panel").W, H - y0);
        }

        /// <summary>
        /// Two passes: flowing items left to right, then the keys listed in drawn, pinned from the
        /// right edge.
        /// </summary>
        private void TopBar(Graphics g, float W)
        {
            var t = St("top");
            BarBg(g, t, 0, 0, W, t.H, lineBottom: true, lineLeft: false, lineRight: false);
            float H = t.H; float x = t.PadX;
            var logoIco = St("logoIco");
            var lr = R(x, (H - logoIco.H) / 2, logoIco.W, logoIco.H);
            NK.Box(g, lr, logoIco, Px);
            Pdf1745Icon.Draw(g, "M4 3h11l5 5v13H4zM15 3v5h5M8 14c1.5-2 3-2 4.5 0s3 2 4.5 0", lr.X + lr.Width / 2, lr.Y + lr.Height / 2, 15 * Px, logoIco.FgC);
            x += logoIco.W + 9;
            var name = St("logoName");
            Txt(g, "Driven", name, x, 0, H); x += TW(g, "Driven", name) + 4;
            var pdf = St("logoPdf");
            Txt(g, "PDF", pdf, x, 0, H); x += TW(g, "PDF", pdf) + 4 + t.Gap;

            // Rows come from M.Chrome["top"] in their given order.
            var top = NK.A(M.Chrome["top"]);
            var drawn = new[] { "theme", "apps", "quote", "min", "done" };
            foreach (var row in top)
            {
                var k = S(row?["k"]);
                var label = S(row?["label"]); var path = S(row?["path"]);
                // The keys in drawn are left for the right-hand pass.
                if (drawn.Contains(k)) continue;
                // the place the front end measured, if it has a name for it
                if (TOPID.TryGetValue(k, out var nm) && At(nm) is RectangleF a) x = a.X - (k == "chat" ? 4 : 0);
                if (k == "name")
                {
                    var ns = St("name");
                    var box = R(x, (H - ns.H) / 2, ns.W, ns.H);
                    NK.Box(g, box, ns, Px);
                    Txt(g, M.Name, ns, x + ns.PadX, (H - ns.H) / 2, ns.H, ns.W - ns.PadX * 2);
                    x += ns.W + t.Gap;
                }
                else if (k == "modes") { x += Modes(g, x, H) + t.Gap; }
                else if (k == "chat")
                {
                    var cs = St("chat");
                    x += 4;
                    x += Btn(g, cs, x, (H - cs.H) / 2, "", path, 20, () => Act("act", k), "Chat") + 4 + t.Gap;
                }
                else
                {
                    var s = St("btn");
                    // the width the front end measured, when there is one
                    var wTOP = TOPID.TryGetValue(k, out var id) && At(id) is RectangleF box ? box.Width : 0f;
                    // "done" sends the "done" action and every other key sends "act". Keys in
                    // M.Off are drawn dimmed with no action.
                    x += Btn(g, s, x, (H - s.H) / 2, label, "", 0, () => Act(k == "done" ? "done" : "act", k), null, M.Off.Contains(k), wTOP) + t.Gap;
                }
            }
            float right = W - t.PadX;
            // Reversed, so the last key in drawn is placed first at the far right. Each width is
            // taken off right before drawing, and then the gap.
            foreach (var k in drawn.Reverse())
            {
                var o = top.FirstOrDefault(n => S(n?["k"]) == k);
                // A key missing from the chrome leaves no space behind.
                if (o == null) continue;
                var label = S(o["label"]); var path = S(o["path"]);
                var s = k == "quote" ? St("btnConv") : k == "min" ? St("btnMin") : k == "done" ? St("btnGo") : St("iconBtn");
                // Apps and theme get built-in icons when the chrome gives none.
                if (k == "apps" && path.Length == 0) path = "M5 5h5v5H5zM14 5h5v5h-5zM5 14h5v5H5zM14 14h5v5h-5z";
                if (k == "theme" && path.Length == 0) path = "M12 3a9 9 0 1 0 9 9 7 7 0 0 1-9-9z";
                // The same width rule as Btn, so right-alignment matches what Btn draws.
                float bw = string.IsNullOrEmpty(label) ? (s.W > 0 && s.W < 60 ? s.W : s.H)
                    : TW(g, label, s) + 2 * (s.PadX + s.Bw);
                right -= bw;
                // the place and width the front end measured, when there is one
                if (TOPID.TryGetValue(k, out var mid) && At(mid) is RectangleF box)
                {
                    // Moves the measured x by the difference between this window's width and 1440,
                    // keeping its distance from the right edge: x 1300 in a 1600 pt window becomes
                    // 1460.
                    right = box.X + W - 1440f;
                    bw = box.Width;
                }
                // The icon is passed only when there is no label. The apps icon is inked in
                // btnConv's background colour.
                Btn(g, s, right, (H - s.H) / 2, label, string.IsNullOrEmpty(label) ? path : "", 18,
                    () => Act(k == "theme" ? "theme" : k == "done" ? "done" : "act", k), k == "theme" ? "Light or dark" : null, M.Off.Contains(k), bw,
                    0f, k == "apps" ? St("btnConv").BgC : (Color?)null);
                right -= t.Gap;
            }
        }

        /// <summary>
        /// Draws the row of mode buttons inside one outer box. All widths are measured first so the
        /// box can be painted before its buttons, and the total width is returned for TopBar's x.
        /// </summary>
        private float Modes(Graphics g, float x, float h)
        {
            var bar = St("modes"); var off = St("mode"); var on = St("modeOn");
            var modes = NK.A(M.Chrome["modes"]);
            float w = bar.PadX * 2; var widths = new List<float>();
            foreach (var m in modes) { widths.Add(TW(g, S(m?["label"]), off) + off.PadX * 2); }
            // Labels 40 and 60 wide, with mode PadX 8, bar PadX 3 and Gap 2: 6 + 56 + 76 + 2 =
            // 140.
            w += widths.Sum() + bar.Gap * Math.Max(0, widths.Count - 1);
            float y0 = (h - bar.H) / 2;
            NK.Box(g, R(x, y0, w, bar.H), bar, Px);
            float cx = x + bar.PadX;
            for (int i = 0; i < modes.Count; i++)
            {
                var k = S(modes[i]?["k"]);
                // The mode equal to M.Mode gets the "on" style.
                var st = M.Mode == k ? on : off;
                var r = R(cx, y0 + (bar.H - st.H) / 2, widths[i], st.H);
                NK.Box(g, r, st, Px);
                Txt(g, S(modes[i]?["label"]), st, cx + st.PadX, y0 + (bar.H - st.H) / 2, st.H);
                Hit(r, () => Act("mode", k), null);
                cx += widths[i] + bar.Gap;
            }
            return w;
        }

        private void MenuBar(Graphics g, float W)
        {
            var s = St("menubar");
            float top = St("top").H;
            BarBg(g, s, 0, top, W, s.H, lineBottom: true, lineLeft: false, lineRight: false);
            // Menu names come from M.Chrome["menus"]. A measured "bmMb" plus name rectangle
            // overrides each one's x and width.
            var menus = NK.A(M.Chrome["menus"]).Select(S).ToArray();
            float x = s.PadX;
            var m = St("menu");
            foreach (var name in menus)
            {
                float w = TW(g, name, m) + m.PadX * 2;
                if (At("bmMb" + name) is RectangleF a) { x = a.X; w = a.Width; }
                var r = R(x, top, w, s.H);
                Txt(g, name, m, x + m.PadX, top, s.H);
                // r is in pixels, and ShowMenu opens the menu at its bottom-left corner.
                Hit(r, () => ShowMenu(name, r), null);
                x += w + s.Gap;
            }
            x += 8;
            // full screen and the shortcut list come right after them; a
            // measured place overrides the flow.
            var fs = St("fullBtn");
            var fp = At("full");
            // The full-screen button uses its measured place and size when there is one. Otherwise
            // it follows the flow, with a height capped 2 pt under the bar's and centred.
            float fx = fp?.X ?? x, fy = fp?.Y ?? top + (s.H - Math.Min(fs.H, s.H - 2)) / 2;
            float fw = fp?.Width ?? fs.W, fh = fp?.Height ?? Math.Min(fs.H, s.H - 2);
            x = fx + Btn(g, fs, fx, fy, "", "M4 9V4h5M15 4h5v5M20 15v5h-5M9 20H4v-5", 18,
                () => Act("act", "full"), "Full screen", false, fw, fh) + 8;
            var keys = St("keys");
            var kp = At("bmKeys1518");
            // Shortcuts follows the same rule, and when unmeasured it flows 8 pt after full
            // screen.
            Btn(g, keys, kp?.X ?? x, kp?.Y ?? top + (s.H - Math.Min(keys.H, s.H - 2)) / 2, "Shortcuts",
                "M3 7h18v10H3zM7 11h1M11 11h1M15 11h1M8 14h8", 16,
                () => Act("act", "keys"), null, false, kp?.Width ?? 0, kp?.Height ?? Math.Min(keys.H, s.H - 2));
        }

        private void ShowMenu(string name, RectangleF r)
        {
            // Menu contents come from M.Menus by name; with no match, the name goes to Act as a
            // "menu" action instead.
            var m = NK.A(M.Menus).FirstOrDefault(n => S(n?["name"]) == name);
            if (m == null) { Act("menu", name); return; }
            var cm = new ContextMenuStrip { ShowImageMargin = false };
            foreach (var o in NK.A(m["items"]))
            {
                // An entry marked "sep" becomes a separator and carries no click.
                if (NK.B(o?["sep"])) { cm.Items.Add(new ToolStripSeparator()); continue; }
                var item = new ToolStripMenuItem(S(o?["label"])) { ShortcutKeyDisplayString = S(o?["key"]) };
                item.Enabled = !NK.B(o?["off"]);
                var oo = o; item.Click += (_, _) => Item(name, oo);
                cm.Items.Add(item);
            }
            cm.Closed += (_, _) => BeginInvoke((Action)cm.Dispose);
            // r is already in pixels, in this control's client coordinates.
            cm.Show(this, Point.Round(new PointF(r.X, r.Bottom)));
        }
        internal void Item(string menu, JsonNode o)
        {
            // View items with a canvas act on it directly: "fit" fits, "in" zooms by 1.25 and any
            // other arg zooms by 0.8. Without a canvas they go out through OnAct like every other
            // item.
            if (S(o?["how"]) == "view" && Page != null)
            {
                var arg = S(o?["arg"]);
                if (arg == "fit") Page.Fit(); else Page.ZoomBy(arg == "in" ? 1.25 : 0.8);
                return;
            }
            // Everything else is sent as the menu name and the item's index "i".
            M.OnAct?.Invoke("item", new JsonObject { ["menu"] = menu, ["i"] = (int)NK.N(o?["i"]) }.ToJsonString());
        }

        private void Sep(Graphics g, DTStyle s, float x, float y, float h)
            => Fill(g, R(x, y + (h - 20) / 2, 1, 20), s.BorderC);

        /// A control's measured place or width, when the front end has measured one.
        private float ComboX(string id, float d) => At(id) is RectangleF a ? a.X : d;
        /// <summary>
        /// Each group's width comes from its measured rectangle, else from the default the caller
        /// gives.
        /// </summary>
        private float ComboW(string id, float d) => At(id) is RectangleF a ? a.Width : d;

        private void PropsBar(Graphics g, float W)
        {
            var s = St("props");
            float top = St("top").H + St("menubar").H;
            BarBg(g, s, 0, top, W, s.H, lineBottom: true, lineLeft: false, lineRight: false);
            var pbtn = St("pbtn");
            var plain = St("pbtnOn"); var sel = St("select");
            float x = s.PadX;
            float y = top + (s.H - pbtn.H) / 2;
            // the measured places of the buttons in the first three groups
            string[][] svs = { new[] { "svSave1518", "svUndo", "svRedo" },
                new[] { "svCut", "svCopy", "svPaste" }, new[] { "svSel", "svPan", "svZoom" } };
            int gi = 0;
            foreach (var grp in NK.A(M.Chrome["props"]))
            {
                // Each group starts at its measured "grp.N" x when there is one, and its buttons
                // flow 2 pt apart from there.
                x = ComboX($"grp.{gi}", x);
                float at = x;
                int n = 0;
                foreach (var b in NK.A(grp))
                {
                    var k = S(b?["k"]);
                    // select, pan and zoom show which one is on
                    bool on = (k == "select" && M.Tool == "select") || (k == "pan" && M.Tool == "pan") || (k == "zoom" && M.Tool == "zoom");
                    // n counts every button in the group, whether or not it has a measured id.
                    if (gi < svs.Length && n < svs[gi].Length) at = ComboX(svs[gi][n], at); n++;
                    // select, pan and zoom switch the tool, and the rest go out as "act". Buttons
                    // are icon-only at pbtn.W, or 28 when that is unset.
                    float cx = at; at = cx + (Btn(g, on ? plain : pbtn, at, y, "", S(b?["path"]), 18,
                        () => { if (k is "select" or "pan" or "zoom") Act("tool", k); else Act("act", k); },
                        Tip(k), M.Off.Contains(k), pbtn.W > 0 ? pbtn.W : 28, pbtn.H) + 2);
                }
                // The separator and the next group's start come from the group's measured width
                // (default 95), not from the buttons drawn.
                float w = ComboW($"grp.{gi}", 95f);
                Sep(g, s, x + w + 3, top, s.H);
                x += w + 8; gi++;
            }

            var props = M.V?["props"];
            var words = props?["words"];
            // Uses the model's wording for a control when it is non-empty, else the default given.
            string Word(string k, string d) => S(words?[k]) is { Length: > 0 } v ? v : d;

            // the line and fill colours of what is selected, the fill struck
            // through when there is none
            var sw = St("swatch");
            float w0 = ComboX("", x); float wy = top + (s.H - sw.H) / 2;
            w0 = ComboX("", w0);
            // The line swatch shows the selection's colour, else the canvas's current colour, else
            // a fixed default. A colour that does not parse shows as Color.Red.
            NK.Box(g, R(w0, wy, sw.W, sw.H), sw, Px, DTTheme.Parse(S(props?["color"]) is { Length: > 0 } c0 ? c0 : (Page?.Color ?? "#E53935")) ?? Color.Red);
            w0 += sw.W + 2;
            // A fill that is missing, empty or "none" means no fill, shown as a white box struck
            // through in red.
            Color? fill = S(props?["fill"]) is { Length: > 0 } f && f != "none" ? DTTheme.Parse(f) : null;
            w0 = ComboX("", w0);
            var fr = R(w0, wy, sw.W, sw.H);
            NK.Box(g, fr, sw, Px, fill ?? Color.White);
            if (fill == null)
                using (var cross = new Pen(Color.Red, 1.5f * Px))
                    g.DrawLine(cross, fr.X + 2 * Px, fr.Bottom - 2 * Px, fr.Right - 2 * Px, fr.Y + 2 * Px);
            w0 += sw.W + 2;
            // No fill beside the swatches: one click takes the fill off
            // whatever is selected.
            w0 = ComboX("", w0);
            // The No fill button is drawn in the "on" style while there is no fill.
            w0 += Btn(g, fill == null ? plain : pbtn, w0, y, "", S(M.Chrome["x"]), 13f, () => Act("act", "nofill"), "No fill",
                false, 15, pbtn.H) + 4;

            // the line width, the dash and the opacity
            string lw = Page != null ? Page.LineW.ToString(System.Globalization.CultureInfo.InvariantCulture) + " pt" : "2 pt";
            // Line width, dash and opacity selects, each at its measured place and width, else
            // flowing at the select style's width.
            foreach (var (id, text) in new[] { ("svLW", Word("w", lw)), ("svLS", Word("dash", "———")), ("svOp", Word("op", "100%")) })
            {
                w0 = ComboX(id, w0);
                float cw = ComboW(id, sel.W);
                Select(g, sel, w0, top + (s.H - sel.H) / 2, text, cw);
                w0 += cw + 2;
            }
            // The next group starts after grp.3's measured width, default 303.
            x = ComboX("", x) + ComboW("grp.3", 303f);
            Sep(g, s, x + 3, top, s.H);
            x += 8;

            // the line's ends and the fill's opacity
            w0 = ComboX("", x);
            // The line-end and fill-opacity selects default to 101 pt wide.
            foreach (var (id, text) in new[] { ("svES", Word("start", "None")), ("svEE", Word("end", "None")), ("svFO", Word("fillOp", "Fill 25%")) })
            {
                w0 = ComboX(id, w0);
                float cw = ComboW(id, 101f);
                Select(g, sel, w0, top + (s.H - sel.H) / 2, text, cw, 5.5f);
                w0 += cw + 2;
            }
            x = ComboX("", x) + ComboW("grp.4", 314f);
            Sep(g, s, x + 3, top, s.H);
            x += 8;

            // the font, its size, and the text buttons
            w0 = ComboX("", x);
            w0 = ComboX("", w0);
            Select(g, sel, w0, top + (s.H - sel.H) / 2, Word("font", "Figtree"), ComboW("svFF", 118f), 5.5f);
            w0 += ComboW("svFF", 118f) + 2;
            w0 = ComboX("", w0);
            Select(g, sel, w0, top + (s.H - sel.H) / 2, Word("fs", "12"), ComboW("svFS", 118f), 5.5f);
            w0 += ComboW("svFS", 118f) + 2;
            // Measured ids for the first six text buttons; any further ones flow.
            var textIds = new[] { "svB", "svI", "svU", "svAL", "svAC", "svAR" };
            int ti = 0;
            foreach (var b in NK.A(M.Chrome["text"]))
            {
                var k = S(b?["k"]);
                if (ti < textIds.Length) w0 = ComboX(textIds[ti], w0);
                // A button is "on" when the selection has that property. Left alignment also
                // counts as on when no alignment is set.
                bool on = k switch
                {
                    "bold" => NK.B(props?["bold"]),
                    "ital" => NK.B(props?["italic"]),
                    "under" => NK.B(props?["under"]),
                    "al" => S(props?["align"]) is "left" or "",
                    "ac" => S(props?["align"]) == "center",
                    "ar" => S(props?["align"]) == "right",
                    _ => false
                };
                ti++;
                w0 += Btn(g, on ? plain : pbtn, w0, y, "", S(b?["path"]), 16f, () => Act("act", k), null,
                    false, 20, pbtn.H) + 2;
            }
        }

        /// <summary>
        /// Tooltips for the first groups' keys; any other key gets null and so no tip.
        /// </summary>
        private static string Tip(string k) => k switch
        {
            "save" => "Save", "undo" => "Undo", "redo" => "Redo", "cut" => "Cut", "copy" => "Copy",
            "paste" => "Paste", "select" => "Select", "pan" => "Pan", "zoom" => "Zoom", _ => null
        };

        /// <summary>
        /// The text is clipped to leave 14 pt for the chevron plus any extra left padding. The
        /// chevron sits 1 pt further right when padMore is given.
        /// </summary>
        private void Select(Graphics g, DTStyle s, float x, float y, string t, float w, float padMore = 0f)
        {
            var r = Snap(R(x, y, w, s.H));
            NK.Box(g, r, s, Px);
            Txt(g, t, s, x + s.PadX + padMore, y, s.H, w - s.PadX * 2 - 14 - padMore);
            NK.Chevron(g, r.Right - (padMore > 0 ? 7 : 8) * Px, r.Y + r.Height / 2, 8 * Px, s.FgC);
        }

        private void Tabs(Graphics g, float W)
        {
            var s = St("tabs");
            // Tabs sit below the row of top toolbars, so their top moves with TopRowH.
            float top = St("top").H + St("menubar").H + St("props").H + TopRowH;
            BarBg(g, s, 0, top, W, s.H, lineBottom: true, lineLeft: false, lineRight: false);
            var tab = St("tab");
            float x = s.PadX;
            var tr = R(x, top + s.H - tab.H, tab.W, tab.H);
            NK.Box(g, tr, tab, Px);
            // One tab holding the document name, aligned to the bar's bottom.
            Txt(g, M.Name, St("name"), x + 10, top + s.H - tab.H, tab.H, tab.W - 20, tab.FgC);
            x += tab.W + 6;
            // a new set
            var plus = St("tabAdd");
            var pr = R(x, top + (s.H - plus.H) / 2, plus.W, plus.H);
            NK.Box(g, pr, plus, Px);
            // The plus is centred horizontally in its box.
            Txt(g, "+", plus, x + (plus.W - TW(g, "+", plus)) / 2, top + (s.H - plus.H) / 2, plus.H);
            Hit(pr, () => Act("act", "newset"), "A new set", null);
            var grab = St("grabI");
            // The grab handle is drawn centred only when its style gives a width.
            if (grab.W > 0) NK.Box(g, R((W - grab.W) / 2, top + s.H - grab.H - 1, grab.W, grab.H), grab, Px);
        }

        private void Rail(Graphics g, float y0, float h)
        {
            var s = St("rail");
            BarBg(g, s, 0, y0, s.W, h, lineBottom: false, lineLeft: false, lineRight: true);
            var btn = St("railBtn"); var on = St("railOn");
            float y = y0 + s.PadY;
            foreach (var b in NK.A(M.Chrome["rail"]))
            {
                var side = S(b?["side"]); var k = S(b?["k"]);
                // && binds tighter than ||, so the button is on when side is "l" or "o" and M.Left
                // is k, or side is "r" and M.Right is k.
                bool isOn = (side == "l" || side == "o") && M.Left == k || side == "r" && M.Right == k;
                // "l" and "o" open left panels, "r" right panels, and anything else is a plain
                // action.
                var op = side == "l" || side == "o" ? "left" : side == "r" ? "right" : "act";
                var st = isOn ? on : btn;
                // Buttons default to 34 pt square and are centred in the rail.
                float rw = st.W > 0 ? st.W : 34;
                Btn(g, st, (s.W - rw) / 2, y, "", S(b?["path"]), 19, () => Act(op, k), S(b?["label"]),
                    w: rw, h: st.H > 0 ? st.H : 34);
                y += (st.H > 0 ? st.H : 34) + s.Gap;
            }
        }

        private void Side(Graphics g, float x0, float y0, float w, float h)
        {
            var s = St("side");
            BarBg(g, s, x0, y0, w, h, lineBottom: false, lineLeft: false, lineRight: true);
            var btn = St("dtab"); var on = St("dtabOn");
            float x = x0 + s.PadX; float y = y0 + s.PadY;
            // Tabs across the top come from M.Chrome["left"], and the one equal to M.Left gets the
            // "on" style.
            foreach (var b in NK.A(M.Chrome["left"]))
            {
                var k = S(b?["k"]);
                var st = k == M.Left ? on : btn;
                float bw = st.W > 0 ? st.W : 50;
                var r = R(x, y, bw, st.H);
                NK.Box(g, r, st, Px);
                var label = S(b?["label"]);
                // The label width is capped at bw − 8, so centring stays inside the tab.
                float tw = Math.Min(TW(g, label, st), bw - 8);
                Txt(g, label, st, x + (bw - tw) / 2, y, st.H, bw - 8);
                Hit(r, () => Act("left", k), label);
                x += bw + 2;
            }
            // the fold button at the panel's right edge, then the sheet list
            var fold = St("fold");
            // The fold button is pinned to the panel's right edge, on the same line as the tabs.
            Btn(g, fold, x0 + w - s.PadX - (fold.W > 0 ? fold.W : 30) - 1, y, "«", "", 0, () => Act("act", "lfold"), "Fold the panel",
                w: fold.W > 0 ? fold.W : 30, h: fold.H > 0 ? fold.H : 32);
            y += (on.H > 0 ? on.H : 32) + 4;
            // The sheet list appears only while the "sheets" panel is open.
            if (M.Left != "sheets") return;
            var sH = St("sideHead"); var sB = St("sideHeadB"); var sC = St("sideCount");
            var sheets = NK.A(M.V["sheets"]);
            Txt(g, "Sheets", sB, x0 + s.PadX + sH.PadX, y, sH.H);
            Txt(g, sheets.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), sC,
                x0 + s.PadX + sH.PadX + TW(g, "Sheets", sB) + sH.Gap, y, sH.H);
            y += sH.H;
            var sh = St("sheet"); var shNo = St("sheetNo"); var shT = St("sheetTitle"); var shSub = St("sheetSub");
            float rowW = w - s.PadX * 2 - 1;
            // Rows are clipped to the space under the heading.
            var save = g.Save(); g.SetClip(R(x0, y, w, h - (y - y0)));
            foreach (var sheet in sheets)
            {
                // Rows that start below the panel are not drawn; this list has no scrolling.
                if (y > y0 + h) break;
                var id = S(sheet?["id"]); bool isOn = NK.B(sheet?["on"]);
                var rr = R(x0 + s.PadX, y, rowW, sh.H);
                // Only the current sheet gets a box behind its row.
                if (isOn) NK.Box(g, rr, sh, Px);
                var nr = R(x0 + s.PadX + sh.PadX + 1, y + (sh.H - shNo.H) / 2, shNo.W, shNo.H);
                NK.Box(g, nr, shNo, Px);
                var no = S(sheet?["no"]);
                Txt(g, no, shNo, x0 + s.PadX + sh.PadX + 1 + (shNo.W - TW(g, no, shNo)) / 2, y + (sh.H - shNo.H) / 2, shNo.H);
                float tx = x0 + s.PadX + sh.PadX + 1 + shNo.W + sh.Gap;
                // The title's width is the row width minus the number box, gap and padding.
                float tw = rowW - (tx - x0 - s.PadX) - sh.PadX;
                Txt(g, S(sheet?["title"]), shT, tx, y + sh.PadY + 1, shT.H > 0 ? shT.H : 15, tw, isOn ? sh.FgC : null);
                Txt(g, S(sheet?["rev"]) + S(sheet?["sub"]), shSub, tx, y + sh.PadY + 1 + (shT.H > 0 ? shT.H : 15), (shSub.H > 0 ? shSub.H : 14), tw);
                Hit(rr, () => Act("sheet", id), S(sheet?["title"]));
                y += sh.H + 4;
            }
            g.Restore(save);
        }

        private void RightPanel(Graphics g, float x0, float y0, float w, float h)
        {
            // Zero until the props branch sets them, so CPoint returns measured places unshifted
            // before that.
            float dx = 0, dyT = 0;
            // a measured place, shifted into this window
            RectangleF? CPoint(string id) =>
                At(id) is RectangleF a ? new RectangleF(a.X + dx, a.Y + dyT, a.Width, a.Height) : null;
            float PbX(int i, float d) => CPoint("pbtn." + i) is RectangleF a ? a.X : d;
            float PbY(int i, float d) => CPoint("pbtn." + i) is RectangleF a ? a.Y : d;

            var s = St("panel");
            BarBg(g, s, x0, y0, w, h, lineBottom: false, lineLeft: true, lineRight: false);
            var tab = St("ptab");
            var on = St("ptabOn");
            var head = St("h4");
            var colS = St("col");
            var label = St("label");
            var small = St("psmall");
            var chrome = M.Chrome["panel"] as JsonObject ?? new JsonObject();
            float x = x0 + s.PadX + 1;
            float y = y0 + s.PadY;
            var pfold = St("pfold");
            // Uses pfold when it has a height, else the shared fold style.
            x += Btn(g, pfold.H > 0 ? pfold : St("fold"), x, y, "»", "", 0, () => Act("act", "rfold"), "Fold the panel",
                w: 30, h: 32) + 6;
            foreach (var row in NK.A(M.Chrome["right"]))
            {
                var k = S(row?["k"]);
                var st = M.Right == k ? on : tab;
                // Tabs default to 119.5 pt wide, 6 apart.
                float bw = st.W > 0 ? st.W : 119.5f;
                var r = R(x, y, bw, st.H > 0 ? st.H : 32);
                NK.Box(g, r, st, Px);
                Txt(g, S(row?["label"]), st, x + (bw - TW(g, S(row?["label"]), st)) / 2, y, st.H > 0 ? st.H : 32);
                Hit(r, () => Act("right", k), null);
                x += bw + 6;
            }
            // y advances a fixed 32 whatever the tab style's height.
            y += 32 + s.Gap;

            // on takeoff, the Measurements panel: what is measured on the sheet
            // and its scale
            x = x0 + s.PadX + 1;
            float pw = w - s.PadX * 2 - 2;
            // In takeoff mode the measurements list replaces every tab's content and the method
            // returns.
            if (M.Mode == "takeoff")
            {
                Txt(g, "Measurements", head, x, y, head.H > 0 ? head.H : 20);
                y += (head.H > 0 ? head.H : 20) + 6;
                foreach (var it in NK.A(M.V["items"]))
                {
                    // a colour square before each
                    using (var b = new SolidBrush(DTTheme.Parse(S(it?["color"])) ?? Color.SteelBlue))
                    using (var p = NK.Round(R(x, y + 6, 12, 12), 3 * Px))
                        g.FillPath(b, p);
                    var qty = S(it?["qty"]);
                    float qw = TW(g, qty, label);
                    // The name is clipped to leave room for the quantity, which is right-aligned.
                    Txt(g, S(it?["name"]), label, x + 18, y, 24, pw - 24 - qw);
                    Txt(g, qty, label, x + pw - qw, y, 24);
                    y += 24;
                }
                y += 6;
                Txt(g, S(M.Sheet?["scale"]), label, x, y, 24, pw);
                return;
            }
            // Only the "props" tab has content here.
            if (M.Right != "props") return;
            // The measured places were taken in a window 1440 wide without the
            // row of bars along the top, so each is shifted by this one's.
            dx = x0 - (1440 - w); dyT = TopRowH;
            // A measured heading replaces both the flowing x and y.
            if (CPoint("ph4.0") is RectangleF ev) { x = ev.X; y = ev.Y; }
            Txt(g, S(chrome["style"]) is { Length: > 0 } ps ? ps : "Style", head, x, y, head.H > 0 ? head.H : 20);
            y += (head.H > 0 ? head.H : 20) + 6;
            // Swatches default to 24 pt with 9.6 pt between them.
            float cs = colS.W > 0 ? colS.W : 24f; float gap = 9.6f;
            int n = 0;
            var cur = (Page?.Color ?? "").ToLowerInvariant();
            var cols = NK.A(M.V["colours"]).Select(S).ToList();
            for (; n <= cols.Count; n++)   // one past them, for "colour…"
            {
                var cp = CPoint("pcol." + n);
                // The extra slot is drawn only when a measured "pcol.N" exists for it; otherwise
                // the loop ends after the last colour.
                if (n == cols.Count && cp == null) break;
                // Unmeasured swatches go 8 to a row: index 10 sits in column 2, row 1, at x + 2(cs
                // + gap) and y + (cs + 6).
                var r = cp is RectangleF pc ? R(pc.X, pc.Y, pc.Width, pc.Height) : R(x + (n % 8) * (cs + gap), y + (n / 8) * (cs + 6), cs, cs);
                if (n == cols.Count)   // "colour…": a colour wheel
                {
                    var wheel = new[] { "#E53935", "#FB8C00", "#FDD835", "#43A047", "#1E88E5", "#8E24AA" };
                    float a0 = -90;
                    // Six 60° slices, the first starting straight up at −90°.
                    foreach (var hue in wheel) { using var hb = new SolidBrush(DTTheme.Parse(hue) ?? Color.Gray); g.FillPie(hb, r.X, r.Y, r.Width, r.Height, a0, 60); a0 += 60; }
                    // A white hole inset 27% from each side, with a plus marked in it.
                    var hole = RectangleF.Inflate(r, -r.Width * 0.27f, -r.Height * 0.27f);
                    using (var wh = new SolidBrush(Color.White)) g.FillEllipse(wh, hole);
                    using var dot = new Pen(Color.FromArgb(40, 40, 40), 1.4f * Px);
                    float hcx = r.X + r.Width / 2, hcy = r.Y + r.Height / 2, hr = hole.Width * 0.32f;
                    g.DrawLine(dot, hcx - hr, hcy, hcx + hr, hcy); g.DrawLine(dot, hcx, hcy - hr, hcx, hcy + hr);
                    Hit(r, () => Act("act", "colourPick"), "Your own colour");
                    break;
                }
                var c = cols[n];
                using (var b = new SolidBrush(DTTheme.Parse(c) ?? Color.Gray)) g.FillEllipse(b, r);
                // The current canvas colour is compared without case and gets a white 2 pt ring.
                bool o = cur == c.ToLowerInvariant();
                using (var p = new Pen(o ? Color.White : colS.BorderC, (o ? 2 : Math.Max(1, colS.Bw)) * Px))
                    g.DrawEllipse(p, RectangleF.Inflate(r, -0.5f * Px, -0.5f * Px));
                // Clicking sets the canvas colour first, and recolours its selection when there is
                // one, then sends "colour" to the model.
                Hit(r, () => { if (Page != null) { Page.Color = c; if (Page.Sel != null) Page.Restyle(m => m.Color = c); } Act("colour", c); }, c);
            }
            // y moves past the computed grid rows even when measured places were used: 10 colours
            // give 2 rows, 2(cs + 6) + 8. A measured label position below then overrides this.
            y += ((cols.Count + 7) / 8) * (cs + 6) + 8;
            if (CPoint("plabel") is RectangleF lb) y = lb.Y;
            Txt(g, S(chrome["line"]) is { Length: > 0 } ln ? ln : "Line", label, x, y, CPoint("plabel")?.Height ?? 20);
            y += (CPoint("plabel")?.Height ?? 20) + 4;
            Select(g, St("pselect"), x, y, Page != null ? Page.LineW.ToString(System.Globalization.CultureInfo.InvariantCulture) : "2", St("pselect").W > 0 ? St("pselect").W : 80);
            y += (St("pselect").H > 0 ? St("pselect").H : 26) + 12;
            if (CPoint("ph4.1") is RectangleF sh) y = sh.Y;
            Txt(g, S(chrome["sheet"]) is { Length: > 0 } st2 ? st2 : "This sheet", head, x, y, head.H > 0 ? head.H : 20);
            y += (head.H > 0 ? head.H : 20) + 6;
            // rotate the sheet either way, then flatten its form
            float rx = x;
            // The rotate buttons use the measured "pbtn.N" places when present, else they flow
            // side by side.
            rx += Btn(g, small, PbX(0, rx), PbY(0, y), S(chrome["rotL"]), "", 0, () => Act("act", "rotL"), null) + 6;
            Btn(g, small, PbX(1, rx), PbY(1, y), S(chrome["rotR"]), "", 0, () => Act("act", "rotR"), null);
            y += (small.H > 0 ? small.H : 28) + 6;
            Btn(g, small, PbX(2, x), PbY(2, y), S(chrome["flatten"]), "", 0, () => Act("act", "flatten"), null);
        }

        // ---------------- status bar ----------------

        private void StatusBar(Graphics g, float x0, float y, float w)
        {
            var s = St("stat"); float h = s.H;
            Fill(g, R(x0, y, w, h), s.BgC);
            if (s.HasBorder) Fill(g, R(x0, y, w, Math.Max(1, s.Bw)), s.BorderC);
            var btn = St("sbtn"); var plain = St("sbtnOn");
            var input = St("stxt"); var plain2 = St("stxtOn");
            var sinput = St("sinput");
            var spg = St("spg");   // the "Page" and "of" words
            var spn = St("spn");   // the page number box
            var chrome = M.Chrome["status"] as JsonObject ?? new JsonObject();
            var nav = NK.A(chrome["nav"]);
            var views = NK.A(chrome["views"]);
            var words = NK.A(chrome["words"]);

            // The saved scroll is clamped to the statMax from the last paint before use; statMax
            // is recomputed near the end.
            statScroll = Math.Max(0, Math.Min(statScroll, statMax));
            int no = (int)NK.N(M.Sheet?["no"]);
            int of = (int)NK.N(M.Sheet?["of"]);

            // Everything in the row is shifted left by the scroll.
            float x = x0 + s.PadX - statScroll;
            float cyB = y + (h - btn.H) / 2;
            float btw = btn.W > 0 ? btn.W : 28;
            // StatX adds this offset to measured x values, so they move with x0 and with the
            // scroll.
            float dx = x0 - 300 - statScroll;
            var statIds = new[] { "svPF", "svPP", "svPX", "svPL" };
            var viewIds = new[] { "svSg", "svCt", "svSv", "svSh" };
            var wordIds = new Dictionary<string, string>
            {
                ["marks"] = "svML", ["snap"] = "svSnap", ["xhair"] = "svXh", ["snapm"] = "svSnM"
            };
            // clip to the row so what runs past it is hidden
            var save = g.Save(); g.SetClip(R(x0, y, w, h));

            // first and previous, the page number, then next and last
            for (int i = 0; i < Math.Min(2, nav.Count); i++)
            {
                var navK = S(nav[i]?["k"]);
                x = StatX(statIds[i], x);
                x += Btn(g, btn, x, cyB, "", S(nav[i]?["path"]), 16, () => Act("act", navK), navK == "first" ? "First sheet" : "Previous sheet",
                    no <= 1, btw) + 2;
            }
            x = StatX("pg", x);
            Txt(g, "Page", spg, x + spg.PadX, y, h);
            x += TW(g, "Page", spg) + spg.PadX * 2;
            x = StatX("svPN", x);
            // The page number box defaults to 52 pt wide, with the number centred.
            NK.Box(g, R(x, cyB, spn.W > 0 ? spn.W : 52, spn.H), spn, Px);
            Txt(g, no.ToString(System.Globalization.CultureInfo.InvariantCulture), spn, x + ((spn.W > 0 ? spn.W : 52) - TW(g, no.ToString(System.Globalization.CultureInfo.InvariantCulture), spn)) / 2, cyB, spn.H);
            x += (spn.W > 0 ? spn.W : 52) + 4;
            string ofTxt = "of " + of.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Txt(g, ofTxt, spg, x, y, h);
            x += TW(g, ofTxt, spg) + spg.PadX * 2;
            // Next and last are entries 2 and 3, disabled when no is at least of, which includes
            // an of of 0.
            for (int i = 2; i < nav.Count && i < 4; i++)
            {
                var navK = S(nav[i]?["k"]);
                x = StatX(statIds[i], x);
                x += Btn(g, btn, x, cyB, "", S(nav[i]?["path"]), 16, () => Act("act", navK), navK == "next" ? "Next sheet" : "Last sheet",
                    no >= of, btw) + 2;
            }
            // Where the page controls end, so the separator can sit midway to the zoom box.
            float ofEnd = x - 2;
            // the zoom and fit
            x += 8;
            x = StatX("svZ", x);
            StatSep(ofEnd, x);
            NK.Box(g, R(x, cyB, sinput.W > 0 ? sinput.W : 62, sinput.H), sinput, Px);
            float zw = sinput.W > 0 ? sinput.W : 62;
            // The zoom label comes from M.Zoom, which Zoomed keeps up to date.
            Txt(g, M.Zoom, sinput, x + (zw - TW(g, M.Zoom, sinput)) / 2, cyB, sinput.H);
            x += (sinput.W > 0 ? sinput.W : 62) + 4;
            x = StatX("svFit", x);
            // Fit acts on the canvas, then calls Zoomed to refresh the label.
            x += Btn(g, btn, x, cyB, "", S(chrome["fit"]), 16, () => { Page?.Fit(); Zoomed(); }, "Fit the page", false, btw, btn.H) + 8;

            float sve = x - 8;
            for (int i = 0; i < views.Count; i++)
            {
                var k = S(views[i]?["k"]);
                if (i < viewIds.Length) x = StatX(viewIds[i], x);
                // Separators go before views 0 and 2. View 0 is drawn "on", and view 1 is followed
                // by an 8 pt gap.
                if (i == 0 || i == 2) StatSep(sve, x);
                x += Btn(g, i == 0 ? plain : btn, x, cyB, "", S(views[i]?["path"]), 16, () => Act("act", k), null,
                    false, btw, btn.H) + (i == 1 ? 8 : 2);
                sve = x - (i == 1 ? 8 : 2);
            }
            x += 6;
            foreach (var word in words)
            {
                var k = S(word?["k"]);
                // Snap and crosshair take their "on" state from the canvas, not the model.
                bool on = k == "snap" && Page?.SnapOn == true || k == "xhair" && Page?.Xhair == true;
                // The hint is drawn just before the "snapm" word when there is one.
                if (k == "snapm") { x = StatX("hint", x + 2); var shint = St("shint"); Txt(g, "Shift: square", shint, x, y, h); x += TW(g, "Shift: square", shint) + 4; }
                if (wordIds.TryGetValue(k, out var sid)) x = StatX(sid, x);
                if (k is "marks" or "snap") StatSep(sve, x);
                x += Btn(g, on ? plain2 : input, x, cyB, S(word?["label"]), "", 0, () =>
                {
                    // Snap and crosshair toggle on the canvas and repaint without going through
                    // the model; other words go through Act.
                    if (k == "snap" && Page != null) { Page.ToggleSnap(); Invalidate(); }
                    else if (k == "xhair" && Page != null) { Page.ToggleXhair(); Invalidate(); }
                    else Act("act", k);
                }, null) + 4;
                sve = x - 4;
            }
            // Without a "snapm" word, the hint goes at the end of the words instead.
            if (!words.Any(wd => S(wd?["k"]) == "snapm"))
            {
                var shint = St("shint");
                x = StatX("hint", x + 6); Txt(g, "Shift: square", shint, x, y, h); x += TW(g, "Shift: square", shint) + 12;
            }

            var scale = St("scale");
            string scaleTxt = S(M.Sheet?["scale"]);
            float scaleW = TW(g, scaleTxt, scale) + scale.PadX * 2 + 2;
            float scaleX = StatX("svScale", x + 8);

            // The page size is right-aligned 8 pt before the scale.
            if (M.Size.Length > 0)
            {
                var size = St("size");
                float sw = TW(g, M.Size, size);
                Txt(g, M.Size, size, scaleX - sw - 8, y, h);
            }

            // the sheet's scale, marked once it has been calibrated; a click
            // opens the Measure menu
            bool cal = NK.N(M.Sheet?["cal"]) > 0;
            // A calibrated scale uses the input look with the "on" text colour.
            var scaleStyle = cal ? input : scale;
            var r = R(scaleX, cyB, scaleW, scale.H > 0 ? scale.H : 24);
            NK.Box(g, r, scaleStyle, Px);
            Txt(g, scaleTxt, scaleStyle, scaleX + scale.PadX, cyB, scale.H > 0 ? scale.H : 24, scaleW, cal ? plain2.FgC : scale.FgC);
            Hit(r, () => Act("menu", "Measure"), "The sheet's scale");

            // work out how much there is to scroll and remember where it is
            statMax = Math.Max(0, scaleX + scaleW + s.PadX + statScroll - (x0 + w));
            statScroll = Math.Min(statScroll, statMax);
            statRect = R(x0, y, w, h);

            // the arrows, only when there is something beyond that way
            bool more = statScroll < statMax - 2, less = statScroll > 2;
            Color bg = s.BgC;
            // A lone fade is drawn only when just one side has more; the arrows draw their own
            // fades.
            if (more && !less) Fade(x0 + w - 36, true, 36);
            if (less && !more) Fade(x0, false, 36);
            if (less) Arrow(x0, false);
            if (more) Arrow(x0 + w - 24, true);
            g.Restore(save);

            // a measured place in the row, shifted by how far it has scrolled
            float StatX(string id, float d) => At(id) is RectangleF a ? a.X + dx : d;

            // A 1 pt line midway between a and c. When the row's border colour is transparent, the
            // "sep" style's border is used.
            void StatSep(float a, float c)
                => Fill(g, R((a + c) / 2, y + (h - 20) / 2, 1, 20), s.BorderC.A > 0 ? s.BorderC : St("sep").BorderC);

            // a fade from clear to the bar's colour, towards the end that has more
            void Fade(float fx, bool right, float fw)
            {
                // Starts below the row's top border line, so the border stays visible.
                var wr = R(fx, y + Math.Max(1, s.Bw), fw, h - Math.Max(1, s.Bw));
                if (wr.Width <= 0) return;
                using (var fade = new LinearGradientBrush(
                    new RectangleF(wr.X - 0.5f, wr.Y, wr.Width + 1, wr.Height),
                    right ? Color.FromArgb(0, bg) : bg, right ? bg : Color.FromArgb(0, bg), 0f))
                    g.FillRectangle(fade, wr);
            }

            /// One of the scroll's arrows: a fade, a solid strip and a chevron,
            /// with a 24 pt wide hit zone.
            void Arrow(float cx, bool right)
            {
                // The hit zone is 24 pt wide, over the full row height.
                var hr = R(cx, y, 24, h);
                Fade(right ? cx : cx + 24 - 13.2f, right, 13.2f);
                Fill(g, R(right ? cx + 24 - 13.2f : cx, y + Math.Max(1, s.Bw), 13.2f, h - Math.Max(1, s.Bw)), bg);
                // the mark: a chevron stroked in the bar's text colour
                float mx = (cx + 12) * Px, my = (y + h / 2f) * Px;
                float lx = 3.5f * Px * (right ? 1 : -1);
                // The chevron is scaled by 16/24 in both height and stroke.
                float ty = 7 * Px * 16f / 24f * 1f;
                using var pen = new Pen(St("stxt").FgC, 2.4f * Px * 16f / 24f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                g.DrawLines(pen, new[] { new PointF(mx - lx, my - ty), new PointF(mx + lx, my), new PointF(mx - lx, my + ty) });
                Hit(hr, () =>
                {
                    // Each click moves by 70% of the row width, at least 80 pt, and is clamped to
                    // [0, statMax]; a 600 pt row moves 420.
                    statScroll = Math.Max(0, Math.Min(statMax, statScroll + (right ? 1 : -1) * Math.Max(80, w * 0.7f)));
                    Invalidate();
                }, right ? "More to the right" : "More to the left", null);
            }
        }

        public void Zoomed()
        {
            // The rounded percentage, or an empty string with no canvas.
            M.Zoom = Page == null ? "" : Math.Round(Page.ZoomPct).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            // Only the status strip is repainted.
            Invalidate(Rectangle.Round(R(0, Height / Px - St("stat").H, Width / Px, St("stat").H)));
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Over the status row when it overflows, one notch (Delta 120) moves 40 pt, and a
            // positive delta reduces the scroll. Elsewhere the wheel is handled as usual.
            if (statMax > 0 && statRect.Contains(e.Location))
            {
                statScroll = Math.Max(0, Math.Min(statMax, statScroll - e.Delta / 120f * 40));
                Invalidate(Rectangle.Round(statRect));
                return;
            }
            base.OnMouseWheel(e);
        }
        /// The editing shortcuts. Control+Z goes to the drawing itself while it
        /// is busy with a mark.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks the key as handled so WinForms stops processing it.
            switch (keyData)
            {
                case Keys.Control | Keys.Z:
                    // While the canvas is busy with a mark, Control+Z undoes on the canvas and
                    // sends nothing to the model.
                    if (Page?.Busy1745 == true) { Page.Undo(); return true; }
                    Act("act", "undo"); return true;
                case Keys.Control | Keys.Y:
                case Keys.Control | Keys.Shift | Keys.Z:
                    Act("act", "redo"); return true;
                // Enter is consumed only when the canvas reports it finished something; otherwise
                // normal handling continues.
                case Keys.Enter:
                    // Enter finishes what the drawing has in hand, if anything
                    if (Page != null && Page.Finish()) return true;
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
