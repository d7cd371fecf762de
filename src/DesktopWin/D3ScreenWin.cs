/*
 * Drives the modelling page by forwarding opens, edits, picks and geometry ops to R, rereading the
 * view JSON into V afterwards, rebuilding the scene shown by N3, and repainting only the bands
 * that can have changed. Reload is the hub for every mutating call: it clears the per-pass body
 * and panel caches, drops selected ids that no longer exist, and resyncs the text boxes. Draw lays
 * out the bands from top to bottom, records each stage's time in Ms, and then hides any text box
 * it did not place in that pass. The host hears about design changes through OnChange and about
 * picks through OnSel.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin;

/// The modelling page. Rules live in JS; geometry in OCCT. The screen
/// owns the viewport and the panels, and nothing else.
public sealed partial class D3ScreenWin : NKScreen
{
    public readonly D3RulesWin R;
    public bool Popped;                  // the editor is in its own window
    /// <summary>
    /// Updated from N3.OnFrame with the duration of the last rendered frame.
    /// </summary>
    public double FrameMs;

    public System.Action<string> OnChange;
    public System.Action<List<string>> OnSel;
    public System.Action<string, string> OnPage;
    public System.Action<bool> OnPop;

    internal readonly N3View N3;
    readonly D3Over status, nav;
    RectangleF topR, timeR;              // last band rects, for cheap paint
    string paintedName, paintedMode;
    RectangleF viewR;                    // last viewport rect
    public int LayersDrawn;

    float listScroll;
    RectangleF listR;
    float listH, listTop;
    RectangleF propsR;
    float propsScroll, propsH;
    double putGap;
    RectangleF foldTr, foldHit;
    string foldId;
    double? foldDrag;
    bool folding;

    /// <summary>
    /// Replaced wholesale by Reload. Until Open runs it is an empty object, so every accessor reads
    /// missing keys.
    /// </summary>
    public JsonObject V = new();
    /// <summary>
    /// Order matters: Picked reads only the first id, and the list is copied into N3.SelOrder.
    /// </summary>
    public List<string> Sel = new();
    public string Tab = "design";
    public string Nav = "select";
    public bool Edges = true;                // the view settings: outlines on or off
    public bool Grid = true;
    /// <summary>
    /// Keys written here include rules, open, view, meshes, scene, edit and the p.* paint stages.
    /// </summary>
    public readonly Dictionary<string, double> Ms = new();   // live timings

    /// <summary>
    /// Keys are built as "id|path" by PartField, so one part can own several boxes.
    /// </summary>
    readonly Dictionary<string, TextBox> fields = new();    // per-part inputs, by part id
    readonly Dictionary<string, JsonObject> bodies = new(); // body() cache, cleared per pass
    readonly Dictionary<string, JsonObject> panels = new(); // panelList() cache, same discipline
    public readonly List<string> Errors = new();
    /// <summary>
    /// The rects invalidated by the last Repaint, or the whole client rectangle when Repaint fell
    /// back to a full invalidate.
    /// </summary>
    public Rectangle[] LastRepaint = Array.Empty<Rectangle>();

    /// The scene's size, for tests that must not walk D3Screen's fields.
    public (int parts, long tris) SceneCount => (N3.Scene?.Parts.Count ?? 0, N3.Scene?.Tris ?? 0);
    /// <summary>
    /// Reports the driver name when it is non-empty, otherwise "nothing: " followed by the recorded
    /// error or "not started".
    /// </summary>
    public string Drawer => N3.Gpu?.Driver is { Length: > 0 } d ? d : "nothing: " + (N3.GpuError ?? "not started");

    /// The shape toggle, switched off through the environment.
    public static bool Shapes =>
        System.Environment.GetEnvironmentVariable("DT_NAT3D1744_SHAPES_OFF") != "1";

    /// <summary>
    /// Cleared at the start of Draw and filled by Field, so Draw can hide boxes that this pass did
    /// not place.
    /// </summary>
    readonly HashSet<string> shownFields = new();                 // reconciliation for PlaceKids
    /// <summary>
    /// One entry per band key, holding a signature string, a cached bitmap, the clickable child
    /// regions with their cursors and tips, and the field keys.
    /// </summary>
    readonly Dictionary<string, (string key, Bitmap img, List<(RectangleF r, Action act, Cursor cur, string tip)> hits, List<string> fields)> layers = new();
    readonly List<(RectangleF r, string id, bool surface)> rowMenus = new();
    readonly double[] moveBy = new double[3];      // the open move popover's deltas, in the model's mm
    double turnDeg = 90;                             // the turn popover's angle, in degrees

    /// <summary>
    /// Shapes is read before any scene exists. The view starts with an empty parts list, so N3
    /// always has a scene before Open runs.
    /// </summary>
    public D3ScreenWin(D3RulesWin rules)
    {
        R = rules;
        if (Shapes) R.Call("opts", new JsonObject { ["shapes"] = true });
        N3 = new N3View(new N3Scene(new JsonObject { ["meta"] = new JsonObject { ["parts"] = new JsonArray() } }))
        {
            TabStop = true
        };
        N3.Want();
        N3.StartStage2();
        N3.Edges = Edges;
        // Viewport picks go through the same Pick path as panel picks, so the rules, the host and
        // the fields stay in sync.
        N3.OnPick = ids => Pick(ids.ToList());
        N3.OnFrame = (ms, _) => FrameMs = ms;
        Controls.Add(N3);

        status = new D3Over(this, DrawStatus);
        nav = new D3Over(this, DrawNav);
        // Every D3 overlay is a live child of the scene view.
        N3.Controls.Add(status);
        N3.Controls.Add(nav);

    }

    // ---- chrome pieces ----

    DTStyle St(string k) => T.St("d3." + k);
    /// <summary>
    /// Uses the body style's background when it sets one, otherwise the theme's --bg colour.
    /// </summary>
    protected override Color PageBg => St("body").HasBg ? St("body").BgC : T.Color("--bg");
    static Color Green(bool dark) => dark ? Color.FromArgb(69, 197, 86) : Color.FromArgb(57, 181, 74);
    // Glyphs and prose come from theme.json, never from this file.
    static string Ico(string k) => DTTheme.Icons.TryGetValue(k, out var v) ? v : "";
    /// <summary>
    /// Returns d when the theme has no text for k.
    /// </summary>
    static string Txt(string k, string d) => DTTheme.Texts.TryGetValue(k, out var v) ? v : d;

    // ---- design accessors (through V, the same shape the web reads) ----

    JsonArray Parts => NK.A(V["parts"]);
    /// <summary>
    /// Linear scan that returns the first part with a matching id, or null when there is none.
    /// </summary>
    JsonObject Part(string id)
        => Parts.OfType<JsonObject>().FirstOrDefault(p => NK.S(p["id"]) == id);
    JsonObject Picked => Sel.Count > 0 ? Part(Sel[0]) : null;
    /// Formatting shared with N3M.Fmt.
    static string Kg(double v, int d) => N3M.Fmt(v, d);

    // ---- rules, through the JS functions of the same name ----

    /// Hand the editor a plan and its selection, and frame the view on it.
    public void Open(string json, string settings, List<string> sel)
    {
        // Every stage is timed.
        var sw = Stopwatch.GetTimestamp();
        R.Open(json, settings, sel);
        Sel = sel ?? new();
        // Measures only the rules open.
        Ms["rules"] = DTJs.Ms(sw);
        Reload(scene: true, full: true);
        // The stopwatch is not reset, so "open" includes the "rules" time plus the full reload.
        Ms["open"] = DTJs.Ms(sw);
        // Open the screen framed on the parts.
        if (IsHandleCreated) BeginInvoke(new Action(() => N3.Fit()));
        else N3.Fit();
    }

    /// Re-read the plan from JS. Used after a targeted edit.
    public void Reload(bool scene, bool full = false)
    {
        var sw = Stopwatch.GetTimestamp();
        // Both caches depend on the previous V, so they are cleared together with the reread.
        V = R.View();
        bodies.Clear(); panels.Clear();
        Ms["view"] = DTJs.Ms(sw);
        sw = Stopwatch.GetTimestamp();
        // Keep only selections that still exist, else later reads would null-check.
        Sel = Sel.Where(id => Part(id) != null).ToList();
        if (scene)
        {
            var (m, meshes) = R.Scene(full);
            Ms["meshes"] = DTJs.Ms(sw); sw = Stopwatch.GetTimestamp();
            // A new scene is built only when the engine does not report "same" and sends a parts
            // array; otherwise the current scene stays.
            if (!NK.B(m["same"]) && m["parts"] is JsonArray)
            {
                m["name"] = NK.S(V["name"]);
                var meta = new JsonObject { ["meta"] = m };
                // A partial build happens only when m["full"] is an explicit false boolean. A
                // missing or non-boolean value gives a fresh scene.
                try
                {
                    // A partial pass builds on the scene already shown.
                    var next = m["full"] is System.Text.Json.Nodes.JsonValue fv &&
                        fv.TryGetValue<bool>(out var fullBuild) && !fullBuild
                        ? new N3Scene(N3.Scene, meta, meshes)
                        : new N3Scene(meta, meshes);
                    // Every part of the new scene is marked Fixed before it is shown.
                    foreach (var p in next.Parts) p.Fixed = true;
                    N3.SetScene(next);
                }
                catch (N3Error e) { Errors.Add(e.Message); if (!full)
                    {
                        // Fall back to one complete pass rather than losing the
                        // whole scene.
                        var (mf, meshesF) = R.Scene(whole: true);
                        // The fallback copies the design name just as the normal path does, so the
                        // shown scene keeps its name.
                        mf["name"] = NK.S(V["name"]);
                        try
                        {
                            var nextFallback = new N3Scene(new JsonObject { ["meta"] = mf }, meshesF);
                            foreach (var p in nextFallback.Parts) p.Fixed = true;
                            N3.SetScene(nextFallback);
                        }
                        catch (N3Error ee) { Errors.Add(ee.Message); }
                    } }
            }
            // Selection is the order, picked is membership.
            N3.SelOrder = Sel.ToList();
            // Runs even when no new scene was built, because SelOrder may have changed.
            N3.Invalidate();
            Ms["scene"] = DTJs.Ms(sw);
        }
        // Only boxes without focus are rewritten, so a value being typed survives a reload.
        SyncFields();
        Repaint();
        status.Invalidate(); nav.Invalidate();
    }

    public void Answer(string json)
    {
        // An engine failure is recorded in Errors, and the scene is still reloaded afterwards.
        try { R.Call("occRecv", json); }
        catch (Exception ex) { Errors.Add("engine: " + ex.Message); }
        Reload(scene: true);
    }

    // ---- the evidence the screenshot spec reads ----

    public int ExactCount => Parts.OfType<JsonObject>().Count(p => NK.B(p["exact"]));
    public double DesignKg => NK.N(V["kg"]);

    /// The incremental scene and a full one built from the same design must
    /// describe the same parts.
    public string SceneCheck()
    {
        // The signature joins each part's id, its three counts and its bounds rounded to three
        // decimals, so float noise below 0.001 is ignored.
        string Sig(N3Scene s) => s == null ? "none" : string.Join(";",
            s.Parts.Select(p => $"{p.Id}:{p.Nv}/{p.Ni}/{p.Ne}/{p.Lo.X:0.###},{p.Lo.Y:0.###},{p.Lo.Z:0.###}/{p.Hi.X:0.###},{p.Hi.Y:0.###},{p.Hi.Z:0.###}"));
        var (m, meshes) = R.Scene(whole: true);
        m["name"] = NK.S(V["name"]);
        var fresh = new N3Scene(new JsonObject { ["meta"] = m }, meshes);
        var a = Sig(N3.Scene); var b = Sig(fresh);
        // An empty string means both scenes agree; otherwise the two signatures are returned
        // joined by " vs ".
        return a == b ? "" : a + " vs " + b;
    }

    /// Per-part weights, one per part in list order.
    public List<double> PartKgs => Parts.OfType<JsonObject>().Select(p => NK.N(p["kg"])).ToList();

    void Repaint()
    {
        // Falls back to a full invalidate when layout was never measured or when the name or mode
        // changed since the last Draw, because those values shape the bands.
        if (listR.Width <= 0 || propsR.Width <= 0 || NK.S(V["name"]) != paintedName || NK.S(V["mode"]) != paintedMode)
        {
            LastRepaint = new[] { ClientRectangle };
            Invalidate();
            return;
        }
        // Only the top bar, the list, the properties and the timeline.
        LastRepaint = new[]
        {
            topR, new RectangleF(0, listR.Y, listR.Right + 12 * Px, Height - listR.Y),
            new RectangleF(propsR.X - 12 * Px, propsR.Y, Width - propsR.X + 12 * Px, propsR.Height),
            timeR,
        }.Where(r => r.Width > 0 && r.Height > 0)
         .Select(Rectangle.Ceiling).ToArray();
        // Partial rects are the top band, the list column widened by one splitter width, the
        // properties column widened the same way, and the timeline. Empty rects are dropped first.
        foreach (var r in LastRepaint) Invalidate(r);
    }

    /// <summary>
    /// A failed or non-object parse caches an empty object, so the engine is asked at most once per
    /// id until Reload clears the cache.
    /// </summary>
    JsonObject Body(string id) => bodies.TryGetValue(id, out var b)
        ? b
        : bodies[id] = new Func<JsonObject>(() => { try { return JsonNode.Parse(R.Text("bodyJson", id)) as JsonObject; } catch { return null; } })() ?? new JsonObject();
    JsonObject Panel(string id) => panels.TryGetValue(id, out var p)
        ? p
        : panels[id] = new Func<JsonObject>(() => { try { return JsonNode.Parse(R.Text("panelJson", id)) as JsonObject; } catch { return null; } })() ?? new JsonObject();

    // ---- things panel actions call ----

    public void Pick(List<string> ids)
    {
        // There is no Reload here, so V is not reread. The ids are also taken as given, without
        // checking that the parts exist.
        Sel = ids;
        R.Call("pick", ids);
        N3.SelOrder = ids.ToList();
        N3.Invalidate();
        OnSel?.Invoke(ids);
        SyncFields();
        Invalidate(); status.Invalidate();
    }

    /// Only a change reaches the host, as the whole design.
    void Changed()
    {
        // When a handle exists, the design is fetched and sent after the current message has been
        // handled rather than during it.
        if (IsHandleCreated) BeginInvoke(new Action(() => OnChange?.Invoke(R.Design())));
        else OnChange?.Invoke(R.Design());
    }

    public void Edit(string id, string path, JsonNode value)
    {
        var sw = Stopwatch.GetTimestamp();
        // The value goes to the engine as JSON text; a null value becomes the literal "null".
        R.Call("edit", id, path, value?.ToJsonString() ?? "null");
        Reload(scene: true);
        Ms["edit"] = DTJs.Ms(sw);
        Changed();
    }

    /// A part geometry op, made from the screen like every other operation.
    public void Op(string m, params object[] a)
    {
        // When the op returns an object with an id, that new part becomes the sole selection, and
        // the rules are told before the reload prunes Sel.
        var id = NK.S((R.Call(m, a) as JsonObject)?["id"]);
        if (!string.IsNullOrEmpty(id)) { Sel = new List<string> { id }; R.Call("pick", Sel); }
        Reload(scene: true);
        Changed();
    }


    // ---- numeric inputs are live text boxes, same as the web ----

    TextBox Box(string k, Func<string> value, Action<string> commit)
    {
        // An existing box keeps its handlers, and only its Tag changes. The handlers read the Tag
        // on every event, so they always use the latest getter and commit pair.
        if (fields.TryGetValue(k, out var t))
        {
            t.Tag = (value, commit);
            return t;
        }
        t = new TextBox { BorderStyle = BorderStyle.None, Tag = (value, commit), Visible = false };
        Controls.Add(t);
        fields[k] = t;
        // The commit runs both on leaving the box and on Enter.
        t.Leave += (_, _) => (((Func<string>, Action<string>))t.Tag).Item2(t.Text);
        t.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) (((Func<string>, Action<string>))t.Tag).Item2(t.Text);
        };
        t.Text = value();
        return t;
    }

    void SyncFields()
    {
        // Focused boxes are skipped so that the user's typing is not overwritten.
        foreach (var t in fields.Values)
            if (!t.Focused) t.Text = (((Func<string>, Action<string>))t.Tag).Item1();
    }

    void Field(Graphics g, string key, RectangleF r, DTStyle st, Func<string> value, Action<string> commit, string hint = "")
    {
        NK.Box(g, r, st, Px);
        var t = Box(key, value, commit);
        var f = st.Font(Px);
        if (t.Font != f) t.Font = f;
        // Only a fully opaque style background is used. Anything else takes the properties or page
        // background behind it, since the box cannot be translucent.
        var bg = st.HasBg && st.BgC.A == 255 ? st.BgC : PageBgUnder();
        if (t.BackColor != bg) t.BackColor = bg;
        if (t.ForeColor != st.FgC) t.ForeColor = st.FgC;
        float h = t.Font.GetHeight();
        var pad = Math.Max(st.PadX, 8f);
        // The box is inset by at least 8 units of horizontal padding and centred vertically on the
        // font height.
        var b = Rectangle.Round(new RectangleF(r.X + pad * Px, r.Y + (r.Height - h) / 2f, r.Width - pad * 2f * Px, h + 2f));
        if (t.Bounds != b) t.Bounds = b;
        t.Visible = true;
        shownFields.Add(key);
        // The hint is drawn at alpha 110, and only while the box is empty and unfocused.
        if (t.Text.Length == 0 && hint.Length > 0 && !t.Focused)
            NK.T(g, hint, st, Px, b.X, r.Y + (r.Height - NK.LineH(st, Px)) / 2f, b.Width, Color.FromArgb(110, st.FgC), false);
    }

    Color PageBgUnder()
    {
        var st = St("props");
        return st.HasBg && st.BgC.A == 255 ? st.BgC : PageBg;
    }

    /// <summary>
    /// Numeric JSON values go through N3M.Js; anything else goes through NK.S.
    /// </summary>
    static string Num(JsonNode n)
        => n is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<double>(out var d) ? N3M.Js(d) : NK.S(n);

    static JsonNode At(JsonObject b, string path)
    {
        JsonNode n = b;
        foreach (var part in path.Split('.'))
        {
            // The path is split on dots, and numeric segments index arrays: "a.2.b" reads b from
            // the third item of a. An out-of-range index or a non-container gives null.
            if (n is JsonArray arr && int.TryParse(part, out var i)) n = i < arr.Count ? arr[i] : null;
            else if (n is JsonObject o) n = o[part];
            else return null;
        }
        return n;
    }

    void PartField(Graphics g, string id, string path, RectangleF r, bool num, string hint = "")
    {
        // Reads from the cached body and commits through Edit, which reloads and notifies the
        // host.
        Field(g, id + "|" + path, r, St("select"), () => Num(At(Body(id), path)), s =>
        {
            if (!num) { Edit(id, path, System.Text.Json.Nodes.JsonValue.Create(s)); return; }
            // Commas are stripped before parsing, so "1,250.5" commits 1250.5. Text that does not
            // parse commits nothing.
            if (double.TryParse(s.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                Edit(id, path, System.Text.Json.Nodes.JsonValue.Create(v));
        }, hint);
    }

    float H(string k, float d)
    {
        var st = St(k);
        // Uses the style height when it is positive, otherwise d, scaled by Px either way.
        return (st.H > 0 ? st.H : d) * Px;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A resize changes every band width, so the whole control is invalidated.
        Invalidate();
    }

    protected override void Draw(Graphics g)
    {
        // Reset first so the hide loop after layout sees only the fields placed in this pass.
        shownFields.Clear();
        var sw = Stopwatch.GetTimestamp();
        // Heights default to 52, 35, 125 and 43 before scaling.
        float top = H("bar", 52), tabs = H("tabs", 35), rib = H("rib", 125), time = H("time", 43);
        float listW = 250 * Px, split = 12 * Px;
        float propsW = (St("props").W > 0 ? St("props").W : 330) * Px;
        var name = NK.S(V["name"]);
        var mode = NK.S(V["mode"]);
        // Recorded so that Repaint can tell whether a partial invalidate is enough.
        paintedName = name;
        paintedMode = mode;
        // Each band goes through Layer with a key string built from the values that band shows.
        Layer(g, "top", new RectangleF(0, 0, Width, top),
            $"{name}|{mode}|{NK.N(V["undo"]) > 0}|{NK.N(V["redo"]) > 0}|{Popped}",
            gg => TopBar(gg, new RectangleF(0, 0, Width, top)));
        Layer(g, "tabs", new RectangleF(0, top, Width, tabs), name,
            gg => Tabs(gg, new RectangleF(0, top, Width, tabs)));
        Layer(g, "rib", new RectangleF(0, top + tabs, Width, rib), mode,
            gg => Ribbon(gg, new RectangleF(0, top + tabs, Width, rib)));
        float y = top + tabs + rib;
        float h = Math.Max(0, Height - y - time);
        // The list and properties columns, splitters included, are painted with the properties
        // background before their contents.
        using (var bg = new SolidBrush(St("props").HasBg ? St("props").BgC : PageBg))
        {
            g.FillRectangle(bg, 0, y, listW + split, h);
            g.FillRectangle(bg, Width - propsW - split, y, propsW + split, h);
        }
        // The list timing starts here, so "p.bars" and "p.list" share one boundary.
        var now = Stopwatch.GetTimestamp();
        Ms["p.bars"] = DTJs.Ms(sw);
        sw = now;
        PartsList(g, new RectangleF(0, y, listW, h));
        Ms["p.list"] = DTJs.Ms(sw);
        sw = Stopwatch.GetTimestamp();
        Splitter(g, new RectangleF(listW, y, split, h));
        Splitter(g, new RectangleF(Width - propsW - split, y, split, h));
        // The viewport never narrows below 200 units, even when the side columns leave less room.
        viewR = new RectangleF(listW + split, y, Math.Max(200 * Px, Width - listW - propsW - 2 * split), h);
        {
            var pr = new RectangleF(Width - propsW, y, propsW, h);
            Layer(g, "props", pr, PanelKey(), gg => Props(gg, pr));
        }
        Ms["p.props"] = DTJs.Ms(sw);
        sw = Stopwatch.GetTimestamp();
        // Kept for Repaint's partial invalidation.
        topR = new RectangleF(0, 0, Width, top);
        timeR = new RectangleF(0, Height - time, Width, time);
        Timeline(g, new RectangleF(0, Height - time, Width, time));
        Ms["p.time"] = DTJs.Ms(sw);
        // Inputs not drawn this pass are hidden.
        foreach (var (k, t) in fields)
            if (!shownFields.Contains(k)) t.Visible = false;
        sw = Stopwatch.GetTimestamp();
        // Runs after the stale boxes are hidden and all bands are drawn.
        PlaceKids(g);
        Ms["p.kids"] = DTJs.Ms(sw);
    }

    /// Paint the screen into a bitmap, optionally clipped to some rects,
    /// and return how long it took.
    public double PaintOnce(Bitmap into, Rectangle[] only = null)
    {
        using var g = Graphics.FromImage(into);
        var clip = new Rectangle(0, 0, into.Width, into.Height);
        // With rects given, the clip is their union, but the reported clip is its bounding box.
        if (only != null && only.Length != 0)
        {
            using var region = new Region(Rectangle.Empty);
            foreach (var r in only) region.Union(r);
            g.Clip = region;
            clip = Rectangle.Round(g.ClipBounds);
        }
        var sw = Stopwatch.GetTimestamp();
        // OnPaint is called directly on the bitmap's graphics, so the returned time covers only
        // painting.
        OnPaint(new PaintEventArgs(g, clip));
        return DTJs.Ms(sw);
    }
}
