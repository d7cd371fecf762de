/*
 * Shows a tube part the page has already built, either in 3D or unrolled flat, with a feature
 * list, a list of checks and the edit fields in a side panel. Every pick goes through Select,
 * whether it comes from a 3D click, a flat click, the list, the checks or the page. Select updates
 * pick and selX, both views, the list and the toolbar label, then rebuilds the edit fields. Edits,
 * undo, redo, delete, place and move go to the page through Send, and the page answers through
 * LoadPart or LoadWords with the rebuilt part and through Did with the result and history counts.
 * Finish runs once and hands the pick, the camera and the timings to OnDone.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using WF = System.Windows.Forms;

namespace DesktopWin;

/// <summary>The part in a 3D window of its own. The page gives it the scene it has
/// already built, and it draws it directly, with the list, the unrolled tab, the
/// measuring and the editing beside it. On closing, what's picked and the view go back
/// to the page.</summary>
sealed class NativeTubeWindow : WF.Form
{
    /// <summary>
    /// The 3D control, built in the constructor from the page's scene. Finish also reads it for the
    /// camera, the GPU memory and the triangle count.
    /// </summary>
    public readonly N3View View;
    public string Key => part.Key;
    /// <summary>
    /// It starts hidden. SetTab always makes exactly one of flat and View visible.
    /// </summary>
    readonly NTFlatView flat = new() { Dock = WF.DockStyle.Fill, Visible = false };
    readonly WF.ListBox list;
    /// <summary>
    /// A Stopwatch timestamp taken by the caller. Frame turns the gap between it and the first
    /// drawn frame into openMs.
    /// </summary>
    readonly long t0;
    /// <summary>
    /// Returns the whole program's memory in MB. It is called on every status update and once more
    /// in Finish.
    /// </summary>
    readonly Func<int> memMB;
    readonly string product;
    /// <summary>
    /// Set by the caller. StatusLine subtracts it from memMB to get this window's share, never
    /// below zero: 900 now and 760 before shows +140 MB.
    /// </summary>
    public int MemBefore;
    /// <summary>The page's WebView2. The editing sends its changes and picks through it;
    /// the page rebuilds the part and sends it back.</summary>
    public CoreWebView2? WebView;
    /// <summary>Where the page takes back what the window learned — what was picked, the
    /// view, and how it ran.</summary>
    public Action<JsonObject>? OnDone;
    /// <summary>The toolbar's Edges switch — kept so the unrolled tab can grey it out.</summary>
    readonly WF.ToolStripButton edgesBtn = new("Edges") { CheckOnClick = true, Checked = true, ToolTipText = "Show or hide the edges (E)" };
    /// <summary>The part as it is right now. The editing swaps this to the page's newest
    /// part on every arrival, so the list and picks follow the sizes.</summary>
    NTPart part;
    /// <summary>The toolbar's tabs.</summary>
    readonly WF.ToolStripButton tab3d = new("3D") { ToolTipText = "The part in 3D" },
        tabFlat = new("Unrolled") { ToolTipText = "Each face as it unrolls (U)" };
    /// <summary>Where every tab puts what it's picked.</summary>
    string? pick;
    /// <summary>What's picked — a feature, or one of the edit's own field keys such as
    /// the end cuts "eA"/"eB".</summary>
    string? selX;
    /// <summary>The toolbar's name of what's picked.</summary>
    readonly WF.ToolStripLabel picked = new("Nothing picked") { Alignment = WF.ToolStripItemAlignment.Right, ForeColor = System.Drawing.SystemColors.GrayText };
    /// <summary>The status line: the part, the frame time and the memory.</summary>
    readonly WF.ToolStripStatusLabel status = new("Opening…") { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    /// <summary>
    /// Stays 0 until the first frame. Frame stores at least 1, so 0 always means nothing has been
    /// drawn yet.
    /// </summary>
    int openMs;
    int frames;
    double lastMs, worstMs;
    /// <summary>
    /// Makes Finish run only once, even though both Done and FormClosing call it.
    /// </summary>
    bool finished;
    /// <summary>
    /// The triangle count reported by the last 3D frame.
    /// </summary>
    int tris;
    /// <summary>The 3D, or the part unrolled.</summary>
    bool flatOn;
    /// <summary>
    /// Set while code itself changes the list, the tool box or the Measure button, so their change
    /// handlers don't act as if the user had made the change. Without it, a code change could send
    /// a pick to the page or switch the tool.
    /// </summary>
    bool syncing;
    /// <summary>The editing's tools — shown only while the part has an edit.</summary>
    readonly WF.ToolStripComboBox toolBox = new() { DropDownStyle = WF.ComboBoxStyle.DropDownList, ToolTipText = "Pick a tool, then click the Unrolled tab where it goes" };
    readonly WF.ToolStripButton measBtn = new("Measure") { CheckOnClick = true, ToolTipText = "Measure (I): corners, edges and faces in 3D; two points on the Unrolled tab" };
    readonly WF.ToolStripButton undoBtn = new("Undo") { ToolTipText = "Undo (Ctrl+Z)" },
        redoBtn = new("Redo") { ToolTipText = "Redo (Ctrl+Y)" },
        delBtn = new("Delete") { ToolTipText = "Delete the picked feature (Ctrl+Delete)" };
    readonly WF.Panel side;
    readonly WF.TableLayoutPanel editBox;
    readonly WF.Panel editHost;
    readonly WF.ListBox checksList;
    readonly WF.ToolStripStatusLabel msgLbl, hoverLbl;
    readonly List<WF.ToolStripItem> editItems = new();
    /// <summary>
    /// The current tool key; "select" means no placing tool. OnPlace sends it with every placement.
    /// </summary>
    string tool = "select";
    /// <summary>
    /// Raised by one on each message Send passes on, so every message carries a higher number than
    /// the one before.
    /// </summary>
    int seq;
    /// <summary>How far Undo can go, and Redo back — in this window's own copy of the
    /// edit's own history, which the page sends back with every change.</summary>
    int undoN, redoN;
    /// <summary>
    /// The measuring or reading text. While it isn't empty it takes the hover label's place, and
    /// ShowHover falls back to it when nothing is hovered.
    /// </summary>
    string readout = "";
    /// <summary>
    /// The bold font of the edit panel's heading, made once and reused on every rebuild.
    /// </summary>
    System.Drawing.Font? headFont;

    /// <param name="scene">The page's own built mesh — drawn here as it is.</param>
    /// <param name="cam">The page's own rotation, so the window opens as the part is being
    /// looked at, not from the angle the window was built at.</param>
    /// <param name="view">The view's own settings — edges, display, zoom speed, theme and
    /// background.</param>
    public NativeTubeWindow(N3Scene scene, NTPart p, JsonNode? cam, JsonNode? view,
        string product, long t0, Func<int> memMB)
    {
        this.t0 = t0; this.memMB = memMB; this.product = product;
        part = p;
        Text = p.Name + " · " + product + " (native view)";
        KeyPreview = true;
        AutoScaleMode = WF.AutoScaleMode.Dpi;
        // Body text at the size other windows use; the layout scales with the screen's dpi.
        Font = System.Drawing.SystemFonts.MessageBoxFont;
        // The window opens on the screen under the cursor at 1400×900 scaled by dpi, capped at 85%
        // of that screen's working area. For example, at 144 dpi the scale is 1.5, so a width of
        // 2100 on a 1920-wide area is cut to 1632.
        var sc = WF.Screen.FromPoint(WF.Cursor.Position).WorkingArea;
        double dpi = this.ScreenDpi() / 96.0;
        Size = new((int)Math.Min(1400 * dpi, sc.Width * 0.85),
                   (int)Math.Min(900 * dpi, sc.Height * 0.85));
        StartPosition = WF.FormStartPosition.CenterScreen;
        MinimumSize = new((int)(640 * dpi), (int)(400 * dpi));
        // The icon is optional; a missing or unreadable file leaves the default icon.
        try { var ico = Path.Combine(AppContext.BaseDirectory, "app.ico"); if (File.Exists(ico)) Icon = new(ico); } catch { }

        View = new N3View(scene) { Dock = WF.DockStyle.Fill };
        View.Cam = new N3Cam(cam);
        // first: true, so the page's edges setting sets both the view and the Edges button.
        ApplyView(view, first: true);
        View.OnPick = Picked3d;
        // 3D frames store their triangle count and then go through the same Frame that flat frames
        // use.
        View.OnFrame = (ms, n) => { tris = n; Frame(ms); };
        // Queued with BeginInvoke, so HoverFrom3d reads View.Hover after this mouse event's
        // handlers have finished.
        View.MouseMove += (_, _) => BeginInvoke(HoverFrom3d);
        flat.OnPick = id => Pick(id, true);
        flat.OnHover = id => ShowHover(part.Feature(id));
        flat.OnFrame = Frame;

        // The list is first docked right at 300, then given a height and docked to the top of the
        // side panel. Its rows are in the same order as part.Features, which is how the handlers
        // below map an index to a feature.
        list = new() { Dock = WF.DockStyle.Right, Width = 300, IntegralHeight = false, BorderStyle = WF.BorderStyle.None };
        list.Height = (int)(220 * dpi); list.Dock = WF.DockStyle.Top;
        // The index is checked against the current part, because the part can be swapped while the
        // list still shows the old rows.
        list.SelectedIndexChanged += (_, _) => { if (!syncing && list.SelectedIndex >= 0 && list.SelectedIndex < part.Features.Count) Pick(part.Features[list.SelectedIndex].Id, true); };
        list.MouseMove += (_, e) => { int i = list.IndexFromPoint(e.Location); ShowHover(i >= 0 && i < part.Features.Count ? part.Features[i] : null); };

        // Each button runs its action and then gives focus back to the tab that's showing, so the
        // keys keep going to the view.
        WF.ToolStripButton B(string t, string tip, Action a)
        {
            var x = new WF.ToolStripButton(t) { ToolTipText = tip };
            x.Click += (_, _) => { a(); (flatOn ? (WF.Control)flat : View).Focus(); };
            return x;
        }
        // This local toolbar shadows the tool field, which is why OnPlace below uses this.tool.
        var tool = new WF.ToolStrip { GripStyle = WF.ToolStripGripStyle.Hidden, Padding = new(8, 4, 8, 4), RenderMode = WF.ToolStripRenderMode.System, CanOverflow = true };
        tool.Items.Add(B("Fit", "Fit the part (F)", () => Act("fit")));
        tool.Items.Add(new WF.ToolStripSeparator());
        // These view names go through Act's default case to View.View. SetTab finds them by their
        // text to grey them out on the unrolled tab.
        tool.Items.Add(B("Top", "", () => Act("top")));
        tool.Items.Add(B("Front", "", () => Act("front")));
        tool.Items.Add(B("Right", "", () => Act("right")));
        tool.Items.Add(B("Home", "The iso view (H)", () => Act("iso")));
        tool.Items.Add(new WF.ToolStripSeparator());
        tab3d.Click += (_, _) => SetTab(false); tabFlat.Click += (_, _) => SetTab(true);
        edgesBtn.CheckedChanged += (_, _) => { View.Edges = edgesBtn.Checked; View.Invalidate(); };
        tool.Items.AddRange(new WF.ToolStripItem[] {
            tab3d, tabFlat, new WF.ToolStripSeparator(),
            edgesBtn,
        });
        // The editing's toolbar — created with the window, shown and hidden as the
        // part's edit comes and goes.
        toolBox.SelectedIndexChanged += (_, _) =>
        {
            // Index 0 of the box is "Select", and box item i is Tools[i - 1]: index 2 picks
            // Tools[1].Item1. An index out of range, or a part with no edit, falls back to
            // "select".
            if (syncing) return;
            int i = toolBox.SelectedIndex;
            SetTool(i <= 0 || part.Edit == null || i > part.Edit.Tools.Count
                ? "select" : part.Edit.Tools[i - 1].Item1);
        };
        // Guarded because SetTool and Escape change Checked from code.
        measBtn.CheckedChanged += (_, _) => { if (!syncing) SetMeasure(measBtn.Checked); };
        undoBtn.Click += (_, _) => Act("undo");
        redoBtn.Click += (_, _) => Act("redo");
        delBtn.Click += (_, _) => Act("delete");
        // Kept in one list so RefreshEdit can show or hide all the editing items together.
        editItems.AddRange(new WF.ToolStripItem[] {
            new WF.ToolStripSeparator(), toolBox, measBtn, undoBtn, redoBtn, delBtn });
        tool.Items.AddRange(editItems.ToArray());
        // A placement carries the face and position from the unrolled tab plus the current tool.
        flat.OnPlace = (face, z, v) => Send(new JsonObject { ["op"] = "place", ["tool"] = this.tool, ["face"] = face, ["z"] = z, ["val"] = v });
        // A move carries the feature, its face, the shift along and across it, and the value the
        // unrolled tab reports.
        flat.OnMoveHole = (f, face, dz, dv, val) =>
            Send(new JsonObject { ["op"] = "move", ["f"] = f, ["face"] = face, ["dz"] = dz, ["dv"] = dv, ["val"] = val });
        flat.OnRead = t => ShowRead(t);
        flat.OnMeasure = t => ShowRead(t);
        // A 3D result is shown as its main line followed by its rows, joined with " · ". While
        // measuring with no result yet, a prompt is shown; otherwise an empty text hands the label
        // back to the hover.
        View.OnMeasure = () => { var r = N3M.Res(View.Meas); ShowRead(r != null ? string.Join(" · ", new[] { r.Main }.Concat(r.Rows)) : View.Measuring ? "Measure: click a corner, an edge or a face" : ""); };
        msgLbl = new() { ForeColor = System.Drawing.SystemColors.GrayText };
        // The checker — the errors the part has, beside the list: a line for each, and
        // picking one goes to the cut it is about when there is one.
        checksList = new() { Dock = WF.DockStyle.Bottom, IntegralHeight = false, BorderStyle = WF.BorderStyle.None, ForeColor = System.Drawing.Color.FromArgb(192, 57, 43), Height = (int)(130 * dpi) };
        // A check whose F is empty is about no cut, so clicking it picks nothing.
        checksList.Click += (_, _) => { int i = checksList.SelectedIndex; if (i >= 0 && i < part.Checks.Count && part.Checks[i].F.Length > 0) Pick(part.Checks[i].F, true); };
        // It starts 330 wide scaled by dpi; RefreshEdit later switches it between 330 and 300.
        side = new() { Dock = WF.DockStyle.Right, Width = (int)(330 * dpi) };
        editBox = new() { Dock = WF.DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new(6) };
        editHost = new() { Dock = WF.DockStyle.Fill, AutoScroll = true };
        editHost.Controls.Add(editBox);
        editBox.ColumnStyles.Add(new(WF.SizeType.Percent, 55));
        editBox.ColumnStyles.Add(new(WF.SizeType.Percent, 45));
        // WinForms docks the last added control first, so the list takes the top, the checks the
        // bottom, and the edit host, added first, fills what is left.
        side.Controls.Add(editHost);
        side.Controls.Add(checksList);
        side.Controls.Add(list);
        var done = new WF.ToolStripButton("Done") { Alignment = WF.ToolStripItemAlignment.Right, Font = new(Font, System.Drawing.FontStyle.Bold), ToolTipText = "Back to " + product + " with what's picked (Enter)" };
        done.Click += (_, _) => Act("done");
        tool.Items.AddRange(new WF.ToolStripItem[] { done, picked });
        var bar = new WF.StatusStrip { SizingGrip = true };
        bar.Items.AddRange(new WF.ToolStripItem[] { status, msgLbl, hoverLbl = new() { ForeColor = System.Drawing.SystemColors.GrayText, Text = "Hover a hole or an end cut for its size · click to pick" } });
        var viewHost = new WF.Panel { Dock = WF.DockStyle.Fill };
        viewHost.Controls.Add(View); viewHost.Controls.Add(flat);
        // The same docking rule: the status bar, toolbar and side panel take their edges first,
        // and viewHost, added first, fills the rest.
        Controls.Add(viewHost); Controls.Add(side); Controls.Add(tool); Controls.Add(bar);
        tool.Dock = WF.DockStyle.Top; bar.Dock = WF.DockStyle.Bottom;
        // first: true skips SetScene and the camera, because the view was just built with this
        // scene and camera.
        LoadPart(p, scene, null, null, first: true);

        // Closing by any route, not only Done, still hands the results back.
        FormClosing += (_, _) => Finish();
        Shown += (_, _) => View.Focus();
        // Handles are created and the GPU started here, inside the constructor. If any of it
        // throws, the form is disposed and the exception goes on to the caller.
        try { View.Want(); CreateControl(); View.CreateControl(); _ = View.Handle; if (View.Gpu == null) View.StartGpu(); }
        catch { Dispose(); throw; }
    }

    /// <summary>The view's settings in the page's own words — edges, display, zoom speed,
    /// theme and background.</summary>
    void ApplyView(JsonNode? v, bool first)
    {
        // Anything but a JSON object, null included, leaves the current settings as they are.
        if (v is not JsonObject) return;
        // Edges is applied only on opening, so later updates from the page keep the user's Edges
        // toggle.
        if (first && N3J.Bool(v["edges"]) is { } e) { View.Edges = e; edgesBtn.Checked = e; }
        if (N3J.Str(v["disp"]) is { } d) View.Disp = d;
        // Only a positive zoom speed is taken.
        if (N3J.Num(v["zoomSpeed"]) is { } z && z > 0) View.ZoomSpeed = z;
        // The unrolled tab is dark unless the page says otherwise.
        flat.Dark = N3J.Bool(v["dark"]) ?? true;
        // The page's own background — its colours and the point they radiate from, up to
        // four colours: the same picture the window is drawn with.
        if (v["bg"] is JsonObject b && b["stops"] is JsonArray st && st.Count > 0)
        {
            // Each stop must be an array with at least four numbers, of which the first four are
            // used. Non-numbers are dropped before counting, and a stop that falls short becomes
            // {1, 1, 1, 0}.
            var cols = st.Take(4).Select(a => a is JsonArray c
                ? c.Select(N3J.Num).Where(x => x.HasValue).Select(x => (float)x!.Value).ToArray() : null)
                .Select(c => c ?? Array.Empty<float>())
                .Select(c => c.Length >= 4 ? c.Take(4).ToArray() : new float[] { 1, 1, 1, 0 })
                .ToList();
            // Slots 0–15 hold four RGBA colours; with fewer stops the last one repeats. With two
            // stops, for example, colours 2 and 3 are both copies of stop 1.
            var rgba = new float[24];
            for (int i = 0; i < 4; i++) Array.Copy(cols[Math.Min(i, cols.Count - 1)], 0, rgba, i * 4, 4);
            // Slots 16–19 hold the centre and the radii, falling back to 0.5, 0.2, 1.2 and 0.9.
            rgba[16] = (float)(N3J.Num(b["cx"]) ?? 0.5);
            rgba[17] = (float)(N3J.Num(b["cy"]) ?? 0.2);
            rgba[18] = (float)(N3J.Num(b["rx"]) ?? 1.2);
            rgba[19] = (float)(N3J.Num(b["ry"]) ?? 0.9);
            // Slot 20 is the number of real stops (1 to 4), slots 21 and 22 are set to 1, and slot
            // 23 stays 0.
            rgba[20] = cols.Count; rgba[21] = 1; rgba[22] = 1;
            View.Bg = new N3BG { V = rgba };
        }
    }

    /// <summary>Takes a part from the page — on opening, with a new scene, or when the
    /// edit sends it back — and shows it in the list, the tabs and the editing.</summary>
    public void LoadPart(NTPart p, N3Scene? scene, JsonNode? cam, JsonNode? view, bool first = false)
    {
        // When the edit sends its rebuilt part back, the pick carries over to it.
        string? keep = p.Edit?.Where == "app" ? (selX ?? pick) : null;
        part = p;
        Text = p.Name + " · " + product + " (native view)";
        // A new scene, camera and view settings are applied only after opening and only when a
        // scene comes with the part.
        if (!first && scene != null) { View.SetScene(scene);
            if (cam is JsonObject) View.Cam = new N3Cam(cam); ApplyView(view, first: false); }
        // Started only once, the first time any loaded part has an edit; stage2On is never reset.
        if (p.Edit != null && !stage2On) { stage2On = true; View.StartStage2(); }
        // The kept pick is used only when the new part brings no pick of its own and the key still
        // names a feature or an edit field.
        if (p.Sel == null && keep != null && (p.Feature(keep) != null || p.Edit?.Fields.ContainsKey(keep) == true))
            p.Sel = keep;
        flat.SetData(p.Flat);
        flat.Sel = p.Sel; flat.Hover = null;
        tabFlat.Enabled = p.Flat != null;
        // The current tab is kept where it can be; a part with no unrolled data falls back to 3D.
        // Calling SetTab either way also refreshes the tab buttons.
        if (p.Flat == null && flatOn) SetTab(false); else SetTab(flatOn);
        // syncing stops the clearing and refilling from firing a pick.
        syncing = true; list.BeginUpdate(); list.Items.Clear();
        foreach (var f in p.Features) list.Items.Add(f.Line);
        list.EndUpdate(); syncing = false;
        View.Hover = null;
        // Not told to the page, because the pick came with the part. Select also rebuilds the edit
        // panel.
        Select(p.Sel, false);
        StatusLine();
    }

    bool stage2On;

    /// <summary>
    /// The new part keeps the unrolled data already shown, and no scene change is made.
    /// </summary>
    public void LoadWords(NTPart p) { p.Flat = part.Flat; LoadPart(p, null, null, null, false); }

    /// <summary>What the page's edit answered: whether anything changed and what to
    /// say about it, and, when it changed or put the pick somewhere else, what is now
    /// picked — "sel" present even as null, which is "nothing". Then the history, which
    /// the keys in the window follow so they agree with the page's own.</summary>
    public void Did(JsonNode? o)
    {
        // Only an explicit true counts as success. A failure with no message gets a default one.
        bool ok = N3J.Bool(o?["ok"]) == true;
        string msg = N3J.Str(o?["msg"]) ?? "";
        if (!ok && msg.Length == 0) msg = "That couldn't be done.";
        msgLbl.Text = msg;
        // Each count changes only when the answer includes it; the buttons follow the stored
        // counts.
        if (N3J.Num(o?["undo"]) is { } u) undoN = (int)u;
        if (N3J.Num(o?["redo"]) is { } r) redoN = (int)r;
        undoBtn.Enabled = undoN > 0; redoBtn.Enabled = redoN > 0;
        // The pick moves only if the key is there at all.
        if (o is JsonObject oo && oo.ContainsKey("sel")) Select(N3J.Str(o["sel"]), false);
    }

    void Send(JsonObject o)
    {
        // With no edit or no WebView nothing is sent and seq stays the same.
        if (part.Edit == null || WebView == null) return;
        o["seq"] = ++seq;
        o["id"] = part.Key;
        // The JSON goes into the script as a literal, and the call runs only if the page object
        // exists. Any exception from the call is dropped.
        try { WebView.ExecuteScriptAsync("window.DT_NATTUBE2&&window.DT_NATTUBE2.fromNative(" + o.ToJsonString() + ")"); }
        catch { }
    }

    void SetTool(string t)
    {
        tool = t;
        flat.Tool = t;
        // A placing tool needs the unrolled tab, so it switches there when it can. It also turns
        // Measure off under syncing and calls SetMeasure directly, so the button's handler doesn't
        // run a second time.
        if (t != "select")
        {
            if (part.Flat != null && !flatOn) SetTab(true);
            if (measBtn.Checked) { syncing = true; measBtn.Checked = false; syncing = false; SetMeasure(false); }
        }
    }

    /// <summary>The Measure pick — two clicks take the distance between the points.</summary>
    void SetMeasure(bool on)
    {
        View.Measuring = on; flat.Measuring = on;
        // Measuring and a placing tool exclude each other. The box goes back to Select under
        // syncing, so its handler doesn't call SetTool.
        if (on && tool != "select")
        {
            tool = "select"; flat.Tool = tool;
            syncing = true; toolBox.SelectedIndex = 0; syncing = false;
        }
        ShowRead(on ? "Measure: click two points" : "");
    }

    /// <summary>
    /// Null counts as empty. A non-empty text shows in normal colour; an empty one hands the label
    /// back to the hover.
    /// </summary>
    void ShowRead(string t) { readout = t ?? ""; if (readout.Length > 0) { hoverLbl.Text = readout; hoverLbl.ForeColor = System.Drawing.SystemColors.ControlText; } else ShowHover(null); }

    void RefreshEdit()
    {
        // Rebuilt on every Select as well as after a load. With no edit, the editing items, fields
        // and checks are hidden and nothing more is done.
        var e = part.Edit;
        foreach (var it in editItems) it.Visible = e != null;
        // Wider while editing, to hold the fields.
        side.Width = e != null ? (int)(330 * this.ScreenDpi() / 96.0) : (int)(300 * this.ScreenDpi() / 96.0);
        editHost.Visible = checksList.Visible = e != null;
        if (e == null) { flat.Edit = null; return; }
        flat.Edit = e;
        // The part's own history counts replace whatever Did stored last.
        undoN = e.Undo; redoN = e.Redo;
        undoBtn.Enabled = undoN > 0; redoBtn.Enabled = redoN > 0;
        syncing = true; toolBox.Items.Clear(); toolBox.Items.Add("Select");
        foreach (var t in e.Tools) toolBox.Items.Add(t.Item2);
        // The current tool stays if the new edit still offers it; otherwise it goes back to
        // "select". Either way the box index is ti + 1, so -1 lands on Select.
        int ti = e.Tools.FindIndex(t => t.Item1 == tool);
        if (ti < 0) { tool = "select"; flat.Tool = tool; }
        // The editing's fields beside the part: each a label and a box. A change goes
        // back as its key and value, and the page rebuilds the part and sends it back.
        // What's picked is the cut it's about; with nothing picked it's the part's own.
        void Row(WF.Control a, WF.Control? b) { editBox.RowCount++;
            if (b == null) { editBox.Controls.Add(a, 0, editBox.RowCount - 1); editBox.SetColumnSpan(a, 2); }
            else { editBox.Controls.Add(a, 0, editBox.RowCount - 1); editBox.Controls.Add(b, 1, editBox.RowCount - 1); } }
        toolBox.SelectedIndex = ti + 1;
        // Tools are placed on the unrolled tab, so the box is disabled when the part has none.
        toolBox.Enabled = part.Flat != null;
        syncing = false;
        // The picked key chooses its own fields when it has any. Otherwise the part's fields are
        // shown under its mark, or "Part", and its profile. A picked "eA" with fields, for
        // example, gets the heading "End A".
        string wk = selX ?? "";
        List<NTField> flds; string name;
        if (e.Fields.TryGetValue(wk, out var ef) && ef.Count > 0)
        {
            flds = ef;
            var feat = part.Feature(wk);
            name = feat != null ? feat.Name + " · " + feat.Size
                : wk == "eA" ? "End A" : wk == "eB" ? "End B" : wk;
        }
        else
        {
            flds = e.Fields.TryGetValue("part", out var pa) ? pa : new();
            name = (part.Mark.Length > 0 ? part.Mark : "Part") + " · " + part.Profile;
        }
        // With nothing picked the key is "", so Delete is enabled only if Del lists "".
        delBtn.Enabled = e.Del.Contains(wk);
        editBox.SuspendLayout();
        // The old field controls are disposed, not only removed, before the rows are reset.
        foreach (var old in editBox.Controls.Cast<WF.Control>().ToList()) old.Dispose();
        editBox.Controls.Clear(); editBox.RowStyles.Clear(); editBox.RowCount = 0;
        // The heading wraps at the box's width minus 20, or at 300 while the box is still 40 or
        // narrower.
        Row(new WF.Label { Text = name, AutoSize = true, Font = headFont ??= new(Font, System.Drawing.FontStyle.Bold), MaximumSize = new((editBox.Width > 40 ? editBox.Width - 20 : 300), 0), Margin = new(0, 2, 0, 6) }, null);
        if (e.Note.Length > 0) Row(new WF.Label { Text = e.Note, AutoSize = true, ForeColor = System.Drawing.SystemColors.GrayText, MaximumSize = new(300, 0) }, null);
        foreach (var f in flds)
        {
            var lab = new WF.Label { Text = f.Label, AutoSize = true, Anchor = WF.AnchorStyles.Left, MaximumSize = new(180, 0) };
            if (f.Type == "sel")
            {
                var cb = new WF.ComboBox { DropDownStyle = WF.ComboBoxStyle.DropDownList, Dock = WF.DockStyle.Fill };
                foreach (var o in f.Opts) cb.Items.Add(o.Item2);
                // If the current value is not among the options, the index is -1 and nothing is
                // shown. A change is sent only when it differs from the current value.
                cb.SelectedIndex = f.Opts.FindIndex(o => o.Item1 == f.Str);
                cb.SelectionChangeCommitted += (_, _) => { int i = cb.SelectedIndex; if (i >= 0 && f.Opts[i].Item1 != f.Str) Send(new JsonObject { ["op"] = "set", ["f"] = f.F, ["k"] = f.K, ["v"] = f.Opts[i].Item1 }); };
                Row(lab, cb);
            }
            else if (f.Type == "bool")
            {
                // A yes/no field is a checkbox carrying its own label across both columns; every
                // change is sent.
                var ck = new WF.CheckBox { Text = f.Label, Checked = f.On, AutoSize = true };
                ck.CheckedChanged += (_, _) => Send(new JsonObject { ["op"] = "set", ["f"] = f.F, ["k"] = f.K, ["v"] = ck.Checked });
                Row(ck, null);
            }
            else
            {
                // A number field. Commas are removed as thousands separators and the rest is read
                // in invariant culture, so "1,250.5" sends 1250.5. Text that is unchanged or not a
                // number sends nothing.
                var tb = new WF.TextBox { Text = f.Str, Dock = WF.DockStyle.Fill, TextAlign = WF.HorizontalAlignment.Right, Enabled = !f.Dis };
                void Commit()
                {
                    string s = tb.Text.Replace(",", "").Trim();
                    if (s != f.Str && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                        Send(new JsonObject { ["op"] = "set", ["f"] = f.F, ["k"] = f.K, ["v"] = v });
                }
                // Enter commits and suppresses the key press; leaving the box commits too.
                tb.KeyDown += (_, e) => { if (e.KeyCode == WF.Keys.Enter) { e.SuppressKeyPress = true; Commit(); } };
                tb.Leave += (_, _) => Commit();
                Row(lab, tb);
            }
        }
        editBox.ResumeLayout();
        checksList.BeginUpdate(); checksList.Items.Clear();
        foreach (var c in part.Checks) checksList.Items.Add(c.Text);
        // The checks list shows only when the part has checks, even while editing.
        checksList.EndUpdate(); checksList.Visible = part.Checks.Count > 0;
    }

    void SetTab(bool f)
    {
        // The unrolled tab can be shown only when the part has unrolled data.
        flatOn = f && part.Flat != null;
        flat.Visible = flatOn; View.Visible = !flatOn;
        tab3d.Checked = !flatOn; tabFlat.Checked = flatOn;
        // The view buttons are found by their text on the toolbar that holds tab3d; with no owner,
        // none are changed.
        foreach (var n in new[] { "Top", "Front", "Right", "Home" })
            foreach (WF.ToolStripItem a in (tab3d.Owner?.Items.Cast<WF.ToolStripItem>() ?? Enumerable.Empty<WF.ToolStripItem>()))
                if (a.Text == n) a.Enabled = !flatOn;
        edgesBtn.Enabled = !flatOn;
        (flatOn ? (WF.Control)flat : View).Invalidate();
    }

    /// <summary>Picks a feature, one of the edit's own fields, or nothing; with tell, the
    /// page hears of it.</summary>
    void Select(string? id, bool tell)
    {
        var f = part.Feature(id);
        // pick is always a feature id or null, never an edit field key.
        pick = f?.Id;
        // What's picked, including one of the edit's own fields the page picks (End A / End B).
        selX = f?.Id ?? (id is string k && k != "part" && part.Edit?.Fields.ContainsKey(k) == true ? k : null);
        View.SelOrder = f?.Markers.ToList() ?? new();
        View.Invalidate();
        flat.Sel = pick; flat.Invalidate();
        // -1 clears the list when the pick isn't a feature; syncing stops that from firing another
        // pick.
        syncing = true; list.SelectedIndex = f == null ? -1 : part.Features.IndexOf(f);
        syncing = false;
        picked!.Text = f != null ? f.Full : (selX == "eA" ? "End A" : selX == "eB" ? "End B" : "Nothing picked");
        RefreshEdit();
        // Picks from the page or from a load pass tell = false, so they are not sent back to it.
        if (!tell) return;
        try
        {
            // The pick goes to DT_NATTUBE, while edits through Send go to DT_NATTUBE2. Only the
            // feature id is sent, so an end cut is sent as null.
            WebView?.ExecuteScriptAsync("window.DT_NATTUBE&&window.DT_NATTUBE.fromNative(" + new JsonObject { ["pick"] = pick }.ToJsonString() + ")");
        }
        catch { }
    }

    void Pick(string? id, bool tell) => Select(id, tell);

    /// <summary>
    /// An empty id from the page means nothing is picked.
    /// </summary>
    public void SelectFromPage(string? id) => Select(string.IsNullOrEmpty(id) ? null : id, false);

    void Picked3d(List<string> ids)
    {
        // Only the first hit marker counts; a marker that belongs to no feature clears the pick.
        var f = ids.Count > 0 ? part.OfMarker(ids[0]) : null;
        Select(f?.Id, true);
    }

    void HoverFrom3d()
    {
        // Runs after every frame as well as on mouse moves.
        if (flatOn) return;                                   // the unrolled tab answers its own hover
        ShowHover(part.OfMarker(View.Hover));
    }

    void ShowHover(NTFeature? f)
    {
        // A measuring or reading text stays in place of the default hint while nothing is hovered.
        if (f == null && readout.Length > 0) { hoverLbl.Text = readout; return; }
        hoverLbl.Text = f != null ? f.Full : "Hover a hole or an end cut for its size · click to pick";
        hoverLbl.ForeColor = f != null ? System.Drawing.SystemColors.ControlText : System.Drawing.SystemColors.GrayText;
    }

    /// <summary>The frame time and the memory are the whole program's — memory can't be
    /// split per window, so this one's share is the difference from before it opened.</summary>
    void StatusLine()
    {
        // With 900 MB now, 760 before and one feature, the line reads "… 1 feature · … · this
        // window +140 MB (whole program 900 MB)".
        int mb = memMB(); int win = Math.Max(0, mb - MemBefore); int n = part.Features.Count;
        status!.Text = $"{part.Profile} · {part.Len:N0} mm · {n} feature{(n == 1 ? "" : "s")} · Frame {lastMs:0.0} ms · this window +{win:N0} MB (whole program {mb:N0} MB)";
    }

    void Frame(double ms)
    {
        // worstMs keeps the slowest frame seen by either tab.
        frames++; lastMs = ms; worstMs = Math.Max(worstMs, ms);
        // Open is the time from t0 to the first frame drawn.
        if (openMs == 0) openMs = Math.Max(1, (int)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency));
        StatusLine();
        // Keeps the hover label in step with the view as the scene moves under a still cursor.
        HoverFrom3d();
    }

    /// <summary>The window's keys, while its embedding is the active one and the list
    /// hasn't the focus. Escape leaves the measuring, then the tool, then the pick.</summary>
    protected override bool ProcessCmdKey(ref WF.Message msg, WF.Keys keyData)
    {
        // Keys go to the base handler when another embedding is active or the list or a text box
        // has focus, so those keep their own keys.
        if (!MainForm.EmbedActive(this) || list.Focused || ActiveControl is WF.TextBox) return base.ProcessCmdKey(ref msg, keyData);
        switch (keyData)
        {
            case WF.Keys.F: Act("fit"); return true;
            case WF.Keys.E: edgesBtn.Checked = !edgesBtn.Checked; return true;
            case WF.Keys.H: Act("iso"); return true;
            case WF.Keys.U: SetTab(!flatOn); return true;
            case WF.Keys.Escape:
                if (measBtn.Checked) { measBtn.Checked = false; return true; }
                // Resetting the box fires its handler, which sets the tool back to "select".
                if (tool != "select") { toolBox.SelectedIndex = 0; return true; }
                Select(null, true); return true;
            case WF.Keys.I: if (part.Edit != null) measBtn.Checked = !measBtn.Checked; return true;
            case WF.Keys.Control | WF.Keys.Z: Act("undo"); return true;
            // Both Ctrl+Y and Ctrl+Shift+Z redo.
            case WF.Keys.Control | WF.Keys.Y: case WF.Keys.Control | WF.Keys.Shift | WF.Keys.Z: Act("redo"); return true;
            case WF.Keys.Control | WF.Keys.Delete: Act("delete"); return true;
            case WF.Keys.Enter: Act("done"); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    public void Act(string a)
    {
        switch (a)
        {
            // Fit frames the tab that's showing; the other views are the 3D tab's.
            case "fit": if (flatOn) flat.Fit(); else View.Fit(); break;
            // Done runs Finish and then queues the close.
            case "done": CloseFromPage(); break;
            // The sizes are the page's to change and keep — this window sends the change
            // back and the page rebuilds the part with it.
            case "undo": if (part.Edit != null && undoN > 0) Send(new JsonObject { ["op"] = "undo" }); break;
            case "redo": if (part.Edit != null && redoN > 0) Send(new JsonObject { ["op"] = "redo" }); break;
            // Delete needs a pick whose key the edit lists in Del.
            case "delete": if (part.Edit != null && selX != null && part.Edit.Del.Contains(selX)) Send(new JsonObject { ["op"] = "del", ["f"] = selX }); break;
            // Any other name is a camera view and applies only on the 3D tab.
            default: if (!flatOn) View.View(a); break;
        }
    }

    /// <summary>Hand the window's findings back to the page, stop the renderer, and close.</summary>
    public void CloseFromPage()
    {
        // Finish runs before the close, so the page gets the results at once. The close's own
        // FormClosing call then returns early.
        Finish();
        // Queued so the close happens after the current handler; errors from it are dropped.
        BeginInvoke(() => { try { Close(); } catch { } });
    }

    void Finish()
    {
        if (finished) return;
        finished = true;
        // The figures come from this window's frames and its 3D view.
        var stats = new JsonObject
        {
            ["openMs"] = openMs, ["frames"] = frames,
            ["lastFrameMs"] = lastMs, ["worstFrameMs"] = worstMs,
            ["memMB"] = memMB(), ["memBeforeMB"] = MemBefore,
            ["gpuMB"] = View.GpuMB, ["triangles"] = View.Scene.Tris,
            ["features"] = part.Features.Count,
            ["engine"] = "Direct3D 11",
            ["msaa"] = View.Gpu?.Samples ?? 0,
            ["driver"] = View.Gpu?.Driver ?? "",
        };
        var done = new JsonObject
        {
            ["pick"] = pick, ["cam"] = View.CamJson(), ["stats"] = stats,
        };
        // Errors from the page's handler are dropped, and clearing OnDone makes sure it is called
        // at most once.
        try { OnDone?.Invoke(done); } catch { }
        OnDone = null;
    }
}
