/*
 * Hosts one sheet-metal part in a window with three views, only one of them visible at a time: the
 * flat blank, the 3D folded part and the brake section. All three share a single step index. The
 * constructor builds the views and strips, and it falls back to the flat tab when the 3D view
 * cannot be built. Every step change goes through ShowState, which pushes the index into each view
 * and the toolbar. StatusPaint rebuilds the status line from the measure text, frame timing and
 * memory. Edits leave as script calls to the embedded page, and Did applies the page's reply to
 * undo and redo. Finish runs once, on either close path, and hands the result to OnDone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin;

// ---------------------------------------------------------------------------
// The fold window: one part, shown in one of three tabs.
//
//   FLAT   — the blank, fixed, with bend lines and numbers (NFFlatView)
//   FOLDED — the part in 3D (N3View), one plain view at a time
//   BRAKE  — the press in SECTION (NFBrakeView)
//
// Keys work even over the 3D control, which takes focus on a click and would
// otherwise eat them.

sealed class NativeFoldWindow : Form {
    public readonly NFFlatView Flat;
    public readonly NFBrakeView Brake;
    public N3View? View3 { get; private set; }

    NFPart part;
    /// <summary>
    /// The current step, from 0 up to and including part.Steps.Count, where Steps.Count means every
    /// bend is done; SetStep and Act keep it in that range.
    /// </summary>
    int state;
    string tab = "folded";
    /// <summary>
    /// Holds the message of any exception from building or starting the 3D view; StatusPaint appends
    /// it to the status line while it is non-empty.
    /// </summary>
    string gpuNote = "";
    /// <summary>
    /// A Stopwatch timestamp taken by the caller; openMs measures the time from it to the first
    /// show or frame.
    /// </summary>
    readonly long t0;
    readonly Func<int> memMB;

    readonly ToolStripButton flatBtn, foldBtn, backBtn, nextBtn, brakeBtn, undoBtn, redoBtn, measBtn;
    readonly ToolStripLabel stepLbl;
    readonly NFEditPanel editPanel;
    /// <summary>
    /// Incremented before each send, so the first op carries seq 1.
    /// </summary>
    int opSeq;
    string measText = "";
    string didText = "";
    readonly ToolStripStatusLabel status, head;
    /// <summary>
    /// The separator and the four camera buttons, shown only while the folded tab is active.
    /// </summary>
    readonly List<ToolStripItem> views3 = new();
    /// <summary>
    /// Guards Finish, which can be reached twice: once from CloseFromPage and again from
    /// FormClosing.
    /// </summary>
    bool finished;
    /// <summary>
    /// Zero means not yet measured; both places that set it clamp it to at least 1 so the zero
    /// marker stays free.
    /// </summary>
    int openMs;

    /// <summary>
    /// Fed by the OnFrame callbacks of all three views and reported by Finish.
    /// </summary>
    int frames;
    double lastMs, worstMs;
    public int MemBefore;
    public Microsoft.Web.WebView2.Core.CoreWebView2? WebView;
    public Action<JsonObject>? OnDone;
    /// <summary>The window ran and reported its result.</summary>
    public bool WasOk => finished;

    public NativeFoldWindow(JsonNode o, long t0, Func<int> memMB) {
        this.t0 = t0; this.memMB = memMB;
        part = new NFPart(o);
        Text = part.Mark + " · DrivenFold (native view)";

        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        // At 144 DPI dpr is 1.5, so the wanted size is 2100×1350; on a 1920×1040 working area the
        // 85% cap gives 1632×884.
        double dpr = this.ScreenDpi() / 96.0;
        Size = new Size((int)Math.Min(1400 * dpr, work.Width * 0.85), (int)Math.Min(900 * dpr, work.Height * 0.85));
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size((int)(560 * dpr), (int)(380 * dpr));
        // A missing or unreadable icon is ignored and the window keeps the default one.
        try {
            string ico = Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (File.Exists(ico)) Icon = new Icon(ico);
        } catch { }

        Flat = new NFFlatView(part) { Dock = DockStyle.Fill };
        Flat.OnFrame = Frame;
        Flat.OnMeasure = t => { measText = t; StatusPaint(); };
        Brake = new NFBrakeView(part) { Dock = DockStyle.Fill, Visible = false };
        Brake.OnFrame = Frame;
        editPanel = new NFEditPanel { Dock = DockStyle.Right, Width = (int)(320 * dpr),
            Send = SendOp };
        editPanel.Visible = part.Edit != null;
        if (part.Edit != null) editPanel.Show(part);

        // If the 3D scene or view throws, View3 stays null, the error goes to the status line and
        // the window opens on the flat tab; foldBtn is disabled below because of it.
        try {
            View3 = new N3View(new N3Scene(o)) { Dock = DockStyle.Fill };
            View3.OnFrame = (ms, _) => Frame(ms);
            // A pick clears the selection order and repaints.
            View3.OnPick = _ => { View3.SelOrder = new List<string>(); View3.Invalidate(); };
            ApplyView(o["view"]);
        } catch (Exception ex) { View3 = null; gpuNote = ex.Message; tab = "flat"; }

        ToolStripButton B(string t, string tip, Action a) {
            var b = new ToolStripButton(t) { ToolTipText = tip };
            b.Click += (_, _) => a();
            return b;
        }

        var tb = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 4, 8, 4),
            RenderMode = ToolStripRenderMode.Professional, CanOverflow = true };
        flatBtn = new ToolStripButton("Flat") { ToolTipText = "The flat blank (1)" };
        flatBtn.Click += (_, _) => SetTab("flat");
        foldBtn = new ToolStripButton("Folded") { ToolTipText = "The folded part in 3D (2)" };
        foldBtn.Click += (_, _) => SetTab("folded");
        foldBtn.Enabled = View3 != null;
        brakeBtn = new ToolStripButton("Brake") { ToolTipText = "The press brake, in section, for the step shown (3)" };
        brakeBtn.Click += (_, _) => SetTab("brake");
        // Hidden for parts with no brake sections; SetTab also redirects "brake" to "flat" in that
        // case.
        brakeBtn.Visible = part.Brake.Count > 0;
        tb.Items.AddRange(new ToolStripItem[] { flatBtn, foldBtn, brakeBtn, new ToolStripSeparator(),
            B("Fit", "Fit the part (F)", () => Act("fit")) });
        views3.AddRange(new ToolStripItem[] { new ToolStripSeparator(),
            B("Iso", "", () => Act("iso")), B("End", "", () => Act("front")),
            B("Side", "", () => Act("right")), B("Top", "", () => Act("top")) });
        tb.Items.AddRange(views3.ToArray());

        backBtn = new ToolStripButton("◀") { ToolTipText = "The step before (←)" };
        backBtn.Click += (_, _) => Act("back");
        nextBtn = new ToolStripButton("▶") { ToolTipText = "The next step (→)" };
        nextBtn.Click += (_, _) => Act("next");
        tb.Items.AddRange(new ToolStripItem[] { new ToolStripSeparator(), backBtn, nextBtn, stepLbl = new ToolStripLabel("") });

        // Edit and measure, in the one window the user is already in.
        undoBtn = new ToolStripButton("Undo") { ToolTipText = "Undo on DrivenFold's Draw step (Ctrl+Z)", Visible = false };
        undoBtn.Click += (_, _) => SendOp(NFEdit.Op("undo"));
        redoBtn = new ToolStripButton("Redo") { ToolTipText = "Redo (Ctrl+Y)", Visible = false };
        redoBtn.Click += (_, _) => SendOp(NFEdit.Op("redo"));
        measBtn = new ToolStripButton("Measure") { ToolTipText = "Measure on the flat (M)", CheckOnClick = false };
        measBtn.Click += (_, _) => Act("measure");
        tb.Items.AddRange(new ToolStripItem[] { new ToolStripSeparator(), undoBtn, redoBtn, measBtn });
        // With no edit data this passes 0, 0 and part.Edit is null, so undo, redo and measure all
        // stay hidden.
        Undo(part.Edit?.Undo ?? 0, part.Edit?.Redo ?? 0);

        ToolStripButton done = new("Done") { Alignment = ToolStripItemAlignment.Right, Font = new Font(Font, FontStyle.Bold),
            ToolTipText = "Back to DrivenFold with this tab and step (Enter)" };
        done.Click += (_, _) => Act("done");
        tb.Items.Add(done);

        var sb = new StatusStrip { SizingGrip = true };
        status = new ToolStripStatusLabel("Opening…") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        head = new ToolStripStatusLabel("") { ForeColor = SystemColors.GrayText };
        sb.Items.AddRange(new ToolStripItem[] { status, head });

        // Exactly one of the three is ever on screen.
        var views = new Panel { Dock = DockStyle.Fill };
        views.Controls.Add(Flat);
        views.Controls.Add(Brake);
        if (View3 != null) views.Controls.Add(View3);
        // The fill panel is added first and the strips last, because WinForms docks from the end
        // of the collection; that way the bars and the edit panel claim their edges before the
        // views panel fills what is left.
        Controls.Add(views);
        Controls.Add(editPanel);
        Controls.Add(tb);
        Controls.Add(sb);
        tb.Dock = DockStyle.Top; sb.Dock = DockStyle.Bottom;

        // Opens on the page's current step when it gives one, otherwise on the last one, the fully
        // folded part.
        state = part.Cur ?? part.Steps.Count;
        FormClosing += (_, _) => Finish();
        // SetTab runs again here because Focus has no effect until the window is visible.
        Shown += (_, _) => {
            openMs = Math.Max(1, (int)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency));
            SetTab(tab);
        };
        // A failure here keeps View3 and only records the note, so the folded tab stays available.
        if (View3 != null) {
            // Create the handles and start the GPU before the first paint.
            try { View3.Want(); CreateControl(); View3.CreateControl(); _ = View3.Handle; if (View3.Gpu == null) View3.StartGpu(); }
            catch (Exception ex) { gpuNote = ex.Message; }
        }
        Frame3D("iso");
        ShowState();
        SetTab(tab);
    }

    // Take the page's zoom speed and background gradient for the 3D view.
    void ApplyView(JsonNode? v) {
        // Anything other than a JSON object leaves the zoom speed and background unchanged.
        if (View3 == null || v is not JsonObject) return;
        if (N3J.Num(v["zoomSpeed"]) is double zs && zs > 0) View3.ZoomSpeed = zs;
        // The background gradient, taken from the page rather than guessed.
        if (v["bg"] is JsonObject bg && bg["stops"] is JsonArray bs && bs.Count > 0) {
            // Up to four stops are taken. A stop with fewer than four numbers becomes {1,1,1,0},
            // and extra numbers are dropped; for example, [0.2, 0.3] gives the default.
            var s = bs.Take(4).Select(a => {
                var ch = a is JsonArray arr
                    ? arr.Select(N3J.Num).Where(x => x.HasValue).Select(x => (float)x!.Value).ToArray()
                    : Array.Empty<float>();
                return ch.Length < 4 ? new[] { 1f, 1f, 1f, 0f } : ch.Take(4).ToArray();
            }).ToList();
            var f = new float[24];
            // The first 16 floats hold four RGBA stops, padding past the last real stop with a
            // repeat of it; two stops A and B give A, B, B, B, while f[20] keeps the real count of
            // 2.
            for (int i = 0; i < 4; i++) Array.Copy(s[Math.Min(i, s.Count - 1)], 0, f, i * 4, 4);
            f[16] = 0.5f; f[17] = 0.2f; f[18] = 1.2f; f[19] = 0.9f;
            f[20] = s.Count; f[21] = 1f; f[22] = 1f;
            View3.Bg = new N3BG { V = f };
        }
    }

    void SetTab(string t) {
        // These checks mirror the button state, so a key press or a page request can't land on a
        // view that doesn't exist.
        if (t == "folded" && View3 == null) t = "flat";
        if (t == "brake" && part.Brake.Count == 0) t = "flat";
        tab = t;
        // One view at a time.
        Flat.Visible = t == "flat"; Brake.Visible = t == "brake";
        if (View3 != null) View3.Visible = t == "folded";
        flatBtn.Checked = t == "flat"; foldBtn.Checked = t == "folded"; brakeBtn.Checked = t == "brake";
        foreach (var a in views3) a.Visible = t == "folded";
        // Focus follows the visible view so its mouse and keys work without a click first.
        if (t == "flat") { Flat.Focus(); Flat.Invalidate(); } else if (t == "brake") { Brake.Focus(); Brake.Invalidate(); }
        else { View3!.Focus(); View3.Invalidate(); }
    }

    // ---------------------------------------------------------- shared state
    // Show a different part in the same window, in one step.
    public void LoadPart(JsonNode o) {
        var np = new NFPart(o);
        // Only the step counts are compared. When they are equal the step and the camera survive;
        // otherwise the step resets to the last one and the view reframes to iso.
        bool sameBends = np.Steps.Count == part.Steps.Count;
        part = np;
        Flat.Part = np;
        Brake.Part = np;
        brakeBtn.Visible = np.Brake.Count > 0;
        if (tab == "brake" && np.Brake.Count == 0) SetTab("flat");
        if (View3 != null) { View3.SetScene(new N3Scene(o)); ApplyView(o["view"]); }
        // At step 3 with Cur null, a new part with the same 5 steps stays on 3, while a new part
        // with 7 steps goes to 7.
        state = np.Cur ?? (sameBends ? Math.Min(state, np.Steps.Count) : np.Steps.Count);
        Text = np.Mark + " · DrivenFold (native view)";
        if (!sameBends) Frame3D("iso");
        ShowState();
        editPanel.Visible = np.Edit != null;
        // Without edit data, Undo(-1, -1) hides undo and redo, and measure is hidden as well.
        if (np.Edit != null) { editPanel.Show(np); Undo(np.Edit.Undo, np.Edit.Redo); }
        else Undo(-1, -1);
    }

    void SendOp(JsonObject o) {
        o["seq"] = ++opSeq;
        // The && makes the call do nothing when the page object is absent. The script task is not
        // awaited, so only synchronous failures land in the catch, and "Sent" means dispatched,
        // not applied; Did reports the outcome.
        string js = "window.DT_NATFOLD2&&window.DT_NATFOLD2.fromNative(" + o.ToJsonString() + ")";
        try { WebView?.ExecuteScriptAsync(js); didText = "Sent to DrivenFold…"; }
        catch (Exception ex) { didText = "Couldn't reach DrivenFold: " + ex.Message; }
        editPanel.Note(didText, false);
        StatusPaint();
    }

    // DrivenFold's answer to one op: applied or refused.
    public void Did(JsonNode? o) {
        // Only a literal true counts; a missing "ok" is treated as refused.
        bool ok = N3J.Bool(o?["ok"]) == true;
        string msg = N3J.Str(o?["msg"]) ?? "";
        didText = ok ? (msg.Length > 0 ? msg : "Done in DrivenFold")
                     : (msg.Length > 0 ? msg : "DrivenFold didn't make that change.");
        editPanel.Note(didText, !ok);
        // Missing counts become 0, which disables both buttons.
        Undo((int)(N3J.Num(o?["undo"]) ?? 0), (int)(N3J.Num(o?["redo"]) ?? 0));
        StatusPaint();
    }

    // Undo, redo and measure are hidden unless the part can be edited.
    void Undo(int u, int r) {
        // A negative undo count hides both buttons whatever part.Edit is.
        undoBtn.Visible = redoBtn.Visible = u >= 0 && part.Edit != null;
        undoBtn.Enabled = u > 0; redoBtn.Enabled = r > 0;
        measBtn.Visible = part.Edit != null;
    }

    // The page drives the current stage.
    public void SetStep(int? k) {
        // A null step, or a part with no steps, is ignored; otherwise the value is clamped, so
        // with 5 steps 9 becomes 5 and -2 becomes 0.
        if (k is not int i || part.Steps.Count == 0) return;
        state = Math.Max(0, Math.Min(part.Steps.Count, i));
        ShowState();
    }

    // The parts it names show, the rest hide.
    void ShowState() {
        // When some scene part has this state's id, only the parts with that id stay visible; when
        // none does, all of them are shown rather than none.
        string id = part.StateId(state);
        if (View3 != null) {
            bool any = View3.Scene.Parts.Any(p => p.Id == id);
            foreach (var pt in View3.Scene.Parts) pt.Hidden = any && pt.Id != id;
            View3.Invalidate();
        }
        Flat.State = state;
        Brake.State = state;
        // The step controls vanish for parts without steps; each end disables the button that
        // would leave the range.
        backBtn.Visible = nextBtn.Visible = part.Steps.Count > 0;
        backBtn.Enabled = state > 0; nextBtn.Enabled = state < part.Steps.Count;
        stepLbl.Text = part.StepLine(state);
        head.Text = part.Head;
        StatusPaint();
    }

    // ---------------------------------------------------------------- views

    // Frame every part, hidden ones too, then hide again what was hidden.
    void Frame3D(string k) {
        if (View3 == null) return;
        // The flags are restored by index, which assumes the parts list doesn't change during the
        // call.
        var hidden = View3.Scene.Parts.Select(p => p.Hidden).ToList();
        foreach (var pt in View3.Scene.Parts) pt.Hidden = false;
        if (k == "fit") View3.Fit(); else View3.View(k);
        for (int i = 0; i < hidden.Count; i++) View3.Scene.Parts[i].Hidden = hidden[i];
        View3.Invalidate();
    }

    void Frame(double ms) {
        frames++; lastMs = ms; worstMs = Math.Max(worstMs, ms);
        // A frame sets this only while it is still 0, but the Shown handler always overwrites it.
        if (openMs == 0) openMs = Math.Max(1, (int)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency));
        StatusPaint();
    }

    /// <summary>
    /// The measure text shows only on the flat tab, though it is kept across tab switches until
    /// measuring stops.
    /// </summary>
    void StatusPaint() { status.Text = (measText.Length > 0 && tab == "flat" ? measText + "   ·   " : "") + part.Status(lastMs, memMB(), MemBefore) + (gpuNote.Length > 0 ? " · 3D: " + gpuNote : ""); }

    // The folded view takes focus when clicked, which would send every key above
    // into it instead. This is the whole window's keymap; typing in a number box
    // keeps its own keys.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        // Keys pass through untouched when MainForm.EmbedActive(this) is false or a text box has
        // focus, so typed digits, arrows and Enter reach the box.
        if (!MainForm.EmbedActive(this) || ActiveControl is TextBoxBase) return base.ProcessCmdKey(ref msg, keyData);
        switch (keyData) {
        case Keys.Control | Keys.Z: if (part.Edit != null) SendOp(NFEdit.Op("undo")); return true;
        // Ctrl+Y and Ctrl+Shift+Z both redo; without edit data the keys are still swallowed.
        case Keys.Control | Keys.Y: case Keys.Control | Keys.Shift | Keys.Z:
            if (part.Edit != null) SendOp(NFEdit.Op("redo")); return true;
        case Keys.M: Act("measure"); return true;
        // Escape is consumed only to end measuring; otherwise it falls through to the base
        // handling.
        case Keys.Escape: if (Flat.Measuring) { Act("measure"); return true; } break;
        case Keys.Left: Act("back"); return true;
        case Keys.Right: Act("next"); return true;
        case Keys.Home: Act("first"); return true;
        case Keys.End: Act("last"); return true;
        case Keys.F: Act("fit"); return true;
        case Keys.D1: SetTab("flat"); return true;
        case Keys.D2: SetTab("folded"); return true;
        case Keys.D3: SetTab("brake"); return true;
        case Keys.Enter: Act("done"); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Shared by the buttons, the keymap and the page. Any name not listed falls to Frame3D as a
    /// camera view, such as "iso", "front", "right" or "top".
    /// </summary>
    public void Act(string a) {
        switch (a) {
        case "back": if (state > 0) { state--; ShowState(); } break;
        case "next": if (state < part.Steps.Count) { state++; ShowState(); } break;
        case "first": state = 0; ShowState(); break;
        case "last": state = part.Steps.Count; ShowState(); break;
        case "fit": if (tab == "flat") Flat.Fit(); else Frame3D("fit"); break;
        case "done": CloseFromPage(); break;
        case "measure":
            if (part.Edit == null) break;
            // Measuring happens only on the flat view, so the tab switches there first and then
            // the mode toggles.
            if (tab != "flat") SetTab("flat");
            Flat.Measuring = !Flat.Measuring;
            measBtn.Checked = Flat.Measuring;
            if (!Flat.Measuring) measText = "";
            StatusPaint();
            break;
        default: Frame3D(a); break;
        }
    }

    /// <summary>
    /// Finish runs first so OnDone sees the tab and step as they are now. Close is posted with
    /// BeginInvoke so it runs after the current call returns, and the Finish inside FormClosing
    /// then does nothing.
    /// </summary>
    public void CloseFromPage() { Finish(); BeginInvoke(new Action(() => { try { Close(); } catch { } })); }

    void Finish() {
        if (finished) return;
        finished = true;
        // The engine text reflects only whether View3 exists, not whether its GPU started.
        var stats = new JsonObject {
            ["openMs"] = openMs, ["frames"] = frames, ["lastFrameMs"] = lastMs,
            ["worstFrameMs"] = worstMs, ["memMB"] = memMB(), ["memBeforeMB"] = MemBefore,
            ["gpuMB"] = View3?.GpuMB ?? 0L, ["bends"] = part.Bends.Count, ["steps"] = part.Steps.Count,
            ["engine"] = View3 != null ? "GDI+ and Direct3D 11" : "GDI+"
        };
        var res = new JsonObject {
            ["tab"] = tab, ["step"] = part.Steps.Count == 0 ? null : state, ["stats"] = stats
        };
        // Exceptions from the callback are swallowed, and clearing it makes sure no result is
        // delivered twice.
        try { OnDone?.Invoke(res); } catch { }
        OnDone = null;
    }
}
