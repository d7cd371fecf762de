/*
 * Wraps an N3View in native tool strips, a status strip and, when the view JSON asks for it, a
 * right-hand parts list and measure panel, and keeps all of it in step with the embedded page.
 * Each editing action becomes a JSON request that goes through one queue: Ask adds it, RunAsks
 * sends the requests one at a time to window.DT_NAT3D.fromNative, and Answer writes each reply
 * back to the view. State the page pushes arrives through Follow, ApplyState, LoadScene and
 * LoadParts. The stage flags are fixed in the constructor, and the stage controls exist only when
 * they are set. Finish reports the picks, the camera and frame statistics exactly once, through
 * OnDone.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace DesktopWin;

/// The native 3D page: a native Direct3D 11 view (N3View) with the commands as native
/// buttons, their shortcuts, and one line of status. Same picking, colours, lines and
/// save as the HTML page, because its scene and camera are the same JSON.
sealed class Native3DWindow : Form
{
    public readonly N3View View;
    /// <summary>
    /// Stopwatch timestamp that Frame measures the time to the first drawn frame from.
    /// </summary>
    readonly long t0;
    /// <summary>
    /// Returns the program's memory in MB; called on every frame and again in Finish, with
    /// MemBefore subtracted to show what this window added.
    /// </summary>
    readonly Func<int> memMB;
    readonly string product;
    readonly ToolStripButton edgesBtn = new("Edges") { CheckOnClick = true, ToolTipText = "Show or hide the edges (E)" };
    readonly ToolStripButton persp = new("Perspective") { ToolTipText = "O" }, para = new("Parallel") { ToolTipText = "O" };
    readonly ToolStripLabel picked = new("Nothing picked") { Alignment = ToolStripItemAlignment.Right, ForeColor = SystemColors.GrayText };
    readonly ToolStripStatusLabel status = new("Opening…") { Spring = true, TextAlign = ContentAlignment.MiddleLeft },
        measLine = new("") { ForeColor = Color.FromArgb(200, 70, 20) };
    /// <summary>
    /// Requests waiting for the page, oldest first; asking is true while RunAsks drains them, so
    /// only one drain loop runs at a time.
    /// </summary>
    readonly List<JsonObject> asks = new();
    bool asking;
    /// <summary>
    /// Set by the first Finish, so closing from the page and the FormClosing that follows report
    /// only once.
    /// </summary>
    bool finished;
    /// <summary>
    /// openMs stays 0 until the first frame, and 0 is how Frame knows it has not set it yet.
    /// </summary>
    int openMs, frames;
    double lastMs, worstMs;
    public int MemBefore;
    public CoreWebView2? WebView;
    /// <summary>
    /// Cleared after its one call in Finish.
    /// </summary>
    public Action<JsonObject>? OnDone;


    /// <summary>
    /// Bare mode hides every native strip and panel and the view's cube, leaving only the 3D view;
    /// the stage-3 bars also keep their own visibility rules.
    /// </summary>
    public void SetBare(bool b)
    {
        bareOn = b;
        foreach (var c in new Control?[] { bar1, foot1, bar2, side3 })
            if (c != null) c.Visible = !b;
        // OK/Cancel only show for a move, and the place line only while one is being set up.
        foreach (var x in bars3) x.Visible = !b && (x == mvBar ? mvOn : x != placeBar || placeOn3);
        // The cube goes with the bars, so bare mode shows only the model.
        View.CubeShown = !b;
        View.Invalidate();
    }

    /// <summary>
    /// Takes the camera from a page message; it does nothing when the message has no "cam" object.
    /// </summary>
    public void Follow(JsonObject v)
    {
        if (v["cam"] is not JsonObject c) return;
        var cam = new N3Cam(c);
        // Keeping its own limits and field of view where the reply does not carry them.
        cam.Zmin = View.Cam.Zmin; cam.Zmax = Math.Max(View.Cam.Zmax, cam.Dist * 5);
        if (c["ortho"] == null) cam.Ortho = View.Cam.Ortho;
        if (c["fov"] == null) cam.Fov = View.Cam.Fov;
        View.Follow(cam);
        // The buttons change only when they disagree with the camera, so a steady stream of camera
        // updates does not keep resetting them.
        if (persp.Checked != !cam.Ortho || para.Checked != cam.Ortho)
        {
            persp.Checked = !cam.Ortho; para.Checked = cam.Ortho;
        }
    }

    /// <summary>
    /// Samples the background through N3Bg.At at the fixed point 0.85, 0.04, then turns each
    /// channel from 0..1 into 0..255 after clamping: 0.5 gives 128, 1.2 gives 255 and -0.1 gives 0.
    /// </summary>
    public Color UnderPop()
    {
        static int B(float x) => (int)Math.Round(Math.Max(0, Math.Min(1, x)) * 255);
        var p = N3Bg.At(View.Bg, 0.85, 0.04);
        return Color.FromArgb(B(p[0]), B(p[1]), B(p[2]));
    }

    /// <summary>Brings the window back when the app covered it or it was minimised.</summary>
    public void RestoreIfCovered()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        if (!OcctRender.AlreadyFront(Handle)) OcctRender.BelowPop(Handle);
    }

    /// <summary>The page's view for the overlay: its camera, when it carries one.</summary>
    public void SyncOverlay(JsonObject? o)
    {
        if (o != null) Follow(o);
    }

    /// <summary>
    /// The stage bars must be built before Apply runs, because ApplyStage2 and ApplyStage3 only
    /// touch controls that already exist (SyncBar returns while bar2 is null, and ApplyStage3
    /// returns while side3 is null).
    /// </summary>
    public Native3DWindow(N3Scene scene, JsonNode? cam, JsonNode? view, string product,
        long t0, Func<int> memMB)
    {
        this.t0 = t0; this.memMB = memMB; this.product = product;
        Text = scene.Name + " · " + product + " (native view)";
        KeyPreview = true; AutoScaleMode = AutoScaleMode.Dpi;
        // The same font as the program, so the buttons below match everything else.
        Font = SystemFonts.MessageBoxFont!;
        // Fitting the screen at the dpi it opens on, so a re-open does not grow.
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Scales the base size by the window's dpi and caps it at 85% of the working area. At 144
        // dpi, d is 1.5, so the window asks for 2100 by 1350 and gets whichever is smaller in each
        // direction.
        double d = this.ScreenDpi() / 96.0;
        Size = new Size((int)Math.Min(1400 * d, work.Width * 0.85), (int)Math.Min(900 * d, work.Height * 0.85));
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size((int)(560 * d), (int)(380 * d));
        // A missing or unreadable icon leaves the default one, and an error here never stops the
        // window from opening.
        try
        {
            string ico = Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (File.Exists(ico)) Icon = new Icon(ico);
        }
        catch { }

        View = new N3View(scene) { Dock = DockStyle.Fill };
        View.Cam = new N3Cam(cam);
        var v0 = view;
        // Stage 2 needs "stage" to be exactly 2. Stage 3 also needs stage 2, plus a "stage3" value
        // of at least 1.
        stage2 = N3J.Num(v0?["stage"]) == 2;
        if (stage2) { View.StartStage2(); Stage2Bar(); }
        stage3 = stage2 && N3J.Num(v0?["stage3"]) >= 1;
        if (stage3) Stage3Bar();
        Apply(view, first: true);
        // The first picks are the parts flagged Sel, in scene order.
        View.SelOrder = scene.Parts.Where(p => p.Sel).Select(p => p.Id).ToList();

        // Every button runs its action and then hands the focus back to the view.
        ToolStripButton B(string t, string tip, Action a)
        {
            var x = new ToolStripButton(t) { ToolTipText = tip };
            x.Click += (_, _) => { a(); View.Focus(); };
            return x;
        }

        View.OnPick = Picked;
        View.OnFrame = Frame;
        var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 4, 8, 4), RenderMode = ToolStripRenderMode.System, CanOverflow = true };
        bar.Items.Add(B("Fit", "Fit the model (F)", () => Act("fit")));
        bar.Items.Add(new ToolStripSeparator());
        bar.Items.Add(B("Top", "", () => Act("top")));
        bar.Items.Add(B("Front", "", () => Act("front")));
        bar.Items.Add(B("Right", "", () => Act("right")));
        bar.Items.Add(B("Home", "The iso view (H)", () => Act("iso")));
        bar.Items.Add(new ToolStripSeparator());
        edgesBtn.Checked = View.Edges;
        edgesBtn.CheckedChanged += (_, _) => { View.Edges = edgesBtn.Checked; View.Invalidate(); };
        persp.Click += (_, _) => SetOrtho(false);
        para.Click += (_, _) => SetOrtho(true);
        bar.Items.AddRange(new ToolStripItem[] { edgesBtn, new ToolStripSeparator(), persp, para });
        var done = new ToolStripButton("Done") { Alignment = ToolStripItemAlignment.Right, Font = new Font(Font, FontStyle.Bold), ToolTipText = "Back to " + product + " with what's picked and this view (Enter)" };
        done.Click += (_, _) => Act("done");
        bar.Items.AddRange(new ToolStripItem[] { done, picked });
        var foot = new StatusStrip { SizingGrip = true };
        foot.Items.AddRange(new ToolStripItem[] { status, new ToolStripStatusLabel("Drag to turn · right-drag or two fingers to slide · wheel or pinch to zoom · click to pick") { ForeColor = SystemColors.GrayText } });

        // WinForms docks the last-added control first, so the order here sets the layout from the
        // top: bar, bar2, the tools strip, mvBar, placeBar, then the view filling what is left.
        // The footer sits at the bottom, and side3 is on the right below the strips.
        Controls.Add(View);
        if (side3 != null) { Controls.Add(side3); side3.Dock = DockStyle.Right; }
        foreach (var x in bars3) { Controls.Add(x); x.Dock = DockStyle.Top; }
        if (bar2 != null) { Controls.Add(bar2); bar2.Dock = DockStyle.Top; }
        Controls.Add(bar);
        Controls.Add(foot);
        bar.Dock = DockStyle.Top; foot.Dock = DockStyle.Bottom;
        // The measure readout leads the footer only in stage 2; outside stage 2 it is never shown.
        if (stage2) foot.Items.Insert(0, measLine);
        // Kept so SetBare can hide them later.
        bar1 = bar;
        foot1 = foot;
        if (stage3) Stage3Ui();
        // Brings the Perspective and Parallel buttons into line with the camera just loaded.
        SetOrtho(View.Ortho);
        PickedLine();
        // Closing from the title bar also reports back; after a close from the page this call does
        // nothing.
        FormClosing += (_, _) => Finish();
        Shown += (_, _) =>
        {
            if (!bareOn) View.Focus();
            // In stage 3, the page is greeted only once the window shows, and told that this side
            // can list parts.
            if (stage3) Ask(new JsonObject { ["op"] = "hello", ["can"] = new JsonArray("parts") }, false);
        };
        // Starting the renderer up front, so neither the size nor the memory step when the window shows.
        try { View.Want(); CreateControl(); View.CreateControl(); _ = View.Handle; if (View.Gpu == null) View.StartGpu(); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Switches the projection and sets both buttons so exactly one of them is checked.
    /// </summary>
    void SetOrtho(bool o)
    {
        View.Ortho = o; persp.Checked = !o; para.Checked = o; View.Invalidate();
    }

    /// <summary>
    /// Takes display settings from a view object, and ignores anything that is not an object.
    /// Missing keys leave the current values as they are.
    /// </summary>
    void Apply(JsonNode? v, bool first)
    {
        if (v is not JsonObject) return;
        // Edges are read only on the first apply, so later pushes leave the Edges button where the
        // user put it.
        if (first && N3J.Bool(v["edges"]) is bool b) { View.Edges = b; edgesBtn.Checked = b; }
        if (N3J.Str(v["disp"]) is string m) View.Disp = m;
        // A zoom speed of zero or less is ignored.
        if (N3J.Num(v["zoomSpeed"]) is double zs && zs > 0) View.ZoomSpeed = zs;
        // Packs the background into 24 floats: four RGBA colours in slots 0–15, the centre and
        // radii in 16–19 (defaults 0.5, 0.2, 1.2, 0.9), the colour count in 20, and 1 in both 21
        // and 22.
        if (v["bg"] is JsonObject bg && bg["stops"] is JsonArray st && st.Count > 0)
        {
            // Four colours and where they sit across the background, the same as the GPU reads them.
            var cols = st.Take(4).Select(a => a is JsonArray k
                ? k.Select(N3J.Num).Where(x => x.HasValue).Select(x => (float)x!.Value).ToArray() ?? Array.Empty<float>()
                : Array.Empty<float>()).Select(m => m.Length >= 4 ? m.Take(4).ToArray()
                    : new float[] { 1, 1, 1, 0 }).ToList();
            // Any stop with fewer than four numbers becomes 1,1,1,0. With only two stops, slots 2
            // and 3 repeat the second colour, because the index is capped at cols.Count - 1.
            var p = new float[24];
            for (int i = 0; i < 4; i++) Array.Copy(cols[Math.Min(i, cols.Count - 1)], 0, p, i * 4, 4);
            p[16] = (float)(N3J.Num(bg["cx"]) ?? .5); p[17] = (float)(N3J.Num(bg["cy"]) ?? .2);
            p[18] = (float)(N3J.Num(bg["rx"]) ?? 1.2); p[19] = (float)(N3J.Num(bg["ry"]) ?? .9);
            p[20] = cols.Count; p[21] = 1; p[22] = 1;
            View.Bg = new N3BG { V = p };
        }
        if (stage2) ApplyStage2(v);
        if (stage3) ApplyStage3(v);
        View.Invalidate();
    }

    /// <summary>
    /// Replaces the whole scene: offsets and the drag label are dropped, and the camera is replaced
    /// only if one is given. Picks and hover are then trimmed to parts that still exist.
    /// </summary>
    public void LoadScene(N3Scene s, JsonNode? cam, JsonNode? view)
    {
        View.SetScene(s); Text = s.Name + " · " + product + " (native view)";
        View.Offsets.Clear();
        View.DragLabel = null;
        if (cam is JsonObject) { View.Cam = new N3Cam(cam); SetOrtho(View.Ortho); }
        var have = new HashSet<string>(s.Parts.Select(p => p.Id));
        View.SelOrder = s.Parts.Where(p => p.Sel).Select(p => p.Id).Where(have.Contains).ToList();
        if (View.Hover != null && !have.Contains(View.Hover)) View.Hover = null;
        // Not the first apply, so the user's edge setting stands.
        Apply(view, first: false);
        PickedLine();
        if (stage3) ListRows();
    }

    /// <summary>
    /// Changes only the parts named in "parts"; the others keep their looks. A repeated id takes
    /// its last entry. Without "parts" the call does nothing at all.
    /// </summary>
    public void ApplyState(JsonNode? o)
    {
        if (o?["parts"] is not JsonArray pa) return;
        // What we drew from is what the page has, so only what it now shows is redone,
        // and a camera we did not draw is not put back on top of the one the user turned.
        var looks = new Dictionary<string, JsonNode?>();
        foreach (var p in pa) if (N3J.Str(p?["id"]) is string i) looks[i] = p;
        var selNow = new List<string>();
        foreach (var p in View.Scene.Parts)
        {
            if (!looks.TryGetValue(p.Id, out var k)) continue;
            p.Col = N3J.Col3(k["col"], p.Col);
            p.SelCol = N3J.Col3(k["selCol"], p.SelCol);
            if (N3J.Num(k["a"]) is double a) p.A = (float)a;
            if (N3J.Bool(k["ghost"]) is bool g) p.Ghost = g;
            if (N3J.Str(k["grp"]) is string gp) p.Grp = gp;
            // Hands the same entry to the part for its stage-2 fields.
            p.Stage2(k);
            if (N3J.Bool(k["sel"]) == true) selNow.Add(p.Id);
        }
        // A top-level "sel" list wins over the per-part flags. Its order is kept, and ids that are
        // not in the scene are dropped.
        if (o["sel"] is JsonArray sel)
        {
            var have = new HashSet<string>(View.Scene.Parts.Select(x => x.Id));
            selNow = sel.Select(x => N3J.Str(x)).Where(x => x != null && have.Contains(x)).Cast<string>().ToList();
        }
        // Keeping the order the view already has where the selection is unchanged,
        // so nothing jumps between Tab presses.
        var same = new HashSet<string>(selNow);
        // Compares as sets: if SelOrder is [a, b] and the page says [b, a], the old order stays.
        if (!same.SetEquals(View.SelOrder)) View.SelOrder = selNow;
        Apply(o["view"], first: false);
        PickedLine();
        if (stage3) ListRows();
    }

    /// <summary>
    /// Runs when the view reports a pick, and for Escape. It sends the page the new selection
    /// directly, not through Ask, so it does not wait behind queued requests and its reply is not
    /// read. Errors are ignored.
    /// </summary>
    void Picked(List<string> ids)
    {
        PickedLine();
        // And the page: what Tab, right-click and Invert mean there need its model.
        try
        {
            string expr = "window.DT_NAT3D&&window.DT_NAT3D.fromNative(" + new JsonObject { ["sel"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()) }.ToJsonString() + ")";
            _ = WebView?.ExecuteScriptAsync(expr);
        }
        catch { }
    }

    /// <summary>
    /// Lists the picked names in pick order and skips ids with no part. Three picks starting with
    /// "Base" read "Base and 2 more".
    /// </summary>
    void PickedLine()
    {
        var names = View.SelOrder
            .Select(id => View.Scene.Parts.FirstOrDefault(p => p.Id == id)?.Name)
            .Where(n => n != null).Cast<string>().ToList();
        picked.Text = names.Count == 0 ? "Nothing picked"
            : names.Count == 1 ? names[0] : $"{names[0]} and {names.Count - 1} more";
    }

    /// The status line: how long the frame took, the triangles, and the memory.
    void Frame(double ms, int tris)
    {
        frames++;
        lastMs = ms;
        worstMs = Math.Max(worstMs, ms);
        if (openMs == 0)
        {
            // Ticks since t0 turned into milliseconds: 3,500,000 ticks at a frequency of
            // 10,000,000 gives 350 ms. The result is at least 1, so the value never goes back to
            // the "not set" 0.
            long mark = (long)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
            openMs = Math.Max(1, (int)mark);
        }
        int mem = memMB.Invoke();
        // What opening this window added, which is what changing the object size changes.
        int added = Math.Max(0, mem - MemBefore);
        status.Text = $"Frame {ms:0.0} ms · {tris:N0} triangles · this window +{added:N0} MB (whole program {mem:N0} MB)";
    }

    /// <summary>
    /// The window's shortcuts run only when MainForm.EmbedActive accepts this form. Stage-2 keys
    /// are tried first, so Enter and Escape reach an open move before the plain meanings below.
    /// keyData includes the modifiers, so Shift+F does not match Keys.F.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (!MainForm.EmbedActive(this)) return base.ProcessCmdKey(ref msg, keyData);
        if (stage2 && Stage2Key(keyData)) return true;
        switch (keyData)
        {
            case Keys.F: Act("fit"); return true;
            case Keys.E: edgesBtn.Checked = !edgesBtn.Checked; return true;
            case Keys.O: SetOrtho(!View.Ortho); return true;
            case Keys.H: Act("iso"); return true;
            case Keys.Escape:
                // Escape, when nothing in stage 2 claims it, clears the picks and tells the page.
                View.SelOrder = new List<string>(); View.Invalidate(); Picked(View.SelOrder); return true;
            case Keys.Enter: Act("done"); return true;
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    /// <summary>
    /// "fit" fits the model, "done" closes, and every other name (such as "top" or "iso") goes to
    /// View.View.
    /// </summary>
    public void Act(string a)
    {
        switch (a)
        {
            case "fit": View.Fit(); break;
            case "done": CloseFromPage(); break;
            default: View.View(a); break;
        }
    }

    /// The page asking to close, as its dialog does when its panel closes.
    public void CloseFromPage()
    {
        // Reports before closing, so OnDone sees the live view. The Close is posted with
        // BeginInvoke so it runs after the current call returns, and any error from it is ignored.
        Finish();
        BeginInvoke(() => { try { Close(); } catch { } });
    }

    /// <summary>
    /// Builds the result once: picks in order, the camera, and statistics. Without a GPU, msaa is 0
    /// and driver is empty. An exception thrown by OnDone is swallowed, and the callback is cleared
    /// either way.
    /// </summary>
    void Finish()
    {
        if (finished) return;
        finished = true;
        var stats = new JsonObject
        {
            ["openMs"] = openMs, ["frames"] = frames,
            ["lastFrameMs"] = lastMs, ["worstFrameMs"] = worstMs,
            ["memMB"] = memMB(), ["memBeforeMB"] = MemBefore,
            ["gpuMB"] = View.GpuMB, ["triangles"] = View.Scene.Tris,
            ["engine"] = "Direct3D 11",
            ["msaa"] = View.Gpu?.Samples ?? 0,
            ["driver"] = View.Gpu?.Driver ?? ""
        };
        var result = new JsonObject
        {
            ["sel"] = new JsonArray(View.SelOrder.Select(i => (JsonNode)i).ToArray()),
            ["cam"] = View.CamJson(),
            ["stats"] = stats
        };
        try { OnDone?.Invoke(result); } catch { }
        OnDone = null;
    }

    // ─── Stage 2: section, measure, display, and moving things about ──────────────

    ToolStrip? bar1, bar2;
    /// <summary>
    /// The footer, kept so SetBare can hide it.
    /// </summary>
    StatusStrip? foot1;
    bool bareOn;
    readonly bool stage2;
    /// <summary>
    /// syncing is set while code changes the stage-2 controls, so their change handlers send
    /// nothing. sliding is true from a slider scroll made with a mouse button down until the mouse comes up, so replies
    /// do not move the slider under the user.
    /// </summary>
    bool syncing, sliding;
    ToolStripButton? measBtn, secBtn, flipBtn;
    ToolStripButton[]? axBtn;
    TrackBar? atBar;
    ToolStripLabel? atLbl;
    ToolStripDropDownButton? dispBtn;

    /// <summary>
    /// Builds the second strip: measuring, section controls, visibility, display mode, quarter
    /// turns and undo. Apart from Measure, every control only sends a request; what the page
    /// answers is shown by Answer and SyncBar.
    /// </summary>
    void Stage2Bar()
    {
        ToolStripButton B(string n, string tip, Action a)
        {
            var x = new ToolStripButton(n) { ToolTipText = tip };
            x.Click += (_, _) => { a(); View.Focus(); };
            return x;
        }

        bar2 = new ToolStrip
        {
            GripStyle = ToolStripGripStyle.Hidden,
            Padding = new Padding(8, 2, 8, 2),
            RenderMode = ToolStripRenderMode.System,
            CanOverflow = true
        };

        measBtn = new ToolStripButton("Measure") { CheckOnClick = true,
            ToolTipText = "Measure: click a corner (it snaps), an edge, a point or a face; two picks give the distance, or the angle between two faces (I)" };
        // Measuring is switched in the view itself; the page hears of it through MeasLine.
        measBtn.CheckedChanged += (_, _) => { if (!syncing) View.Measuring = measBtn.Checked; };
        View.OnMeasure = MeasLine;

        secBtn = new ToolStripButton("Section") { CheckOnClick = true,
            ToolTipText = "Section view: slices the model so you can see inside. Cut faces show orange." };
        // Section on or off is asked of the page, and the clip that comes back is applied in
        // Answer.
        secBtn.CheckedChanged += (_, _) => { if (!syncing) Ask(new JsonObject { ["op"] = "section", ["on"] = secBtn.Checked }); };

        // Across X, Y or Z, each of them in its own size so two can be left unsliced.
        axBtn = new[] { "x", "y", "z" }
            .Select(a => { var x = new ToolStripButton("Across " + a.ToUpperInvariant()); x.Click += (_, _) => { if (!syncing) Ask(new JsonObject { ["op"] = "section", ["ax"] = a }, false); }; return x; })
            .ToArray();

        // Where it sits, along the chosen axis, in millimetres.
        atBar = new TrackBar { Minimum = -1000, Maximum = 1000, TickStyle = TickStyle.None,
            AutoSize = false, Width = (int)(180 * View.Dpi), Height = (int)(24 * View.Dpi),
            SmallChange = 1, LargeChange = 10 };
        // While sliding, the cut moves in the view at once, and the page gets a coalesced request,
        // so fast scrolling leaves only the newest position waiting.
        atBar.Scroll += (_, _) =>
        {
            if (syncing) return;
            sliding = MouseButtons != MouseButtons.None;
            var c = View.Clip;
            c.At = atBar.Value; c.V = N3Clip.Vec(c.Ax, c.At, c.Flip);
            atLbl!.Text = "Where: " + N3M.Fmt(c.At, 0) + " mm";
            View.Invalidate();
            Ask(new JsonObject { ["op"] = "section", ["at"] = atBar.Value }, coalesce: true);
        };
        // Releasing the mouse lets page replies move the slider again.
        atBar.MouseUp += (_, _) => sliding = false;
        atLbl = new ToolStripLabel("Where: 0 mm");

        flipBtn = new ToolStripButton("Keep the other side") { CheckOnClick = true };
        flipBtn.CheckedChanged += (_, _) => { if (!syncing) Ask(new JsonObject { ["op"] = "section", ["flip"] = flipBtn.Checked }, false); };

        dispBtn = new ToolStripDropDownButton("Display") { ToolTipText = "Shaded with edges, see-through or edges only (as Driven3D's Display)" };
        // Each item's Tag holds the mode key, which SyncBar compares with View.Disp to tick the
        // current mode.
        foreach (var (m, t) in new[] { ("shade", "Shaded with edges"), ("xray", "See-through"), ("wire", "Edges only") })
        {
            var mi = new ToolStripMenuItem(t) { Tag = m };
            mi.Click += (_, _) => Ask(new JsonObject { ["op"] = "disp", ["disp"] = m }, false);
            dispBtn.DropDownItems.Add(mi);
        }

        bar2.Items.AddRange(new ToolStripItem[] {
            measBtn, new ToolStripSeparator(),
            secBtn, axBtn[0], axBtn[1], axBtn[2], atLbl, new ToolStripControlHost(atBar)
            { AutoSize = false, Width = atBar.Width, Height = atBar.Height }, flipBtn,
            new ToolStripSeparator(),
            B("Hide", "Hide or show the picked parts (V)", () => Ask(new JsonObject { ["op"] = "hide", ["how"] = "toggle" }, false)),
            B("Isolate", "Only the picked parts", () => Ask(new JsonObject { ["op"] = "hide", ["how"] = "isolate" }, false)),
            B("Show all", "Bring every hidden part back", () => Ask(new JsonObject { ["op"] = "hide", ["how"] = "all" }, false)),
            B("See-through", "Show the picked parts see-through while this window is open (not saved)", () => Ask(new JsonObject { ["op"] = "see" }, false)),
            dispBtn,
            new ToolStripSeparator(),
            B("↻ X", "Turn the picked parts 90° about X, round their middle (Shift: the other way)", () => Turn(0)),
            B("↻ Y", "Turn 90° about Y (Shift: the other way)", () => Turn(1)),
            B("↻ Z", "Turn 90° about Z (Shift: the other way)", () => Turn(2)),
            new ToolStripSeparator(),
            B("Undo", "Undo (Ctrl+Z)", () => Ask(new JsonObject { ["op"] = "undo" }, false)),
            B("Redo", "Redo (Ctrl+Y)", () => Ask(new JsonObject { ["op"] = "redo" }, false))
        });

        // Only the "move" phase of a drag is coalesced; its start and end are always sent.
        View.OnPartDrag = (ph, x, y, sh, alt) =>
            Ask(new JsonObject { ["op"] = "drag", ["ph"] = ph, ["x"] = x, ["y"] = y, ["shift"] = sh, ["alt"] = alt }, coalesce: ph == "move");
        // Sets the new controls from the view's current clip before anything is shown.
        SyncBar();
    }

    /// <summary>
    /// Shift held at the time of the click turns the other way, -90 degrees.
    /// </summary>
    void Turn(int ax)
    {
        bool flip = (ModifierKeys & Keys.Shift) != 0;
        Ask(new JsonObject { ["op"] = "turn", ["ax"] = ax, ["deg"] = flip ? -90 : 90 }, false);
    }

    void ApplyStage2(JsonNode? v)
    {
        // A clip from the page is not applied while the user is sliding, and an empty measure name
        // is ignored.
        if (v?["clip"] is JsonObject c && !sliding) View.Clip = N3Clip.From(c);
        if (N3J.Str(v?["measureName"]) is string mn && mn.Length > 0) View.MeasureName = mn;
        SyncBar();
    }

    /// <summary>
    /// Writes the clip and the modes into the controls. syncing stays set until the end, so none of
    /// the change handlers sends a request.
    /// </summary>
    void SyncBar()
    {
        if (bar2 == null) return;
        syncing = true;
        try
        {
            var c = View.Clip;
            secBtn!.Checked = c.On;
            measBtn!.Checked = View.Measuring;
            flipBtn!.Checked = c.Flip;
            flipBtn.Enabled = atBar!.Enabled = c.On;
            for (int i = 0; i < 3; i++) { axBtn![i].Checked = c.On && c.K == i; axBtn[i].Enabled = c.On; }
            var r = c.Range[c.K];
            // The slider covers whole millimetres around the range of the current axis: a range of
            // [12.4, -30.2] gives -31 to 13. An empty range such as 5 to 5 becomes 5 to 6.
            int lo = (int)Math.Floor(Math.Min(r[0], r[1])); int hi = (int)Math.Ceiling(Math.Max(r[0], r[1]));
            if (hi <= lo) hi = lo + 1;
            // Minimum is first lowered to at most the old Maximum, so the bounds never cross:
            // going from -1000..1000 to 2000..3000 sets Minimum to 1000, Maximum to 3000, and then
            // Minimum to 2000. The value is then clamped to the new range.
            if (!sliding) { atBar.Minimum = Math.Min(lo, atBar.Maximum); atBar.Maximum = hi; atBar.Minimum = lo;
                atBar.Value = (int)Math.Max(lo, Math.Min(hi, Math.Round(c.At))); }
            atLbl!.Text = "Where: " + N3M.Fmt(c.At, 0) + " mm";
            atLbl.Enabled = c.On;
            foreach (ToolStripMenuItem m in dispBtn!.DropDownItems) m.Checked = (string?)m.Tag == View.Disp;
        }
        finally { syncing = false; }
    }

    /// <summary>
    /// Runs when the view's measurements change, after a drag ends, and after Clear. It updates the
    /// footer readout and the Measure button.
    /// </summary>
    void MeasLine()
    {
        // Measure is a tool, so it belongs to the native tool strip as much as to the page.
        if (stage3 && measOn3 != View.Measuring)
        {
            measOn3 = View.Measuring;
            SetTool(measOn3 ? "measure" : "select");
        }
        if (N3M.Res(View.Meas) is N3MeasRes mr)
            measLine.Text = mr.Main + " · " + string.Join(" · ", mr.Rows);
        else measLine.Text = View.Measuring ? "Click a corner (it snaps), a point, or a face" : "";
        // Set under syncing, so the button's handler does not write View.Measuring back.
        if (measBtn != null && measBtn.Checked != View.Measuring)
        { syncing = true; measBtn.Checked = View.Measuring; syncing = false; }
    }

    /// The shortcuts the page has under the focus, done here under the native keys.
    bool Stage2Key(Keys k)
    {
        // Ctrl+Z undoes, Ctrl+Shift+Z and Ctrl+Y redo, and every other Ctrl or Alt combination is
        // left to the normal keys.
        var key = k & Keys.KeyCode;
        bool shift = (k & Keys.Shift) != 0, ctrl = (k & Keys.Control) != 0, alt = (k & Keys.Alt) != 0;
        if (ctrl && !alt && key == Keys.Z) { Ask(new JsonObject { ["op"] = shift ? "redo" : "undo" }, false); return true; }
        if (ctrl && !alt && key == Keys.Y) { Ask(new JsonObject { ["op"] = "redo" }, false); return true; }
        if (ctrl || alt) return false;
        switch (key)
        {
            case Keys.I:
                if (shift) return false;
                View.Measuring = !View.Measuring;
                return true;
            case Keys.M:
                if (!stage3 || shift) break;
                Ask(new JsonObject { ["op"] = "mv", ["how"] = "open" }, false);
                return true;
            case Keys.Enter:
                // With no move open, Enter returns false and falls through to the window's Enter,
                // which closes.
                if (!stage3 || !mvOn) break;
                if (mvBox!.Any(b => b.Focused) || angBox!.Focused) MvSet();
                Ask(new JsonObject { ["op"] = "mv", ["how"] = "ok" }, false);
                return true;
            case Keys.Escape:
                // Escape first cancels an open move, then leaves measuring. Otherwise it returns
                // false, and the window clears the picks.
                if (stage3 && mvOn) { Ask(new JsonObject { ["op"] = "mv", ["how"] = "cancel" }, false); return true; }
                if (View.Measuring) { View.Measuring = false; return true; }
                return false;
            case Keys.V:
                if (shift) return false;
                Ask(new JsonObject { ["op"] = "hide", ["how"] = "toggle" }, false);
                return true;
            case Keys.PageUp:
            case Keys.PageDown:
            case Keys.Left:
            case Keys.Up:
            case Keys.Right:
            case Keys.Down:
                // Arrow and page keys go to the page under their DOM KeyboardEvent key names, and
                // returning true keeps them from moving the focus.
                if ((key == Keys.Left || key == Keys.Right) && Typing3()) return false;
                string name = key switch
                {
                    Keys.Left => "ArrowLeft",
                    Keys.Right => "ArrowRight",
                    Keys.Up => "ArrowUp",
                    Keys.Down => "ArrowDown",
                    Keys.PageUp => "PageUp",
                    _ => "PageDown"
                };
                Ask(new JsonObject { ["op"] = "nudge", ["key"] = name, ["shift"] = shift }, false);
                return true;
        }
        return false;
    }

    bool Typing3() => stage3 && new[] { turnBox, gapBox, angBox }.Concat(moveBox!).Concat(mvBox!).Concat(offBox!)
        .Any(b => b != null && b.Focused);

    /// <summary>
    /// Sends the camera and the view size in device-independent units. At Dpi 1.5, 1500 pixels
    /// become 1000. A minimized view counts as 1 pixel, never 0.
    /// </summary>
    JsonObject ViewJson() => new()
    {
        ["cam"] = View.CamJson(),
        ["w"] = Math.Max(1, View.ClientSize.Width) / View.Dpi,
        ["h"] = Math.Max(1, View.ClientSize.Height) / View.Dpi
    };

    /// Sends a request to the page, one at a time, in order.
    void Ask(JsonObject o, bool coalesce = false)
    {
        // The view is stamped when the request is queued, not when it is sent.
        o["view"] = ViewJson();
        // A drag or a slide keeps only its newest step waiting.
        if (coalesce && asks.Count > 0 && N3J.Str(asks[^1]["op"]) == N3J.Str(o["op"]) && N3J.Str(asks[^1]["ph"]) == N3J.Str(o["ph"])
            && (asks[^1]["at"] == null) == (o["at"] == null))
            asks[^1] = o;
        else asks.Add(o);
        // The drain loop starts only when none is running; new requests from later calls join the
        // same loop.
        if (!asking) _ = RunAsks();
    }

    /// <summary>
    /// Runs on the UI thread, which each await returns to, so the queue and the controls are only
    /// touched there. An answer is handled before the next request is sent.
    /// </summary>
    async Task RunAsks()
    {
        asking = true;
        try
        {
            while (asks.Count > 0)
            {
                var o = asks[0];
                asks.RemoveAt(0);
                JsonNode? r = null;
                try
                {
                    // The script always gives back a JSON string: the page's result, null when the
                    // hook is missing or returns nothing, or ok:false with the error message.
                    string js = "(()=>{try{const r=window.DT_NAT3D&&window.DT_NAT3D.fromNative(" + o.ToJsonString() + ");return JSON.stringify(r===undefined?null:r)}catch(e){return JSON.stringify({ok:false,why:String(e&&e.message||e)})}})()";
                    string? raw = WebView == null ? null : await WebView.ExecuteScriptAsync(js);
                    // ExecuteScriptAsync returns its result JSON-encoded, so the returned string
                    // is parsed twice: once to unwrap the string, then again to read the object. A
                    // null result or any failure leaves r null.
                    string? text = raw != null && JsonNode.Parse(raw) is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
                    r = text == null ? null : JsonNode.Parse(text) as JsonObject;
                }
                catch { }
                // A failed request still goes to Answer (as not ok), so the queue keeps moving.
                // Once the form is disposed, answers are dropped.
                if (!IsDisposed) Answer(o, r);
            }
        }
        finally { asking = false; }
    }

    /// <summary>
    /// Handles the page's reply to one request; a missing reply counts as not ok.
    /// </summary>
    void Answer(JsonObject o, JsonNode? r)
    {
        string? op = N3J.Str(o["op"]);
        bool ok = N3J.Bool(r?["ok"]) ?? false;
        if (op == "drag")
        {
            string? ph = N3J.Str(o["ph"]);
            // Each moved part's offset is stored by id, and the drawing shows parts at those
            // offsets.
            if (ok && r!["moved"] is JsonArray moved)
                foreach (var m in moved)
                    if (N3J.Str(m?["id"]) is string id && N3J.Vec(m!["d"]) is V3 d) View.Offsets[id] = d;
            // The drag label stays only while the drag goes on and the reply gives a position; the
            // end of a drag clears it.
            View.DragLabel = ok && ph != "end" && r!["label"] is JsonObject lb && N3J.Vec(lb["at"]) is V3 at
                ? (at, N3J.Str(lb["txt"]) ?? "") : null;
            if (ok && N3J.Str(r!["hint"]) is string hint && hint.Length > 0 && ph != "end") measLine.Text = hint;
            else if (ph == "end") MeasLine();
            View.Invalidate();
            return;
        }
        if (op == "section" && ok && r!["clip"] is JsonObject clip)
        {
            // A reply to a slider step is ignored while the user is still sliding, so the cut does
            // not jump back to an older position.
            if (!sliding || o["at"] == null) View.Clip = N3Clip.From(clip);
            SyncBar();
            View.Invalidate();
        }
        // Any failure reason the page gives replaces the footer text.
        if (!ok && N3J.Str(r?["why"]) is string why && why.Length > 0) measLine.Text = why;
    }

    // ─── Stage 3: moving things about ─────────────────────────────────────────────

    readonly bool stage3;
    /// <summary>
    /// measOn3 is the measuring state last sent to the page, and mvOn is true while the page
    /// reports an open move.
    /// </summary>
    bool measOn3, mvOn;
    /// <summary>
    /// Added in the order placeBar, mvBar, tools, which puts tools above mvBar, and mvBar above
    /// placeBar.
    /// </summary>
    readonly List<ToolStrip> bars3 = new();
    Panel? side3;
    ListView? list3;
    Label? measMain3, measRows3;
    Button? measClr3;
    ToolStripButton? rotBtn, placeBtn, copyBtn;
    ToolStripTextBox? turnBox, gapBox, angBox;
    ToolStripTextBox[]? moveBox, mvBox, offBox;
    ToolStripComboBox? whereBox, withBox;
    ToolStripButton[]? mvAxBtn;
    ToolStrip? mvBar, placeBar;
    /// <summary>
    /// True while the page reports a point-to-point placing in progress.
    /// </summary>
    bool placeOn3;
    ToolStripLabel? mvNote, placeMsg;
    ToolStripButton? placeGo, placeAgain;
    /// <summary>
    /// The snapshot the virtual parts list draws from; it is rebuilt by ListRows.
    /// </summary>
    List<N3Part> rows3 = new();
    /// <summary>
    /// The part ids in the same order as the items of withBox, so a selected index maps back to an
    /// id.
    /// </summary>
    readonly List<string> withIds = new();
    /// <summary>
    /// Set while ApplyStage3 fills the controls, so their change handlers send nothing back.
    /// </summary>
    bool filling3;

    /// <summary>
    /// Each key is sent to the page and each label is shown; whereBox items follow this array, so a
    /// selected index maps straight back to a key.
    /// </summary>
    static readonly (string, string)[] Wheres =
    {
        ("top", "on top of"), ("below", "under"),
        ("right", "to the right of"), ("left", "to the left of"),
        ("back", "behind"), ("front", "in front of"),
        ("centre", "centred in"),
        ("cx", "centred in X on"), ("cy", "centred in Y on"), ("cz", "centred in Z on"),
        ("mitre", "at a corner, mitred, with")
    };

    ToolStripButton B3(string t, string tip, Action a)
    {
        var b = new ToolStripButton(t) { ToolTipText = tip };
        b.Click += (_, _) => { a(); View.Focus(); };
        return b;
    }

    static ToolStrip Strip3() => new()
    {
        GripStyle = ToolStripGripStyle.Hidden,
        Padding = new Padding(8, 2, 8, 2),
        RenderMode = ToolStripRenderMode.System,
        CanOverflow = true
    };

    /// <summary>
    /// Reads typed numbers in the invariant culture after trimming and removing commas, so "1,200"
    /// gives 1200 and "1,5" gives 15. Blank, unreadable, NaN and infinite input give null.
    /// </summary>
    static double? Num3(string? t) =>
        double.TryParse((t ?? "").Trim().Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.IsFinite(x)
            ? x : null;

    /// <summary>
    /// Builds the stage-3 strips and the side panel. k scales every width by the view's dpi.
    /// </summary>
    void Stage3Bar()
    {
        double k = View.Dpi;
        var tools = Strip3();
        rotBtn = new ToolStripButton("Rotate") { CheckOnClick = true,
            ToolTipText = "Drag a ring to turn the picked parts round their middle: red X, green Y, blue Z. 15° steps; Shift for 1°, Alt free." };
        // The tool is the page's to choose; ApplyStage3 later sets the button to what the page
        // reports.
        rotBtn.CheckedChanged += (_, _) => { if (!filling3) SetTool(rotBtn.Checked ? "rotate" : "select"); };
        turnBox = new ToolStripTextBox { Text = "90", Width = (int)(44 * k), ToolTipText = "Degrees" };
        moveBox = new[] { "X", "Y", "Z" }
            .Select(a => new ToolStripTextBox { Width = (int)(46 * k), ToolTipText = a + " mm" })
            .ToArray();
        whereBox = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = (int)(170 * k) };
        foreach (var (_, t) in Wheres) whereBox.Items.Add(t);
        whereBox.SelectedIndex = 0;
        withBox = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = (int)(140 * k) };
        gapBox = new ToolStripTextBox { Width = (int)(40 * k), ToolTipText = "Gap, mm" };
        placeBtn = new ToolStripButton("Point to point") { CheckOnClick = true,
            ToolTipText = "Click a corner or point on the part to move, then where it should go. Then type an offset." };
        placeBtn.CheckedChanged += (_, _) => { if (!filling3) SetTool(placeBtn.Checked ? "place" : "select"); };

        tools.Items.AddRange(new ToolStripItem[] {
            rotBtn, new ToolStripLabel("Turn"), turnBox, new ToolStripLabel("° about"),
            B3("X", "Turn about X, round the middle", () => TurnBy(0)),
            B3("Y", "Turn about Y", () => TurnBy(1)),
            B3("Z", "Turn about Z", () => TurnBy(2)),
            new ToolStripSeparator(),
            new ToolStripLabel("Move by"), moveBox[0], moveBox[1], moveBox[2],
            B3("Move", "Move by these (mm)", () => Ask(new JsonObject { ["op"] = "moveby",
                ["d"] = new JsonArray(moveBox.Select(b => (JsonNode)(Num3(b.Text) ?? 0)).ToArray()) }, false)),
            B3("Drop to the floor", "Sit it on the floor (Z = 0)", () => Ask(new JsonObject { ["op"] = "floor" }, false)),
            new ToolStripSeparator(),
            new ToolStripLabel("Line up"), whereBox, withBox, gapBox,
            B3("Line up", "On top of, under, beside, behind and in front of sit it flush, centred the other two ways, with the gap you type", LineUp),
            new ToolStripSeparator(),
            placeBtn,
            B3("Move / Copy", "The triad: drag an arrow, a square or an arc; or type (M)", () => Ask(new JsonObject { ["op"] = "mv", ["how"] = "open" }, false))
        });

        mvBar = Strip3();
        mvNote = new ToolStripLabel("") { ForeColor = SystemColors.GrayText };
        mvBox = new[] { "X", "Y", "Z" }.Select(a =>
        {
            var x = new ToolStripTextBox { Width = (int)(56 * k), ToolTipText = a + " distance, mm" };
            x.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { MvSet(); e.SuppressKeyPress = true; } };
            return x;
        }).ToArray();
        angBox = new ToolStripTextBox { Width = (int)(46 * k), ToolTipText = "Angle, degrees" };
        angBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { MvSet(); e.SuppressKeyPress = true; } };
        mvAxBtn = new[] { "X", "Y", "Z" }.Select(a =>
        {
            var x = new ToolStripButton(a);
            x.Click += (_, _) =>
            {
                // The axis buttons behave as one choice: clicking one unticks the other two, then
                // resends the move.
                foreach (var o in mvAxBtn!) o.Checked = o == x;
                MvSet();
            };
            return x;
        }).ToArray();
        copyBtn = new ToolStripButton("Create a copy") { CheckOnClick = true };
        // Ticking copy resends the move at once, unless ApplyStage3 is filling the bar.
        copyBtn.CheckedChanged += (_, _) => { if (!filling3) MvSet(); };
        mvBar.Items.AddRange(new ToolStripItem[] {
            new ToolStripLabel("Move / Copy") { Font = new Font(Font, FontStyle.Bold) }, mvNote,
            new ToolStripLabel("X"), mvBox[0],
            new ToolStripLabel("Y"), mvBox[1],
            new ToolStripLabel("Z"), mvBox[2],
            new ToolStripLabel("Angle"), angBox,
            new ToolStripLabel("about"), mvAxBtn[0], mvAxBtn[1], mvAxBtn[2],
            copyBtn,
            B3("Set", "Use these", MvSet),
            B3("Cancel", "Cancel (Esc)", () => Ask(new JsonObject { ["op"] = "mv", ["how"] = "cancel" }, false)),
            B3("OK", "OK (Enter)", () => Ask(new JsonObject { ["op"] = "mv", ["how"] = "ok" }, false))
        });
        // Hidden until the page reports an open move.
        mvBar.Visible = false;

        placeBar = Strip3();
        placeMsg = new ToolStripLabel("");
        offBox = new[] { "X", "Y", "Z" }
            .Select(a => new ToolStripTextBox { Width = (int)(52 * k), ToolTipText = a + ", mm" })
            .ToArray();
        placeGo = B3("Move it", "", () => Ask(new JsonObject { ["op"] = "place", ["how"] = "go",
            ["off"] = new JsonArray(offBox.Select(b => (JsonNode)(Num3(b.Text) ?? 0)).ToArray()) }, false));
        placeAgain = B3("Start again", "", () => Ask(new JsonObject { ["op"] = "place", ["how"] = "again" }, false));
        placeBar.Items.AddRange(new ToolStripItem[] { placeMsg, new ToolStripLabel("Then a further"), offBox[0], offBox[1], offBox[2], placeGo, placeAgain });
        // Hidden until the page reports a placing.
        placeBar.Visible = false;

        bars3.Add(placeBar);
        bars3.Add(mvBar);
        bars3.Add(tools);

        // The parts list and the measure panel, down the right.
        side3 = new Panel { Width = (int)(260 * k) };
        list3 = new ListView
        {
            View = System.Windows.Forms.View.Details,
            VirtualMode = true,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            MultiSelect = false,
            HideSelection = true,
            Dock = DockStyle.Fill
        };
        list3.Columns.Add("", (int)(26 * k));
        list3.Columns.Add("Part", (int)(120 * k));
        list3.Columns.Add("Size", (int)(100 * k));
        // Rows are built on demand from rows3. An index past the list gives a blank row. Picks are
        // coloured from SelOrder, not from the ListView's own selection.
        list3.RetrieveVirtualItem += (_, e) =>
        {
            var p = e.ItemIndex < rows3.Count ? rows3[e.ItemIndex] : null;
            var it = new ListViewItem(p == null ? "" : p.Hidden ? "◌" : "●");
            it.SubItems.Add(p?.Name ?? "");
            it.SubItems.Add(p == null ? "" : p.Size.Length > 0 ? p.Size : p.Kind);
            if (p != null && View.SelOrder.Contains(p.Id))
            {
                it.BackColor = SystemColors.Highlight;
                it.ForeColor = SystemColors.HighlightText;
            }
            else if (p != null && p.Hidden) it.ForeColor = SystemColors.GrayText;
            e.Item = it;
        };
        list3.MouseClick += (_, e) =>
        {
            var hit = list3.HitTest(e.Location);
            if (hit.Item == null || hit.Item.Index >= rows3.Count) return;
            var p = rows3[hit.Item.Index];
            var mods = ModifierKeys;
            // A click in the first column toggles visibility; anywhere else picks, with Shift or
            // Ctrl adding to the picks and Alt passed on as well.
            if (hit.Item.SubItems.IndexOf(hit.SubItem) == 0)
            {
                Ask(new JsonObject { ["op"] = "list", ["how"] = "eye", ["id"] = p.Id }, false);
                return;
            }
            Ask(new JsonObject { ["op"] = "list", ["how"] = "pick", ["id"] = p.Id,
                ["add"] = (mods & (Keys.Shift | Keys.Control)) != 0, ["alt"] = (mods & Keys.Alt) != 0 }, false);
        };

        var meas = new Panel { Dock = DockStyle.Bottom, Height = (int)(130 * k), Padding = new Padding((int)(8 * k)) };
        measMain3 = new Label { Dock = DockStyle.Top, AutoSize = false, Height = (int)(22 * k), Font = new Font(Font, FontStyle.Bold), Text = "Measure" };
        measRows3 = new Label { Dock = DockStyle.Fill, AutoSize = false, ForeColor = SystemColors.GrayText,
            Text = "Click a corner (it snaps), a point, or a face. One face shows its area; two picks show the distance between them, and the angle between two faces." };
        measClr3 = new Button { Text = "Clear", Dock = DockStyle.Bottom, Enabled = false };
        // Clears the view's own measurements at once, then asks the page to clear its own.
        measClr3.Click += (_, _) =>
        {
            View.Meas.Clear();
            View.Invalidate();
            MeasLine();
            Ask(new JsonObject { ["op"] = "meas", ["how"] = "clear" }, false);
        };
        // The Fill label is added first, so the title and the button dock around it; in side3 the
        // list fills what the bottom panel and the header leave.
        meas.Controls.Add(measRows3);
        meas.Controls.Add(measMain3);
        meas.Controls.Add(measClr3);
        side3.Controls.Add(list3);
        side3.Controls.Add(meas);
        side3.Controls.Add(new Label { Text = "Parts", Dock = DockStyle.Top, Height = (int)(22 * k), Font = new Font(Font, FontStyle.Bold),
            Padding = new Padding((int)(6 * k), (int)(4 * k), 0, 0) });
    }

    /// <summary>
    /// Routes the view's own stage-3 requests into the same queue, then fills the list. It can
    /// first run from ApplyStage3, before the constructor calls it.
    /// </summary>
    void Stage3Ui()
    {
        View.S3.Ask = (o, c) => Ask(o, c);
        ListRows();
    }

    void SetTool(string t) => Ask(new JsonObject { ["op"] = "tool", ["tool"] = t }, false);

    /// <summary>
    /// A turn is sent only when the box holds a number; otherwise the footer asks for one and
    /// nothing is sent.
    /// </summary>
    void TurnBy(int ax)
    {
        if (Num3(turnBox!.Text) is not double deg)
        {
            measLine.Text = "Type the angle in degrees";
            return;
        }
        Ask(new JsonObject { ["op"] = "turnby", ["ax"] = ax, ["deg"] = deg }, false);
    }

    /// <summary>
    /// Nothing is sent unless both lists have a choice and the part index is still in withIds. A
    /// blank gap counts as 0.
    /// </summary>
    void LineUp()
    {
        int where = whereBox!.SelectedIndex, with = withBox!.SelectedIndex;
        if (where < 0 || with < 0 || with >= withIds.Count) return;
        Ask(new JsonObject { ["op"] = "lineup", ["with"] = withIds[with], ["where"] = Wheres[where].Item1,
            ["gap"] = Num3(gapBox!.Text) ?? 0 }, false);
    }

    /// <summary>
    /// With no axis ticked, FindIndex gives -1 and the axis sent is 0. The angle is sent only when
    /// one has been typed.
    /// </summary>
    void MvSet()
    {
        var o = new JsonObject
        {
            ["op"] = "mv", ["how"] = "set",
            ["d"] = new JsonArray(mvBox!.Select(b => (JsonNode)(Num3(b.Text) ?? 0)).ToArray()),
            ["ax"] = Math.Max(0, Array.FindIndex(mvAxBtn!, b => b.Checked)),
            ["copy"] = copyBtn!.Checked
        };
        if (Num3(angBox!.Text) is double ang) o["ang"] = ang;
        Ask(o, false);
    }

    /// <summary>
    /// Refreshes the parts list on every call. The choice of part to line up with is rebuilt only
    /// when the part ids have changed.
    /// </summary>
    void ListRows()
    {
        if (list3 == null) return;
        rows3 = View.Scene.Parts.ToList();
        list3.VirtualListSize = rows3.Count;
        list3.Invalidate();
        var ids = rows3.Select(p => p.Id).ToList();
        if (!ids.SequenceEqual(withIds) || withBox!.Items.Count != ids.Count)
        {
            // Keeping the part already chosen, or else the first one that isn't picked.
            string? was = withBox!.SelectedIndex >= 0 && withBox.SelectedIndex < withIds.Count ? withIds[withBox.SelectedIndex] : null;
            withBox.Items.Clear();
            withIds.Clear();
            foreach (var p in rows3) { withBox.Items.Add(p.Name); withIds.Add(p.Id); }
            int i = was == null ? -1 : withIds.IndexOf(was);
            if (i < 0) i = withIds.FindIndex(id => !View.SelOrder.Contains(id));
            if (i >= 0) withBox.SelectedIndex = i;
        }
    }

    /// <summary>
    /// Fills the stage-3 controls from a page view object; without the side panel it does nothing.
    /// A missing tool means "select".
    /// </summary>
    void ApplyStage3(JsonNode? v)
    {
        if (v is not JsonObject || side3 == null) return;
        var s3 = View.S3;
        if (s3.Ask == null) Stage3Ui();
        string tool = N3J.Str(v["tool"]) ?? "select";
        s3.Tool = tool;
        filling3 = true;
        try
        {
            rotBtn!.Checked = tool == "rotate";
            placeBtn!.Checked = tool == "place";
            if (v["meas"] is JsonObject ms)
            {
                int n = (int)(N3J.Num(ms["n"]) ?? 0);
                string main = N3J.Str(ms["main"]) ?? "";
                string[] rows = (ms["rows"] as JsonArray)?.Select(x => N3J.Str(x) ?? "").ToArray() ?? Array.Empty<string>();
                measMain3!.Text = main.Length > 0 ? main : "Measure";
                measRows3!.Text = main.Length > 0 ? string.Join(Environment.NewLine, rows)
                    : "Click a corner (it snaps), a point, or a face. One face shows its area; two picks show the distance between them, and the angle between two faces.";
                measClr3!.Enabled = n > 0;
                // When the page counts no measurements, the view's own are cleared too.
                if (n == 0 && View.Meas.Count > 0) { View.Meas.Clear(); View.Invalidate(); }
            }

            bool hadRings = s3.RingC.HasValue;
            // Rings default to radius 60 and no hot ring (-1). Without rings, the drag label is
            // cleared only if rings were showing before, so a part drag keeps its label.
            if (v["rings"] is JsonObject rg && N3J.Vec(rg["c"]) is V3 c)
            {
                s3.RingC = c;
                s3.RingR = N3J.Num(rg["R"]) ?? 60;
                s3.RingHot = (int)(N3J.Num(rg["hot"]) ?? -1);
                string lbl = N3J.Str(rg["label"]) ?? "";
                View.DragLabel = lbl.Length != 0 ? (c, lbl) : null;
            }
            else
            {
                s3.RingC = null;
                s3.RingHot = -1;
                if (hadRings) View.DragLabel = null;
            }

            if (v["mv"] is JsonObject mv && N3J.Vec(mv["o"]) is V3 mo)
            {
                s3.MvO = mo;
                mvOn = true;
                // Bare mode keeps the bar hidden even while a move is open.
                mvBar!.Visible = !bareOn;
                mvNote!.Text = string.Join(" · ", new[] { N3J.Str(mv["note"]) ?? "", N3J.Str(mv["turns"]) ?? "" }.Where(x => x.Length > 0));
                if (N3J.Vec(mv["d"]) is V3 d)
                {
                    // Rounded to hundredths, so 12.3456 shows as 12.35. A box being typed in is
                    // left alone.
                    double[] xyz = { d.X, d.Y, d.Z };
                    // Not over what the user is typing.
                    for (int i = 0; i < 3; i++)
                        if (!mvBox![i].Focused) mvBox[i].Text = (Math.Round(xyz[i] * 100) / 100).ToString(CultureInfo.InvariantCulture);
                }
                // The angle keeps three decimals, and the axis defaults to 2 (Z) when the page
                // gives none.
                if (!angBox!.Focused) angBox.Text = (Math.Round((N3J.Num(mv["ang"]) ?? 0) * 1000) / 1000).ToString(CultureInfo.InvariantCulture);
                int ax = (int)(N3J.Num(mv["ax"]) ?? 2);
                for (int i = 0; i < 3; i++) mvAxBtn![i].Checked = i == ax;
                copyBtn!.Checked = N3J.Bool(mv["copy"]) ?? false;
            }
            else
            {
                s3.MvO = null;
                mvOn = false;
                mvBar!.Visible = false;
            }

            // The place bar is shown only while the tool is "place" and the page sends its state.
            // The offset boxes and the buttons appear once a target point is set.
            if (tool == "place" && v["place"] is JsonObject pl)
            {
                s3.Pa = N3J.Vec(pl["pa"]);
                s3.Pb = N3J.Vec(pl["pb"]);
                s3.Off = N3J.Vec(pl["off"]) ?? new V3(0, 0, 0);
                placeOn3 = true;
                placeBar!.Visible = !bareOn;
                string? msg = N3J.Str(pl["msg"]);
                placeMsg!.Text = msg != null && msg.Length > 0 ? msg : "Click a corner or point on the part to move, then where it should go.";
                foreach (var b in offBox!) b.Visible = s3.Pb.HasValue;
                placeGo!.Visible = placeAgain!.Visible = s3.Pb.HasValue;
            }
            else
            {
                s3.Pa = s3.Pb = null;
                placeOn3 = false;
                placeBar!.Visible = false;
            }
        }
        finally { filling3 = false; }
        View.Invalidate();
    }

    /// <summary>
    /// Replaces the parts but keeps the camera. If rings are showing, the drag label is kept, and
    /// hover is dropped if its part has gone.
    /// </summary>
    public void LoadParts(N3Scene s, JsonNode? o)
    {
        View.SetScene(s);
        View.Offsets.Clear();
        if (!View.S3.RingC.HasValue) View.DragLabel = null;
        if (View.Hover != null && !s.Parts.Any(p => p.Id == View.Hover)) View.Hover = null;
        // The nodes are cloned, because a System.Text.Json node can have only one parent and these
        // still belong to o.
        ApplyState(new JsonObject
        {
            ["parts"] = o?["looks"]?.DeepClone() ?? new JsonArray(),
            ["sel"] = o?["sel"]?.DeepClone() ?? new JsonArray(),
            ["view"] = o?["view"]?.DeepClone()
        });
    }
}

/// <summary>Keeps a docked native view just under the app's pop windows.</summary>
internal static class OcctRender
{
    public static bool AlreadyFront(nint h) => Control.FromHandle(h) is Control c && (c.ContainsFocus || c.Parent == null || c.Parent.Controls.GetChildIndex(c) == 0);
    public static void BelowPop(nint h) => Control.FromHandle(h)?.BringToFront();
}
