/*
 * Draws the whole nest designer by hand on every paint. It lays out a top bar of job actions, a
 * column of part cards, and a centre view of the selected plate as a flat outline, an isometric
 * solid or the nested-sheet canvas. Beside that sit a field editor and a strip of sheet thumbnails
 * with totals. Every change goes through Rules: Run calls the engine, replaces the view V, clamps
 * Sel, reports saved edits through OnChange and repaints, while edits made on the sheets take the
 * Hand path instead. The painters and text boxes read only V, Sel, Mode and Tool. The native
 * children (the sheet canvas and the field boxes) are created lazily and placed during Draw, after
 * Centre has measured the middle column.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace DesktopWin;

// The nest designer: the parts list, views of the selected plate, its fields and the nested sheets,
// all drawn native over the engine's view.
public sealed class NestScreenWin : NKScreen
{
    /// <summary>
    /// The engine bridge that every read and edit goes through: Run, Hand, LoadSheets and the field
    /// commits all call it.
    /// </summary>
    public readonly NestRulesWin Rules;
    /// <summary>
    /// Replaced wholesale after each engine call that returns a JSON object; a reply that fails to
    /// parse leaves the previous view in place.
    /// </summary>
    public JsonObject V;                                  // the engine's view of the job
    /// <summary>
    /// Index into V's plates. Run clamps it to the last plate, but clicks and the add button set it
    /// directly, so Plate re-checks the range and yields null when it is out of bounds.
    /// </summary>
    public int Sel;
    /// <summary>
    /// Set by Show, the centre tabs and a sheet thumbnail; only "sheet" loads the canvas and makes
    /// it visible.
    /// </summary>
    public string Mode = "flat";                          // flat | 3d | sheet
    /// <summary>
    /// Only "select" and "measure" stay set: the holes and DXF tools act once and fall back to
    /// "select", and "measure" adds the readout box over the view.
    /// </summary>
    public string Tool = "select";                        // select | holes | dxf | measure
    /// <summary>
    /// Flipping it changes every style St looks up, because St passes !Light to DTTheme.Cur; the
    /// theme button also tells the host through OnTheme.
    /// </summary>
    public bool Light;
    /// <summary>
    /// Only picks the pop button's label and tip; the host's OnPop does the moving.
    /// </summary>
    public bool Popped;
    /// <summary>
    /// Stamped at the end of Run from the timestamp taken before the engine call, after the sheets
    /// have reloaded.
    /// </summary>
    public double LastMs;
    public readonly string Title;
    /// <summary>
    /// Fired by Run only when save is true, and by Hand after every sheet edit, in both cases only
    /// when the engine reports changes.
    /// </summary>
    public Action<JsonObject, int> OnChange;              // a finished edit's changes, with the selected plate
    public Action OnDone;
    public Action OnPop;
    /// <summary>
    /// Receives a short action name (import, settings, bars, quote, download, chat, dxf, min) for
    /// the host to carry out; nothing here waits on the result.
    /// </summary>
    public Action<string> OnAct;
    public Action<bool> OnTheme;
    /// <summary>
    /// Null until LoadSheets has at least one sheet, and disposed again when the engine returns
    /// none; LayoutKids, Centre and the thumbnails all test for null.
    /// </summary>
    private NativeNestCanvas canvas;

    /// <summary>
    /// Only stores its inputs; nothing is drawn or fetched until Open runs the engine's "open".
    /// </summary>
    public NestScreenWin(NestRulesWin rules, string title)
    {
        Rules = rules;
        Title = title;
    }

    /// <summary>
    /// Looks up a "nest."-prefixed style from the current theme, so every key passed here, such as
    /// "top" or "partOn", names a nest style.
    /// </summary>
    private DTStyle St(string k) => DTTheme.Cur(!Light).St("nest." + k);
    /// <summary>
    /// Falls back to a fixed dark grey when the theme gives the page no background.
    /// </summary>
    protected override Color PageBg => St("page").HasBg ? St("page").BgC : Color.FromArgb(20, 24, 28);
    private JsonArray Plates => NK.A(V?["plates"]);
    /// <summary>
    /// Null when Sel is out of range or the entry isn't an object, so every painter and commit
    /// checks it before reading fields.
    /// </summary>
    private JsonObject Plate => Sel >= 0 && Sel < Plates.Count ? Plates[Sel] as JsonObject : null;
    private static readonly CultureInfo AU = CultureInfo.GetCultureInfo("en-AU");
    /// <summary>
    /// Uses en-AU digit grouping and exactly d decimals: F(1234.56) gives "1,235" and F(1234.56, 2)
    /// gives "1,234.56".
    /// </summary>
    private static string F(double v, int d = 0) => v.ToString(d == 0 ? "#,0" : "#,0." + new string('0', d), AU);
    // Whole numbers stay whole; anything else gets one decimal.
    private static string Fmt(double v) => Math.Abs(v - Math.Round(v)) < 1e-9 ? F(v) : F(v, 1);

    /// <summary>
    /// Sel is set before the call so that Run's clamp measures the requested index against the
    /// opened job's plates; save is false, so opening never fires OnChange.
    /// </summary>
    public void Open(string state, string flags, int sel)
    {
        Sel = sel;
        Run("open", false, state, flags);
    }

    public void Show(string mode)
    {
        // Switching to "sheet" reloads with a jump to the first sheet holding the selected plate;
        // the other modes only repaint.
        Mode = mode;
        if (mode == "sheet") LoadSheets(true);
        Invalidate();
    }

    // One engine call, then repaint. `save` marks a real edit, whose changes are passed on.
    public void Run(string fn, bool save, params object[] args)
    {
        // Taken before the engine call so LastMs covers the call, the parse and any sheet reload.
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        var json = Rules.Call(fn, args);
        try
        {
            // Only a JSON object replaces V; a null reply, a non-object or malformed text (its
            // exception swallowed) leave the last view and selection as they were.
            if (json != null && JsonNode.Parse(json) is JsonObject v)
            {
                V = v;
                // Keeps Sel on a real plate: with 3 plates and Sel 5 it becomes 2, and with no
                // plates a non-negative Sel becomes 0, which Plate then treats as nothing
                // selected.
                Sel = Math.Min(Sel, Math.Max(0, Plates.Count - 1));
            }
        }
        catch { }
        if (save)
        {
            // The changes are read straight after the call so they belong to this edit; undo and
            // redo pass save as true, so they report changes too.
            var ch = Rules.Changes();
            if (ch != null) OnChange?.Invoke(ch, Sel);
        }
        // Reloaded without a jump, so the canvas stays on the sheet the user was looking at.
        if (Mode == "sheet") LoadSheets(false);
        LastMs = DTJs.Ms(t0);
        // The boxes are refreshed before the repaint so they show the engine's values, with any
        // focused box left alone.
        SyncFields();
        Invalidate();
    }

    // An engine edit of one of the selected plate's fields.
    private void Edit(string k, string v) => Run("edit", true, Sel, k, v);

    // ── sheets: the engine's view of the placed work, drawn native ─────────
    private bool cutPath;
    private string said = "";
    private RectangleF centreR;                           // the middle column, for sizing the canvas

    private void LoadSheets(bool jump)
    {
        // Asks the engine for the placed sheets, passing cutPath and the selected plate.
        var set = Rules.Sheets(cutPath, Sel);
        // With no sheets the canvas is removed and disposed, so Centre falls back to the
        // placeholder text.
        if (set == null || NK.A(set["sheets"]).Count == 0)
        {
            if (canvas != null)
            {
                Controls.Remove(canvas);
                canvas.Dispose();
                canvas = null;
            }
            return;
        }
        // A missing meta becomes an empty object, so NativeNestData is always built from an
        // object.
        var meta = set["meta"] as JsonObject ?? new JsonObject();
        var d = new NativeNestData(meta, 0);
        foreach (var s in NK.A(set["sheets"])) d.AddSheet(s);
        // The canvas events are wired only here, once per canvas; later loads just swap its data
        // with SetData.
        if (canvas == null)
        {
            canvas = new NativeNestCanvas(d);
            Controls.Add(canvas);
            // Edits made on the sheets go to the engine through Hand rather than Run.
            canvas.Edited += op => Hand(op);                                  // an edit on the sheets → engine op
            canvas.Said += m => { said = m; Invalidate(); };
            // Clicking a placed part selects the first plate whose mark it carries, keeping the
            // parts list, the fields and the sheets in step.
            canvas.Picked += p =>
            {
                // A part on a sheet, clicked → the parts list beside picks that plate too.
                var mk = NK.S(p?["mark"]);
                // IsMark takes the placed part's mark first, so a placed mark with a suffix such
                // as "B12-2" still selects plate "B12".
                for (var i = 0; i < Plates.Count; i++)
                    if (IsMark(mk, NK.S(Plates[i]?["mark"])))
                    {
                        Sel = i;
                        SyncFields();
                        Invalidate();
                        break;
                    }
            };
        }
        else canvas.SetData(d);
        // The jump uses SheetOfPick, which counts through V's groups, and moves the canvas only
        // when the plate is found on a sheet.
        if (jump) { var first = SheetOfPick(); if (first.HasValue) canvas.ShowSheet(first.Value); }
        // Lays the canvas into the middle column measured by the last paint's Centre.
        LayoutKids();
    }

    // An edit made on the sheets: the engine applies it, and the view and the sheets follow.
    private void Hand(JsonObject op)
    {
        // The engine applies the sheet op and returns its result along with a fresh sheet set.
        var (res, nset) = Rules.Op(op);
        // Read right after the op, before anything else calls the engine, so the reported changes
        // are this op's own.
        var ch = Rules.Changes();
        // The job view is fetched again only when the result says something changed; otherwise V
        // stays as it was.
        if (res != null && NK.B(res["changed"]))
        {
            var view = Rules.Call("view");
            try { if (view != null) V = JsonNode.Parse(view) as JsonObject; } catch { }
        }
        // The new sheet set replaces the canvas data whenever one comes back, even for an op that
        // changed nothing.
        if (nset != null && canvas != null)
        {
            var meta = nset["meta"] as JsonObject ?? new JsonObject();
            var d = new NativeNestData(meta, 0);
            foreach (var s in NK.A(nset["sheets"])) d.AddSheet(s);
            canvas.SetData(d);
        }
        if (ch != null) OnChange?.Invoke(ch, Sel);
        var msg = NK.S(res?["msg"]);
        // The caption shows the engine's own message, else "Done." when ok is true, else "Nothing
        // changed.".
        said = msg.Length > 0 ? msg : (NK.B(res?["ok"]) ? "Done." : "Nothing changed.");
        // Lets the canvas leave whatever waiting state it entered for this op.
        canvas?.ClearWait();
        SyncFields();
        Invalidate();
    }

    /// <summary>
    /// True when k equals m, or when k starts with m and the next character isn't a letter or
    /// digit: with m "B12", "B12" and "B12-3" match but "B123" and "B12a" don't.
    /// </summary>
    private static bool IsMark(string k, string m) => k == m
        || (k.StartsWith(m, StringComparison.Ordinal) && k.Length > m.Length && !char.IsLetterOrDigit(k[m.Length]));

    // The first sheet the selected plate sits on, counted through the engine's groups.
    private int? SheetOfPick()
    {
        // Without a selected plate there is nothing to find, so the sheet view stays where it is.
        var pick = Plate;
        if (pick == null) return null;
        var mk = NK.S(pick["mark"]);
        // The index is a running count across every group's sheets: with groups of 3 and 2 sheets,
        // finding the plate on the second group's second sheet returns 4.
        int n = 0;
        foreach (var g in NK.A(V?["groups"]))
            foreach (var sh in NK.A(g?["sheets"]))
            {
                if (NK.A(sh?["placements"]).Any(q => IsMark(NK.S(q?["mark"]), mk)))
                    return n;
                n++;
            }
        return null;
    }

    // ── the selected plate's fields, edited through the engine ─────
    private readonly Dictionary<string, TextBox> fields = new();

    private TextBox Box(string k)
    {
        // Boxes are made on first request, one per field key, and then reused on every paint.
        if (fields.TryGetValue(k, out var t)) return t;
        // Only the holes box is multiline, so it can hold several hole entries.
        t = new TextBox { BorderStyle = BorderStyle.None, Tag = k, Multiline = k == "holes" };
        Controls.Add(t);
        fields[k] = t;
        // Leaving a box commits it, so clicking elsewhere saves what was typed.
        t.Leave += (_, _) => Commit(k, t);
        t.KeyDown += (_, e) =>
        {
            // Enter commits; in the holes box Shift+Enter is let through so it can start a new
            // line.
            if (e.KeyCode == Keys.Enter && !(k == "holes" && e.Shift))
            {
                // Suppressing the key press keeps Enter from typing a newline or sounding after
                // the commit.
                e.SuppressKeyPress = true;
                Commit(k, t);
            }
        };
        // Repaints on focus loss so the greyed material hint can come back over an empty grade
        // box.
        t.LostFocus += (_, _) => Invalidate();
        // Fills the new box from the selected plate at once.
        SyncFields();
        return t;
    }

    // A field's text goes to the engine only when it differs from what the plate holds.
    private void Commit(string k, TextBox t)
    {
        var p = Plate;
        if (p == null) return;
        // The plate's value is formatted exactly as SyncFields shows it, commas stripped, so an
        // untouched box never sends an edit: a width of 1200 shows and compares as "1200".
        var now = k == "holes" ? NK.S(p["holesText"])
                : k == "grade" ? NK.S(p["grade"]) : Fmt(NK.N(p[k])).Replace(",", "");
        // The comparison is on text only, so typing "12.0" over "12" still sends an edit and the
        // engine decides what it means.
        if (t.Text.Trim() != now) Edit(k, t.Text.Trim());
    }

    private void SyncFields()
    {
        var p = Plate;
        foreach (var (k, t) in fields)
        {
            // Skipped boxes keep the user's text until they commit or leave.
            if (t.Focused) continue;                      // never fight the typist
            t.Text = p == null ? "" : k == "holes" ? NK.S(p["holesText"])
                   : k == "grade" ? NK.S(p["grade"]) : Fmt(NK.N(p[k])).Replace(",", "");
            // Width and length can't be edited while the plate has a prims outline, and every box
            // is disabled when no plate is selected.
            t.Enabled = p != null && !((k == "w" || k == "l") && p["prims"] is JsonArray);
        }
    }

    private void LayoutKids()
    {
        if (canvas != null)
        {
            // Uses the middle column that Centre measured on this paint.
            var r = Rectangle.Round(centreR);
            // The canvas shows only in sheet mode and only when the column is over 20 pixels each
            // way.
            canvas.Visible = Mode == "sheet" && r.Width > 20 && r.Height > 20;
            // Fit runs only when the bounds really change, so repaints don't refit the sheet view.
            if (canvas.Bounds != r)
            {
                canvas.Bounds = r;
                canvas.Fit();
            }
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Only repaints; the children are laid out inside Draw once the new column sizes are
        // known.
        Invalidate();
    }

    protected override void Draw(Graphics g)
    {
        var ts = St("top");
        // Fixed minimums, scaled by Px, keep the bars usable when the theme gives no heights: at
        // least 56 for the top and 150 for the bottom.
        float topH = Math.Max(ts.H, 56) * Px, botH = Math.Max(St("bot").H, 150) * Px;
        float leftW = 330 * Px, rightW = 380 * Px;

        TopBar(g, new RectangleF(0, 0, Width, topH));
        var body = new RectangleF(0, topH, Width, Height - topH - botH);
        using (var div = new Pen(ts.HasBorder ? ts.BorderC : Color.FromArgb(40, 255, 255, 255), 1))
        {
            g.DrawLine(div, leftW, body.Y, leftW, body.Bottom);
            g.DrawLine(div, Width - rightW, body.Y, Width - rightW, body.Bottom);
        }
        Parts(g, new RectangleF(0, body.Y, leftW, body.Height));
        // Centre must paint before LayoutKids, because it sets centreR, which the canvas is placed
        // into.
        Centre(g, new RectangleF(leftW + 1, body.Y, Width - leftW - rightW - 2, body.Height));
        Editor(g, new RectangleF(Width - rightW, body.Y, rightW, body.Height));
        SheetsBar(g, new RectangleF(0, Height - botH, Width, botH));
        LayoutKids();
    }

    // ── top bar: mark → file ops → Done / Pop / Min / Theme ──
    // Lays a button after another; returns its width.
    private float Btn(Graphics g, string t, DTStyle s, float x, float y, float h, Action go,
                      bool on = true, string tip = null)
    {
        // The width is the text plus padding on both sides, which the caller adds to its running
        // x.
        float w = NK.W(g, t, s, Px) + s.PadX * 2 * Px;
        // The button is centred in the bar's height and never shorter than 30 × Px.
        var r = new RectangleF(x, y + (h - Math.Max(s.H, 30) * Px) / 2, w, Math.Max(s.H, 30) * Px);
        NK.Box(g, r, s, Px);
        // A disabled button draws its text at reduced alpha and gets no hit area.
        NK.T(g, t, s, Px, r.X + s.PadX * Px, r.Y + (r.Height - NK.LineH(s, Px)) / 2, 1e6f,
             on ? null : Color.FromArgb(115, s.FgC));
        if (on && go != null) Hit(r, go, tip);
        return w;
    }

    // An icon button: the page's own drawn marks, not emoji.
    private float IconBtn(Graphics g, Action<Graphics, float, float, float, Color> icon, DTStyle s,
                          float x, float y, float h, Action go, bool on, string tip)
    {
        // A square of at least 30 × Px, plus 6 × Px of width; the icon is drawn at 15 × Px in the
        // middle.
        float d = Math.Max(s.H, 30) * Px, w = d + 6 * Px;
        var r = new RectangleF(x, y + (h - d) / 2, w, d);
        NK.Box(g, r, s, Px);
        // Disabled icons are drawn at alpha 90 and, like Btn, get no click.
        icon(g, r.X + w / 2, r.Y + d / 2, 15 * Px, on ? s.FgC : Color.FromArgb(90, s.FgC));
        if (on && go != null) Hit(r, go, tip);
        return w;
    }

    private void TopBar(Graphics g, RectangleF r)
    {
        var top = St("top");
        // The bar uses only the top style's background; its border is drawn as a single bottom
        // line.
        NK.Box(g, r, new DTStyle(0, 400, 0, false, "", top.Bg), Px);
        if (top.HasBorder)
            using (var pen = new Pen(top.BorderC, Math.Max(1f, top.Bw * Px)))
                g.DrawLine(pen, 0, r.Bottom - .5f, r.Right, r.Bottom - .5f);

        float x = top.PadX * Px;
        var logo = St("logo");
        var mark = new RectangleF(x, r.Y + (r.Height - 28 * Px) / 2, 28 * Px, 28 * Px);
        NK.Box(g, mark, logo, Px);
        NK.T(g, "N", logo, Px, mark.X + (28 * Px - NK.W(g, "N", logo, Px)) / 2,
             mark.Y + (28 * Px - NK.LineH(logo, Px)) / 2);
        x = mark.Right + 10 * Px;
        // x moves past the app name by the width T returns, plus a gap.
        x += NK.T(g, "DrivenNest", St("app"), Px, x, r.Y + (r.Height - NK.LineH(St("app"), Px)) / 2) + 14 * Px;

        // The job's name, or the title given when it has none.
        var name = St("name");
        string title = NK.S(V?["name"]);
        if (title.Length == 0) title = Title;
        // The name box is at least 90 × Px and at most the style width (160 when smaller) × Px: a
        // title 300 pixels wide is cut to 160 × Px when the style sets no width.
        float nw = Math.Max(90 * Px, Math.Min(Math.Max(name.W, 160) * Px,
                                              NK.W(g, title, name, Px) + name.PadX * 2 * Px));
        var nb = new RectangleF(x, r.Y + (r.Height - Math.Max(name.H, 30) * Px) / 2,
                                nw, Math.Max(name.H, 30) * Px);
        NK.Box(g, nb, name, Px);
        NK.T(g, title, name, Px, nb.X + name.PadX * Px, nb.Y + (nb.Height - NK.LineH(name, Px)) / 2,
             nw - name.PadX * 2 * Px);
        x = nb.Right + 10 * Px;

        var bs = St("btn");
        // The view's undo and redo counts enable the two buttons; both run with save set, so their
        // changes reach OnChange.
        int undo = (int)(NK.N(V?["undo"])), redo = (int)(NK.N(V?["redo"]));
        x += IconBtn(g, (gg, cx, cy, sz, c) => NK.Undo(gg, cx, cy, sz, c, false), bs, x, r.Y, r.Height,
                     () => Run("undo", true), undo > 0, "Undo") + 6 * Px;
        x += IconBtn(g, (gg, cx, cy, sz, c) => NK.Undo(gg, cx, cy, sz, c, true), bs, x, r.Y, r.Height,
                     () => Run("redo", true), redo > 0, "Redo") + 10 * Px;
        // The Bars button shows only when the view's nb.on flag is true.
        if (NK.B(V?["nb"]?["on"])) x += Btn(g, "Bars", bs, x, r.Y, r.Height, () => OnAct?.Invoke("bars")) + 6 * Px;
        x += Btn(g, "Import STEP / CSV", bs, x, r.Y, r.Height, () => OnAct?.Invoke("import")) + 6 * Px;
        Btn(g, "Settings", bs, x, r.Y, r.Height, () => OnAct?.Invoke("settings"));

        // The right-hand group is laid from the right edge leftwards, so rx shrinks with each
        // button.
        float rx = r.Right - top.PadX * Px;
        var done = St("done");
        // Each call measures its text, steps rx left by that width, draws there and leaves an 8 ×
        // Px gap before the next.
        Action<string, DTStyle, Action, string> right = (t, s, go, tip) =>
        {
            float w = NK.W(g, t, s, Px) + s.PadX * 2 * Px;
            rx -= w;
            Btn(g, t, s, rx, r.Y, r.Height, go, true, tip);
            rx -= 8 * Px;
        };
        // Done is drawn first and so sits rightmost; the later calls land further left in the
        // order they're made.
        right("Done", done, () => OnDone?.Invoke(), null);
        // The pop button appears only when the host has set OnPop.
        if (OnPop != null) right(Popped ? "Put back" : "Pop out", bs, () => OnPop?.Invoke(), Popped ? "Back into the main window" : "Its own window (a second screen)");
        right("–", done, () => OnAct?.Invoke("min"), "Tuck DrivenNest away to a tab");
        right(Light ? "☾" : "☀", bs, () =>
        {
            Light = !Light;
            OnTheme?.Invoke(Light);
            Invalidate();
        }, Light ? "Dark mode" : "Light mode");
        right("Convert to quote", bs, () => OnAct?.Invoke("quote"), null);
        right("Download ▾", bs, () => OnAct?.Invoke("download"), null);

        // Chat, left of the right-hand buttons.
        float d = Math.Max(bs.H, 30) * Px;
        // The chat button takes the slot left of the last text button, sized like an icon button.
        rx -= d + 6 * Px;
        IconBtn(g, NK.Bubble, bs, rx, r.Y, r.Height, () => OnAct?.Invoke("chat"), true, "Chat");
        rx -= 8 * Px;
    }

    // ── left: the quote's parts ────────────────────────────────────────────
    // A plate's outline: its prims chained into loops when it has them, else the w × l rectangle and its holes.
    private static System.Drawing.Drawing2D.GraphicsPath Outline(double w, double l, JsonArray prims,
                                                                 JsonArray holes,
                                                                 Func<double, double, PointF> map)
    {
        // Straight-line distance between two points, used to decide whether segment ends meet.
        double D((double, double) u, (double, double) v) =>
            Math.Sqrt((u.Item1 - v.Item1) * (u.Item1 - v.Item1)
                      + (u.Item2 - v.Item2) * (u.Item2 - v.Item2));
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        if (prims != null && prims.Count > 0)
        {
            // Open runs, meaning lines and arcs, go into edges to be chained into loops; full
            // circles are already closed and go straight into arcs, the list of finished loops.
            var edges = new List<List<(double, double)>>();
            var arcs = new List<List<(double, double)>>();
            foreach (var p in prims)
            {
                var t = NK.S(p?["t"]);
                var a = NK.A(p?["a"]).Select(NK.N).ToArray();
                // An "L" prim holds x1, y1, x2, y2 and becomes a two-point run; a "C" prim holds
                // cx, cy, r and becomes a closed ring of 72 points at 5° steps.
                if (t == "L" && a.Length >= 4) edges.Add(new List<(double, double)>
                    { (a[0], a[1]), (a[2], a[3]) });
                else if (t == "C" && a.Length >= 3)
                    arcs.Add(Enumerable.Range(0, 72)
                        .Select(i => (a[0] + a[2] * Math.Cos(i * Math.PI / 36), a[1] + a[2] * Math.Sin(i * Math.PI / 36)))
                        .ToList());
                else if (t == "A" && a.Length >= 5)
                {
                    // An "A" prim holds cx, cy, r and start and end angles in degrees; the sweep
                    // is brought into (0, 360], so 350 to 10 gives 20.
                    double sw = a[4] - a[3];
                    while (sw <= 0) sw += 360;
                    while (sw > 360) sw -= 360;
                    // About one point per 4° and never fewer than 8 segments: a 20° arc gets 8
                    // segments, or 9 points at 2.5° steps.
                    int n = Math.Max(8, (int)(sw / 4));
                    edges.Add(Enumerable.Range(0, n + 1)
                        .Select(i =>
                        {
                            double r = (a[3] + sw * i / n) * Math.PI / 180;
                            return (a[0] + a[2] * Math.Cos(r), a[1] + a[2] * Math.Sin(r));
                        }).ToList());
                }
            }
            // Each pass starts a loop from the first remaining run and keeps appending runs whose
            // start or end lies within 0.5 of the chain's tail.
            while (edges.Count > 0)
            {
                var ch = edges[0];
                edges.RemoveAt(0);
                bool grew = true;
                // Growth stops when the chain closes within 0.5 or no run fits; an unclosed chain
                // is still kept.
                while (grew && D(ch[0], ch[^1]) > 0.5)
                {
                    grew = false;
                    for (int i = 0; i < edges.Count; i++)
                    {
                        var e = edges[i];
                        if (D(e[0], ch[^1]) <= 0.5)
                        {
                            ch.AddRange(e.Skip(1)); edges.RemoveAt(i); grew = true; break;
                        }
                        // A run meeting the tail at its far end is appended reversed, so prims can
                        // be given in either direction.
                        if (D(e[^1], ch[^1]) <= 0.5)
                        {
                            ch.AddRange(e.AsEnumerable().Reverse().Skip(1)); edges.RemoveAt(i); grew = true; break;
                        }
                    }
                }
                // The finished chain joins the loops, closed or not.
                arcs.Add(ch);
            }
            // Loops with a single point are skipped, since AddLines needs at least two points.
            foreach (var ch in arcs.Where(x => x.Count > 1))
            {
                path.StartFigure();
                path.AddLines(ch.Select(pt => map(pt.Item1, pt.Item2)).ToArray());
                path.CloseFigure();
            }
        }
        else
        {
            path.StartFigure();
            // Without prims the outline is the w × l rectangle from the origin.
            path.AddLines(new[] { map(0, 0), map(w, 0), map(w, l), map(0, l) });
            path.CloseFigure();
            foreach (var h in holes ?? new JsonArray())
            {
                var a = NK.A(h).Select(NK.N).ToArray();
                // Each hole is [x, y, diameter]; short entries and diameters of zero or less are
                // skipped.
                if (a.Length < 3 || a[2] <= 0) continue;
                // A circle of 48 segments; the 49th point repeats the first to close it.
                double rr = a[2] / 2;
                path.StartFigure();
                path.AddLines(Enumerable.Range(0, 49)
                    .Select(i => map(a[0] + rr * Math.Cos(i * Math.PI / 24), a[1] + rr * Math.Sin(i * Math.PI / 24)))
                    .ToArray());
                path.CloseFigure();
            }
        }
        return path;
    }

    private void Parts(Graphics g, RectangleF r)
    {
        var left = St("left");
        float x = r.X + Math.Max(left.PadX, 14) * Px;
        float w = r.Width - Math.Max(left.PadX, 14) * Px * 2;
        float y = r.Y + 16 * Px;
        var plates = Plates;
        // The header shows how many plates and the sum of their quantities.
        double total = plates.Sum(p => NK.N(p?["qty"]));
        var kHead = St("leftHead");
        NK.T(g, $"Parts · {plates.Count}", kHead, Px, x, y);
        NK.T(g, F(total) + " pieces", kHead, Px, x + w, y, 1e6f, null, true);
        y += NK.LineH(kHead, Px) + 10 * Px;

        // The cards are clipped to the column.
        var save = g.Save();
        // Cards that run past the column's bottom are clipped rather than drawn over the add
        // button's space.
        g.SetClip(new RectangleF(r.X, y, r.Width, r.Bottom - y));
        for (int i = 0; i < plates.Count; i++)
        {
            var p = plates[i] as JsonObject;
            bool on = i == Sel;
            var s = St(on ? "partOn" : "part");
            bool warn = NK.S(p?["status"]?["c"]) == "w";
            float rowH = Math.Max(s.H, 70) * Px;
            var row = new RectangleF(x, y, w, rowH);
            // Stops at the first card whose top is below the column, so off-screen cards get no
            // click areas.
            if (row.Top > r.Bottom) break;
            NK.Box(g, row, s, Px);

            // The plate's outline as a thumbnail.
            var ps = St("partPic");
            var pic = new RectangleF(row.X + s.PadX * Px, row.Y + (rowH - 44 * Px) / 2, 62 * Px, 44 * Px);
            NK.Box(g, pic, ps, Px);
            double ow = NK.N(p?["w"]), ol = NK.N(p?["l"]);
            // Scales the longer side to about 31 × Px: a 2000 × 500 plate draws 31.2 by 7.8 at Px
            // 1, centred in the 62 × 44 box.
            float k = (float)Math.Min(26 / Math.Max(ow, 1), 26 / Math.Max(ol, 1)) * Px * 1.2f;
            float x0 = pic.X + (pic.Width - (float)ow * k) / 2, y0 = pic.Y + (pic.Height - (float)ol * k) / 2;
            // y is flipped through ol - b so the plate's y axis points up on screen.
            using (var plate = Outline(ow, ol, p?["prims"] as JsonArray, p?["holes"] as JsonArray,
                                       (a, b) => new PointF(x0 + (float)a * k, y0 + (float)(ol - b) * k)))
            using (var stroke = new Pen(St("thumb").HasBorder ? St("thumb").BorderC : Color.Gray,
                                        Math.Max(1, St("thumb").Bw)))
                g.DrawPath(stroke, plate);

            float tx = pic.Right + 12 * Px;
            float tw = row.Right - tx - 34 * Px;
            NK.T(g, NK.S(p?["mark"]), St("partMark"), Px, tx, row.Y + 10 * Px, tw);
            var lines = NK.Wrap(g, NK.S(p?["sub"]), St("partSub"), Px, tw, 2);
            float ty = row.Y + 10 * Px + NK.LineH(St("partMark"), Px);
            foreach (var ln in lines) { NK.T(g, ln, St("partSub"), Px, tx, ty, tw); ty += NK.LineH(St("partSub"), Px); }
            // A warning status adds its text as an extra line in the warn colour.
            if (warn) NK.T(g, NK.S(p?["status"]?["t"]), St("partSub"), Px, tx, ty, tw,
                           DTTheme.Cur(!Light).Color("--warn"));

            var ts2 = St("tick");
            var ck = new RectangleF(row.Right - 30 * Px, row.Y + (rowH - 22 * Px) / 2, 22 * Px, 22 * Px);
            // The tick circle takes the soft warn colour when warned, else the theme's tick
            // background or a faint green.
            using (var cb = new SolidBrush(warn ? DTTheme.Cur(!Light).Color("--warn-soft")
                                               : (ts2.HasBg ? ts2.BgC : Color.FromArgb(40, 57, 181, 74))))
                g.FillEllipse(cb, ck);
            string mark = warn ? "!" : "✓";
            NK.T(g, mark, ts2, Px,
                 ck.X + (ck.Width - NK.W(g, mark, ts2, Px)) / 2,
                 ck.Y + (ck.Height - NK.LineH(ts2, Px)) / 2,
                 color: warn ? DTTheme.Cur(!Light).Color("--warn") : null);

            // Copied so each card's click picks its own index and not the loop's final value.
            int idx = i;
            // Selecting a card refreshes the fields and, in sheet mode, reloads the sheets and
            // jumps to the plate's first sheet; the status text is the hover tip.
            Hit(row, () =>
            {
                // Focus leaves a field box first, so what was typed there commits to its own plate.
                Focus();
                Sel = idx;
                SyncFields();
                if (Mode == "sheet") LoadSheets(true);
                Invalidate();
            }, NK.S(p?["status"]?["t"]));
            y += rowH + 10 * Px;
        }

        var add = St("add");
        var addR = new RectangleF(x, y, w, Math.Max(add.H, 40) * Px);
        using (var path = NK.Round(addR, add.Radius * Px))
        using (var pen = new Pen(add.HasBorder ? add.BorderC : Color.Gray, Math.Max(1, add.Bw * Px))
               { DashPattern = new float[] { 4, 3 } })
            g.DrawPath(pen, path);
        NK.T(g, "+ Add a part", add, Px, addR.X + (addR.Width - NK.W(g, "+ Add a part", add, Px)) / 2,
             addR.Y + (addR.Height - NK.LineH(add, Px)) / 2);
        Hit(addR, () =>
        {
            // Sel points past the end before the engine adds the part, so Run's clamp selects the
            // new last plate before reporting; it is then taken to be the last one and selected.
            Sel = Plates.Count;
            Run("add", true);
            Sel = Math.Max(0, Plates.Count - 1);
            SyncFields();
            Invalidate();
        });
        // Restores the graphics state saved before clipping, so the other panes draw unclipped.
        g.Restore(save);
    }

    // ── centre: three views over the selected plate, and the working tools ──
    private void Centre(Graphics g, RectangleF r)
    {
        float x = r.X + 18 * Px, y = r.Y + 16 * Px;
        float th = Math.Max(St("tab").H, 32) * Px;
        // Choosing the sheet tab also loads the sheets with a jump to the selected plate.
        foreach (var (v, label) in new[] { ("flat", "Flat plate"), ("3d", "3D"), ("sheet", "On the sheet") })
            x += Btn(g, label, St(Mode == v ? "tabOn" : "tab"), x, y, th, () =>
            {
                Mode = v;
                if (v == "sheet") LoadSheets(true);
                Invalidate();
            }) + 8 * Px;

        // The tools, over the bottom of the canvas.
        var tools = St("tools");
        float tk = Math.Max(tools.H, 44) * Px;
        // The view fills the space between the tabs and the tools bar, leaving 24 × Px below it.
        var view = new RectangleF(r.X, y + th + 8 * Px, r.Width, r.Bottom - (y + th + 8 * Px) - tk - 24 * Px);
        centreR = view;                                   // the sheet canvas fits into this

        var p = Plate;
        // Flat and 3D draw only with a plate selected; sheet mode draws nothing here when the
        // canvas exists, because the canvas covers this area.
        if (Mode == "flat" && p != null) Flat(g, view, p);
        else if (Mode == "3d" && p != null) Iso(g, view, p);
        else if (Mode == "sheet" && canvas == null)
        {
            var m = "The nested sheets show here as you add parts.";
            NK.T(g, m, St("sheetCap"), Px, view.X + (view.Width - NK.W(g, m, St("sheetCap"), Px)) / 2,
                 view.Y + view.Height / 2, color: St("partSub").FgC);
        }
        // The sheets' caption, as the canvas last said it.
        if (Mode == "sheet" && said.Length > 0)
            NK.T(g, said, St("sheetCap"), Px, view.X + 12 * Px, view.Bottom - 20 * Px, view.Width - 24 * Px);

        // The measure readout floats in the view's corner.
        if (Tool == "measure" && p != null)
        {
            // The measure card reads the plate's mark, size, thickness and weight straight from V.
            var m = new RectangleF(view.X + 18 * Px, view.Y + 14 * Px, 210 * Px, 70 * Px);
            using (var path = NK.Round(m, 10 * Px))
            using (var br = new SolidBrush(tools.HasBg ? tools.BgC : Color.FromArgb(30, 34, 38)))
            { g.FillPath(br, path); using (var pen = new Pen(tools.HasBorder ? tools.BorderC : Color.Gray, 1)) g.DrawPath(pen, path); }
            var rs = new DTStyle(13.5f, 400, 0, false, St("page").Fg);
            var rb = new DTStyle(13.5f, 700, 0, false, St("page").Fg);
            NK.T(g, NK.S(p["mark"]), rb, Px, m.X + 12 * Px, m.Y + 8 * Px);
            NK.T(g, $"{F(NK.N(p["w"]))} × {F(NK.N(p["l"]))} mm · {Fmt(NK.N(p["thk"]))} mm", rs, Px, m.X + 12 * Px, m.Y + 28 * Px);
            NK.T(g, F(NK.N(p["kg"]), 1) + " kg each", rs, Px, m.X + 12 * Px, m.Y + 47 * Px);
        }
        var items = new (string Id, string Label)[] {
            ("select", "Select"), ("holes", "Holes"), ("dxf", "Open a DXF"), ("measure", "Measure") };
        // Each tool button is measured with the style it will draw in, plus the plain tool style's
        // padding.
        var widths = items.Select(t => NK.W(g, t.Label, St(Tool == t.Id ? "toolOn" : "tool"), Px)
                                       + St("tool").PadX * 2 * Px).ToArray();
        float tw = widths.Sum() + 4 * Px * (items.Length - 1) + tools.PadX * 2 * Px;
        // The tools bar is centred in the column, 18 × Px above its bottom.
        var bar = new RectangleF(r.X + (r.Width - tw) / 2, r.Bottom - tk - 18 * Px, tw, tk);
        NK.Box(g, bar, tools, Px);
        float bx = bar.X + tools.PadX * Px;
        for (int i = 0; i < items.Length; i++)
        {
            var id = items[i].Id;
            Btn(g, items[i].Label, St(Tool == id ? "toolOn" : "tool"), bx, bar.Y, bar.Height, () =>
            {
                // Holes focuses the holes text box and DXF hands off to the host; both leave the
                // tool on Select.
                if (id == "holes") { Tool = "select"; Box("holes").Focus(); }
                else if (id == "dxf") { Tool = "select"; OnAct?.Invoke("dxf"); }
                else Tool = id;
                Invalidate();
            });
            bx += widths[i] + 4 * Px;
        }
    }

    private void Flat(Graphics g, RectangleF v, JsonObject p)
    {
        double w = NK.N(p["w"]), l = NK.N(p["l"]);
        if (w <= 0 || l <= 0) return;
        // Drawing is laid out on a virtual 900 × 560 canvas scaled by c: a view of 1800 × 1120
        // gives c = 2.
        float c = Math.Min(v.Width / 900, v.Height / 560);
        float x0 = v.X + (v.Width - 900 * c) / 2, y0 = v.Y + (v.Height - 560 * c) / 2;
        // The plate fits a 780 × 440 area inside a 60 margin: 2400 × 1200 gives k = 0.325 × c, so
        // it spans the full 780 × c width.
        float k = (float)Math.Min(780 / w, 440 / l) * c;
        float ox = x0 + 60 * c + (780 * c - (float)w * k) / 2;
        float oy = y0 + 60 * c + (440 * c - (float)l * k) / 2;
        // Plate coordinates map to screen with y flipped through l - b, so y runs up.
        PointF map(double a, double b) => new(ox + (float)a * k, oy + (float)(l - b) * k);
        var fst = St("flatPlate");

        // The outline from its prims, else the rectangle, with its holes drawn on their own.
        var prims = p["prims"] as JsonArray;
        // Holes are left out of the outline here, so the fill covers them and they are stroked
        // separately on top.
        using (var path = Outline(w, l, prims, null, map))
        {
            using var fill = new SolidBrush(DTTheme.Parse(fst.Fg) ?? Color.FromArgb(60, 70, 80));
            g.FillPath(fill, path);
            using var stroke = new Pen(fst.HasBorder ? fst.BorderC : Color.Silver, Math.Max(1, fst.Bw));
            g.DrawPath(stroke, path);
        }
        // Separate hole circles appear only for plates without prims.
        if (prims == null)
        {
            var hs = St("flatHole");
            using var pen = new Pen(hs.HasBorder ? hs.BorderC : Color.Silver, Math.Max(1, hs.Bw));
            foreach (var hh in NK.A(p["holes"]))
            {
                var a = NK.A(hh).Select(NK.N).ToArray();
                if (a.Length < 3 || a[2] <= 0) continue;
                var c2 = map(a[0], a[1]);
                // Hole circles are drawn at 1.1 times their scaled radius.
                float rr = (float)(a[2] / 2 * k * 1.1);
                g.DrawEllipse(pen, c2.X - rr, c2.Y - rr, rr * 2, rr * 2);
            }
        }
        // dimension readout under and beside
        var t = St("flatText");
        // The size labels take the view's own text colour, else the page's.
        var ts = new DTStyle(t.Size * Math.Max(0.7f, Math.Min(1, c)), t.Weight, 0, false,
                             DTTheme.Parse(t.Fg) is {} ? t.Fg : St("page").Fg);
        // The labels shrink with c but never below 70% of the theme size; the width label sits
        // centred under the plate.
        var unit = F(w) + " mm";
        NK.T(g, unit, ts, Px, x0 + 450 * c - NK.W(g, unit, ts, Px) / 2, y0 + 534 * c);
        var g2 = g.Save();
        // The length label is drawn after a quarter turn about a point left of the plate, centred
        // on that point.
        g.TranslateTransform(x0 + 30 * c, y0 + 280 * c);
        g.RotateTransform(-90);
        var lab = F(l) + " mm";
        NK.T(g, lab, ts, Px, -NK.W(g, lab, ts, Px) / 2, -NK.LineH(ts, Px) / 2);
        g.Restore(g2);
    }

    private void Iso(Graphics g, RectangleF v, JsonObject p)
    {
        double w = NK.N(p["w"]), l = NK.N(p["l"]), th = NK.N(p["thk"]);
        if (w <= 0 || l <= 0) return;
        // Thickness is shown at least 4% of the shorter side so the edge is visible: 2000 × 1000 ×
        // 10 draws a 40-deep slab.
        double t = Math.Max(th, Math.Min(w, l) * 0.04), c30 = Math.Cos(Math.PI / 6);
        double spanX = (w + l) * c30, spanY = (w + l) * 0.5 + t;
        // The scale fits the isometric span inside the view, leaving 160 pixels across and 120
        // down spare.
        double s = Math.Min((v.Width - 160) / spanX, (v.Height - 120) / spanY);
        // These offsets centre the projected slab in the view.
        double ox = v.X + v.Width / 2 - (w - l) * c30 * s / 2;
        double oy = v.Y + v.Height / 2 + ((w + l) * 0.5 - t) * s / 2;

        // sidewall band from the outline, stacked up to depth t
        var fst = St("flatPlate");
        Color side = DTTheme.Parse(fst.Fg) ?? Color.FromArgb(60, 70, 80);
        Color edge = fst.HasBorder ? fst.BorderC : Color.Silver;
        var prims = p["prims"] as JsonArray;
        // Standard isometric projection: x and y go 30° each side of the vertical, and z lifts
        // straight up.
        PointF proj(double x, double y, double z) => new(
            (float)(ox + (x - y) * c30 * s), (float)(oy - ((x + y) * 0.5 + z) * s));
        {
            // the plate section from its outline, at the bottom and at depth
            int steps = Math.Max(2, (int)(t * s / 1.5));
            // Stacks filled outlines about every 1.5 pixels of projected depth, at least 2, rising
            // from 18% to 30% opacity to shade the side wall.
            for (int i = 0; i < steps; i++)
            {
                double z = t * i / steps;
                using var path = Outline(w, l, prims, null, (a, b) => proj(a, b, z));
                using var shade = new SolidBrush(Color.FromArgb((int)(255 * (0.18 + 0.12 * i / steps)), edge));
                g.FillPath(shade, path);
            }
        }
        // A faint outline at z 0 marks the bottom edge.
        using (var path = Outline(w, l, prims, null, (a, b) => proj(a, b, 0)))
        using (var pen = new Pen(Color.FromArgb(115, edge), 1))
            g.DrawPath(pen, path);
        // The top face at depth t carries the holes; Outline draws them only when the plate has no
        // prims.
        using (var top = Outline(w, l, prims, p["holes"] as JsonArray, (a, b) => proj(a, b, t)))
        {
            using var fill = new SolidBrush(side);
            g.FillPath(fill, top);
            using var pen = new Pen(edge, Math.Max(1, fst.Bw));
            g.DrawPath(pen, top);
        }
        var ts = St("flatText");
        // The caption gives the real thickness, not the exaggerated depth.
        var caption = Fmt(th) + " mm " + NK.S(p["mat"]);
        var ds = new DTStyle(ts.Size - 2, ts.Weight, 0, false,
                             DTTheme.Parse(ts.Fg) is {} ? ts.Fg : St("page").Fg);
        NK.T(g, caption, ds, Px, v.X + (v.Width - NK.W(g, caption, ds, Px)) / 2, v.Bottom - 30 * Px);
    }

    // ── right: the selected plate's fields ─────────────────────────────────
    private void Editor(Graphics g, RectangleF r)
    {
        var pane = St("right");
        float x = r.X + Math.Max(pane.PadX, 16) * Px, w = r.Width - Math.Max(pane.PadX, 16) * Px * 2;
        float y = r.Y + 16 * Px;
        var p = Plate;
        // With no plate every field box is hidden, since the boxes are native controls that would
        // otherwise stay on screen.
        if (p == null) { NK.T(g, "No plates yet.", St("label"), Px, x, y); foreach (var t in fields.Values) t.Visible = false; return; }

        NK.T(g, NK.S(p["mark"]) + (NK.S(p["desc"]).Length > 0 ? " " + NK.S(p["desc"]) : ""),
             St("h3"), Px, x, y, w);
        y += NK.LineH(St("h3"), Px) + 8 * Px;

        var card = St("card");
        var lab = St("label");
        var inp = St("input");
        float ih = Math.Max(inp.H, 34) * Px;
        // One field's height: its label line, a 4 × Px gap and the input.
        float FH = NK.LineH(lab, Px) + 4 * Px + ih;
        // Collects the keys drawn this paint so the rest can be hidden at the end.
        var shown = new HashSet<string>();
        float cx0 = x + card.PadX * Px, cw0 = w - card.PadX * Px * 2;
        float half = (cw0 - 10 * Px) / 2;

        void Field(string label, string key, float fx, float fy, float fw)
        {
            // Draws the label and input frame, then places the native box inside the frame,
            // vertically centred on its font height.
            NK.T(g, label, lab, Px, fx, fy);
            var frame = new RectangleF(fx, fy + NK.LineH(lab, Px) + 4 * Px, fw, ih);
            NK.Box(g, frame, inp, Px);
            var t = Box(key);
            t.Font = inp.Font(Px);
            t.BackColor = inp.HasBg ? inp.BgC : PageBg;
            t.ForeColor = inp.FgC;
            var field = Rectangle.Round(new RectangleF(frame.X + inp.PadX * Px,
                                                       frame.Y + (ih - t.Font.GetHeight()) / 2,
                                                       fw - inp.PadX * 2 * Px, t.Font.GetHeight() + 2));
            // Bounds are set only on change, to avoid relayout on every paint.
            if (t.Bounds != field) t.Bounds = field;
            shown.Add(key);
            // An empty grade box, when it isn't focused, shows the plate's material greyed and
            // hides the real box; clicking the frame shows and focuses it.
            string grey = key == "grade" ? NK.S(p["mat"]) : "";
            bool ghost = grey.Length > 0 && t.Text.Length == 0 && !t.Focused;
            if (ghost)
            {
                NK.T(g, grey, inp, Px, field.X, frame.Y + (ih - NK.LineH(inp, Px)) / 2, field.Width,
                     Color.FromArgb(140, inp.FgC));
                Hit(frame, () =>
                {
                    t.Visible = true;
                    t.Focus();
                }, cursor: Cursors.IBeam);
            }
            t.Visible = !ghost;
        }

        // A card: its box and heading, sized by the end its body reports; returns the y below it.
        float Section(string k, float y0, Func<float, float> body)
        {
            // The body callback reports where its content ends; the card's box and heading are
            // drawn before the fields are placed, so fields paint on top.
            float bodyEnd = body(y0 + card.PadY * Px + NK.LineH(St("cardK"), Px) + 8 * Px);
            var cr = new RectangleF(x, y0, w, bodyEnd - y0 + card.PadY * Px);
            NK.Box(g, cr, card, Px);
            NK.T(g, k, St("cardK"), Px, x + card.PadX * Px, y0 + card.PadY * Px);
            return cr.Bottom + 12 * Px;
        }

        var row = St("row");
        var rowV = St("rowV");
        float rh = Math.Max(row.H, 30) * Px;
        // Draws a label left and a value right-aligned in one row, in the row and rowV styles and
        // rh high.
        void RowLine(string a, string b, float ry)
        {
            NK.T(g, a, row, Px, cx0, ry + (rh - NK.LineH(row, Px)) / 2, cw0 / 2);
            NK.T(g, b, rowV, Px, cx0 + cw0, ry + (rh - NK.LineH(rowV, Px)) / 2, Math.Max(cw0 / 2, cw0 - NK.W(g, a, row, Px) - 12 * Px), null, true);
        }

        // Plate
        y = Section("Plate", y, yy => yy + FH * 3 + 20 * Px);
        // Works back from Section's return, bottom plus padding and gap, to the body's top: the
        // same start the callback was given.
        float fy = y - 12 * Px - card.PadY * Px - (FH * 3 + 20 * Px);
        Field("Thickness", "thk", cx0, fy, half);
        Field("Qty", "qty", cx0 + half + 10 * Px, fy, half);
        fy += FH + 10 * Px;
        Field("Width", "w", cx0, fy, half);
        Field("Length", "l", cx0 + half + 10 * Px, fy, half);
        fy += FH + 10 * Px;
        Field("Material", "grade", cx0, fy, cw0);

        // Holes
        bool prims = p["prims"] is JsonArray;
        var holesA = NK.A(p["holes"]);
        // A plate with prims shows one summary row; otherwise one row per hole plus the holes text
        // field.
        int nRows = prims ? 1 : holesA.Count;
        y = Section($"Holes · {(prims ? (int)NK.N(p["pierces"]) : holesA.Count)}", y,
                    yy => yy + nRows * rh + (prims ? 0 : FH + 10 * Px));
        // As with the plate card, the holes card's body start is recovered from Section's return.
        float hy = y - 12 * Px - card.PadY * Px - nRows * rh - (prims ? 0 : FH + 10 * Px);
        if (prims) RowLine("From its DXF", $"{F(NK.N(p["cut"]), 2)} m to cut · {(int)NK.N(p["pierces"])} pierces", hy);
        else
        {
            foreach (var h in holesA)
            {
                var a = NK.A(h).Select(NK.N).ToArray();
                // Entries with fewer than three numbers draw nothing but still take a row,
                // matching the height the card was sized for.
                if (a.Length >= 3) RowLine("Ø" + Fmt(a[2]), "at " + F(a[0]) + ", " + F(a[1]), hy);
                hy += rh;
            }
            // The holes field sits under the rows, at the same offset the card allowed.
            Field("Holes (Ø@x,y; …)", "holes", cx0, hy + 6 * Px, cw0);
        }

        // Laser
        if (p["laser"] is JsonObject lz)
        {
            var from = NK.S(lz["from"]);
            // The laser card has a second row only when the view gives a non-empty from.
            var n2 = from.Length > 0 ? 2 : 1;
            y = Section("On the laser", y, yy => yy + n2 * rh);
            float ly = y - 12 * Px - card.PadY * Px - n2 * rh;
            RowLine(NK.S(lz["name"]), NK.S(lz["what"]), ly);
            if (from.Length > 0) RowLine("From", from, ly + rh);
        }

        // Boxes not drawn this paint, such as holes for a prims plate, are hidden so they don't
        // linger.
        foreach (var (k, t) in fields) if (!shown.Contains(k)) t.Visible = false;
    }

    // ── bottom: sheets per material, the totals, and the day ───────────────
    private void SheetsBar(Graphics g, RectangleF r)
    {
        var bot = St("bot");
        NK.Box(g, r, new DTStyle(0, 400, 0, false, "", bot.Bg), Px);
        if (bot.HasBorder)
            using (var pen = new Pen(bot.BorderC, Math.Max(1, bot.Bw * Px)))
                g.DrawLine(pen, 0, r.Y + .5f, r.Right, r.Y + .5f);

        float x = r.X + Math.Max(bot.PadX, 18) * Px;
        float y = r.Y + Math.Max(bot.PadY, 14) * Px;
        var label = St("barLabel");
        var fig = V?["figures"] as JsonObject;
        // The totals grid takes room only when the view has figures: two tiles wide plus a gap.
        float totW = fig == null ? 0 : Math.Max(St("tot").W, 170) * Px * 2 + 10 * Px;
        float barW = r.Width - totW - Math.Max(bot.PadX, 18) * Px * 2 - 16 * Px;
        var selMark = NK.S(Plate?["mark"]);

        // Counts sheets across all groups so a thumbnail's click opens the matching sheet index on
        // the canvas.
        int shIdx = 0;
        foreach (var gr in NK.A(V?["groups"]))
        {
            var shs = NK.A(gr?["sheets"]);
            if (shs.Count == 0) continue;
            const float rowH = 64;
            // Groups that no longer fit in the bar are not drawn and get no click areas.
            if (y + rowH * Px > r.Bottom) break;

            // The label gives the thickness and the first sheet's size in metres, such as "10 mm ·
            // 3.0 × 1.5 m".
            NK.T(g, $"{Fmt(NK.N(gr["thk"]))} mm · {F(NK.N(shs[0]?["w"]) / 1000.0, 1)} × {F(NK.N(shs[0]?["l"]) / 1000.0, 1)} m",
                 label, Px, x, y + 22 * Px, 160 * Px);
            float sx = x + 170 * Px;
            int shown = 0;
            foreach (var sh in shs)
            {
                // At most six thumbnails per group; the rest are summed as "+N".
                if (shown == 6) { NK.T(g, $"+{shs.Count - 6}", label, Px, sx, y + 22 * Px); break; }
                double w2 = NK.N(sh?["w"]), l2 = NK.N(sh?["l"]);
                float cw = rowH * Px;                          // the row's height
                // A thumbnail is 64 × Px high and proportionally wide, at least 18 × Px: 3000 ×
                // 1500 gives 128 × 64 at Px 1, and 1500 × 3000 gives 32 × 64.
                float cl = (float)Math.Max(18 * Px, rowH * Px * w2 / Math.Max(l2, 1));
                float cs = (float)Math.Min(cl / w2, cw / l2);  // contain-fit
                var sheet = new PointF(sx, y + rowH * Px - (float)l2 * cs);
                var ss = St("thumbSheet");
                using (var path = NK.Round(new RectangleF(sheet.X, sheet.Y, (float)w2 * cs, (float)l2 * cs), ss.Radius * Px))
                using (var br = new SolidBrush(ss.HasBg ? ss.BgC : Color.FromArgb(32, 38, 44)))
                {
                    g.FillPath(br, path);
                    // Every part on the sheet, drawn by its place: green where it's the selected plate.
                    foreach (var q in NK.A(sh?["placements"]))
                    {
                        // When nothing is selected the mark checked is a NUL character, which
                        // ordinary marks don't start with, so no part is highlighted.
                        bool on = IsMark(NK.S(q?["mark"]), selMark.Length > 0 ? selMark : "\0");
                        var ps = St(on ? "thumbPick" : "thumbPart");
                        // Each placement is drawn at its own place on the sheet, scaled by cs.
                        using (var pth = Placed(q as JsonObject, l2, cs, sheet))
                        using (var pb = new SolidBrush(DTTheme.Parse(ps.Fg) ?? (on ? Color.FromArgb(57, 181, 74) : Color.FromArgb(47, 127, 208))))
                            g.FillPath(pb, pth);
                    }
                }
                int idx = shIdx;
                // Clicking a thumbnail switches to sheet mode and shows that sheet by its running
                // index.
                Hit(new RectangleF(sx, y, cl, 64 * Px), () =>
                {
                    Mode = "sheet";
                    LoadSheets(false);
                    canvas?.ShowSheet(idx);
                    Invalidate();
                });
                sx += cl + 6 * Px;
                shown++;
                shIdx++;
            }
            shIdx += Math.Max(0, shs.Count - shown);   // skip the sheets the strip didn't draw
            // Utilisation is given as a whole percentage, right-aligned at the end of the strip.
            NK.T(g, $"{Math.Round(NK.N(gr["util"]) * 100)}%", label, Px, x + barW, y + 22 * Px, color: null, right: true);
            y += rowH * Px + 8 * Px;
        }

        // Totals, bottom-right: sheets / kg, hours / pieces.
        if (fig != null)
        {
            var w = fig["words"] as JsonObject;
            // Four tiles, filled left to right then down: sheets and weight on top, laser hours
            // and pieces below.
            int n = (int)NK.N(fig["sheets"]);
            var used = NK.S(w?["used"]);
            var tiles = new (string, string)[] {
                ($"{n} sheet{(n == 1 ? "" : "s")}", "to buy"),
                (NK.S(w?["kg"]), "plate" + (used.Length > 0 ? " · " + used : "")),
                (NK.S(w?["hrs"]), "sheet laser"),
                ($"{(int)NK.N(fig["pieces"])}", $"pieces · {(int)NK.N(fig["parts"])} part{((int)NK.N(fig["parts"]) == 1 ? "" : "s")}") };
            var ts = St("tot");
            var tw = Math.Max(ts.W, 170) * Px;
            var th = Math.Max(ts.H, 56) * Px;
            // The 2 × 2 grid sits at the bar's right edge, centred vertically.
            float bx = r.Right - Math.Max(bot.PadX, 18) * Px - tw * 2 - 10 * Px;
            float by = r.Y + (r.Height - th * 2 - 10 * Px) / 2;
            for (int i = 0; i < 4; i++)
            {
                // i % 2 picks the column and i / 2 the row.
                var b = new RectangleF(bx + (i % 2) * (tw + 10 * Px), by + (i / 2) * (th + 10 * Px), tw, th);
                NK.Box(g, b, ts, Px);
                NK.T(g, tiles[i].Item1, St("totB"), Px, b.X + ts.PadX * Px, b.Y + 8 * Px, tw - ts.PadX * 2 * Px);
                NK.T(g, tiles[i].Item2, St("totS"), Px, b.X + ts.PadX * Px, b.Y + 8 * Px + NK.LineH(St("totB"), Px) + 2 * Px,
                     tw - ts.PadX * 2 * Px);
            }
        }
    }

    // A placed part's outline on a sheet thumbnail; rotated prims are laid sideways into place,
    // a rotated part without prims is drawn as its box.
    private static System.Drawing.Drawing2D.GraphicsPath Placed(JsonObject q, double sheetL, float s,
                                                                PointF o)
    {
        double qx = NK.N(q?["x"]), qy = NK.N(q?["y"]), wq = NK.N(q?["w"]), lq = NK.N(q?["l"]);
        double pw = NK.N(q?["pw"]), pl = NK.N(q?["pl"]);
        bool rot = NK.B(q?["rot"]);
        var prims = q?["prims"] as JsonArray;
        // The part's own length, used to turn prims a quarter turn into place.
        double pL = pl > 0 ? pl : lq;
        // A rotated part without prims is drawn as its placed w × l box with no holes; otherwise
        // the part's own pw × pl is used where positive, else the placed size.
        return Outline(prims == null && rot ? wq : (pw > 0 ? pw : wq),
                       prims == null && rot ? lq : (pl > 0 ? pl : lq),
                       prims,
                       prims == null && rot ? null : q?["holes"] as JsonArray,
                       (px, py) =>
                       {
                           // Rotated prims swap axes: with pL 1000, a prim point (200, 50) lands
                           // at qx + 950 across and qy + 200 up the sheet.
                           double a = qx + (rot && prims != null ? pL - py : px);
                           double b = qy + (rot && prims != null ? px : py);
                           // Sheet y is flipped through sheetL - b so it runs up, matching the
                           // other views.
                           return new PointF(o.X + (float)a * s, o.Y + (float)(sheetL - b) * s);
                       });
    }
}
