/*
 * Keeps the last JSON state the rules object returned in V and repaints the whole workspace from
 * it on every frame. Draw lays out the top bar, the left part list and part panel, the middle
 * header with the section and 3D panes and the tool bar, the right bend-programming column, and
 * the totals footer. Each control registers a hit area. Its action either sends an operation
 * through Op, which posts JSON to Rules, replaces V with the answer and raises OnChange when the
 * answer reports ok, or raises OnAct for the host. Typed values live in real TextBox controls that
 * Field creates or updates while painting, and Draw hides those not drawn that frame. Scroll
 * offsets, keypad focus, the pane sizes last sent and the drag state for turning the 3D view
 * persist between frames.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json.Nodes;
using static DesktopWin.NK;

namespace DesktopWin;

/// <summary>The fold workspace, drawn from the JSON the rules hand back. Every control sends the
/// operation it stands for and the screen redraws from the answer: the application computes,
/// this draws.</summary>
public sealed class FoldScreenWin : NKScreen
{
    /// <summary>
    /// Every open and every operation goes through this object; Open and Op hand its string answers
    /// to Take, which parses them into V.
    /// </summary>
    public readonly FoldRulesWin Rules;
    /// <summary>
    /// The whole state last parsed, null until the first answer that parses to an object; U and Ed
    /// read its "ux" and "ed" parts, and every panel reads it again each frame.
    /// </summary>
    public JsonObject? V;
    /// <summary>
    /// Chooses the theme set through Th, which asks DTTheme.Cur for the dark set when this is
    /// false; the theme button flips it and reports the new value through OnTheme.
    /// </summary>
    public bool Light;
    /// <summary>
    /// Only picks the pop-out button's glyph and tooltip.
    /// </summary>
    public bool Popped;
    /// <summary>
    /// Milliseconds of the last Open or Op round trip, parse included, measured from a Stopwatch
    /// timestamp taken before the call.
    /// </summary>
    public double LastMs;
    /// <summary>
    /// Multiplies the section pad's fitted scale; the tool bar's minus and plus step it by a factor
    /// of 1.3 and keep it within 0.15 to 8, and Fit puts it back to 1.
    /// </summary>
    public double Zoom = 1;
    public readonly string Title;
    /// <summary>
    /// Used to upper-case header text and to format the step numbers in the top bar.
    /// </summary>
    private static readonly CultureInfo AU = CultureInfo.GetCultureInfo("en-AU");
    /// <summary>
    /// Every text box by its key; Field creates each one on first use and it stays in this
    /// dictionary. Keys carry the open part's index or a row index, so a different part gets boxes
    /// of its own.
    /// </summary>
    private readonly Dictionary<string, TextBox> boxes = new();
    /// <summary>
    /// Keys of the boxes Field made visible in the current paint; Draw clears it first and hides
    /// every box missing from it at the end.
    /// </summary>
    private readonly HashSet<string> shown = new();
    public Action<JsonObject>? OnChange;  // edits and links, to the file
    public Action? OnPop;                 // the pop-out button in the pane's corner
    public Action<string>? OnAct;
    public Action<bool>? OnTheme;
    /// <summary>
    /// Set by the tabs; a hidden left column has zero width, and a hidden right column collapses
    /// while its grip stays.
    /// </summary>
    private bool hideL = false, hideR = false;            // panels tucked by their tabs
    /// <summary>
    /// Scroll offsets in pixels, moved by the wheel and subtracted from each column's starting y
    /// when it is painted.
    /// </summary>
    private float scrollL, scrollR;
    /// <summary>
    /// Content heights measured during the last paint; the wheel clamps scrolling with them, so
    /// they always come from the frame before.
    /// </summary>
    private float leftH, rightH;
    /// <summary>
    /// Rectangles from the last paint that the mouse handlers hit-test against. r3 is reset to
    /// empty before each middle pane layout and set only when the 3D pane is drawn.
    /// </summary>
    private RectangleF leftR, rightR, r3;                 // where each column is
    /// <summary>
    /// Focus actions registered by Field for boxes that were given one; a box's Enter handler runs
    /// the action stored under its key.
    /// </summary>
    readonly Dictionary<string, Action> focusActs = new();  // keypad targets, by field name
    private RectangleF padR;
    /// <summary>
    /// The bend cell (field name and row index) that keypad keys type into and that is drawn
    /// highlighted; null until a cell is entered or a key is pressed.
    /// </summary>
    private (string f, int i)? focus;                     // the flange field the keypad writes to
    /// <summary>
    /// Raised while code writes a box's Text, so TextChanged does not treat that write as a user
    /// edit and commit it.
    /// </summary>
    private bool quiet;
    /// <summary>
    /// The 3D pane size last posted, so a "size" operation goes out once per change instead of
    /// every frame until the answer reflects it.
    /// </summary>
    private double[]? sentD3;
    private float drag0x, drag0y;
    /// <summary>
    /// Yaw and pitch at the moment the left button went down on the 3D pane; null when no drag is
    /// in progress.
    /// </summary>
    private (double yaw, double pitch)? drag0;
    private bool dragged;                                 // a release after a turn leaves the shape alone
    private double sentFlat;                              // the flat shape's width, sent once, not per frame

    /// <summary>
    /// Polyline icons for the "Start from" chips, keyed by chip label, with points in a 16 by 16
    /// unit box. Middle scales them by Px and shifts them so that y = 8 falls on the chip's
    /// vertical centre.
    /// </summary>
    static readonly Dictionary<string, float[][]> ICO = new()
    {
        ["Angle"] = new[] { new float[] { 3, 3 }, new float[] { 3, 13 }, new float[] { 13, 13 } },
        ["Channel"] = new[] { new float[] { 2, 3 }, new float[] { 2, 12 }, new float[] { 14, 12 }, new float[] { 14, 3 } },
        ["Zed"] = new[] { new float[] { 2, 3 }, new float[] { 6, 3 }, new float[] { 6, 12 }, new float[] { 13, 12 } },
        ["Top hat"] = new[] { new float[] { 1, 13 }, new float[] { 4, 13 }, new float[] { 4, 4 }, new float[] { 12, 4 }, new float[] { 12, 13 }, new float[] { 15, 13 } },
        ["Capping"] = new[] { new float[] { 2, 13 }, new float[] { 2, 4 }, new float[] { 14, 4 }, new float[] { 14, 13 } },
        ["Tray"] = new[] { new float[] { 2, 6 }, new float[] { 2, 12 }, new float[] { 14, 12 }, new float[] { 14, 6 } },
    };

    public FoldScreenWin(FoldRulesWin rules, string title) { Rules = rules; Title = title; }

    DTThemeSet Th => DTTheme.Cur(!Light);
    /// <summary>
    /// Style keys are looked up with the "fux." prefix and colour keys with the "--fx-" prefix, so
    /// S("top") reads "fux.top" and C("bg") reads "--fx-bg".
    /// </summary>
    DTStyle S(string k) => Th.St("fux." + k);
    Color C(string k) => Th.Color("--fx-" + k);
    protected override Color PageBg => C("bg");
    JsonObject? U => V?["ux"] as JsonObject;
    JsonObject? Ed => V?["ed"] as JsonObject;

    static JsonArray A(JsonNode? n) => NK.A(n);
    static string Str(JsonNode? n) => NK.S(n);
    float Lh(DTStyle s) => NK.LineH(s, Px);

    // ------------------------------------------------------------ the verbs the screen sends

    public void Open(string state, string flags, string ff)
    {
        var sw = Stopwatch.GetTimestamp();
        // Take runs before timing and repaint, so LastMs covers the parse as well.
        Take(Rules.Open(state, flags, ff));
        LastMs = DTJs.Ms(sw);
        Invalidate();
    }

    /// <summary>Send an operation and take what the rules return, and pass changes up.</summary>
    public void Op(JsonObject o)
    {
        var sw = Stopwatch.GetTimestamp();
        // The rules return a result and the new state separately. The state is taken whatever the
        // result, so a refused operation still repaints from the answer.
        var (r, c) = Rules.Op(o.ToJsonString());
        Take(c);
        if (B(r?["ok"]))
        {
            // Changes are fetched only after a successful operation; a null answer or no listener
            // means nothing is passed up.
            var ch = Rules.Changes();
            if (ch != null && OnChange != null) OnChange(ch);
        }
        LastMs = DTJs.Ms(sw);
        Invalidate();
    }

    /// <summary>Send an operation built from its verb and its named values.</summary>
    void Op(string k, params (string, JsonNode?)[] kv)
    {
        // Builds {"k": verb, ...} from the pairs, with a later pair overwriting an earlier one of
        // the same name. For example, Op("hole", ("i", 2), ("f", "dia"), ("v", "9")) sends
        // {"k":"hole","i":2,"f":"dia","v":"9"}.
        var o = new JsonObject { ["k"] = k };
        foreach (var (key, v) in kv) o[key] = v;
        Op(o);
    }

    void Take(string s)
    {
        // An empty answer, one that is not a JSON object, or one that fails to parse leaves V as
        // it was, so the next frame draws the old state.
        try
        {
            if (!string.IsNullOrEmpty(s)
                && JsonNode.Parse(s) is JsonObject o)
                V = o;
        }
        catch { /* one frame of the old state */ }
    }

    void Act(string a) => OnAct?.Invoke(a);

    // ---------------------------------------------------------------- text and boxes

    float Tw(Graphics g, string t, DTStyle s) => NK.W(g, t, s, Px);
    /// <summary>
    /// A box's width is the text width plus padding and border on both sides, scaled by Px. With
    /// text 40 px, PadX 10, Bw 1 and Px 1.5 it is 40 + 22 × 1.5 = 73 px.
    /// </summary>
    float BoxW(Graphics g, string t, DTStyle s) => Tw(g, t, s) + (2 * s.PadX + 2 * s.Bw) * Px;

    /// <summary>
    /// Returns the width it used, so callers chain x += Btn(...) + gap. The width defaults to the
    /// text's box width and the height to the style's H, or 32 units. A disabled button is drawn
    /// faded and gets no hit area.
    /// </summary>
    float Btn(Graphics g, string t, DTStyle s, float x, float y, Action go,
              float w = 0, float h = 0, bool off = false, bool circle = false, string? tip = null)
    {
        if (w <= 0) w = BoxW(g, t, s);
        if (h <= 0) h = (s.H > 0 ? s.H : 32) * Px;
        var r = new RectangleF(x, y, w, h);
        var bg = s.HasBg ? s.BgC : Color.Empty;
        var fg = s.FgC;
        if (off)
        {
            // Off, not odd.
            bg = Color.FromArgb((int)(bg.A * 0.45), bg);
            fg = Color.FromArgb(115, fg);
        }
        if (circle)
        {
            if (bg.A > 0) { using var b = new SolidBrush(bg); g.FillEllipse(b, r); }
            if (s.HasBorder) { using var pn = new Pen(s.BorderC, Math.Max(1f, s.Bw * Px)); g.DrawEllipse(pn, r.X + .5f, r.Y + .5f, r.Width - 1, r.Height - 1); }
        }
        else
        {
            // A pill whose radius is half its height or more keeps semicircular ends at any height.
            var sy = s.H > 0 && s.Radius * 2 >= s.H
                ? new DTStyle(s.Size, s.Weight, s.Track, s.Caps, s.Fg, s.Bg, s.Border, s.Bw, h / Px / 2, s.PadX, s.PadY, s.H, s.W) : s;
            Box(g, r, sy, Px, bg, off ? Color.FromArgb((int)(s.BorderC.A * .45), s.BorderC) : null);
        }
        if (t.Length > 0)
        {
            var tw = Tw(g, t, s);
            // Text is centred both ways from its measured width and the style's line height.
            T(g, t, s, Px, x + (w - tw) / 2, y + (h - Lh(s)) / 2, w, fg);
        }
        // go is the only thing clicks reach; a disabled or action-less button is painted but
        // inert.
        if (!off && go != null) Hit(r, go, tip);
        return w;
    }

    void Line(Graphics g, Color c, float x1, float y1, float x2, float y2, float w = 1)
    { using var p = new Pen(c, Math.Max(1f, w * Px)); g.DrawLine(p, x1, y1, x2, y2); }

    /// <summary>A drop-down: the chosen option's label, a chevron, and a popup of every option.</summary>
    void Select(Graphics g, string value, JsonArray options, DTStyle box, RectangleF r, Action<string> pick)
    {
        // Units kept clear at the right for the chevron, so a long label is cut before it reaches
        // it.
        const float ar = 22;
        Box(g, r, box, Px);
        // Options are arrays of [key, label] or [key]. The shown text is the label of the first
        // option whose key equals value, and the raw value when none matches.
        string shown = value;
        foreach (var o in options)
        {
            var a = A(o);
            if (a.Count > 0 && Str(a[0]) == value)
            {
                shown = Str(a.Count > 1 ? a[1] : a[0]);
                break;
            }
        }
        T(g, shown, box, Px, r.X + (box.PadX + 4) * Px, r.Y + (r.Height - Lh(box)) / 2,
            r.Width - (box.PadX + ar) * Px, null, false);

        NK.Chevron(g, r.Right - 12 * Px, r.Y + r.Height / 2, 8 * Px, box.FgC, false);
        // Each popup entry carries its label, whether it is current, and an action; choosing the
        // current option sends nothing.
        var opts = options.Select(o => A(o)).Where(a => a.Count > 0)
            .Select(a => (lab: Str(a.Count > 1 ? a[1] : a[0]),
                          cur: Str(a[0]) == value,
                          act: (Action)(() => { var k = Str(a[0]); if (k != value) pick(k); }))).ToList();
        // The popup opens at the field's bottom-left corner.
        Hit(r, () => NK.Pop(this, opts, new Point((int)r.X, (int)r.Bottom)));
    }

    /// <summary>A value typed at a field the application keeps. Committed on Enter or on leaving
    /// the box, and at every change while it is live. A box not drawn this frame is put away.</summary>
    void Field(Graphics g, string key, string val, RectangleF r, DTStyle s, RectangleF clip,
               Action<string> commit, string hint = "", bool live = false, bool right = false, bool center = false,
               Action? focused = null, bool on = false)
    {
        // A field marked on gets the "g" colour as its border, which marks the keypad's focused
        // cell.
        Box(g, r, s, Px, null, on ? C("g") : null);
        // A box is shown only when its whole rectangle lies inside the clip, so a field partly
        // scrolled out of its column is hidden rather than drawn over the edge.
        var vis = clip.Contains(r);
        // The handlers below read the box's AccessibleDescription, AccessibleName and registered
        // commit at event time. Every paint rewrites those, so one set of handlers follows
        // whatever the latest frame asked for. Tag holds the text last committed or last set from
        // the state.
        if (!boxes.TryGetValue(key, out var t))
        {
            t = new TextBox { BorderStyle = BorderStyle.None, Tag = val };
            Controls.Add(t);
            boxes[key] = t;
            quiet = true; t.Text = val; quiet = false;
            // Leaving a non-live box commits only if its text differs from Tag; live boxes have
            // already committed on every change.
            t.Leave += (_, _) => { if (t.Tag is string && t.AccessibleDescription != "live") Settle(t); };
            // Enter is swallowed so the box doesn't beep. A live box commits its text again
            // unconditionally, and any other box commits through Settle only when it changed.
            t.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (t.AccessibleDescription == "live") JobBoxExt.Commit(t)?.Invoke(t.Text); else Settle(t); } };
            // A live box commits each user keystroke and moves Tag along with it; writes made by
            // the code are skipped while quiet is set.
            t.TextChanged += (_, _) => { if (!quiet && t.AccessibleDescription == "live") { t.Tag = t.Text; JobBoxExt.Commit(t)?.Invoke(t.Text); } };
            // AccessibleName is set only when the latest paint gave the field a focus action, so
            // boxes without one do nothing on entry.
            t.Enter += (_, _) => { if (t.AccessibleName != null && focusActs.GetValueOrDefault(key) is { } fa) fa(); };
        }
        // These are reapplied every paint, so the same key can switch between live and committed,
        // and the commit closure picks up the current part or row each frame.
        t.AccessibleDescription = live ? "live" : "";
        t.AccessibleName = focused != null ? key : null;
        if (focused != null) focusActs[key] = focused;
        JobBoxExt.SetCommit(t, commit);

        // A value from the state replaces the text only while the box is not focused and the value
        // differs from Tag. A repaint therefore never overwrites what the user is typing, and
        // quiet keeps that write from committing.
        if (!t.Focused && (string)t.Tag! != val) { quiet = true; t.Tag = val; t.Text = val; quiet = false; }
        t.Font = s.Font(Px);
        t.BackColor = s.HasBg ? s.BgC : C("in");
        t.ForeColor = s.FgC;
        t.TextAlign = center ? HorizontalAlignment.Center : right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // The box sits inside the style's padding and border, vertically centred, one font height
        // plus 2 px tall; bounds are set only when they change, to avoid needless relayout.
        var b = Rectangle.Round(new RectangleF(r.X + (s.PadX + s.Bw) * Px,
            r.Y + (r.Height - t.Font.GetHeight()) / 2, r.Width - (s.PadX + s.Bw) * 2 * Px,
            t.Font.GetHeight() + 2));
        if (t.Bounds != b) t.Bounds = b;
        t.Visible = vis;
        if (vis) shown.Add(key);
        // The hint is given as placeholder text only to a visible, empty box.
        if (vis && t.Text.Length == 0 && hint.Length > 0) t.PlaceholderText = hint;
    }

    /// <summary>Commits a box's text once, when it differs from what was last committed.</summary>
    static void Settle(TextBox t)
    {
        // Tag holds what was last committed, so leaving a box or pressing Enter without changing
        // anything sends nothing.
        if (t.Text != (string?)t.Tag)
        {
            t.Tag = t.Text;
            JobBoxExt.Commit(t)?.Invoke(t.Text);
        }
    }

    // ------------------------------------------------------------------ painting

    protected override void Draw(Graphics g)
    {
        // Every Field call in this paint adds its key back, and the loop at the end hides the
        // rest.
        shown.Clear();  // any field a panel does not draw this frame is put away
        Dark = !Light;
        var UU = U; var E = Ed;
        // The top bar and the bottom bar; everything between is measured from them.

        var top = (S("top").H > 0 ? S("top").H : 59) * Px;
        // Both bars default to 59 and 35 units when the theme gives no height.
        var bot = (S("bot").H > 0 ? S("bot").H : 35) * Px;
        // The middle and right columns exist only in the draw step with a ux object; otherwise
        // just the left column, the bars and the left tab are painted.
        bool body = E != null && Str(E["step"]) == "draw" && UU != null;
        var lw = hideL ? 0f : 262 * Px;
        var rw = body ? 10 * Px : 0;               // the grip between the middle and the right column
        // In px at Px 1 on a 1400 px window with every column open: left 262, grip 10, right 310,
        // and the middle takes 1400 − 582 = 818.
        var mw = body && !hideR ? 310 * Px : 0;
        float y0 = top, y1 = Height - bot;
        // Whichever column is folded, the middle takes what is there.
        leftR = new RectangleF(0, y0, lw, y1 - y0);
        // The right column is anchored to the window's right edge; with zero width it becomes an
        // empty rectangle there.
        rightR = new RectangleF(Width - mw, y0, mw, y1 - y0);
        var mm = new RectangleF(lw, y0, Width - lw - rw - mw, y1 - y0);
        if (body) Middle(g, E!, UU!, mm);
        if (lw > 0) LeftCol(g, UU, leftR);
        if (body)
        {
            // The grip sits between the middle and the right column.
            Grip(g, new RectangleF(mm.Right, y0, rw, y1 - y0));
            // The grip is drawn even when the right column is hidden, because its tab is the only
            // way to bring it back.
            if (mw > 0) RightCol(g, E!, UU!, rightR);
        }
        // The left column's tab sits on the seam; its glyph says which way it goes.

        Tab(g, hideL ? "›" : "‹", S("lt"), hideL ? -9 * Px : 253 * Px, y0 + (y1 - y0) / 2 - 23 * Px, 20 * Px,
            false, () => { hideL = !hideL; Invalidate(); });

        // The bars are painted after the columns, over anything that spills outside them.
        TopBar(g, UU, top);
        Totals(g, UU, new RectangleF(0, Height - bot, Width, bot));
        // The version, down at the end of the footer, small and quiet.

        var ver = Str(UU?["ver"]);
        // The version badge is drawn only when the state carries one, always in the light theme's
        // "fux.ver" style, at the bottom-right corner above the totals.
        if (ver.Length > 0)
        {
            var vs = DTTheme.Cur(false).St("fux.ver");
            var vw = Tw(g, ver, vs) + 2 * vs.PadX * Px;
            var vh = (vs.H > 0 ? vs.H : 18.5f) * Px;
            var vr = new RectangleF(Width - vw - 6 * Px, Height - vh - 4 * Px, vw, vh);
            Box(g, vr, vs, Px);
            T(g, ver, vs, Px, vr.X + vs.PadX * Px, vr.Y + (vr.Height - Lh(vs)) / 2, 1e6f, null);
        }

        // Put away every text box a panel did not draw this frame.
        foreach (var (k, t) in boxes) if (!shown.Contains(k)) t.Visible = false;
    }

    /// <summary>
    /// Lays the bar out left to right: logo, application name, the part's name box, the previous
    /// button, the position text and the next button. A right-to-left run of buttons follows, then
    /// the step boxes centred in the gap between the two sides.
    /// </summary>
    void TopBar(Graphics g, JsonObject? u, float h)
    {
        var top = S("top");
        using (var b = new SolidBrush(top.HasBg ? top.BgC : C("top"))) g.FillRectangle(b, 0, 0, Width, h);
        Line(g, top.BorderC, 0, h - .5f, Width, h - .5f, top.Bw > 0 ? top.Bw : 1);
        var cy = h / 2;
        float x = 14 * Px;
        var logo = S("logo");
        var lr = new RectangleF(x, cy - 15 * Px, 30 * Px, 30 * Px);
        Box(g, lr, logo, Px);
        T(g, "F", logo, Px, lr.X + (lr.Width - Tw(g, "F", logo)) / 2, lr.Y + (lr.Height - Lh(logo)) / 2, 1e6f);
        x = lr.Right + 8 * Px;
        var app = S("app");
        x += T(g, "DrivenFold", app, Px, x, cy - Lh(app) / 2) + 12 * Px;
        // The part's name, then previous, where you are, next.

        var nm = S("name");
        // The name box has a fixed width from the style, or 220 units, and the title is shown when
        // the state has no name.
        var nw = (nm.W > 0 ? nm.W : 220) * Px;
        var nh = (nm.H > 0 ? nm.H : 32) * Px;
        var nr = new RectangleF(x, cy - nh / 2, nw, nh);
        Box(g, nr, nm, Px);
        var nam = Str(V?["name"]);
        T(g, nam.Length > 0 ? nam : Title, nm, Px, nr.X + nm.PadX * Px, nr.Y + (nh - Lh(nm)) / 2, nw - 2 * nm.PadX * Px);

        x = nr.Right + 8 * Px;
        var navb = S("navB");
        var nbh = (navb.H > 0 ? navb.H : 31.8f) * Px;
        // The previous button picks index open − 1 only when open is above zero, and it is drawn
        // disabled when ux.prev is not true.
        int open = (int)N(V?["open"]);
        x += Btn(g, "‹", navb, x, cy - nbh / 2, () => { if (open > 0) Op("pick", ("i", open - 1)); }, 32 * Px, nbh, off: !B(u?["prev"])) + 6 * Px;
        // The position text is split on " · ", with the first piece in bold. For example, "Part 2
        // · of 5 · Angle" draws "Part 2" in bold, then " · of 5 · Angle" in the regular face.
        var parts = Str(u?["nav"]).Split(" · ");
        var pnb = S("navPnB"); var pn = S("navPn");
        float px = x + 4 * Px;
        px += T(g, parts[0], pnb, Px, px, cy - Lh(pnb) / 2);
        if (parts.Length > 1)
            px += T(g, " · " + string.Join(" · ", parts.Skip(1)), pn, Px, px, cy - Lh(pn) / 2);
        // The next button starts after the text or after navPn's minimum width, whichever ends
        // further right, so it doesn't shift as the text changes length.
        x = Math.Max(px, x + (pn.W > 0 ? pn.W * Px : 0)) + 4 * Px + 6 * Px;
        x += Btn(g, "›", navb, x, cy - nbh / 2, () => Op("next"), 32 * Px, nbh, off: !B(u?["next"])) + 8 * Px;

        // On the right, end for end: Done, minimise, theme, file, chat.
        float rx = Width - 14 * Px;
        // Consumes space from rx leftward, one button after another with 8 units between them, so
        // the first call made is the rightmost button. When an icon is given, the button is drawn
        // without text and the icon is painted over it.
        float Right(string t, DTStyle s, Action go, float w = 0, Action<RectangleF>? icon = null, string? tip = null)
        {
            float bw = w > 0 ? w : BoxW(g, t, s);
            float bh = (s.H > 0 ? s.H : 32) * Px;
            rx -= bw;
            Btn(g, icon != null ? "" : t, s, rx, cy - bh / 2, go, bw, bh, tip: tip);
            if (icon != null) icon(new RectangleF(rx, cy - bh / 2, bw, bh));
            rx -= 8 * Px;
            return bw;
        }
        // Done is drawn first, so it sits at the far right.
        Right("Done", S("done"), () => Act("done"));
        Right("–", S("min"), () => Act("min"), S("min").W > 0 ? S("min").W * Px : 0, null, "Tuck DrivenFold away to a tab");

        // Flips both the screen's theme and the base class's Dark flag, tells the host, and
        // repaints. The button's width differs with the glyph shown.
        Right(Light ? "☾" : "☀", S("thm"), () => { Light = !Light; Dark = !Light; OnTheme?.Invoke(Light); Invalidate(); }, (Light ? 38.2f : 39.5f) * Px, null, Light ? "Dark mode" : "Light mode");
        Right("File ▾", S("file"), () => Act("file"), S("file").W > 0 ? S("file").W * Px : 0);
        // The chat button carries the chrome's bubble icon rather than text.

        Right("", S("chat"), () => Act("chat"), (S("chat").W > 0 ? S("chat").W : 36) * Px,
              r => Bubble(g, r.X + r.Width / 2, r.Y + r.Height / 2, 18 * Px, S("chat").FgC), "Chat");


        // The steps, centred in the space left between the two sides.

        var steps = A(u?["steps"]);
        // Each step is an array [key, label, on, done, dim]; with no steps, nothing more is drawn
        // in the bar.
        if (steps.Count == 0) return;
        float pad = 8 * Px;

        var stOn = S("stOn"); var st = S("st");
        // Two px between the boxes.
        var items = steps.Select(s => { var a = A(s); return 7 * Px + 20 * Px + 7 * Px + Tw(g, Str(a[1]), B(a[2]) ? stOn : st) + 13 * Px; }).ToList();
        // Each step box is 7 units of padding, a 20-unit badge, a 7-unit gap, the label and 13
        // units at the end. The strip's width is their sum, plus 2 units between boxes, plus 8
        // units of padding. It is centred between x and rx but never starts left of x. For
        // example, with x = 500, rx = 1100 and a 300 px strip, it starts at 650.
        pad += items.Sum() + 2 * Px * (steps.Count - 1);
        float mx = Math.Max(x, x + (rx - x - pad) / 2);
        var sp = new RectangleF(mx, cy - 20 * Px, pad, 40 * Px);
        Box(g, sp, S("steps"), Px);
        {
            var z = mx + 4 * Px;
            for (var i = 0; i < steps.Count; i++)
            {
                var a = A(steps[i]);
                string k = Str(a[0]), t = Str(a[1]);
                bool on = B(a[2]), done = B(a[3]), dim = B(a[4]);
                var s = on ? stOn : st;
                var br = new RectangleF(z, cy - 16 * Px, items[i], 32 * Px);
                Box(g, br, new DTStyle(s.Size, s.Weight, s.Track, false, s.Fg, s.Bg, s.Border, 1, st.Radius), Px);
                var bs = S(on ? "stIOn" : "stI");
                var bz = new RectangleF(z + 7 * Px, cy - 10 * Px, 20 * Px, 20 * Px);
                using (var sb = new SolidBrush(bs.HasBg ? bs.BgC : Color.Transparent)) g.FillEllipse(sb, bz);
                if (bs.HasBorder) using (var pen = new Pen(bs.BorderC, Math.Max(1f, bs.Bw * Px))) g.DrawEllipse(pen, bz);
                // A finished step shows a tick and the rest show their 1-based position.
                var num = done ? "✓" : (i + 1).ToString(AU);
                T(g, num, bs, Px, bz.X + (bz.Width - Tw(g, num, bs)) / 2, bz.Y + (bz.Height - Lh(bs)) / 2,
                    color: dim ? Color.FromArgb(128, bs.FgC) : null);
                T(g, t, s, Px, bz.Right + 7 * Px, cy - Lh(s) / 2, color: dim ? Color.FromArgb(128, s.FgC) : null);
                // Only steps that are neither current nor dimmed are clickable, and a click passes
                // the step's key to the host through OnAct.
                if (!on && !dim) Hit(br, () => Act(k));
                z += items[i] + 2 * Px;
            }
        }
    }

    /// <summary>
    /// The bold variant is the one the right grip uses, with its own fill, border and ink; both
    /// variants are 46 units tall, with the glyph centred by GDI+ string measurement.
    /// </summary>
    void Tab(Graphics g, string t, DTStyle s, float x, float y, float w, bool bold, Action go)
    {
        var r = new RectangleF(x, y, w, 46 * Px);
        var ss = new DTStyle(bold ? 13 : 14, bold ? 700 : 400, 0, false, "", "", "", 1, 9);
        Box(g, r, ss, Px, bold ? (Light ? Color.White : Color.FromArgb(38, 45, 53)) : S("left").BgC, bold ? C("l2") : C("l"));
        var col = bold ? C("ink") : C("m");
        var f = DTTheme.Font(bold ? 700 : 400, bold ? 13 : 14, Px);
        var sz = g.MeasureString(t, f);
        using (var b = new SolidBrush(col)) g.DrawString(t, f, b, r.X + (r.Width - sz.Width) / 2, r.Y + (r.Height - sz.Height) / 2);
        Hit(r, go);
    }

    // ------------------------------------------------------------------- columns

    void LeftCol(Graphics g, JsonObject? u, RectangleF R)
    {
        // The part list and the open part's panel, clipped to the column and moved by its scroll.
        using (var b = new SolidBrush(S("left").HasBg ? S("left").BgC : C("bg"))) g.FillRectangle(b, R);
        // The column's right edge is a 1 px rule half a pixel in, so it lands on a whole pixel.
        Line(g, C("l"), R.Right - .5f, R.Y, R.Right - .5f, R.Bottom);
        var save = g.Save();
        g.SetClip(R);
        float lx = R.X + 12 * Px, lw = R.Width - 25 * Px;
        // Content starts shifted up by scrollL. At the end leftH adds scrollL back, so it holds
        // the content's height whatever the scroll, plus a 20-unit margin, and the wheel clamps
        // against it.
        float ly = R.Y + 12 * Px - scrollL;

        // ux.lh is a pair of header texts: the first left-aligned, the second right-aligned at the
        // column's inner edge.
        var lh = A(u?["lh"]);
        var lhs = S("lh");
        T(g, Str(lh.Count > 0 ? lh[0] : null).ToUpper(AU), lhs, Px, lx, ly);
        if (lh.Count > 1) T(g, Str(lh[1]).ToUpper(AU), lhs, Px, lx + lw, ly, right: true);
        ly += 13 * Px + 8 * Px;  // flow header

        // Every folded part in the job, with its outline on its picture, each click picking that
        // part, and "+ Add a folded part" below them with a dashed border.
        var rows = A(u?["rows"]);
        // Row text comes from ux.rows, but outlines come from the state's parts.rows, matched by
        // an "i" field equal to the row's position.
        var lrows = A(V?["parts"]?["rows"]);
        for (int i = 0; i < rows.Count; i++)
        {
            var r = A(rows[i]);
            bool sel = B(r.Count > 3 ? r[3] : null);
            var s = S(sel ? "ptOn" : "pt");
            // The height comes from the unselected style even for the selected row, so rows keep
            // one height.
            var h = (S("pt").H > 0 ? S("pt").H : 55.4f) * Px;
            var rr = new RectangleF(lx, ly, lw, h);
            Box(g, rr, new DTStyle(s.Size, s.Weight, s.Track, false, s.Fg, s.Bg, s.Border, 1, s.Radius), Px);
            var s2 = S("pic");
            float py = (s2.H > 0 ? s2.H : 34f) * Px;
            var pr = new RectangleF(rr.X + 10 * Px, rr.Y + (h - py) / 2, 40 * Px, py);
            Box(g, pr, s2, Px);
            JsonArray? pts = null;
            foreach (var o in lrows)
                if ((int)N(o?["i"]) == i) { pts = A(o?["pts"]); break; }
            // The outline, proportional each way and centred on the picture.
            if (pts != null && pts.Count >= 2) ProfPic(g, pts, pr, s2.FgC);
            // Text width is what is left between the picture and a 36-unit band at the right for
            // the third column.
            float tw = rr.Right - 10 * Px - 16 * Px - 10 * Px - (pr.Right + 10 * Px);
            float px = pr.Right + 10 * Px;
            // The name line (19.8 units) and the sub-line (15.5 units), with 2 units between, are
            // centred as one block in the row.
            float ny = rr.Y + ((h - 19.8f * Px - 2 * Px - 15.5f * Px) / 2);
            var nm = S("ptB"); var sm = S("ptSmall");
            T(g, Str(r[0]), nm, Px, px, ny + (19.8f * Px - Lh(nm)) / 2, tw);
            T(g, Str(r[1]), sm, Px, px, ny + 19.8f * Px + 2 * Px + (15.5f * Px - Lh(sm)) / 2, tw);
            var ts = S("tk");
            var txt = Str(r[2]);
            // The third text is centred on a point 18 units in from the row's right edge.
            T(g, txt, ts, Px, rr.Right - 10 * Px - 8 * Px - Tw(g, txt, ts) / 2, rr.Y + (h - Lh(ts)) / 2);
            // A copy of i is captured for the closure; the selected row gets no hit area, so
            // clicking it again sends nothing.
            if (!sel) { var off = i; Hit(rr, () => Op("pick", ("i", off))); }
            ly += h + 6 * Px;
        }

        var ad = S("add");
        float ah = (ad.H > 0 ? ad.H : 40f) * Px;
        var ar = new RectangleF(lx, ly, lw, ah);
        using (var path = Round(ar, ad.Radius * Px))
        {
            if (ad.HasBg) using (var fb = new SolidBrush(ad.BgC)) g.FillPath(fb, path);
            using var pn = new Pen(ad.HasBorder ? ad.BorderC : C("l2"), Math.Max(1f, ad.Bw * Px)) { DashPattern = new[] { 4f, 3f } };
            g.DrawPath(pn, path);
        }
        // The add row's label is the first entry of parts.add when there is one, with a fixed
        // fallback.
        var label = Str(A(V?["parts"]?["add"]).FirstOrDefault());
        if (label.Length == 0) label = "+ Add a folded part";
        T(g, label, ad, Px, ar.X + (lw - Tw(g, label, ad)) / 2, ar.Y + (ah - Lh(ad)) / 2);
        Hit(ar, () => Op("add"));
        ly += ah;

        // The open part's panel of fields, below the list.

        if (u?["part"] is JsonObject p) ly = PartPanel(g, p, lx, ly, lw, R);
        // The content height, so the wheel stops at the end of it.
        leftH = ly + scrollL - R.Y + 20 * Px;
        // Restoring the saved state drops the column clip before the next column paints.
        g.Restore(save);
    }

    /// The part's outline, stroked, centred, proportional to the same scale each way.
    void ProfPic(Graphics g, JsonArray pts, RectangleF box, Color c)
    {
        // Fits the outline into a 40 × 30 unit frame with 5 units of margin, using one scale for
        // both axes, centres that frame in the box and flips y so up is up. For example, a span of
        // 20 by 10 gives k = min(30/20, 20/10) = 1.5, ox = (40 − 30)/2 = 5 and oy = (30 − 15)/2 =
        // 7.5. A zero span is treated as 1, so a straight line doesn't divide by zero.
        var q = pts.Select(p => A(p)).Where(p => p.Count >= 2)
            .Select(p => (x: N(p[0]), y: N(p[1]))).ToList();
        if (q.Count < 2) return;
        const double pw = 40, ph = 30;
        double x0 = q.Min(p => p.x), y0 = q.Min(p => p.y);
        double dx = q.Max(p => p.x) - x0, dy = q.Max(p => p.y) - y0;
        if (dx == 0) dx = 1; if (dy == 0) dy = 1;
        double k = Math.Min((pw - 10) / dx, (ph - 10) / dy), ox = (pw - dx * k) / 2, oy = (ph - dy * k) / 2;
        var width = box.Width / Px; var height = box.Height / Px;
        var P = q.Select(q2 => new PointF(box.X + (float)(((width - pw) / 2 + ox + (q2.x - x0) * k) * Px),
                                          box.Y + (float)(((height - ph) / 2 + ph - oy - (q2.y - y0) * k) * Px))).ToArray();
        using var pen = new Pen(c, 2.2f * Px) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLines(pen, P);
    }

    /// <summary>The panel for the open part: its header, its fields, its holes, the link with its
    /// values, its warnings and the "More settings…" line.</summary>
    float PartPanel(Graphics g, JsonObject p, float x, float y, float w, RectangleF clip)
    {
        // Returns the y where the panel ends, which LeftCol uses for the column's content height.
        y += 14 * Px;
        Line(g, S("part").HasBorder ? S("part").BorderC : C("l"), x, y, x + w, y);
        y += 13 * Px;
        var ph = S("ph"); var phS = S("phS");
        float px = x + T(g, Str(p["phB"]), ph, Px, x, y);
        T(g, "  " + Str(p["phS"]), phS, Px, px, y + (Lh(ph) - Lh(phS)) / 2);
        y += 20.6f * Px + 8 * Px;

        // The fields, each sending its own operation when it changes.
        var fl = S("fLabel"); var inp = S("input");
        float ih = (inp.H > 0 ? inp.H : 36) * Px, flh = (fl.H > 0 ? fl.H : 16) * Px;
        {
            // A field's row in the part's list: its key, its value and its hint.
            string[] row(string k)
            {
                // Returns the first entry in p.f whose key matches, as strings, or [k, "", ""]
                // when there is none, so index 1 and index 2 always exist for the callers.
                foreach (var n in A(p["f"]))
                {
                    var d = A(n);
                    if (d.Count > 0 && Str(d[0]) == k) return d.Select(Str).ToArray();
                }
                return new[] { k, "", "" };
            }
            // Draws a label with a field below it and returns the height used, so a caller
            // advances y only after the second cell in a row. The field key includes the open
            // part's index, so opening another part builds fresh boxes instead of showing stale
            // text.
            float f(string label, string k, float fx, float fy, float fw, Action<string> commit, string unit = "")
            {
                T(g, label, fl, Px, fx, fy + (flh - Lh(fl)) / 2);
                var data = row(k);
                var i = new RectangleF(fx, fy + flh + 4 * Px, fw, ih);
                Field(g, "fux|" + k + "|" + ((int)N(V?["open"])), data.Length > 1 ? data[1] : "", i, inp, clip,
                      commit, data.Length > 2 ? data[2] : "");
                // The unit the value is read in, at the field's right.
                if (unit.Length > 0)
                {
                    var us = S("unit");
                    T(g, unit, us, Px, i.Right - 10 * Px, i.Y + (ih - Lh(us)) / 2, right: true);
                }
                return flh + 4 * Px + ih;
            }

            // Mark takes the full width; the other fields pair up in half-width cells.
            y += f("Mark", "mark", x, y, w, v => Op("mark", ("v", v))) + 8 * Px;
            // Material takes a row as wide as the two cells below it together.
            T(g, "Material", fl, Px, x, y + (flh - Lh(fl)) / 2);
            // The current material comes from the "mat" row of the field list and the options from
            // p.mats; a pick sends a "head" operation.
            Select(g, row("mat")[1], A(p["mats"]), S("select"),
                new RectangleF(x, y + flh + 4 * Px, w, ((S("select").H > 0 ? S("select").H : 36) * Px)),
                v => Op("head", ("f", "mat"), ("v", v)));
            y += flh + 4 * Px + (S("select").H > 0 ? S("select").H : 36) * Px + 8 * Px;
            // Two half cells with a 10-unit gap. The left cell's call doesn't move y, and the
            // right cell's call adds the row height for both.
            float cw = (w - 10 * Px) / 2;
            f("Thickness", "thk", x, y, cw, v => Op("head", ("f", "thk"), ("v", v)), "mm");
            y += f("Grade", "grade", x + cw + 10 * Px, y, cw, v => Op("part", ("f", "grade"), ("v", v))) + 8 * Px;
            f("Length", "len", x, y, cw, v => Op("head", ("f", "len"), ("v", v)), "mm");
            y += f("Qty", "qty", x + cw + 10 * Px, y, cw, v => Op("head", ("f", "qty"), ("v", v))) + 8 * Px;
            // Whether sizes are outside or inside, and the inside radius.
            T(g, "Sizes are", fl, Px, x, y + (flh - Lh(fl)) / 2);
            var sg = S("seg"); float sh = (sg.H > 0 ? sg.H : 36) * Px;
            var sr = new RectangleF(x, y + flh + 4 * Px, cw, sh);
            var sv = Str(p["dims"]);
            {
                var pane = (sr.Width - 2 * sg.Bw * Px) / 2;
                var save = g.Save();
                using (var path = Round(sr, sg.Radius * Px)) g.SetClip(path, CombineMode.Intersect);
                // A two-way switch. It is clipped to its rounded outline so the fills keep the
                // corners, and its border is drawn after the clip is restored so it is not clipped
                // away. Only the side not already chosen gets a hit area.
                foreach (var (v, lab, i) in new[] { ("out", "Outside", 0), ("in", "Inside", 1) })
                {
                    var on = sv == v;
                    var s = S(on ? "segOn" : "segB");
                    var seg = new RectangleF(sr.X + sg.Bw * Px + i * pane, sr.Y + sg.Bw * Px, pane, sh - 2 * sg.Bw * Px);
                    if (s.HasBg) using (var b = new SolidBrush(s.BgC)) g.FillRectangle(b, seg);
                    T(g, lab, s, Px, seg.X + (pane - Tw(g, lab, s)) / 2, seg.Y + (seg.Height - Lh(s)) / 2);
                    if (!on) Hit(seg, () => Op("part", ("f", "dims"), ("v", v)));
                }
                g.Restore(save);
                Box(g, sr, new DTStyle(sg.Size, sg.Weight, 0, false, sg.Fg, "", sg.Border, sg.Bw, sg.Radius), Px);
            }
            y += f("Inside radius", "ri", x + cw + 10 * Px, y, cw, v => Op("part", ("f", "ri"), ("v", v))) + 8 * Px;

            // Holes: each a group of flange / from end / No. / pitch / off centre / Ø, with a
            // button to remove it.

            var holes = A(p["holes"]);
            // The heading and the hole groups appear only when the part has at least one hole.
            if (holes.Count > 0)
            {
                var hlh = S("hlh");
                T(g, "Holes in the flanges", hlh, Px, x, y);
                y += (hlh.H > 0 ? hlh.H : 18) * Px + 6 * Px;
                // The six keys and labels pair up by position, and each hole's values are read in
                // the same order from its array.
                var hk = new[] { "fl", "x", "n", "pitch", "off", "dia" };
                var hl = new[] { "Flange", "From end A", "No.", "Pitch", "Off centre", "Ø" };
                var hr = S("hr"); var hrel = S("hrLabel"); var hri = S("hrIn");
                // Three columns across the inner width, less two 4-unit gaps.
                float hp = (hr.PadX + hr.Bw) * Px, hw = (w - 2 * hp - 8 * Px) / 3;
                float hlh2 = (hrel.H > 0 ? hrel.H : 14) * Px, hin = (hri.H > 0 ? hri.H : 28) * Px;
                for (int i = 0; i < holes.Count; i++)
                {
                    int ii = i; var d = A(holes[i]);
                    float top = y, cy = y + hp;
                    for (int j = 0; j < 6; j++)
                    {
                        int col = j % 3, rw = j / 3;
                        // Fields j = 0..2 form the first row and j = 3..5 the second. Each row is
                        // a label, 2 units, a field, then 4 units.
                        float cx = x + hp + col * (hw + 4 * Px), ry = cy + rw * (hlh2 + 2 * Px + hin + 4 * Px);
                        T(g, hl[j], hrel, Px, cx, ry, hw);
                        string k = hk[j];
                        // Field keys carry the hole's index and field name, and the operation
                        // sends both with the new value.
                        Field(g, $"fux-h|{i}|{hk[j]}", j < d.Count ? Str(d[j]) : "",
                            new RectangleF(cx, ry + hlh2 + 2 * Px, hw, hin), hri, clip,
                            v => Op("hole", ("i", ii), ("f", k), ("v", v)));
                    }
                    // The group's height covers both label-and-field rows plus the padding, and
                    // its border box is drawn around it afterwards.
                    y = cy + 2 * (hlh2 + 2 * Px + hin) + 4 * Px + hp;
                    var box = new RectangleF(x, top, w, y - top);
                    Box(g, box, new DTStyle(hr.Size, hr.Weight, 0, false, hr.Fg, "", hr.Border, hr.Bw, hr.Radius), Px);
                    var ix = i;
                    // The remove button sits over the group's top-right corner, half outside it.
                    Btn(g, "×", S("hrX"), box.Right - 13 * Px, box.Y - 9 * Px, () => Op("holeDel", ("i", ix)), 20 * Px, 20 * Px);
                    y += 6 * Px;
                }
            }

            // Link: its name, its kind after it in smaller type, then its rows of values.

            var link = Str(p["link"]);
            var lk = S("link"); var lks = S("linkS");
            // The link text is split at its last " (" into a name and a kind. For example, "Slot A
            // (bolted)" draws "Slot A", then " (bolted)" in the smaller style. hs > 0 means text
            // that starts with " (" is drawn whole.
            int hs = link.LastIndexOf(" (", StringComparison.Ordinal);
            float lw2 = x + T(g, hs > 0 ? link[..hs] : link, lk, Px, x, y); // the name, its kind after it

            if (hs > 0) T(g, " " + link[hs..].Trim(), lks, Px, lw2, y + (Lh(lk) - Lh(lks)) / 2);
            // The click area spans the column's full width at the link's line height.
            Hit(new RectangleF(x, y, w, Lh(lk)), () => Act("holes"));
            y += (lk.H > 0 ? lk.H : 20) * Px + 8 * Px;
            var ks = S("kv");
            var vs = S("kvB");
            foreach (var kvRow in A(p["kv"]))
            {
                var d = A(kvRow);
                // Each key-value row is the value style's height plus the key style's vertical
                // padding, with a rule under it.
                float rh = ((vs.H > 0 ? vs.H : 20) * Px + 2 * ks.PadY * Px);
                T(g, Str(d.Count > 0 ? d[0] : null), ks, Px, x, y + (rh - Lh(ks)) / 2);
                T(g, Str(d.Count > 1 ? d[1] : null), vs, Px, x + w, y + (rh - Lh(vs)) / 2, right: true);
                y += rh;
                Line(g, ks.HasBorder ? ks.BorderC : C("l"), x, y, x + w, y);
                y += Math.Max(1, ks.Bw) * Px + 8 * Px;
            }
            // The part's warnings, wrapped, in a box of their own.
            var warn = A(p["warn"]);
            if (warn.Count > 0)
            {
                var ws = S("warn");
                // Each warning is bulleted and wrapped to the box's inner width; the box's height
                // is the total line count times the line height, plus 12 units.
                var wn = warn.SelectMany(t => Wrap(g, "• " + Str(t), ws, Px, w - 16 * Px, 4)).ToList();
                float wh = wn.Count * Lh(ws) + 12 * Px;
                Box(g, new RectangleF(x, y, w, wh), ws, Px);
                float wy = y + 6 * Px;
                foreach (var t in wn) { T(g, t, ws, Px, x + 8 * Px, wy); wy += Lh(ws); }
                y += wh + 8 * Px;
            }
            var more = S("more");
            float mx = x + T(g, "More settings…", more, Px, x, y);
            // The trailing note uses a fixed 11.5 size in the muted colour, vertically aligned by
            // a fixed 16.905-unit line height against the "More settings…" line.
            T(g, "  splice, send out, notes", new DTStyle(11.5f, 400, 0, false, "", "", "", 0, 0), Px, mx,
              y + (Lh(more) - 16.905f * Px) / 2, color: C("m"));
            Hit(new RectangleF(x, y, w, Lh(more)), () => Act("more"));
            y += (more.H > 0 ? more.H : 20) * Px;
            return y;
        }
    }

    /// <summary>
    /// Paints its own header (start-shape chips and the view switch), then the panes in the chosen
    /// view, the pop-out button and the tool bar, all clipped to the middle rectangle.
    /// </summary>
    void Middle(Graphics g, JsonObject ed, JsonObject u, RectangleF R)
    {
        using (var b2 = new SolidBrush(C("bg"))) g.FillRectangle(b2, R);
        var save = g.Save();
        g.SetClip(R);
        // Its own header: the shapes to start from, then Section, Both and 3D.

        var shead = S("head");
        // The header's height, 49 units by default, also sets where the panes begin.
        float top = (shead.H > 0 ? shead.H : 49) * Px;
        string vw;
        {
            var head = new RectangleF(R.X, R.Y, R.Width, top - 1 * Px);
            if (shead.HasBg) using (var b4 = new SolidBrush(shead.BgC)) g.FillRectangle(b4, head);
            Line(g, shead.HasBorder ? shead.BorderC : C("l"), R.X, head.Bottom, R.Right, head.Bottom, 1);

            var cy = head.Y + head.Height / 2;
            float x = R.X + 12 * Px;
            var lbl = S("lbl");
            T(g, "Start from", lbl, Px, x, cy - Lh(lbl) / 2);
            // The label's width is fixed by the style when it gives one, so the chips don't shift
            // with the text.
            x += (lbl.W > 0 ? lbl.W * Px : Tw(g, "Start from", lbl)) + 8 * Px;
            foreach (var c in A(u["chips"]))
            {
                var a = A(c);
                string t = Str(a[0]);
                bool on = B(a.Count > 1 ? a[1] : null);
                var ch = S(on ? "chipOn" : "chip");
                // The label is centred together with room for the shape's small drawn icon.
                float cw = 22 * Px + BoxW(g, t, ch), chh = (ch.H > 0 ? ch.H : 30) * Px;
                // A chip is its text box widened by 22 units for the 16-unit icon and a 6-unit
                // gap.
                var r = new RectangleF(x, cy - chh / 2, cw, chh);
                Box(g, r, ch, Px);
                // The icon and the text are centred together: tx is where the icon starts, and the
                // text follows 22 units later.
                float tx = r.X + (cw - (16 * Px + 6 * Px + Tw(g, t, ch))) / 2;
                if (ICO.TryGetValue(t, out var ic))
                {
                    var pen = new Pen(ch.FgC, 1.8f * Px) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                    using (pen) g.DrawLines(pen, ic.Select(q => new PointF(tx + q[0] * Px, cy - 8 * Px + q[1] * Px)).ToArray());
                }
                T(g, t, ch, Px, tx + 22 * Px, cy - Lh(ch) / 2);
                var key = t; Hit(r, () => Op("preset", ("v", key)));
                x += cw + 6 * Px;
            }
            // The view control.

            vw = Str(u["view"]); if (vw.Length == 0) vw = "both";
            // Defaults to "both" when the state names no view; picking another sends "uxview".
            Seg(g, new[] { ("section", "Section"), ("both", "Both"), ("3d", "3D") },
                vw, S("sw"), S("swB"), S("swOn"), R.Right - 12 * Px, cy, v => Op("uxview", ("v", v)));
        }
        // The section and the 3D between the header and the tool bar.

        var tbs = S("tb");
        // The panes fill what is left between the header and a tool bar of 50 units by default.
        float below = (tbs.H > 0 ? tbs.H : 50) * Px;
        var tbR = new RectangleF(R.X, R.Y + top, R.Width, R.Height - top - below);
        {
            // For example, with a 800 px pane area: "both" gives section 395 px, gap 10 px and 3D
            // 395 px; "section" gives section 800 px and no 3D; any other view gives the 3D all
            // 800 px.
            bool both = vw == "both"; bool sec = vw == "section";
            float cap = both ? 10 * Px : 0;
            float cw = both ? (tbR.Width - cap) / 2 : sec ? tbR.Width : 0;
            float d3w = both ? (tbR.Width - cap) / 2 : sec ? 0 : tbR.Width;
            if (cw > 0) Section(g, ed, new RectangleF(tbR.X, tbR.Y, cw, tbR.Height));
            if (both)
            {
                // A gap between the panes with a short bar in its middle.

                float gx = tbR.X + cw;
                using (var b3 = new SolidBrush(C("bg"))) g.FillRectangle(b3, gx, tbR.Y, cap, tbR.Height);
                Line(g, C("l"), gx + .5f, tbR.Y, gx + .5f, tbR.Bottom);
                Line(g, C("l"), gx + cap - .5f, tbR.Y, gx + cap - .5f, tbR.Bottom);
                using (var b3 = new SolidBrush(C("l2")))
                    g.FillRectangle(b3, gx + cap / 2 - 1 * Px, tbR.Y + tbR.Height / 2 - 18 * Px, 2 * Px, 36 * Px);
            }
            // The 3D beside it, or the whole pane when it is shown alone.

            r3 = RectangleF.Empty;
            // The 3D pane is drawn only when ux.d3 is an object, which is also the only way r3
            // becomes non-empty.
            if (d3w > 0 && u["d3"] is JsonObject d)
            {
                Pane3D(g, d, u, new RectangleF(tbR.X + cw + cap, tbR.Y, d3w, tbR.Height));
            }
        }
        // The pop-out button in the pane's corner.

        if (OnPop != null) Btn(g, Popped ? "⇲" : "⧉", S("max"), tbR.Right - 38 * Px, tbR.Bottom - 10 * Px - (S("max").H > 0 ? S("max").H : 28) * Px,
            () => OnPop?.Invoke(), 28 * Px, tip: Popped ? "Put back into the main window" : "Pop out to its own window");

        // The tool bar is drawn inside the middle's clip, across the whole middle width.
        Toolbar(g, ed, new RectangleF(R.X, tbR.Bottom, R.Width, below));
        g.Restore(save);
    }

    /// <summary>A segmented control, right-aligned at rx: the active segment in its own style.
    /// Returns its width.</summary>
    float Seg(Graphics g, (string k, string t)[] items, string cur, DTStyle box, DTStyle off, DTStyle on,
              float rx, float cy, Action<string> pick)
    {
        // Each segment is as wide as its text plus its style's padding, measured in the active or
        // inactive style. The height comes from the inactive style plus the border above and
        // below. Segments are laid out from the left end of a block whose right edge is rx, and
        // the return value is the block's width.
        var w = items.Select(i => Tw(g, i.t, i.k == cur ? on : off) + 2 * (i.k == cur ? on : off).PadX * Px).ToArray();
        float th = ((off.H > 0 ? off.H : 30) + 2 * box.Bw) * Px, tw = w.Sum() + 2 * box.Bw * Px;
        var r = new RectangleF(rx - tw, cy - th / 2, tw, th);
        float tx = r.X + box.Bw * Px;
        {
            var save = g.Save();
            using (var path = Round(r, box.Radius * Px)) g.SetClip(path, CombineMode.Intersect);
            for (int i = 0; i < items.Length; i++)
            {
                var s = items[i].k == cur ? on : off;
                var tab = new RectangleF(tx, r.Y + box.Bw * Px, w[i], th - 2 * box.Bw * Px);
                if (s.HasBg) using (var b = new SolidBrush(s.BgC)) g.FillRectangle(b, tab);
                if (s.HasBorder) using (var pen = new Pen(s.BorderC, Math.Max(1f, s.Bw * Px))) g.DrawRectangle(pen, tab.X + .5f, tab.Y + .5f, tab.Width - 1, tab.Height - 1);
                T(g, items[i].t, s, Px, tab.X + s.PadX * Px, tab.Y + (tab.Height - Lh(s)) / 2);
                if (items[i].k != cur) { var k = items[i].k; Hit(tab, () => pick(k)); }
                tx += w[i];
            }
            g.Restore(save);
        }
        Box(g, r, new DTStyle(box.Size, box.Weight, 0, false, box.Fg, "", box.Border, box.Bw, box.Radius), Px);
        return tw;
    }

    // ------------------------------------------------------------ section

    /// <summary>The section pad: a grid and the profile as the application places it, with its
    /// dimension labels and angles beside each line and kink, and the readout at the bottom.</summary>
    void Section(Graphics g, JsonObject ed, RectangleF R)
    {
        // padR is set to the pane's rectangle each time it is drawn.
        padR = R;
        var pad = ed["pad"] as JsonObject;

        {
            var save = g.Save();
            using (var b = new SolidBrush(S("pad").HasBg ? S("pad").BgC : C("bg"))) g.FillRectangle(b, R);
            g.SetClip(R, CombineMode.Intersect);
            Pad(g, pad, R);
            g.Restore(save);
        }
        // The whole pane is one hit area that hands "pad" to the host.
        Hit(R, () => Act("pad"), "Draw on the section: the web's own pad, for now");

        var lab = S("lab");
        T(g, "SECTION", new DTStyle(lab.Size, 700, lab.Track, false, lab.Fg, "", "", 0, 0), Px,
          R.X + 12 * Px, R.Y + 9 * Px);
        if (pad != null)
        {
            var rs = S("read"); var rb = S("readB");
            var readText = Str(pad["read"]);
            var bText = Str(pad["readB"]);
            // The bold lead of the readout, then the rest of it, at the pane's bottom left.

            float ry = R.Bottom - 8 * Px - Lh(rs);
            // The bold lead is drawn first and the rest after it. When the full readout starts
            // with the lead, the lead is cut off so it isn't repeated. For example, readout "Web
            // 40 mm, 90°" with lead "Web" draws "Web" in bold, then " 40 mm, 90°".
            float rx = R.X + 12 * Px + T(g, bText, rb, Px, R.X + 12 * Px, ry + (Lh(rs) - Lh(rb)) / 2);
            T(g, readText.StartsWith(bText, StringComparison.Ordinal) ? readText[bText.Length..] : readText, rs, Px,
              rx, ry, R.Right - rx - 12 * Px);
        }
        // The help button at the pane's top-right.

        Btn(g, "?", S("q"), R.Right - 36 * Px, R.Y + 8 * Px, () => Act("help"), 26 * Px, 26 * Px, circle: true);
    }

    /// <summary>
    /// Works in units (mm in the state, px divided by Px on screen). It frames the points' extent,
    /// draws the grid, the profile, the segment labels, the angles and the points, then the
    /// empty-state hint.
    /// </summary>
    void Pad(Graphics g, JsonObject? pad, RectangleF R)
    {
        double W = (R.Width / Px);
        double H = (R.Height / Px);
        var all = A(pad?["pts"]).Select(q => A(q)).Where(q => q.Count >= 2)
            .Select(q => new[] { N(q[0]), N(q[1]) }).ToList();
        // With no points yet, the view is framed on a default extent.
        var pts = all.Count > 0 ? all : new List<double[]> { new double[2], new[] { 150.0, 100.0 } };
        // With no points the extent is the default 0..150 by 0..100, so the grid still has a
        // scale.
        const double gs = 10;
        double x0 = pts.Min(q => q[0]), x1d = pts.Max(q => q[0]);
        double y0 = pts.Min(q => q[1]), y1d = pts.Max(q => q[1]);
        double cx = (x0 + x1d) / 2, cy = (y0 + y1d) / 2;
        // The fit scale leaves 160 units across and 140 down for margins, treats any extent under
        // 40 mm as 40, clamps to 0.25..6, multiplies by Zoom, then clamps to 0.15..8. For example,
        // a 500 × 400 unit pane with a 150 × 100 extent gives min(340/150, 260/100) = 2.27, and
        // with Zoom 1 that is the scale.
        double k = Math.Min(8, Math.Max(.15, Math.Min(6, Math.Max(.25,
            Math.Min((W - 160) / Math.Max(40, x1d - x0), (H - 140) / Math.Max(40, y1d - y0)))) * Zoom));
        // The grid steps 10mm, or 50mm when zoomed far out.
        double sp = k < .6 ? 50 : gs;
        // Maps mm to pixels around the extent's centre, which lands at the pane's centre; Y
        // subtracts, so increasing y goes up the screen.
        float X(double v) => R.X + (float)((W / 2 + (v - cx) * k) * Px);
        float Y(double v) => R.Y + (float)((H / 2 - (v - cy) * k) * Px);

        double minx = cx - W / 2 / k, maxx = cx + W / 2 / k;
        double miny = cy - H / 2 / k, maxy = cy + H / 2 / k;

        // Every fifth grid line is a major one.

        DTStyle St(string k) => S(k == "lab" ? "labT" : k is "ptFirst" or "pt" ? "padPt" : k == "hint" ? "read" : k);
        // Starts at the first multiple of the spacing at or past the pane's left edge in mm, and
        // steps across the visible range.
        for (double v = Math.Ceiling(minx / sp) * sp; v <= maxx; v += sp)
        {
            // A line is major when its position is a whole multiple of five spacings, so every 50
            // mm at 10 mm spacing and every 250 mm at 50 mm spacing.
            bool major = Math.Round(v / (sp * 5)) * sp * 5 == v;
            var gs2 = St(major ? "gM" : "gm");
            using var p = new Pen(gs2.BorderC, Math.Max(.5f, gs2.Bw * Px));
            g.DrawLine(p, X(v), R.Y, X(v), R.Bottom);
        }
        for (double v = Math.Ceiling(miny / sp) * sp; v <= maxy; v += sp)
        {
            bool major = Math.Round(v / (sp * 5)) * sp * 5 == v;
            var gs2 = St(major ? "gM" : "gm");
            using var p = new Pen(gs2.BorderC, Math.Max(.5f, gs2.Bw * Px));
            g.DrawLine(p, R.X, Y(v), R.Right, Y(v));
        }
        // The profile needs at least two points; a single point is drawn only as a dot below.
        if (all.Count > 1)
        {
            var profs = St("prof");
            using var profPen = new Pen(profs.BorderC, Math.Max(1f, profs.Bw * Px))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            g.DrawLines(profPen, all.Select(q => new PointF(X(q[0]), Y(q[1]))).ToArray());
        }

        // The dimension labels and the angles, each where the application says, the current one
        // in the accent.

        var labs = A(pad?["labs"]);
        // labs[i − 1] belongs to the segment from point i − 1 to point i, and angs[i − 1] to the
        // kink at point i; entries that are missing or not objects are skipped.
        var angs = A(pad?["angs"]);
        var go = Th.Color("--go");

        // The label is offset from the segment's midpoint along its screen normal (−dy, dx). When
        // that normal is mostly horizontal, meaning the segment is mostly vertical, the label sits
        // 9 units to the side, aligned away from the line. Otherwise it sits 14 units off,
        // centred.
        for (int i = 1; i < all.Count; i++)
        {
            if (i - 1 >= labs.Count || labs[i - 1] is not JsonObject lb) continue;
            float ax = X(all[i - 1][0]), ay = Y(all[i - 1][1]), bx = X(all[i][0]), by = Y(all[i][1]);
            float mx = (ax + bx) / 2, myy = (ay + by) / 2;
            // Beside the line, along its normal.
            float nx = -(by - ay), ny = bx - ax, nl = Math.Max((float)Math.Sqrt(nx * nx + ny * ny), 1e-9f);
            // A mostly vertical line puts its label to one side rather than centred over it.
            var hz = Math.Abs(nx) > Math.Abs(ny) * 1.5f;
            float ox = (hz ? 9 : 14) * Px * nx / nl;
            float oy = (hz ? 9 : 14) * Px * ny / nl;
            var ls = St("lab");
            bool lon = B(lb["on"]);
            var lsa = new DTStyle(ls.Size, lon ? 700 : ls.Weight, ls.Track, false, ls.Fg,
                "", "", 0, 0, 0);
            float w = Tw(g, Str(lb["text"]), lsa);
            // The vertical offset is nudged by 4 units less 0.35 of the font size, and the current
            // label is drawn bold in the "--go" accent.
            float lx = mx + ox, ly = myy + oy + 4 * Px - ls.Size * .35f * Px;
            T(g, Str(lb["text"]), lsa, Px,
              hz ? (ox > 0 ? lx : lx - w) : lx - w / 2,
              ly - Lh(lsa) / 2,
              color: lon ? go : ls.FgC);
        }
        // The angle at each kink between two lines.

        for (int i = 1; i < Math.Max(1, all.Count - 1); i++)
        {
            // Angles go at interior points only, 8 units right of and above each point, in
            // extra-bold when marked on.
            if (i - 1 >= angs.Count || angs[i - 1] is not JsonObject am) continue;
            var sz = St("ang");
            var szs = new DTStyle(sz.Size, B(am["on"]) ? 800 : sz.Weight, sz.Track, false,
                sz.Fg, "", "", 0, 0, 0);
            T(g, Str(am["text"]), szs, Px, X(all[i][0]) + 8 * Px,
              Y(all[i][1]) - 8 * Px - sz.Size * .35f * Px - Lh(szs) / 2);
        }
        // Each point, the first in its own style and the selected one ringed in the accent.

        int sel = (int)N(pad?["sel"]);
        // Every point is a 6-unit dot and the selected one an 8-unit dot, the first point uses its
        // own style, and the selected point's ring uses the accent colour.
        for (int i = 0; i < all.Count; i++)
        {
            var r = (i == sel ? 8f : 6f) * Px;
            var z = new RectangleF(X(all[i][0]) - r, Y(all[i][1]) - r, 2 * r, 2 * r);
            var pd = St(i == 0 ? "ptFirst" : "pt");
            using (var b = new SolidBrush(pd.FgC)) g.FillEllipse(b, z);
            using var p5 = new Pen(i == sel ? go : pd.BorderC, Math.Max(1f, pd.Bw * Px));
            g.DrawEllipse(p5, z);
        }
        // The empty-state hint shows only when there are no points and the state supplies one.
        string emp = Str(pad?["empty"]);
        if (all.Count == 0 && emp.Length > 0)
        {
            var se = St("hint");
            T(g, emp, se, Px, R.X + (R.Width - Tw(g, emp, se)) / 2,
                R.Y + (R.Height - Lh(se)) / 2);
        }
    }

    // ----------------------------------------------------------------- 3D

    void Pane3D(Graphics g, JsonObject d, JsonObject u, RectangleF R)
    {
        // Shapes are drawn in the pane's own unit coordinates: the transform moves the origin to
        // the pane's corner and scales by Px.
        r3 = R;
        {
            using (var b = new SolidBrush(C("3d"))) g.FillRectangle(b, R);
            var save = g.Save();
            g.SetClip(R, CombineMode.Intersect);
            g.TranslateTransform(R.X, R.Y);
            g.ScaleTransform(Px, Px);
            Shapes(g, A(d["shapes"]), true);
            g.Restore(save);
        }
        // The pane's size is sent to the application when it changes, not every frame.

        var sz = A(d["size"]);

        // The pane's size in units, rounded, at least 200 by 160. It is posted only when the
        // state's size is off by half a unit or more and differs from what was last posted.
        // BeginInvoke defers the operation until after this paint, because Op replaces V and
        // repaints.
        double cw = Math.Max(200, Math.Round(R.Width / Px));
        double ch = Math.Max(160, Math.Round(R.Height / Px));
        if (sz.Count != 2 || Math.Abs(N(sz[0]) - cw) >= .5 || Math.Abs(N(sz[1]) - ch) >= .5)
            if (sentD3 == null || sentD3[0] != cw || sentD3[1] != ch)
            {
                sentD3 = new[] { cw, ch };
                BeginInvoke(() => Op("size", ("d3", new JsonArray { cw, ch })));
            }
        var empty = Str(d["empty"]);
        // The empty message appears only when there are no shapes and the state supplies one.
        if (A(d["shapes"]).Count == 0 && empty.Length > 0)
        {
            var ls = S("labS");
            T(g, empty, ls, Px, R.X + (R.Width - Tw(g, empty, ls)) / 2,
                R.Y + (R.Height - Lh(ls)) / 2);
        }
        // The pane's label, then the expand button and the view buttons Iso Front End Flat.
        var lab = S("lab");
        var labStrong = new DTStyle(lab.Size, 700, lab.Track, false, lab.Fg, "", "", 0, 0, 0);
        float lx = R.X + 12 * Px;
        lx += T(g, "3D", labStrong, Px, lx, R.Y + 9 * Px);
        var ls2 = S("labS");
        T(g, "  " + Str(d["lab"]), ls2, Px, lx, R.Y + 9 * Px, color: lab.FgC);

        float rp = R.Right - 10 * Px - 28 * Px, rh = (S("max").H > 0 ? S("max").H : 28) * Px;
        // Toggles between 3D alone and both, treating a missing view as both.
        Btn(g, "⤢", S("max"), rp, R.Y + 7 * Px, () => { var v = Str(u["view"]); Op("uxview", ("v", (v.Length > 0 ? v : "both") == "3d" ? "both" : "3d")); }, 28 * Px, rh);
        // The view switch ends 8 units left of the expand button and shares its vertical centre.
        Seg(g, new[] { ("iso", "Iso"), ("front", "Front"), ("end", "End"), ("flat", "Flat") },
            Str(d["v"]), S("vw"), S("vwB"), S("vwOn"), rp - 8 * Px, R.Y + 7 * Px + rh / 2,
            v => Op("v3view", ("v", v)));

    }

    /// <summary>
    /// Each shape is an object with a type t, a class c and points p. Polys are filled and
    /// outlined, rects and dashed lines are drawn from exactly two points, and any other type is a
    /// text label. Coordinates and pen widths are in whatever space the caller's transform sets up.
    /// </summary>
    void Shapes(Graphics g, JsonArray shapes, bool d3)
    {
        foreach (var o in shapes)
        {
            if (o is not JsonObject s) continue;
            string t = Str(s["t"]), c = Str(s["c"]);
            var pts = A(s["p"]).Select(p => A(p)).Where(p => p.Count >= 2)
                .Select(p => new PointF((float)N(p[0]), (float)N(p[1]))).ToArray();
            // Each shape in the theme's style for its class.

            switch (t)
            {
                case "poly":
                {
                    if (pts.Length < 2) break;
                    // The class chooses the style. Unknown classes fall back to the 3D face style
                    // in the 3D pane and to the flat blank style elsewhere.
                    var st = S(c == "fx3e" ? "fx3e" : c == "fx3h" ? "fx3h" : c == "fxflh" ? "flh" : c == "fxflb" ? "flb" : d3 ? "fx3f" : "flb");
                    // Hole faces and flat-panel classes are always opaque; others use their op
                    // value or 1. The value is clamped to 0..1 and scales the fill's alpha, so
                    // alpha 255 at op 0.4 gives 102.
                    double op = c == "fx3h" || c.StartsWith("fxfl") ? 1 : s["op"] == null ? 1 : N(s["op"]);
                    var fill = st.FgC;
                    using (var b = new SolidBrush(Color.FromArgb((int)Math.Round(fill.A * Math.Clamp(op, 0, 1)), st.FgC)))
                        g.FillPolygon(b, pts);
                    // The width is floored at 0.01 because it is in shape units, which the
                    // caller's transform scales.
                    using (var pn = new Pen(st.BorderC, Math.Max(.01f, st.Bw)) { LineJoin = LineJoin.Round })
                        g.DrawPolygon(pn, pts);
                    break;
                }
                case "rect":
                {
                    if (pts.Length != 2) break;
                    var fl = S("flb");
                    // The first point gives the corner and the second gives the width and height.
                    var r = new RectangleF(pts[0].X, pts[0].Y, pts[1].X, pts[1].Y);
                    using (var b = new SolidBrush(fl.FgC)) g.FillRectangle(b, r);
                    using (var pn = new Pen(fl.BorderC, Math.Max(.01f, fl.Bw))) g.DrawRectangle(pn, r.X, r.Y, r.Width, r.Height);
                    break;
                }
                case "line":
                {
                    if (pts.Length != 2) break;
                    // A class containing "dn" takes the down style, anything else the up style.
                    var ln = S(c.Contains("dn") ? "flDn" : "flUp");
                    using var pn = new Pen(ln.BorderC, Math.Max(.01f, ln.Bw));
                    // GDI+ dash lengths are multiples of the pen width, so dividing by the width
                    // makes dashes 5 units long with 4-unit gaps whatever the pen's width.
                    pn.DashPattern = new[] { 5f / Math.Max(.01f, ln.Bw), 4f / Math.Max(.01f, ln.Bw) };
                    g.DrawLine(pn, pts[0], pts[1]);
                    break;
                }
                default:
                {
                    // A label, its baseline on its point, styled from the theme.
                    var txt = Str(s["text"]);
                    // A label needs text and at least one point.
                    if (txt.Length == 0 || pts.Length == 0) break;
                    var t3 = S("fx3n");
                    // The font is built at scale 1, since the Graphics is already scaled, and the
                    // text is raised by its height so the point sits at its bottom edge.
                    var f = DTTheme.Font(t3.Weight, t3.Size, 1f);
                    using (var b = new SolidBrush(t3.FgC))
                        g.DrawString(txt, f, b, pts[0].X, pts[0].Y - f.GetHeight(g));
                    break;
                }
            }
        }
    }


    // ------------------------------------------------------------------ the tool bar

    /// <summary>The tool bar under the panes: undo and redo, the shape tools, the angle and length
    /// snaps, and the zoom buttons.</summary>
    void Toolbar(Graphics g, JsonObject ed, RectangleF R)
    {
        // Laid out left to right: undo and redo, three shape actions, the angle and length snap
        // selects, then zoom out, zoom in and Fit.
        var tb = S("tb");
        if (tb.HasBg) using (var b = new SolidBrush(tb.BgC)) g.FillRectangle(b, R);
        Line(g, tb.HasBorder ? tb.BorderC : C("l"), R.X, R.Y + .5f, R.Right, R.Y + .5f);
        var save = g.Save();
        g.SetClip(R, CombineMode.Intersect);
        var pad = ed["pad"] as JsonObject;
        float cy = R.Y + R.Height / 2;
        float x = R.X + 12 * Px;
        var bs = S("");
        var bsm = S("");
        float hB = (bsm.H > 0 ? bsm.H : 32) * Px;   // every control in the tool bar is as tall as the small button
        float by = cy - hB / 2;
        // Undo and redo are blank 48-unit buttons with a glyph drawn over them; the glyph's
        // position is worked back from the advanced x, which comes to 20 units into each button.
        x += Btn(g, "", bs, x, by, () => Op("undo"), 48 * Px, hB) + 6 * Px;
        Undo(g, x - 6 * Px - 24 * Px - 4 * Px, cy, 15 * Px, bsm.FgC, false);
        x += Btn(g, "", bs, x, by, () => Op("redo"), 48 * Px, hB) + 12 * Px;
        Undo(g, x - 12 * Px - 24 * Px - 4 * Px, cy, 15 * Px, bsm.FgC, true);
        x += Btn(g, "Start blank", bsm, x, by, () => Op("clear"), 0, hB) + 6 * Px;
        x += Btn(g, "Draw from the end", bsm, x, by, () => Op("fromEnd"), 0, hB) + 6 * Px;
        x += Btn(g, "Delete corner", bsm, x, by, () => Op("delCorner"), 0, hB) + 6 * Px;

        // Angle and length steps: small selects that snap the drawing.

        var lab = new DTStyle(12.5f, 400, S("tbLabel").Track, false, "", "", "", 0, 0);
        var so = S("tbSel");
        float hs = (so.H > 0 ? so.H : 30) * Px;
        x += T(g, "Angle", lab, Px, x, cy - Lh(lab) / 2, color: C("m")) + 6 * Px;
        // The snaps default to 15° and 5 mm when the state has none or zero. Raw formats the value
        // so it matches the option keys, so 15 becomes "15" and 0.5 becomes "0.5".
        double snapA = N(pad?["snapA"]);
        Select(g, Raw(snapA > 0 ? snapA : 15),
            new JsonArray(new JsonArray("1", "1°"), new JsonArray("5", "5°"), new JsonArray("15", "15°"), new JsonArray("45", "45°"), new JsonArray("90", "90°")),
            so, new RectangleF(x, cy - hs / 2, 55 * Px, hs), v => Op("snapA", ("v", v)));
        x += 55 * Px + 6 * Px;

        x += T(g, "Length", lab, Px, x, cy - Lh(lab) / 2, color: C("m")) + 6 * Px;
        double snapL = N(pad?["snapL"]);
        Select(g, Raw(snapL > 0 ? snapL : 5),
            new JsonArray(new JsonArray("0.5", "0.5 mm"), new JsonArray("1", "1 mm"), new JsonArray("5", "5 mm"), new JsonArray("10", "10 mm"), new JsonArray("50", "50 mm")),
            so, new RectangleF(x, cy - hs / 2, 79 * Px, hs), v => Op("snapL", ("v", v)));
        x += 79 * Px + 12 * Px;

        // Zoom changes only the section pad's local scale and repaints; no operation is sent.
        x += Btn(g, "−", bsm, x, by, () => { Zoom = Math.Max(.15, Zoom / 1.3); Invalidate(); }, 32 * Px, hB) + 6 * Px;
        x += Btn(g, "+", bsm, x, by, () => { Zoom = Math.Min(8, Zoom * 1.3); Invalidate(); }, 32 * Px, hB) + 6 * Px;
        Btn(g, "Fit", bsm, x, by, () => { Zoom = 1; Invalidate(); }, 0, hB);
        g.Restore(save);
    }

    /// <summary>
    /// Up to three decimals with no trailing zeros, in the invariant culture, so 2.50 gives "2.5"
    /// whatever the machine's locale.
    /// </summary>
    static string Raw(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------- the grip

    void Grip(Graphics g, RectangleF R)
    {
        // Two groups of five dots, 5.7 units apart, centred 49 units above and below the grip's
        // middle, with the right column's tab between them.
        using (var b = new SolidBrush(C("bg"))) g.FillRectangle(b, R);
        Line(g, C("l"), R.X + .5f, R.Y, R.X + .5f, R.Bottom);
        using (var b = new SolidBrush(Color.FromArgb(230, 151, 163, 172)))
            for (int j = 0; j < 2; j++)
                for (int i = 0; i < 5; i++)
                {
                    float y = R.Y + R.Height / 2 + (j == 0 ? -1 : 1) * (49 * Px) + (i - 2) * 5.7f * Px;
                    g.FillEllipse(b, R.X + R.Width / 2 - 1.15f * Px, y - 1.15f * Px, 2.3f * Px, 2.3f * Px);
                }
        Tab(g, hideR ? "‹" : "›", S("pk"), R.X + R.Width / 2 - 9 * Px, R.Y + R.Height / 2 - 23 * Px, 18 * Px,
            true, () => { hideR = !hideR; Invalidate(); });
    }

    /// <summary>
    /// Stacks the programming table, the bend details and the flat blank, each only when present,
    /// in a scrolled area above a fixed footer of cancel, save and approve.
    /// </summary>
    void RightCol(Graphics g, JsonObject ed, JsonObject u, RectangleF R)
    {
        using (var b = new SolidBrush(S("progw").HasBg ? S("progw").BgC : C("bg"))) g.FillRectangle(b, R);
        Line(g, S("progw").HasBorder ? S("progw").BorderC : C("l"), R.X + .5f, R.Y, R.X + .5f, R.Bottom);
        var foot = S("foot");
        float fh = (foot.H > 0 ? foot.H : 106.8f) * Px;

        // The scrolled content is clipped above the footer, so rows scroll under it rather than
        // over the buttons.
        var clip = new RectangleF(R.X, R.Y, R.Width, R.Height - fh);
        var save = g.Save();
        g.SetClip(clip, CombineMode.Intersect);
        float x = R.X + 15 * Px, w = 281 * Px;
        // Content starts shifted up by scrollR. Below, rightH adds it back, giving the content
        // height the wheel clamps against.
        float y = R.Y + 12 * Px - scrollR;

        if (ed["prog"] is JsonObject prog) { y = Program(g, prog, u, x, y, w, clip) + 12 * Px; }
        if (ed["fp16"] is JsonObject fp) { y = Details(g, fp, x, y, w, clip) + 12 * Px; }
        if (u["flat"] is JsonObject f) y = Flat(g, f, x, y + 1 * Px, w) + 12 * Px;
        // The column's own scroll: content height is where it has got to.

        rightH = y + scrollR - R.Y + 20 * Px;
        g.Restore(save);
        // The flat shape is computed at the column's width, sent when it differs.

        double fwUx = Math.Round((double)Math.Max(200, R.Width / Px - 29));
        // The flat shape's width is the column width less 29 units, at least 200, rounded. It is
        // posted only when the state's width is more than half a unit off and it was not the last
        // value sent, and it is deferred like the 3D size.
        if (u["flat"] is JsonObject fl1 && Math.Abs(N(fl1["w"]) - fwUx) > .5
            && sentFlat != fwUx)
        {
            sentFlat = fwUx;
            BeginInvoke(() => Op("size", ("flat", new JsonArray { fwUx })));
        }
        // The footer: cancel and save on the right, then the approve button across the column.

        var ar = new RectangleF(R.X, R.Bottom - fh, R.Width, fh);
        if (foot.HasBg) using (var b = new SolidBrush(foot.BgC)) g.FillRectangle(b, ar);
        Line(g, foot.HasBorder ? foot.BorderC : C("l"), ar.X, ar.Y + .5f, ar.Right, ar.Y + .5f);
        // ux.foot lists the button labels: the first is cancel, the second is save, and the last
        // is the approve label; fixed labels stand in when the list is short or absent.
        var fs = A(u["foot"]);
        string cancel = fs.Count > 0 ? Str(fs[0]) : "Cancel";
        string save2 = fs.Count > 1 ? Str(fs[1]) : "Save part";
        string label = fs.Count > 0 ? Str(fs[fs.Count - 1]) : "✓ Approve and next part ▶";
        // Save part's width in its own font.
        DTStyle save1 = S("save"), save0 = S("cancel");
        float h = (save1.H > 0 ? save1.H : 36) * Px;
        float sgw = BoxW(g, save2, save1);
        // The save button is placed first at the right edge and cancel 8 units left of it, both
        // measured in their own styles.
        float rx = ar.Right - 14 * Px, cy0 = ar.Y + 11 * Px;
        rx -= sgw;
        Btn(g, save2, save1, rx, cy0, () => Op("save"), 0, h);
        rx -= 8 * Px + BoxW(g, cancel, save0);
        Btn(g, cancel, save0, rx, cy0, () => Act("cancel"), 0, (save0.H > 0 ? save0.H : 36) * Px);
        var apr = S("apr");
        // The approve button spans the column less 15 units on the left and 14 on the right, one
        // button height and 8 units below the other two.
        Btn(g, label, apr, ar.X + 15 * Px, cy0 + h + 8 * Px, () => Op("approve"),
            ar.Width - 29 * Px, (apr.H > 0 ? apr.H : 42) * Px);
    }

    // -------------------------------------------------------------- programming

    float Program(Graphics g, JsonObject p, JsonObject u, float x, float y, float w, RectangleF clip)
    {
        // A heading and its sub-line.

        var ph4 = S("progH4");
        var psub = S("progSub");
        // Returns the y after the table, the add and remove buttons or the first-value prompt, and
        // the keypad.
        float hx = x + T(g, Str(p["title"]), ph4, Px, x, y);
        T(g, "   as on the brake", psub, Px, hx, y + (Lh(ph4) - Lh(psub)) / 2);
        y += 20.6f * Px + 8 * Px;

        // One row per bend: its name, the flange, the angle or the end, and up or down.

        var rows = A(p["rows"]);
        // Values typed into bend cells, indexed by the row's "i", one array for flanges and one
        // for angles; they take priority over the row's own values.
        var inpFl = (A(p["inp"]?["fl"]));
        var inpFa = (A(p["inp"]?["fa"]));
        if (rows.Count > 0)
        {
            // Column widths in units: number, flange, angle or end, up/down; header columns beyond
            // these get 40.
            var cols = new[] { 24f, 82.5f, 82.5f, 92 };
            var head = S("th");
            float hh = (head.H > 0 ? head.H : 21.9f) * Px;
            var heads = A(p["heads"]);
            float fx;
            if (S("thead").HasBg) using (var b = new SolidBrush(S("thead").BgC)) g.FillRectangle(b, x, y, w, hh);
            fx = x;
            for (int i = 0; i < heads.Count; i++)
            {
                float cw = (i < cols.Length ? cols[i] : 40) * Px;
                T(g, Str(heads[i]).ToUpper(AU), head, Px, fx + 3 * Px, y + (hh - Lh(head)) / 2, cw - 6 * Px);
                fx += cw;
            }
            y += hh;
            Line(g, head.HasBorder ? head.BorderC : C("l"), x, y - .5f, x + w, y - .5f);

            var inp = S("progIn");
            var nm = S("rowB");
            var end = S("end");
            var td = S("td");

            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i] is not JsonObject r) continue;
                {
                    bool last = i == rows.Count - 1;
                    float rh = (last ? 40.9f : 41.4f) * Px;
                    int idx = (int)N(r["i"]);
                    float cy = y + rh / 2;
                    T(g, Str(r["name"]), nm, Px, x + 4 * Px, cy - Lh(nm) / 2);
                    float inh = (inp.H > 0 ? inp.H : 30) * Px, inw = (inp.W > 0 ? inp.W : 70) * Px;
                    float miny = cy - inh / 2;
                    // The value typed for a cell if there is one, else the row's own.
                    string inf(string f, JsonObject rr)
                    {
                        // The typed value wins when the row's index is inside the array and the
                        // entry is not null; otherwise the row's own fl or fa is used.
                        int i2 = (int)N(rr["i"]);
                        var ar = f == "fl" ? inpFl : inpFa;
                        if (i2 < ar.Count && ar[i2] != null) return Str(ar[i2]);
                        return f == "fl" ? Str(rr["fl"]) : Str(rr["fa"]);
                    }
                    // Bend cells are live fields, so each keystroke sends a "prog" operation.
                    Prog(g, "fl", idx, inf("fl", r), new RectangleF(x + cols[0] * Px + 4 * Px, miny, inw, inh), inp, clip);
                    float ex = x + (cols[0] + cols[1]) * Px + 4 * Px;
                    // A row with an angle shows an angle field with a degree sign; a row without
                    // one shows its end text in that column instead.
                    if (r["fa"] != null)
                    {
                        float aw = 60.5f * Px;
                        Prog(g, "fa", idx, inf("fa", r), new RectangleF(ex, miny, aw, inh), inp, clip);
                        T(g, "°", end, Px, ex + aw + 4 * Px, cy - Lh(end) / 2);
                    }
                    else
                        T(g, Str(r["end"]), end, Px, ex, cy - Lh(end) / 2, (cols[2] - 4) * Px);
                    // Up and down sit together in one shared border.

                    if (r["up"] != null)
                    {
                        var udG = S("udG");
                        float bw = (cols[3] - 8) * Px;
                        float bh = (S("ud").H > 0 ? S("ud").H : 28) * Px + 2 * udG.Bw * Px;
                        var gr = new RectangleF(x + (cols[0] + cols[1] + cols[2]) * Px + 4 * Px, cy - bh / 2, bw, bh);
                        float half = (bw - 2 * udG.Bw * Px) / 2;
                        var save = g.Save();
                        using (var path = Round(gr, udG.Radius * Px)) g.SetClip(path, CombineMode.Intersect);
                        // Up sends 1 and Down sends −1 for this row. Both halves keep hit areas,
                        // so clicking the current one sends the same value again.
                        foreach (var (lab, sgg, on) in new[] { ("Up", 1, B(r["up"])), ("Down", -1, B(r["down"])) })
                        {
                            var bbtn = S(on ? "udOn" : "ud");
                            var rr2 = new RectangleF(gr.X + udG.Bw * Px + (sgg == 1 ? 0 : half), gr.Y + udG.Bw * Px, half, bh - 2 * udG.Bw * Px);
                            if (bbtn.HasBg) using (var bb2 = new SolidBrush(bbtn.BgC)) g.FillRectangle(bb2, rr2);
                            T(g, lab, bbtn, Px, rr2.X + (half - Tw(g, lab, bbtn)) / 2, rr2.Y + (rr2.Height - Lh(bbtn)) / 2);
                            Hit(rr2, () => Op("ud", ("i", idx), ("v", sgg)));
                        }
                        g.Restore(save);
                        Box(g, gr, new DTStyle(udG.Size, udG.Weight, 0, false, udG.Fg, "", udG.Border, udG.Bw, udG.Radius), Px);
                    }
                    y += rh;
                    if (!last)
                        Line(g, td.HasBorder ? td.BorderC : C("l"), x, y - .5f, x + w, y - .5f);
                }
            }
            // Add a bend and remove the last, then the girth.

            y += 8 * Px;
            var pb = S("progBtn");
            float bx = x;
            float bbh = (pb.H > 0 ? pb.H : 30) * Px;
            // Add and remove are shown only when the state supplies their labels, and the girth
            // text follows them on the same line.
            if (p["add"] != null)
                bx += Btn(g, Str(p["add"]), pb, bx, y, () => Op("addfl"), 0, bbh) + 6 * Px;
            if (p["del"] != null)
                bx += Btn(g, Str(p["del"]), pb, bx, y, () => Op("delfl"), 0, bbh) + 6 * Px;
            var girth = Str(u["girth"]);
            if (girth.Length > 0)
            {
                var gs = S("girth");
                T(g, girth, gs, Px, bx, y + (bbh - Lh(gs)) / 2, x + w - bx);
            }
            y += bbh + 8 * Px;
        }
        else
        {
            // With no bend rows yet: the lead text, and the first bend's value with its Start button.

            foreach (var line in Wrap(g, Str(p["lead"]), psub, Px, w, 6)) { T(g, line, psub, Px, x, y); y += Lh(psub); }
            // With no rows, a single unlabelled field takes the first value.
            y += 8 * Px;
            var inp = S("progIn");
            float ih = (inp.H > 0 ? inp.H : 30) * Px;
            var ar = new RectangleF(x, y, 90 * Px, ih);
            // The key is fixed, so this box persists until a row appears. Start reads the box's
            // current text, so it works without pressing Enter first.
            Field(g, "fux-first", "", ar, inp, clip, v => Op("first", ("v", v)),
                  Str(p["first"]?["ph"]));
            var go = Str(p["first"]?["start"]);
            Btn(g, go.Length > 0 ? go : "Start", S("progBtn"), ar.Right + 6 * Px, y,
                () => Op("first", ("v", boxes.TryGetValue("fux-first", out var b) ? b.Text : "")), 0, ih);
            y += ih + 8 * Px;
        }
        // Keypad: its on/off switch, and when on, its keys below.

        var kt = S("kt");
        float dkh = (kt.H > 0 ? kt.H : 34) * Px;
        var dk = new RectangleF(x, y, w, dkh);
        Box(g, dk, kt, Px);
        // A small keyboard glyph.

        {
            var pen = new Pen(kt.FgC, 1.8f * Px) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            using (pen)
            {
                float gx = dk.X + kt.PadX * Px, gy = dk.Y + dkh / 2 - 8 * Px;
                g.DrawRectangle(pen, gx + 1.5f * Px, gy + 4 * Px, 13 * Px, 8 * Px);
                foreach (float tk in new[] { 4f, 7f, 10f })
                    g.DrawLine(pen, gx + tk * Px, gy + 6.5f * Px, gx + (tk + 1) * Px, gy + 6.5f * Px);
                g.DrawLine(pen, gx + 4 * Px, gy + 9.5f * Px, gx + 12 * Px, gy + 9.5f * Px);
            }
        }
        var ktB = S("ktB"); var ktS = S("ktS");
        float lx2 = dk.X + kt.PadX * Px + 22 * Px;
        lx2 += T(g, "Keypad", ktB, Px, lx2, dk.Y + (dkh - Lh(ktB)) / 2) + 6 * Px;
        T(g, "opens by itself on touch screens", ktS, Px, lx2, dk.Y + (dkh - Lh(ktS)) / 2, dk.Right - lx2 - 20 * Px);
        // The keypad's open state comes from ux.keypad, and clicking the bar sends "keypad" to the
        // rules instead of toggling anything locally.
        bool kt2 = B(u["keypad"]);
        NK.Chevron(g, dk.Right - kt.PadX * Px - 4 * Px, dk.Y + dkh / 2, 6 * Px, C("m"), false);
        Hit(dk, () => Op("keypad"));
        y += dkh;
        if (kt2)
        {
            y += 8 * Px;
            // The keys the application lists, four to a row, then "Next field".

            var keys = A(p["keys"]).Select(Str).Where(k => k != "next").ToList();
            // "next" is dropped from the listed keys because it gets its own double-width button
            // after the rest.
            var pb = S("progBtn");
            float kw = (w - 12 * Px) / 4, kh = (pb.H > 0 ? pb.H : 34) * Px;
            int kx = 0;
            foreach (var k in keys)
            {
                Btn(g, k, pb, x + kx * (kw + 4 * Px), y, () => Key(p, k), kw, kh);
                // Four keys to a row; the Next field button takes the next free slot and spans two
                // key widths plus the 4-unit gap.
                if (++kx == 4) { kx = 0; y += kh + 5 * Px; }
            }
            Btn(g, "Next field", pb, x + kx * (kw + 4 * Px), y, () => Key(p, "next"), kw * 2 + 4 * Px, kh);
            y += kh;
        }
        return y;
    }

    /// <summary>One bend cell: a live field that takes the keypad's focus when entered.</summary>
    void Prog(Graphics g, string f, int i, string val, RectangleF r, DTStyle s, RectangleF clip)
    {
        // The key "fuxp|f|i" is the same one Key builds to find this box, and the box is live so
        // every keystroke commits.
        Field(g, "fuxp|" + f + "|" + i, val, r, s, clip,
              v => Op("prog", ("f", f), ("i", i), ("v", v)), live: true, right: true, focused: () =>
              {
                  // Entering a cell sends "focus" only when it is not already the focused cell, so
                  // refocusing the same box doesn't repeat the operation.
                  if (focus?.f != f || focus?.i != i) { focus = (f, i); Op("focus", ("i", i)); }
              }, on: focus?.f == f && focus?.i == i);
    }

    /// <summary>A keypad key: digits are typed into the focused bend cell and sent as they go,
    /// "⌫" takes one off, "−" flips an angle's direction, and next field moves the focus on.</summary>
    void Key(JsonObject p, string k)
    {
        // Builds the keypad's order of targets: each row's flange, then its angle when it has one.
        // For example, rows 0 (with an angle) and 1 (without) give (fl,0), (fa,0), (fl,1).
        var rows = A(p["rows"]).OfType<JsonObject>().ToList();
        var tgt = rows.SelectMany(r => r["fa"] != null
            ? new[] { ("fl", (int)N(r["i"])), ("fa", (int)N(r["i"])) }
            : new[] { ("fl", (int)N(r["i"])) }).ToList();
        if (tgt.Count == 0) return;
        // With nothing focused yet, keys act on the first target.
        var cur = focus ?? tgt[0];
        if (k == "next" || k == "↵")
        {
            // Moves to the next target and wraps at the end. A focus not in the list gives index
            // −1, which steps to the first. For example, from (fa,0) the next is (fl,1), and from
            // (fl,1) it is (fl,0).
            int j = tgt.IndexOf(cur);
            var n = tgt[(j + 1) % tgt.Count];
            focus = n; Op("focus", ("i", n.Item2));
            return;
        }
        var row = rows.FirstOrDefault(x => (int)N(x["i"]) == cur.Item2);
        if (row == null) return;
        // The first key pressed without a focus also announces that focus to the rules before
        // acting.
        if (focus == null) { focus = cur; Op("focus", ("i", cur.Item2)); }
        if (k == "−")
        {
            // On an angle, the sign key flips its direction.

            if (cur.Item1 == "fa") Op("ud", ("i", cur.Item2), ("v", B(row["up"]) ? -1 : 1));
            // The sign key sends −1 when the row is up and 1 otherwise; on a flange cell it does
            // nothing.
            return;
        }
        string key0 = "fuxp|" + cur.Item1 + "|" + cur.Item2;
        string val = boxes.TryGetValue(key0, out var b) ? b.Text : "";
        // Backspace drops the last character, and any other key is appended, so "1" then "2" then
        // "⌫" leaves "1".
        val = k == "⌫" ? (val.Length > 0 ? val[..^1] : val) : val + k;
        // The box is updated quietly and its Tag set, so its own TextChanged and a later Settle do
        // not send the same value again.
        if (b != null) { quiet = true; b.Text = val; b.Tag = val; quiet = false; }
        Op("prog", ("f", cur.Item1), ("i", cur.Item2), ("v", val));
    }

    /// <summary>The bend details: labelled rows of fields, key-value rows, and a table whose cells
    /// are text or fields.</summary>
    float Details(Graphics g, JsonObject f, float x, float y, float w, RectangleF clip)
    {
        // Returns the y after the labelled field rows, the key-value rows and the table.
        Line(g, S("fp16").HasBorder ? S("fp16").BorderC : C("l"), x, y + .5f, x + w, y + .5f);
        y += 11 * Px;
        var sh = new DTStyle(13.5f, 700, 0, false, S("fp16").Fg, "", "", 0, 0, 0);
        T(g, "Bend details", sh, Px, x, y);
        y += 19.85f * Px + 4 * Px;
        var labs = A(f["labs"]);
        var fields = A(f["fields"]).OfType<JsonObject>().ToList();
        var rowS = S("fp16row");
        var lab = S("lbl");
        // The first labelled row carries the first field; each later row carries the fields after
        // the first.
        for (int r = 0; r < labs.Count; r++)
        {
            float cy = y;
            float fx = x + T(g, Str(labs[r]), rowS, Px, x, cy + (28 * Px - Lh(rowS)) / 2, color: lab.FgC) + 6 * Px;
            foreach (var e in r == 0 ? fields.Take(1) : fields.Skip(1)) fx += Fp16Field(g, e, true, fx, cy, clip) + 6 * Px;
            y += 28 * Px + 8 * Px;
        }
        var kh = S(""); var kvv = S("");
        foreach (var rn in A(f["kv"]))
        {
            var row = A(rn);
            float rh = 17.64f * Px + 4 * Px;
            T(g, Str(row.Count > 0 ? row[0] : null), kh, Px, x, y + 2 * Px, color: lab.FgC);
            T(g, Str(row.Count > 1 ? row[1] : null), kvv, Px, x + w, y + 2 * Px, right: true);
            y += rh;
            Line(g, kh.HasBorder ? kh.BorderC : C("l"), x, y + .5f, x + w, y + .5f);
            y += 1 * Px + 4 * Px;
        }
        var heads = A(f["heads"]);
        if (heads.Count > 0)
        {
            y += 6 * Px;
            // Table column widths in units; columns beyond these get 60.
            var colsF = new[] { 46f, 135f, 50f, 50f };
            var th = S(""); var td = S("");
            if (th.HasBg) using (var b = new SolidBrush(th.BgC)) g.FillRectangle(b, x, y, w, 20.2f * Px);
            float fxx = x;
            for (int i = 0; i < heads.Count; i++)
            {
                float cw = (i < colsF.Length ? colsF[i] : 60) * Px;
                T(g, Str(heads[i]).ToUpper(AU), th, Px, fxx + 6 * Px, y + (20.2f * Px - Lh(th)) / 2, cw - 12 * Px);
                fxx += cw;
            }
            y += 20.2f * Px;
            Line(g, td.HasBorder ? td.BorderC : C("l"), x, y + .5f, x + w, y + .5f);
            y += 1 * Px;
            var rows = A(f["rows"]);
            for (int i = 0; i < rows.Count; i++)
            {
                float rh = (i == rows.Count - 1 ? 34.5f : 34f) * Px;
                var rArr = A(rows[i]);
                float rx = x;
                for (int j = 0; j < rArr.Count; j++)
                {
                    float cw = (j < colsF.Length ? colsF[j] : 60) * Px;
                    // A cell is either an object with an "f" array of fields, drawn side by side,
                    // or an object whose "text" is drawn clipped to the column.
                    if (rArr[j] is JsonObject cell && cell["f"] is JsonArray sub)
                    {
                        float sxx = rx + 6 * Px;
                        foreach (var cel in sub.OfType<JsonObject>()) sxx += Fp16Field(g, cel, false, sxx, y + (rh - 28 * Px) / 2, clip) + 4 * Px;
                    }
                    else
                        T(g, Str((rArr[j] as JsonObject)?["text"]), td, Px, rx + 6 * Px, y + (rh - Lh(td)) / 2, cw - 12 * Px);
                    rx += cw;
                }
                y += rh;
                if (i != rows.Count - 1)
                {
                    Line(g, td.HasBorder ? td.BorderC : C("l"), x, y + .5f, x + w, y + .5f);
                    y += 1 * Px;
                }
            }
            y += 6 * Px;
        }
        return y;
    }

    /// <summary>
    /// Draws one detail field and returns its width. A field with options becomes a select and
    /// sends sel = true with the pick; any other field is a typed box. row chooses the inline style
    /// over the table style.
    /// </summary>
    float Fp16Field(Graphics g, JsonObject e, bool row, float x, float y, RectangleF clip)
    {
        string k = Str(e["k"]);
        int i = (int)N(e["i"]);
        string v = Str(e["value"]);
        if (e["options"] is JsonArray opts)
        {
            var so = S(row ? "fp16rowSel" : "fp16sel");
            // Inline selects are as wide as their longest label plus padding, border and 16 units
            // for the chevron, at least 70 units; selects in the table are a fixed 123.
            float ww = row ? Math.Max(70 * Px, opts.Select(
                    o => { var a = A(o); return Tw(g, Str(a.Count > 1 ? a[1] : a[0]), so); }).DefaultIfEmpty(0f).Max() + (2 * so.PadX + 2 * so.Bw + 16) * Px) : 123 * Px;
            float sh = (so.H > 0 ? so.H : 28) * Px;
            Select(g, v, opts, so, new RectangleF(x, y + (28 * Px - sh) / 2, ww, sh),
                nv => Op("fp16", ("f", k), ("i", i), ("v", nv), ("sel", true)));
            return ww;
        }
        var s = S(row ? "fp16rowIn" : "fp16in");
        float iw = (s.W > 0 ? s.W : 60) * Px, ih2 = (s.H > 0 ? s.H : 28) * Px;
        // The key carries the open part, so the field builds fresh when another part is opened.

        string uk = $"fux16|{k}|{i}|{(int)N(V?["open"])}";

        // Both kinds sit vertically centred in a 28-unit band starting at y, and table boxes
        // centre their text.
        Field(g, uk, v, new RectangleF(x, y + (28 * Px - ih2) / 2, iw, ih2), s, clip,
              nv => Op("fp16", ("f", k), ("i", i), ("v", nv)), Str(e["ph"]),
              center: !row);
        return iw;
    }

    /// <summary>The flat blank panel: its heading, the drawn shape, which opens the holes page when
    /// clicked, and the measurements under it. Returns the panel's y at its end.</summary>
    float Flat(Graphics g, JsonObject f, float x, float y, float w)
    {
        // A top rule to start the panel.

        Line(g, C("l"), x, y + .5f, x + w, y + .5f);
        // Returns the y after the measurements; with no shapes it returns just after the heading.
        y += 11 * Px;
        // Its heading, the rest of the heading in a smaller face after it.

        string[] h = Str(f["h"]).Split("Flat blank ");
        // The heading is split on "Flat blank " so the rest can follow in a smaller face. For
        // example, "Flat blank 312 × 1200" draws "Flat blank", then " 312 × 1200".
        var rh = S("rh");
        var rhs = S("rhS");
        float hw = x + T(g, "Flat blank", rh, Px, x, y) + 4 * Px;
        T(g, " " + (h.Length > 1 ? h[1] : ""), rhs, Px, hw, y + (Lh(rh) - Lh(rhs)) / 2);
        y += 19.85f * Px + 8 * Px;


        var shapes = A(f["shapes"]);
        if (shapes.Count == 0) return y;
        // The shape scaled to the panel's width from the width the application drew it at.

        var fb = S("flatB");
        // Shapes drawn at width fw are scaled to 279 units, and the box is 64 units tall at that
        // scale plus its border. For example, fw 558 gives a scale of 0.5 and a height of 32 units
        // plus the border. A missing width counts as 1.
        double fw = Math.Max(1, N(f["w"]));
        float sc = (float)(279 / fw);
        float fh = (float)(64 * sc) * Px + 2 * fb.Bw * Px;
        var r = new RectangleF(x, y, 281 * Px, fh);
        Box(g, r, fb, Px);
        {
            var save = g.Save();
            g.SetClip(r, CombineMode.Intersect);
            g.TranslateTransform(r.X + fb.Bw * Px, r.Y + fb.Bw * Px);
            g.ScaleTransform(sc * Px, sc * Px);
            Shapes(g, shapes, false);
            g.Restore(save);
            // The drawn shape is one hit area that hands "holes" to the host.
            Hit(r, () => Act("holes"));
        }
        y += fh + 4 * Px;
        var L = A(f["L"]);
        // Its measurements in a row, each centred in an equal share of the width.

        var fl = S("flatL");
        float flh = (fl.H > 0 ? fl.H : 16.9f) * Px;
        if (L.Count > 0)
        {
            float cwid = w / L.Count;
            for (int i = 0; i < L.Count; i++)
            {
                var t = Str(L[i]);
                T(g, t, fl, Px, x + cwid * i + (cwid - Tw(g, t, fl)) / 2, y + (flh - Lh(fl)) / 2);
            }
        }
        return y + flh;
    }

    /// <summary>
    /// Lays out the totals groups left to right from ux.totP, then the sheets link near the right
    /// end.
    /// </summary>
    void Totals(Graphics g, JsonObject? u, RectangleF R)
    {
        var bot = S("bot");
        using (var b = new SolidBrush(bot.HasBg ? bot.BgC : C("bg"))) g.FillRectangle(b, R);
        Line(g, bot.HasBorder ? bot.BorderC : C("l"), R.X, R.Y + .5f, R.Right, R.Y + .5f);
        var tot = S("tot");
        var totB = S("totB");
        float x = R.X + 14 * Px;
        float cy = R.Y + R.Height / 2;
        // Each group is a list of [text, style] segments. Style 2 on the first segment turns the
        // whole group into a 1-unit divider; otherwise style 1 is bold and anything else regular.
        foreach (var p in A(u?["totP"]))
        {
            var segs = A(p).Select(s => A(s)).ToList();
            if (segs.Count == 0) continue;
            // A missing style number reads as 0, which is regular text.
            int sty = (int)N(segs[0].Count > 1 ? segs[0][1] : null);
            if (sty == 2)
            {
                // A divider between groups.

                x += 6 * Px;
                using (var b = new SolidBrush(S("sep").HasBg ? S("sep").BgC : C("l"))) g.FillRectangle(b, x, cy - 8 * Px, 1 * Px, 16 * Px);
                x += 1 * Px + 12 * Px;
                continue;
            }
            foreach (var s in segs)
            {
                string t = Str(s[0]);
                bool bold = (int)N(s.Count > 1 ? s[1] : null) == 1;
                var st = bold ? totB : tot;
                x += T(g, t, st, Px, x, cy - Lh(st) / 2);
                // After each bold segment in a group whose first text is "Sheets ", an extra 6
                // units are added.
                if (bold && Str(segs[0][0]) == "Sheets ") x += 6 * Px;
            }
            x += 6 * Px;
        }
        // The link that opens the job's sheet list.
        var ssy = S("totLink");
        var sigh = "Show the sheets ▴";
        float sw2 = Tw(g, sigh, ssy);
        // The link ends 78 units plus the margin in from the right, and its click area spans the
        // bar's full height.
        float sx = R.Right - 14 * Px - 78 * Px - sw2;
        T(g, sigh, ssy, Px, sx, cy - Lh(ssy) / 2);
        Hit(new RectangleF(sx, R.Y, sw2, R.Height), () => Act("sheets"));
    }

    // ------------------------------------------------------------ input routing

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Over a visible 3D pane the wheel sends "v3zoom" with true for a forward turn, and
        // nothing scrolls.
        if (r3.Contains(e.Location) && U?["d3"] is JsonObject)
        { Op("v3zoom", ("v", e.Delta > 0)); return; }
        // A column taller than its space scrolls.

        if (leftR.Contains(e.Location))
        {
            // Each wheel unit scrolls 0.6 px, so one 120-unit notch moves 72 px. The offset is
            // clamped between 0 and the content's overflow, and it repaints only when it actually
            // moved.
            float a = Math.Clamp(scrollL - e.Delta * .6f, 0, Math.Max(0, leftH - leftR.Height));
            if (Math.Abs(a - scrollL) > .1f) { scrollL = a; Invalidate(); }
            return;
        }
        if (rightR.Contains(e.Location))
        {
            float foot = (S("foot").H > 0 ? S("foot").H : 106.8f) * Px;
            // The footer's height is added back because the content area sits above the footer, so
            // the last content can scroll into view above it.
            float a = Math.Clamp(scrollR - e.Delta * .6f, 0, Math.Max(0, rightH - rightR.Height + foot));
            if (Math.Abs(a - scrollR) > .1f)
            {
                scrollR = a;
                Invalidate();
            }
            return;
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        dragged = false;
        // A drag starts only with the left button, on the 3D pane, when the state has a v3 view
        // that is not flat; the yaw and pitch at that moment become the base for every move.
        if (e.Button == MouseButtons.Left && r3.Contains(e.Location)
            && U?["d3"]?["v3"] is JsonObject vw3 && Str(vw3["view"]) != "flat")
        {
            // dragged is cleared on every press, so only a press that moves far enough counts as a
            // drag.
            drag0 = (N(vw3["yaw"]), N(vw3["pitch"]));
            drag0x = e.X; drag0y = e.Y;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (drag0 is { } t && e.Button == MouseButtons.Left)
        {
            // A drag turns the 3D view, sent as it goes.

            float dx = (e.X - drag0x) / Px, dy = (e.Y - drag0y) / Px;
            // Movement under 2 units in total is ignored until a drag has begun, so a plain click
            // doesn't turn the view.
            if (!dragged && Math.Abs(dx) + Math.Abs(dy) < 2) return;
            dragged = true;
            // Each move sends absolute angles from the starting ones, at 1 per 120 units moved, so
            // 60 units to the right adds 0.5 to yaw.
            Op(new JsonObject { ["k"] = "v3turn", ["yaw"] = t.yaw + dx / 120, ["pitch"] = t.pitch + dy / 120 });
            return;
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Clears the drag base; dragged stays set so the click event that follows can be
        // swallowed.
        drag0 = null;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // The click raised by releasing after a drag is dropped and the flag reset, so hit areas
        // under the pointer do not fire.
        if (dragged)
        {
            // The release after a drag is not a click on what is under it.

            dragged = false;
            return;
        }
        base.OnMouseClick(e);
    }

    /// <summary>Ctrl+Enter finishes the fold; Ctrl+Z undoes the shape when no edit box has the
    /// focus.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+Enter always goes to the host as "done", even while a box has the focus.
        if (keyData == (Keys.Control | Keys.Enter)) { Act("done"); return true; }
        // Ctrl+Z is claimed only when no edit box is focused, leaving a focused box its own text
        // undo.
        if (keyData == (Keys.Control | Keys.Z) && !boxes.Values.Any(t => t.Focused))
        { Op("undo"); return true; }   // claimed only when no edit box has the focus
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
