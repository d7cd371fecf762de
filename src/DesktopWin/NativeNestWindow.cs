/*
 * Draws a nest's sheets through NativeNestCanvas and forwards every edit as JSON to the page
 * through WebView2 script calls, never changing the nest data itself. Answers come back through
 * Did, and fresh data arrives through Update. The combo, the arrow buttons, the tabs and the keys
 * all route sheet changes through Go, which moves the canvas and then repaints the strips. The
 * status strip mixes sheet figures, frame time and memory readings from the memMB callback. Finish
 * runs once, handing the shown sheet, the pick and the timings to OnDone before the window closes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace DesktopWin;

/// <summary>The nest's sheets drawn natively with GDI+.  The window only sends each edit to the page and shows the answer it gets back;
/// closing it hands the sheet you were looking at back to whoever opened it.</summary>
sealed class NativeNestWindow : Form
{
    /// <summary>
    /// Not readonly because Update swaps in a whole new data object; every paint method reads it
    /// afresh.
    /// </summary>
    NativeNestData d;
    readonly NativeNestCanvas view;
    /// <summary>
    /// Called on the first painted frame, every two seconds after that, and once more in Finish.
    /// </summary>
    readonly Func<int> memMB;
    readonly string product;
    readonly ToolStripComboBox list = new() { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false };
    readonly ToolStripButton prevB = new("◀") { ToolTipText = "The sheet before (←)" }, nextB = new("▶") { ToolTipText = "The next sheet (→)" };
    readonly ToolStripLabel pickL = new("") { Alignment = ToolStripItemAlignment.Right };
    readonly ToolStrip tabs;
    readonly ToolStrip tools;
    readonly ToolStripButton turnB = new("Turn ⟳") { ToolTipText = "Turn the picked part 90° (R)" },
        mirB = new("Mirror") { ToolTipText = "Mirror the picked part" },
        lockB = new("Lock") { ToolTipText = "Lock or unlock the picked part in this window (L)" },
        undoB = new("↶ Undo") { ToolTipText = "Undo (Ctrl+Z)" },
        redoB = new("↷ Redo") { ToolTipText = "Redo (Ctrl+Y)" },
        sheetB = new("Nest this sheet again") { ToolTipText = "Throw away this sheet's hand moves" },
        allB = new("Nest all again") { ToolTipText = "Throw away every hand move and nest afresh (DrivenNest's Nest again)" },
        cutB = new("Mark cut") { ToolTipText = "Remnants used come off the list and this nest's leftovers go on" };
    readonly ToolStripLabel saidL = new("") { Alignment = ToolStripItemAlignment.Right };
    readonly ToolStripStatusLabel status, whereL;
    /// <summary>
    /// Started by the first painted frame, stopped in Finish and disposed in OnFormClosed.
    /// </summary>
    readonly System.Windows.Forms.Timer memTick = new() { Interval = 2000 };
    /// <summary>
    /// Done followed by Close raises FormClosing, which calls Finish again; this flag makes OnDone
    /// run only once.
    /// </summary>
    bool finished;
    /// <summary>
    /// openMs stays 0 until the first frame is painted, and that zero is the "not yet" marker the
    /// paint handler tests.
    /// </summary>
    int openMs, memNow;
    /// <summary>The window's ID, sent with each edit.</summary>
    public string WinId = "";
    /// <summary>How many edits have gone out (each carries its number).</summary>
    int seq;
    /// <summary>
    /// The timestamp of the last scheduled status repaint; it starts at 0, so the first StatusSoon
    /// always passes.
    /// </summary>
    long statusAt;

    /// <summary>Called once, with what the native view did, when it closes — so a drawn sheet stays with whoever opened it.</summary>
    public Action<JsonObject>? OnDone;
    /// <summary>The browser, so picks and edits made here go to the page.</summary>
    public Microsoft.Web.WebView2.Core.CoreWebView2? WebView;
    /// <summary>What came back from one edit.</summary>
    public void Did(JsonNode o)
    {
        // An answer can arrive after the window has closed; it is dropped then.
        if (IsDisposed) return;
        view.ClearWait();
        // Each count is replaced only when present; a value that is not an int leaves both counts
        // as they were.
        try { d.Undo = o["undo"]?.GetValue<int>() ?? d.Undo; d.Redo = o["redo"]?.GetValue<int>() ?? d.Redo; } catch { }
        // Only a JSON literal true counts as success, so a string "true" or a 1 reads as a
        // failure.
        bool ok = o["ok"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
        var msg = o["msg"]?.ToString() ?? "";
        // The page's own message wins; without one the text depends on ok alone.
        saidL.Text = msg.Length > 0 ? msg : ok ? "Done." : "Nothing changed.";
        saidL.ForeColor = ok ? SystemColors.ControlText : Color.FromArgb(200, 40, 40);
        ToolsPaint();
    }

    public NativeNestWindow(NativeNestData d, string product, Func<int> memMB)
    {
        this.d = d; this.memMB = memMB; this.product = product;
        Text = $"{d.Name} · {product} (native view)";
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        // The size follows the screen under the cursor; at 144 DPI, 1500 × 1.5 = 2250 is capped to
        // 90% of a 1920-wide work area, giving 1728.
        var work = Screen.FromPoint(Cursor.Position).WorkingArea;
        var dpi = this.ScreenDpi() / 96.0;
        Size = new Size((int)Math.Min(1500 * dpi, work.Width * 0.9), (int)Math.Min(980 * dpi, work.Height * 0.9));
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size((int)(640 * dpi), (int)(420 * dpi));
        // The icon is optional; a missing or unreadable file leaves the default icon.
        try { var ico = Path.Combine(AppContext.BaseDirectory, "app.ico"); if (File.Exists(ico)) Icon = new Icon(ico); } catch { }

        view = new NativeNestCanvas(d) { Dock = DockStyle.Fill };

        // --- the toolbar: the nest's sheets, Fit, Done and what is picked
        var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 4, 8, 4), RenderMode = ToolStripRenderMode.System, CanOverflow = true };
        list.Width = (int)(380 * dpi);
        // SheetPaint also sets SelectedIndex, but only when it differs, so this handler does not
        // loop back into Go.
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedIndex >= 0) Go(list.SelectedIndex); };
        // Go ignores out-of-range indexes, so ◀ on the first sheet and ▶ on the last do nothing.
        prevB.Click += (_, _) => Go(view.Sheet - 1);
        nextB.Click += (_, _) => Go(view.Sheet + 1);
        var fit = new ToolStripButton("Fit") { ToolTipText = "The whole sheet (F, or double-click the middle button)" };
        fit.Click += (_, _) => { view.Fit(); view.Focus(); };
        var done = new ToolStripButton("Done") { Alignment = ToolStripItemAlignment.Right, Font = new Font(Font, FontStyle.Bold), ToolTipText = $"Back to {product} (Enter)" };
        done.Click += (_, _) => Finish(false);
        bar.Items.AddRange(new ToolStripItem[] { prevB, list, nextB, new ToolStripSeparator(), fit, done, pickL });

        // --- the edit tools, shown while the nest is in edit: each one only sends the ask to the page and shows the answer
        tools = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 2, 8, 2), RenderMode = ToolStripRenderMode.System, CanOverflow = true };
        turnB.Click += (_, _) => PartOp("turn");
        mirB.Click += (_, _) => PartOp("mirror");
        lockB.Click += (_, _) => LockOp();
        undoB.Click += (_, _) => Send(new JsonObject { ["op"] = "undo" });
        redoB.Click += (_, _) => Send(new JsonObject { ["op"] = "redo" });
        sheetB.Click += (_, _) => Send(new JsonObject { ["op"] = "renest", ["sheet"] = view.Sheet });
        // Re-nesting every sheet asks first; the per-sheet re-nest above does not.
        allB.Click += (_, _) => { if (MessageBox.Show(this, "Nest every sheet again? Every hand move is thrown away (Undo puts them back).", product, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) Send(new JsonObject { ["op"] = "renest", ["all"] = true }); };
        // Marking as cut goes straight out; undoing a cut asks for confirmation first.
        cutB.Click += (_, _) => { if (!d.Cut) Send(new JsonObject { ["op"] = "cut" }); else if (MessageBox.Show(this, "Not cut after all? The remnants it used go back on the list, and the leftovers it put on come off.", product, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK) Send(new JsonObject { ["op"] = "uncut" }); };
        tools.Items.AddRange(new ToolStripItem[] { turnB, mirB, lockB, new ToolStripSeparator(), undoB, redoB, new ToolStripSeparator(), sheetB, allB, new ToolStripSeparator(), cutB, saidL });

        // --- the tabs below the toolbar: the sheets as buttons, for a nest whose sheets you flip between
        tabs = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, RenderMode = ToolStripRenderMode.System, CanOverflow = true };

        // --- the status strip
        var grip = new StatusStrip { SizingGrip = true };
        status = new ToolStripStatusLabel("Opening…") { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        whereL = new ToolStripStatusLabel("") { ForeColor = SystemColors.GrayText };
        grip.Items.AddRange(new ToolStripItem[] { status, whereL });

        // The view is added first so Fill takes what is left; controls added later dock nearer
        // their edge, which puts bar, tools and tabs in that order from the top.
        Controls.Add(view);
        Controls.Add(tabs);
        Controls.Add(tools); tools.Dock = DockStyle.Top;
        Controls.Add(bar); bar.Dock = DockStyle.Top;
        tabs.Dock = DockStyle.Top;
        Controls.Add(grip); grip.Dock = DockStyle.Bottom;

        BuildSheets();
        view.Changed += StatusSoon;
        // Picks go to a different page object than edits and carry no sequence number; a cleared
        // pick (null) is not sent.
        view.Picked += p => { PickPaint(); ToolsPaint(); try { if (p != null) WebView?.ExecuteScriptAsync("window.DT_NATNEST1705&&window.DT_NATNEST1705.fromNative(" + new JsonObject { ["pick"] = p }.ToJsonString() + ")"); } catch { } };
        // Edits made directly on the canvas take the same Send path as the buttons.
        view.Edited += o => Send(o);
        view.Said += t => saidL.Text = t;
        // The first painted frame times the opening and starts the memory readings.
        view.Paint += (_, _) => { if (openMs == 0) { openMs = Math.Max(1, (int)((Stopwatch.GetTimestamp() - d.T0) * 1000.0 / Stopwatch.Frequency)); memNow = memMB(); BeginInvoke(StatusPaint); memTick.Start(); } };
        memTick.Tick += (_, _) => { memNow = memMB(); StatusPaint(); };
        // Closing by any route still reports through OnDone; passing true stops Finish from
        // calling Close again.
        FormClosing += (_, _) => Finish(true);
        // Fit runs on Shown, once the window has its final client size.
        Shown += (_, _) => { view.Fit(); SheetPaint(); PickPaint(); ToolsPaint(); view.Focus(); };
    }

    /// <summary>The sheets, listed in the combo; from two up to 24 of them also as tabs.</summary>
    void BuildSheets()
    {
        list.Items.Clear();
        for (int i = 0; i < d.Sheets.Count; i++) list.Items.Add($"{i + 1} · {d.Sheets[i].Label}");
        tabs.Items.Clear();
        // A single sheet, or more than 24, gets only the combo and no tab buttons.
        if (d.Sheets.Count > 1 && d.Sheets.Count <= 24)
        {
            for (int i = 0; i < d.Sheets.Count; i++)
            {
                // A copy of the index for the click lambda; capturing i would give every button
                // the value the loop ended on.
                int ii = i;
                var b = new ToolStripButton((i + 1).ToString(CultureInfo.InvariantCulture)) { ToolTipText = d.Sheets[i].Label };
                b.Click += (_, _) => Go(ii);
                tabs.Items.Add(b);
            }
        }
        tabs.Visible = tabs.Items.Count > 0;
    }

    /// <summary>Ask the page to make an edit; the answer comes back through Did.</summary>
    void Send(JsonObject o)
    {
        // A nest that is not in edit sends nothing, and the reply label stays as it is.
        if (!d.Edit) return;
        // Each edit is numbered before it is sent, so the first one carries 1.
        o["seq"] = ++seq;
        o["win"] = WinId;
        saidL.Text = "…";
        // The script only calls fromNative when the page object exists; any failure is swallowed,
        // and the answer comes back later through Did.
        try { WebView?.ExecuteScriptAsync("window.DT_NATNEST2&&window.DT_NATNEST2.fromNative(" + o.ToJsonString() + ")"); } catch { }
        view.Focus();
    }

    void PartOp(string op)
    {
        // PickedHere is negative when nothing on the shown sheet is picked.
        int idx = view.PickedHere;
        if (idx < 0) { saidL.Text = "Pick a part on the sheet first."; return; }
        var p = view.Cur.Parts[idx];
        // A locked part is refused here, before anything reaches the page.
        if (p.Lock) { saidL.Text = $"{p.Mark} is locked: unlock it first."; return; }
        Send(d.Op(op, view.Sheet, idx));
    }

    void LockOp()
    {
        int idx = view.PickedHere;
        if (idx < 0) { saidL.Text = "Pick a part on the sheet first."; return; }
        var o = d.Op("lock", view.Sheet, idx);
        // The request flips the part's current lock state.
        o["on"] = !view.Cur.Parts[idx].Lock;
        Send(o);
    }

    /// <summary>New data for the nest: redraw, and rebuild the sheet list if the number of sheets changed.</summary>
    public void Update(NativeNestData nd)
    {
        if (IsDisposed) return;
        nd.Mem0 = d.Mem0;                            // keep the memory baseline from when the window opened
        // The old sheet count has to be read before d is replaced.
        int before = d.Sheets.Count;
        d = nd; view.SetData(nd);
        // When the counts still match, the combo entries are relabelled in place, so the selection
        // and the tab buttons are kept.
        if (before != d.Sheets.Count || list.Items.Count != d.Sheets.Count) BuildSheets();
        else for (int i = 0; i < d.Sheets.Count; i++) list.Items[i] = $"{i + 1} · {d.Sheets[i].Label}";
        SheetPaint(); PickPaint(); ToolsPaint(); StatusPaint();
    }

    void ToolsPaint()
    {
        // Outside edit mode the whole edit strip is hidden and nothing else is updated.
        tools.Visible = d.Edit;
        if (!d.Edit) return;
        int idx = view.PickedHere;
        var p = idx >= 0 ? view.Cur.Parts[idx] : null;
        turnB.Enabled = mirB.Enabled = p != null && !p.Lock;
        lockB.Enabled = p != null;
        lockB.Text = p != null && p.Lock ? "Unlock" : "Lock";
        undoB.Enabled = d.Undo > 0;
        redoB.Enabled = d.Redo > 0;
        // Re-nesting one sheet is only offered when that sheet has hand moves.
        sheetB.Enabled = view.Cur.Hand;
        cutB.Visible = d.CanCut;
        cutB.Text = d.Cut ? "Cut ✓" : "Mark cut";
        cutB.Checked = d.Cut;
    }

    void Go(int i) { if (i < 0 || i >= d.Sheets.Count) return; view.ShowSheet(i); SheetPaint(); ToolsPaint(); view.Focus(); }

    void SheetPaint()
    {
        // The guard avoids setting the index again, and skips a sheet index the combo does not
        // hold yet.
        if (list.SelectedIndex != view.Sheet && view.Sheet < list.Items.Count) list.SelectedIndex = view.Sheet;
        prevB.Enabled = view.Sheet > 0;
        nextB.Enabled = view.Sheet < d.Sheets.Count - 1;
        for (int i = 0; i < tabs.Items.Count; i++)
        {
            if (tabs.Items[i] is ToolStripButton b)
            {
                b.Checked = i == view.Sheet;
                var old = b.Font;
                b.Font = new Font(Font, i == view.Sheet ? FontStyle.Bold : FontStyle.Regular);
                // A font the button inherited belongs to the strip or the form and is kept.
                if (!ReferenceEquals(old, tabs.Font) && !ReferenceEquals(old, Font)) old.Dispose();
            }
        }
        StatusSoon();
    }

    void PickPaint()
    {
        if (view.PickInfo != null)
        {
            // The pick can sit on another sheet than the one shown, so it is looked up by
            // PickSheet rather than view.Cur.
            var p = d.Sheets[view.PickSheet].Parts[view.PickPart];
            pickL.Text = $"Picked: {p.Mark} · {NativeNestData.Mm(p.W)} × {NativeNestData.Mm(p.L)} mm · {p.K} of {p.Qty}{(p.Lock ? " · locked" : "")}";
        }
        else pickL.Text = view.PickMark != null ? $"{view.PickMark} is picked in {product}" : "Nothing picked";
    }

    /// <summary>Repaint the status strip, at most once every 120 ms.</summary>
    void StatusSoon()
    {
        long now = Stopwatch.GetTimestamp();
        // With the 120 ms gate, a burst of changes 30 ms apart repaints at most about every fourth
        // one; BeginInvoke fails before the handle exists, and that is swallowed.
        if ((now - statusAt) * 1000.0 / Stopwatch.Frequency > 120) { statusAt = now; try { BeginInvoke(StatusPaint); } catch { } }
    }

    void StatusPaint()
    {
        if (IsDisposed) return;
        string F1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);
        var s = view.Cur;
        // The growth since opening is clamped at zero, so a drop below the baseline shows +0.
        long mem = Math.Max(0, memNow - d.Mem0);
        // A zero baseline means there is no opening reading, so only the total is shown.
        string memTxt = d.Mem0 > 0
            ? $"this window +{mem:N0} MB (whole program {memNow:N0} MB)"
            : $"{memNow:N0} MB in use";
        // Util is a fraction: 0.734 becomes 73%.
        status.Text = $"Sheet {view.Sheet + 1} of {d.Sheets.Count} · {s.Label} · utilisation {Math.Round(s.Util * 100):0}% (all sheets {NativeNestData.Mm(d.Util)}%)"
            + (d.Edit ? " · " + NativeNestData.Figures(d, s) : "")
            + " · frame " + F1(view.LastFrameMs) + " ms · " + memTxt
            + (openMs > 0 ? " · opened in " + F2(openMs / 1000.0) + " s" : "");
        var where = s.RemText.Length > 0 ? $"Remnant: {s.RemText} · goes on {s.RemRack}" : "";
        // A hovered part replaces the remnant text; otherwise the pointer's position is put in
        // front of it.
        if (view.Hover >= 0 && view.Hover < s.Parts.Count) {
            where = NativeNestData.HoverLine(s.Parts[view.Hover]);
        } else { var p = view.PointerWorld; if (p != null) where = NativeNestData.Mm(p[0]) + ", " + NativeNestData.Mm(p[1]) + " mm" + (where.Length > 0 ? " · " + where : ""); }
        whereL.Text = where;
    }

    static string F2(double s) => s.ToString("0.00", CultureInfo.InvariantCulture);

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Keys pass through untouched when this window is not the active embed or the combo has
        // focus, so the arrow keys still move through the combo.
        if (!MainForm.EmbedActive(this) || list.Focused) return base.ProcessCmdKey(ref msg, keyData);
        switch (keyData)
        {
            case Keys.Enter: Finish(false); return true;
            case Keys.Escape:
                {
                    view.DropPick(); PickPaint(); ToolsPaint(); return true;
                }
            case Keys.PageUp or Keys.Left: Go(view.Sheet - 1); return true;
            case Keys.PageDown or Keys.Right: Go(view.Sheet + 1); return true;
            case Keys.F: view.Fit(); return true;
            // R and L only act in edit mode; otherwise they fall to the default case.
            case Keys.R when d.Edit: PartOp("turn"); return true;
            case Keys.L when d.Edit: LockOp(); return true;
            case Keys.Control | Keys.Z when d.Edit: Send(new JsonObject { ["op"] = "undo" }); return true;
            // This case has no body, so Ctrl+Y falls through to the redo below together with
            // Ctrl+Shift+Z.
            case Keys.Control | Keys.Y when d.Edit:
            case Keys.Control | Keys.Shift | Keys.Z when d.Edit: Send(new JsonObject { ["op"] = "redo" }); return true;
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    void Finish(bool closing)
    {
        // Both Done and closing reach this; only the first call reports.
        if (finished) return;
        finished = true;
        memTick.Stop();
        // The timings and counts gathered for whoever opened the window; memBeforeMB is the
        // baseline kept across Update calls.
        var stats = new JsonObject
        {
            ["openMs"] = openMs, ["frameMs"] = view.LastFrameMs, ["memMB"] = memMB(), ["memBeforeMB"] = d.Mem0,
            ["sheets"] = d.Sheets.Count, ["parts"] = d.Sheets.Sum(s => s.Parts.Count), ["engine"] = "GDI+"
        };
        // The sheet index and the pick go back, so the opener can stay on the same sheet.
        var done = new JsonObject { ["sheet"] = view.Sheet, ["pick"] = view.PickInfo, ["stats"] = stats };
        try { OnDone?.Invoke(done); } catch { }
        // Close is posted rather than called, so the click or key handler finishes first; the
        // FormClosing it raises then returns at the finished check.
        if (!closing) BeginInvoke(() => { try { Close(); } catch { } });
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // The timer is disposed here because no components container owns it.
        memTick.Dispose();
    }
}
