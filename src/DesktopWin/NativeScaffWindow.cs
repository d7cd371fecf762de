/*
 * Builds a window that shows one scaffold, parsed from JSON, both in a 3D view (N3View) and in a
 * per-side sheet view (SCSheetView), and keeps one selection, tab and edit panel in step between
 * them. The constructor parses the scaffold and tries the 3D view, falling back to the plan if
 * that fails; it then lays out the toolbar, the two footers and the edit panel. LoadScaff and
 * LoadParts later swap in new data but keep the camera. Picks and edit ops go out to the hosting
 * WebView2 page as script calls, and Did passes the page's replies to the edit panel. Finish runs
 * once, on Done or on closing, and hands OnDone the tab, sheet, selection, camera and stats.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace DesktopWin;

// The scaffold window: a native view of a scaffold, in 3D and as the plan with each
// side's elevation. Throws if neither can be shown.
internal sealed class NativeScaffWindow : Form
{
    /// <summary>
    /// Always built, even with no sheets, because SetTab, StatusPaint and Finish use it
    /// unconditionally.
    /// </summary>
    public readonly SCSheetView Sheets;
    /// <summary>
    /// Null when building the 3D scene or view threw; each use checks for null or runs only while
    /// tab is "3d", which SetTab allows only when the view exists.
    /// </summary>
    public N3View View3 { get; private set; }

    private SCScaff scaff;
    /// <summary>
    /// Filled only from the 3D scene, so it stays empty when there is no 3D view, and InfoLine then
    /// shows raw ids.
    /// </summary>
    private Dictionary<string, string> names = new();
    /// <summary>
    /// Picked ids in pick order; the first one drives the info line and the edit panel.
    /// </summary>
    private List<string> sel = new();
    private string tab = "3d";
    /// <summary>
    /// Last hover id reported by the 3D view, so Hovered runs only when it changes, not on every
    /// frame.
    /// </summary>
    private string lastHover3;
    private readonly ToolStripButton b3d, bPlan;
    private readonly ToolStripButton edgesBtn = new ToolStripButton("Edges") { ToolTipText = "Show or hide the edges (E)", CheckOnClick = true, Checked = true };
    private readonly SCEditPanel editPanel = new SCEditPanel { Dock = DockStyle.Right, Visible = false };
    private readonly ToolStripButton editBtn = new ToolStripButton("Edit") { ToolTipText = "Change the scaffold here: bays, lifts, decks, boards, ties, braces", CheckOnClick = true, Checked = true };
    /// <summary>
    /// Filled from meta.parts at start and rebuilt on a full load; a delta load passes it to
    /// SCDelta.Apply instead.
    /// </summary>
    private readonly Dictionary<string, int[]> at = new();   // part id -> {item, part}
    /// <summary>
    /// Stamped onto each outgoing edit op; it is pre-incremented, so the first op carries 1.
    /// </summary>
    private int seq;
    private readonly ToolStripComboBox sheetBox;
    /// <summary>
    /// Toolbar items that only make sense on one tab; SetTab shows one set and hides the other.
    /// </summary>
    private readonly List<ToolStripItem> views3 = new(), views2 = new();
    private readonly ToolStripStatusLabel status, info;
    /// <summary>
    /// Set by the first Finish, so OnDone is reported once even though both Done and FormClosing
    /// call Finish.
    /// </summary>
    private bool finished;

    /// <summary>
    /// Set by the caller; shown in the status line and reported as memBeforeMB.
    /// </summary>
    public int MemBefore;
    public CoreWebView2 WebView;
    public Action<JsonObject> OnDone;
    /// <summary>
    /// openMs is 0 until measured; Frame or Shown sets it, and Math.Max keeps a measured value at
    /// least 1.
    /// </summary>
    private int openMs, frames;
    private double lastMs, worstMs;
    private readonly long t0;
    private readonly Func<int> memMB;
    private string gpuNote = "";

    public NativeScaffWindow(JsonNode o, long t0, Func<int> memMB)
    {
        this.t0 = t0; this.memMB = memMB;
        scaff = new SCScaff(o);
        Text = scaff.Name + " · DrivenScaff (native view)";
        KeyPreview = true; AutoScaleMode = AutoScaleMode.Dpi; Font = SystemFonts.MessageBoxFont;
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // k scales the design sizes by DPI: at 144 DPI k is 1.5, so the window asks for 2100 by
        // 1350, capped at 85% of the working area of the screen under the cursor.
        double k = this.ScreenDpi() / 96.0;
        Size = new Size((int)Math.Min(1400 * k, wa.Width * 0.85), (int)Math.Min(900 * k, wa.Height * 0.85));
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size((int)(560 * k), (int)(380 * k));
        // A missing or unreadable icon is ignored and the default icon stays.
        try { var ip = Path.Combine(AppContext.BaseDirectory, "app.ico"); if (File.Exists(ip)) Icon = new Icon(ip); } catch { }

        Sheets = new SCSheetView(scaff) { Dock = DockStyle.Fill };
        Sheets.OnFrame = Frame;
        Sheets.OnHover = Hovered;
        Sheets.OnPick = Pick2D;
        // Any failure building the 3D scene or view leaves View3 null, keeps the message for the
        // status line and starts on the plan.
        try
        {
            View3 = new N3View(new N3Scene(o)) { Dock = DockStyle.Fill };
            // Each 3D frame updates the timings and refreshes the info line only when the hover id
            // changed.
            View3.OnFrame = (ms, _) => { Frame(ms); var hh = View3?.Hover; if (hh != lastHover3) { lastHover3 = hh; Hovered(hh); } };
            View3.OnPick = ids => Picked(ids.ToList());
            ApplyView(o["view"]);
        }
        catch (Exception ex) { View3 = null; gpuNote = ex.Message; tab = "plan"; }   // the plan view takes over

        // With no 3D view and no sheets, construction fails.
        if (View3 == null && scaff.Sheets.Count == 0) throw new N3Error("nothing to show");

        Names();
        var toolbar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 4, 8, 4), RenderMode = ToolStripRenderMode.Professional, CanOverflow = true };
        static ToolStripButton B(string t, string tip, Action a) { var b = new ToolStripButton(t) { ToolTipText = tip }; b.Click += (_, _) => a(); return b; }
        b3d = B("3D", "The scaffold in 3D (1)", () => SetTab("3d")); bPlan = B("Plan", "The plan and each side's elevation (2)", () => SetTab("plan"));
        b3d.Enabled = View3 != null; bPlan.Enabled = scaff.Sheets.Count > 0;
        toolbar.Items.AddRange(new ToolStripItem[] { b3d, bPlan, new ToolStripSeparator(),
            B("Fit", "Fit the scaffold (F)", () => Act("fit")) });
        edgesBtn.CheckedChanged += (_, _) => { if (View3 != null) { View3.Edges = edgesBtn.Checked; View3.Invalidate(); } };
        views3.AddRange(new ToolStripItem[] { new ToolStripSeparator(),
            B("Iso", "H", () => Act("iso")), B("Top", "", () => Act("top")),
            B("Front", "", () => Act("front")), B("Right", "", () => Act("right")), edgesBtn });
        toolbar.Items.AddRange(views3.ToArray());

        sheetBox = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        sheetBox.AutoSize = false; sheetBox.Width = (int)(220 * k);
        // The index matches scaff.Sheets because FillSheets adds the names in that order.
        sheetBox.SelectedIndexChanged += (_, _) => { if (sheetBox.SelectedIndex >= 0) Sheets.Sheet = sheetBox.SelectedIndex; };
        views2.AddRange(new ToolStripItem[] { new ToolStripSeparator(), sheetBox });
        toolbar.Items.AddRange(views2.ToArray());
        FillSheets();

        var done = new ToolStripButton("Done") { Alignment = ToolStripItemAlignment.Right, Font = new Font(Font, FontStyle.Bold), ToolTipText = "Back to DrivenScaff (Enter)" };
        done.Click += (_, _) => Act("done");
        toolbar.Items.Add(done);

        var infoStrip = new StatusStrip { SizingGrip = false };
        infoStrip.Items.Add(info = new ToolStripStatusLabel("") { Spring = true, TextAlign = ContentAlignment.MiddleLeft });
        var statusStrip = new StatusStrip { SizingGrip = true };
        statusStrip.Items.Add(status = new ToolStripStatusLabel("Opening…") { Spring = true, TextAlign = ContentAlignment.MiddleLeft });

        // Both views share one fill panel; SetTab makes only one visible.
        var holder = new Panel { Dock = DockStyle.Fill };
        holder.Controls.Add(Sheets);
        if (View3 != null) holder.Controls.Add(View3);

        editPanel.Width = (int)(300 * k);
        editPanel.Send = SendOp;
        editBtn.CheckedChanged += (_, _) => editPanel.Visible = editBtn.Checked && scaff.Edit != null;
        toolbar.Items.Insert(toolbar.Items.IndexOf(done), editBtn);
        Controls.Add(holder);
        Controls.Add(editPanel);
        // The holder, added first, is docked last and fills what the toolbar, edit panel and
        // footers leave; statusStrip, added last, sits at the very bottom, below infoStrip.
        Controls.Add(toolbar);
        Controls.Add(infoStrip);
        Controls.Add(statusStrip);
        toolbar.Dock = DockStyle.Top; statusStrip.Dock = DockStyle.Bottom; infoStrip.Dock = DockStyle.Bottom;

        // Part id -> item and part, for the edit panel.
        SCDelta.Read(o["meta"]?["parts"] as JsonArray, at);
        EditInfo();
        FormClosing += (_, _) => Finish();
        Shown += (_, _) =>
        {
            // Ticks since t0 in milliseconds: 25,000,000 ticks at a frequency of 10,000,000 give
            // 2500 ms.
            openMs = Math.Max(1, (int)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency));
            // Reapplied once the window exists, so the visible view can take focus.
            SetTab(tab);
        };
        if (View3 != null)
        {
            try
            {
                // Handles are made in order: the form, then the 3D control, whose Handle is read
                // to force its creation, before the GPU is started on it. A failure goes to
                // gpuNote, and the iso view is still set.
                View3.Want();
                CreateControl();
                View3.CreateControl(); var _h = View3.Handle;   // native HWND first, then own it
                if (View3.Gpu == null) View3.StartGpu();
            }
            catch (Exception ex) { gpuNote = ex.Message; }
            View3.View("iso");
        }
        InfoLine(null);
        StatusPaint();
        SetTab(tab);
    }

    private void Names()
    {
        // Rebuilt from the current scene; TryAdd keeps the first name when ids repeat.
        names = new Dictionary<string, string>();
        if (View3 != null) foreach (var p in View3.Scene.Parts) names.TryAdd(p.Id, p.Name);
    }

    private void FillSheets()
    {
        // Keeps the chosen index across refills, clamped to the new count: index 4 with three
        // sheets becomes 2, and no selection becomes 0.
        int keep = Math.Max(0, sheetBox.SelectedIndex);
        sheetBox.Items.Clear();
        foreach (var s in scaff.Sheets) sheetBox.Items.Add(s.Name);
        if (sheetBox.Items.Count > 0) sheetBox.SelectedIndex = Math.Min(keep, sheetBox.Items.Count - 1);
    }

    private void ApplyView(JsonNode v)
    {
        // Only a JSON object applies; absent or invalid keys leave the current settings alone.
        if (View3 == null || v is not JsonObject) return;
        if (N3J.Num(v["zoomSpeed"]) is double zs && zs > 0) View3.ZoomSpeed = zs;
        if (N3J.Bool(v["edges"]) is bool ed) { View3.Edges = ed; edgesBtn.Checked = ed; }
        if (v["bg"] is JsonObject bg && bg["stops"] is JsonArray stops && stops.Count > 0)
        {
            // Takes up to four stops. Non-numbers are dropped first, and a stop keeps its first
            // four numbers only if at least four remain; any other stop becomes {1,1,1,0}.
            var cols = stops.Take(4).Select(a => a is not JsonArray ? new float[] { 1, 1, 1, 0 }
                : (a.AsArray().Select(N3J.Num).Where(x => x is not null).Select(x => (float)x.Value).ToArray() is var c && c?.Length >= 4 ? c.Take(4).ToArray() : new float[] { 1, 1, 1, 0 })).ToList();
            var u = new float[24];
            // Fills four RGBA slots; with fewer stops the last one repeats, so stops A and B give
            // A, B, B, B.
            for (int i = 0; i < 4; i++) Array.Copy(cols[Math.Min(i, cols.Count - 1)], 0, u, i * 4, 4);
            u[16] = 0.5f; u[17] = 0.2f; u[18] = 1.2f; u[19] = 0.9f; u[20] = cols.Count;  // radius/feather/rise-start/span/stopCount
            u[21] = 1f; u[22] = 1f;   // multiply, like the page's view
            View3.Bg = new N3BG { V = u };
        }
    }

    private void SetTab(string t)
    {
        // Falls back to whichever view exists; the constructor makes sure at least one does.
        if (t == "3d" && View3 == null) t = "plan";
        if (t == "plan" && scaff.Sheets.Count == 0 && View3 != null) t = "3d";
        tab = t;
        Sheets.Visible = t == "plan";
        if (View3 != null) View3.Visible = t == "3d";
        b3d.Checked = t == "3d"; bPlan.Checked = t == "plan";
        foreach (var it in views3) it.Visible = t == "3d";
        foreach (var it in views2) it.Visible = t == "plan";
        if (t == "plan") { Sheets.Focus(); Sheets.Invalidate(); }
        else { View3.Focus(); View3.Invalidate(); }
    }

    /// <summary>Replace the shown scaffold. The 3D camera is kept.</summary>
    public void LoadScaff(JsonNode o) => LoadAll(o, false);

    /// <summary>Apply an edit delta to the 3D scene in place. The 3D camera is kept.</summary>
    public void LoadParts(JsonNode o) => LoadAll(o, true);

    /// <summary>
    /// Swaps the scaffold first, then the 3D scene; if the scene throws, the old scaffold is put
    /// back in both places and the error is rethrown, so the two views keep showing the same
    /// scaffold.
    /// </summary>
    private void LoadAll(JsonNode o, bool delta)
    {
        var fresh = new SCScaff(o);
        var old = scaff;
        scaff = fresh;
        Sheets.Scaff = fresh;
        if (View3 != null)
        {
            var keepCam = View3.Cam;
            try { View3.SetScene(delta ? SCDelta.Apply(View3.Scene, o, at) : new N3Scene(o)); }
            catch { scaff = old; Sheets.Scaff = old; throw; }
            // A full load rebuilds the part map from the new meta; a delta load keeps the map it
            // passed to SCDelta.Apply.
            if (!delta) { at.Clear(); SCDelta.Read(o["meta"]?["parts"] as JsonArray, at); }
            View3.Cam = keepCam;                // the user's framing is kept
            View3.Hover = null;
            ApplyView(o["view"]);
        }
        else if (!delta) { at.Clear(); SCDelta.Read(o["meta"]?["parts"] as JsonArray, at); }
        Names();
        EditInfo();
        // With a 3D view, drops picked ids that the new scene no longer names.
        if (View3 != null) sel = sel.Where(names.ContainsKey).ToList();
        if (View3 != null) { View3.SelOrder = sel.ToList(); View3.Invalidate(); }
        Sheets.Sel = new HashSet<string>(sel);
        FillSheets();
        bPlan.Enabled = fresh.Sheets.Count > 0;
        Text = fresh.Name + " · DrivenScaff (native view)";
        InfoLine(null); StatusPaint();
    }

    private void Hovered(string id) => InfoLine(id);

    private void InfoLine(string id)
    {
        // The hover name wins; otherwise, with picks a, b and c, the line reads "Picked: " plus
        // a's name and " and 2 more".
        if (id != null && names.TryGetValue(id, out var nm)) info.Text = nm;
        else if (sel.Count > 0) info.Text = "Picked: " + (names.TryGetValue(sel[0], out var p) ? p : sel[0]) + (sel.Count > 1 ? $" and {sel.Count - 1} more" : "");
        else info.Text = "Point at a part: its type and size · click to pick it";
    }

    // A part was picked in a per-side view; with add it is toggled in the selection.
    private void Pick2D(string id, bool add)
    {
        // Works on a copy; with add, a null id leaves the selection as it is, and without add, a
        // null id clears it.
        var cur = sel.ToList();
        if (add)
        {
            if (id == null) return;
            var i = cur.IndexOf(id); if (i >= 0) cur.RemoveAt(i); else cur.Add(id);
        }
        else cur = id != null ? new() { id } : new();
        // The 3D selection is set here because Picked updates only the sheets, the info line and
        // the page.
        if (View3 != null) { View3.SelOrder = cur.ToList(); View3.Invalidate(); }
        Picked(cur);
    }

    // ---- editing: the panel works only where the scaffold says so ---------------
    private void EditInfo()
    {
        // The panel shows only when both the Edit button is checked and the scaffold carries edit
        // data; without edit data the button is hidden too.
        editPanel.Visible = editBtn.Checked && scaff.Edit != null;
        editBtn.Visible = scaff.Edit != null;
        if (scaff.Edit != null) editPanel.Load(scaff.Edit);
    }

    /// <summary>Send an edit op, numbered, to the page.</summary>
    private void SendOp(JsonObject o)
    {
        // Errors from the script call are swallowed, and nothing is sent while WebView is null.
        o["seq"] = ++seq;
        try { WebView?.ExecuteScriptAsync("window.DT_NATSCAFF2&&window.DT_NATSCAFF2.fromNative(" + o.ToJsonString() + ")"); } catch { }
    }

    public void Did(JsonNode o)
    {
        // The page's reply to an op goes to the edit panel, then the status line is refreshed.
        editPanel.Did(o);
        StatusPaint();
    }

    private void Picked(List<string> ids)
    {
        // Only the first id is looked up in the part map, and the edit panel is told only when
        // that id has an entry.
        sel = ids.ToList();
        Sheets.Sel = new HashSet<string>(sel);
        InfoLine(null);
        if (sel.Count > 0 && at.TryGetValue(sel[0], out var part)) editPanel.Pick(part[0], part[1]);
        try
        {
            var msg = new JsonObject { ["sel"] = new JsonArray(sel.Select(i => (JsonNode)i).ToArray()) }.ToJsonString();
            WebView?.ExecuteScriptAsync("window.DT_NATSCAFF&&window.DT_NATSCAFF.fromNative(" + msg + ")");
        }
        catch { }
    }

    // ---- bridge ------------------------------------------------------------------
    private void Frame(double ms)
    {
        // Frame is fed by both views, so the counts cover the sheets and the 3D view alike.
        frames++; lastMs = ms; worstMs = Math.Max(worstMs, ms);
        if (openMs == 0) openMs = Math.Max(1, (int)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency));
        StatusPaint();
    }

    /// <summary>
    /// The draw-call count appears only when the GPU started and the scene is batched; any 3D error
    /// message is appended.
    /// </summary>
    private void StatusPaint() =>
        status.Text = scaff.Status(lastMs, memMB(), MemBefore) + (View3?.Gpu != null && View3.Scene.Batch ? $" · {View3.Gpu.Draws} draw calls" : "") + (gpuNote.Length > 0 ? " · 3D: " + gpuNote : "");

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While MainForm.EmbedActive returns false, every key gets the default handling.
        if (!MainForm.EmbedActive(this)) return base.ProcessCmdKey(ref msg, keyData);
        if (sheetBox.Focused) return base.ProcessCmdKey(ref msg, keyData);
        // The 0xFFFF mask takes the key code without modifiers; inside the edit panel, plain keys
        // go to its fields, while Escape and Control chords still reach the shortcuts below.
        if (editPanel.ContainsFocus && ((int)keyData & 0xFFFF) != (int)Keys.Escape && (int)(keyData & Keys.Control) == 0)
            return base.ProcessCmdKey(ref msg, keyData);  // let a field of the panel have its own keys
        if (scaff.Edit != null)
        {
            // Undo and redo are sent to the page only while the scaffold is editable.
            if (keyData == (Keys.Control | Keys.Z)) { SendOp(new JsonObject { ["op"] = "undo" }); return true; }
            if (keyData == (Keys.Control | Keys.Y) || keyData == (Keys.Control | Keys.Shift | Keys.Z)) { SendOp(new JsonObject { ["op"] = "redo" }); return true; }
        }
        // keyData is compared whole, so these shortcuts match only with no modifier held.
        switch (keyData)
        {
            case Keys.F: Act("fit"); return true;
            case Keys.H: Act("iso"); return true;
            case Keys.E: edgesBtn.Checked = !edgesBtn.Checked; return true;
            case Keys.D1: SetTab("3d"); return true;
            case Keys.D2: SetTab("plan"); return true;
            // Escape clears the selection through the same path as a click on empty space.
            case Keys.Escape: Pick2D(null, false); return true;
            case Keys.Enter: Act("done"); return true;
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    public void Act(string a)
    {
        switch (a)
        {
            case "fit": if (tab == "plan") Sheets.Fit(); else View3?.Fit(); return;
            case "done": CloseFromPage(); return;
            // Other names are camera presets for the 3D view; without it they do nothing.
            default: View3?.View(a); return;
        }
    }

    public void CloseFromPage()
    {
        // Finish runs now, so OnDone gets the result before the window closes; Close is posted to
        // run after the current call returns.
        Finish();
        BeginInvoke(new Action(() => { try { Close(); } catch { } }));     // close from here, not the sender
    }

    private void Finish()
    {
        if (finished) return;
        finished = true;
        var stats = new JsonObject
        {
            ["openMs"] = openMs, ["frames"] = frames, ["lastFrameMs"] = lastMs, ["worstFrameMs"] = worstMs,
            ["memMB"] = memMB(), ["memBeforeMB"] = MemBefore, ["gpuMB"] = View3?.GpuMB ?? 0,
            ["components"] = scaff.Comps, ["triangles"] = View3?.Scene.Tris ?? 0,
            ["engine"] = View3 == null ? "GDI+" : "GDI+ and Direct3D 11"
        };
        // An index outside the sheet list, as when there are no sheets, reports an empty name.
        string sh = Sheets.Sheet >= 0 && Sheets.Sheet < scaff.Sheets.Count ? scaff.Sheets[Sheets.Sheet].Name : "";
        var r = new JsonObject { ["tab"] = tab, ["sheet"] = sh };
        r["sel"] = new JsonArray(sel.Select(i => (JsonNode)i).ToArray());
        // Without a 3D view the camera is reported as an empty object.
        r["cam"] = View3?.CamJson() ?? new JsonObject();
        r["stats"] = stats;
        // Errors from OnDone are ignored, and the callback is dropped so it cannot run again.
        try { OnDone?.Invoke(r); } catch { }
        OnDone = null;
    }
}
