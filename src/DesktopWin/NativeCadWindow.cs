/*
 * Builds one drawing's window: a canvas that draws and edits the drawing, surrounded by a toolbar,
 * a layer list, an instruction line and a status strip. Toolbar buttons and hotkeys call the
 * canvas, and the canvas's Changed and Painted events come back to refresh the buttons, the
 * measure text and the status. Status refreshes are throttled to one per 120 ms. Whatever the
 * canvas sends goes as script to the page in Page, tagged with the drawing's id, and edits and
 * previews from the page arrive through Did and Preview. Finish runs once and hands the view, the
 * measures and the timing and memory figures to OnDone.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace DesktopWin;

/// <summary>One drawing's window in native mode. The drawing is drawn by the canvas, with the tools, the layer list
///  and the status line around it. Edits and messages go to DrivenCAD's page, and when the window is done, the
///  view and the measurements go back through OnDone.</summary>
sealed class NativeCadWindow : Form
{
    NativeCadDrawing d;
    readonly NativeCadCanvas view;
    /// <summary>
    /// Returns the program's memory in MB. It is read at the first paint, every two seconds by
    /// memTick and once more in Finish.
    /// </summary>
    readonly Func<int> memMB;
    readonly string product;
    /// <summary>
    /// Each tool's button, so SetTool can check exactly one of them and the More menu can clear
    /// them all.
    /// </summary>
    readonly Dictionary<NativeCadCanvas.Tool, ToolStripButton> toolB = new();
    /// <summary>
    /// These are fields so MeasurePaint and the hotkeys can enable or toggle them. Clear starts
    /// disabled until a measurement exists.
    /// </summary>
    readonly ToolStripButton clearB = new("Clear measures") { Enabled = false },
        undoB = new("Undo") { ToolTipText = "DrivenCAD's Undo (Ctrl+Z)" },
        redoB = new("Redo") { ToolTipText = "DrivenCAD's Redo (Ctrl+Y)" },
        delB = new("Delete") { ToolTipText = "Erase what is picked (Delete)" },
        orthoB = new("Ortho") { CheckOnClick = true, ToolTipText = "Horizontal and vertical only (F8)" },
        polarB = new("Polar") { CheckOnClick = true, ToolTipText = "Polar tracking (F10)" },
        snapB = new("Snap") { CheckOnClick = true, ToolTipText = "Object Snap (F3)" };
    readonly ToolStripLabel measL = new("") { Alignment = ToolStripItemAlignment.Right };
    readonly ToolStripStatusLabel status = new("Opening…") { Spring = true, TextAlign = ContentAlignment.MiddleLeft },
        whereL = new("") { ForeColor = SystemColors.GrayText };   // where, in the file's own numbers, and the speed/the memory of this window
    readonly Label promptL = new() { Dock = DockStyle.Top, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };      // what to do now
    readonly System.Windows.Forms.Timer memTick;
    /// <summary>
    /// Set by the first Finish call, so OnDone gets the payload only once. This matters because the
    /// Close queued by Done raises FormClosing, which calls Finish again.
    /// </summary>
    bool finished;
    /// <summary>
    /// openMs stays 0 until the first paint, which is how the Painted handler tells the first frame
    /// from the rest. memNow is the last memory reading shown.
    /// </summary>
    int openMs, memNow;
    /// <summary>
    /// Stopwatch timestamp of the last status refresh that StatusSoon queued. It starts at 0, so
    /// the first call always passes the 120 ms check.
    /// </summary>
    long statusAt;
    /// <summary>
    /// Receives the payload built by Finish; any exception it throws is swallowed.
    /// </summary>
    public Action<JsonObject>? OnDone;
    /// <summary>
    /// While this is null, messages from the canvas are dropped.
    /// </summary>
    public CoreWebView2? Page;
    readonly ListView list;
    readonly ImageList imgs;
    readonly int sw;
    /// <summary>
    /// The controls hidden in bare mode. It stays empty until the constructor fills it.
    /// </summary>
    Control[] chrome = Array.Empty<Control>();
    /// <summary>
    /// filling is true while FillLayers rebuilds the list, so check changes made by the rebuild are
    /// not sent to the canvas as layer switches.
    /// </summary>
    bool bareOn, filling;

    public string DrawingId => d.Id;
    public NativeCadDrawing Current => d;
    public NativeCadCanvas Canvas => view;

    /// <summary>The drawing area on its own, with every piece of the tool window around it taken away for as long
    /// as it stays so — the only way a screenshot of this window can hold the whole drawing.</summary>
    public void SetBare(bool b)
    {
        bareOn = b;
        // Every control except the canvas and the instruction line is in chrome, so with these
        // hidden the canvas's Fill dock takes the whole client area.
        foreach (var c in chrome) c.Visible = !b;
        // The instruction line shows only in edit mode, and never while bare.
        promptL.Visible = !b && d.Edit;
        // A repaint is forced only when going bare, so the enlarged canvas redraws.
        if (b) view.Invalidate();
    }

    public NativeCadWindow(NativeCadDrawing d, string product, Func<int> memMB)
    {
        this.d = d;
        this.memMB = memMB;
        this.product = product;
        Text = d.Name + " · " + product + " (native view)";
        KeyPreview = true;              // so the hotkeys work wherever the focus is, over the drawing or not
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont;
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        double sc = this.ScreenDpi() / 96d;    // the sizes below are scaled by hand to the screen's DPI
        // Example: at 144 DPI sc is 1.5, so 2250 × 1470 is asked for; on a 1920 × 1040 working
        // area the 90% caps give 1728 × 936.
        Size = new Size((int)Math.Min(1500 * sc, wa.Width * .9),
                        (int)Math.Min(980 * sc, wa.Height * .9));
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size((int)(640 * sc), (int)(420 * sc));
        // A missing or unreadable icon leaves the default icon; any failure is ignored.
        try { string ic = Path.Combine(AppContext.BaseDirectory, "app.ico"); if (File.Exists(ic)) Icon = new Icon(ic); } catch { }

        view = new NativeCadCanvas(d) { Dock = DockStyle.Fill };
        // What the canvas sends goes to the page's native-CAD handler, tagged with this drawing's id.
        view.Send = o =>
        {
            o["win"] = d.Id;
            // The JSON text is spliced in as a JavaScript object literal, and the call runs only
            // if window.DT_NATCAD2 exists on the page.
            string s = "window.DT_NATCAD2&&window.DT_NATCAD2.fromNative(" + o.ToJsonString() + ")";
            // A null Page or a failed script is silent; nothing is retried or reported.
            try { Page?.ExecuteScriptAsync(s); } catch { }
        };
        // The one line a command needs that is no click — a layer's name, a block's name — asked in a dialog.
        view.AskText = (title, def) => AskText(this, title, def);

        // The toolbar
        var tb = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 4, 8, 4), RenderMode = ToolStripRenderMode.System, CanOverflow = true };
        var tools = new[]
        {
            (NativeCadCanvas.Tool.Select, "Select", "Click or drag a box to pick; drag a grip"),
            (NativeCadCanvas.Tool.Pan, "Pan", "Drag to pan (or the middle button, or two fingers on a touchpad)"),
            (NativeCadCanvas.Tool.Measure, "Measure", "Two points: the distance, ΔX, ΔY and angle"),
            (NativeCadCanvas.Tool.Line, "Line", "L"), (NativeCadCanvas.Tool.Pline, "Polyline", "PL"),
            (NativeCadCanvas.Tool.Arc, "Arc", "Three points"), (NativeCadCanvas.Tool.ArcC, "Arc C", "Centre, start, end"), (NativeCadCanvas.Tool.Circle, "Circle", "Centre, radius"),
            (NativeCadCanvas.Tool.Rect, "Rectangle", "Two corners"), (NativeCadCanvas.Tool.Text, "Text", "Click, then type"),
            (NativeCadCanvas.Tool.Move, "Move", "Base point, then where"), (NativeCadCanvas.Tool.Copy, "Copy", "Base point, then where (again and again)"),
            (NativeCadCanvas.Tool.Trim, "Trim", "Click the piece to cut off"),
            (NativeCadCanvas.Tool.Extend, "Extend", "Click near the end"),
            (NativeCadCanvas.Tool.Offset, "Offset", "Type the distance, pick, click the side"),
            (NativeCadCanvas.Tool.Fillet, "Fillet", "Type the radius, pick two lines"),
        };
        foreach (var (t, name, tip) in tools)
        {
            // Select starts checked, which matches the SetMode(Select) call in Shown.
            var b = new ToolStripButton(name) { ToolTipText = tip, Checked = t == NativeCadCanvas.Tool.Select };
            var tt = t; b.Click += (_, _) => SetTool(tt);
            toolB[t] = b; tb.Items.Add(b);
            // A separator follows Measure, Text and Copy, closing each group of tools.
            if (t == NativeCadCanvas.Tool.Measure || t == NativeCadCanvas.Tool.Text || t == NativeCadCanvas.Tool.Copy) tb.Items.Add(new ToolStripSeparator());
            // A drawing that was opened to LOOK at offers only select, pan and measure; the tools that would
            // change the file are hidden.
            if (!d.Edit && !(t == NativeCadCanvas.Tool.Select || t == NativeCadCanvas.Tool.Pan || t == NativeCadCanvas.Tool.Measure)) b.Visible = false;
        }
        // DrivenCAD's further commands, each started as a script on the canvas.
        if (d.Edit && d.Stage3)
        {
            var more = new ToolStripDropDownButton("More") { ToolTipText = "More of DrivenCAD's commands (each carried out by DrivenCAD's own)" };
            foreach (var nm in NativeCadCanvas.Scripts.Keys)
            {
                // A script is not a toolbar tool, so every tool button is unchecked before the
                // canvas starts the named script with no argument.
                more.DropDownItems.Add(nm, null, (_, _) => { foreach (var b in toolB.Values) b.Checked = false; view.StartScript(nm, null); view.Focus(); });
            }
            tb.Items.Add(more);
            tb.Items.Add(new ToolStripSeparator());
        }
        delB.Click += (_, _) => { view.Erase(); view.Focus(); };
        undoB.Click += (_, _) => { view.Undo(); view.Focus(); };
        redoB.Click += (_, _) => { view.Redo(); view.Focus(); };
        // The buttons start from the canvas's own settings, so the first toggle flips the real
        // state.
        orthoB.Checked = view.Ortho; polarB.Checked = view.Polar; snapB.Checked = view.Osnap;
        // Ortho and Polar exclude each other. Turning one on unchecks the other's button, and that
        // button's own CheckedChanged then sets its canvas flag off too.
        orthoB.CheckedChanged += (_, _) => { view.Ortho = orthoB.Checked; if (view.Ortho) { view.Polar = false; polarB.Checked = false; } view.Focus(); };
        polarB.CheckedChanged += (_, _) => { view.Polar = polarB.Checked; if (view.Polar) { view.Ortho = false; orthoB.Checked = false; } view.Focus(); };
        snapB.CheckedChanged += (_, _) => { view.Osnap = snapB.Checked; view.Focus(); };
        var fit = new ToolStripButton("Zoom extents") { ToolTipText = "The whole drawing (or double-click the middle button)" };
        fit.Click += (_, _) => { view.ZoomExtents(); view.Focus(); };
        clearB.Click += (_, _) => { view.ClearMeasures(); view.Focus(); };
        var done = new ToolStripButton("Done") { Alignment = ToolStripItemAlignment.Right, Font = new Font(Font, FontStyle.Bold), ToolTipText = "Back to " + product + " at this view" };
        done.Click += (_, _) => Finish(false);
        // The editing buttons are added only in edit mode; Zoom extents, Clear, Done and the
        // measure label are always there.
        if (d.Edit) tb.Items.AddRange(new ToolStripItem[] { delB, undoB, redoB, new ToolStripSeparator(), orthoB, polarB, snapB, new ToolStripSeparator() });
        tb.Items.AddRange(new ToolStripItem[] { fit, clearB, done, measL });

        // Layers: switching one off here only hides it in this view; the drawing's layers don't change.
        var panel = new Panel { Dock = DockStyle.Right, Width = (int)(230 * sc), Padding = new Padding((int)(6 * sc)) };
        var lt = new Label { Text = "Layers", Dock = DockStyle.Top, Font = new Font(Font, FontStyle.Bold), AutoSize = false, Height = (int)(24 * sc), TextAlign = ContentAlignment.MiddleLeft };
        var hint = new Label { Text = "Shown or hidden here only; the drawing's layers don't change. New objects go on DrivenCAD's current layer.", Dock = DockStyle.Bottom, ForeColor = SystemColors.GrayText, AutoSize = false, Height = (int)(56 * sc) };
        // At 144 DPI this is 18 px.
        sw = (int)Math.Round(12 * sc);       // the colour swatch at its true size
        imgs = new ImageList { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(sw, sw) };
        list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, HeaderStyle = ColumnHeaderStyle.None, FullRowSelect = true, MultiSelect = false, SmallImageList = imgs, BorderStyle = BorderStyle.None };
        // The Resize handler below keeps this single column as wide as the list, never under 40
        // px.
        list.Columns.Add("Layer", -2);
        FillLayers();
        // Each item's Tag holds its layer index, so a user's check toggles that layer's visibility
        // in the canvas only.
        list.ItemChecked += (_, e) => { if (filling) return; if (e.Item?.Tag is int ix) view.SetLayer(ix, e.Item.Checked); };
        list.Resize += (_, _) => { try { list.Columns[0].Width = Math.Max(40, list.ClientSize.Width - 4); } catch { } };
        panel.Controls.Add(list); panel.Controls.Add(hint); panel.Controls.Add(lt);
        promptL.Height = (int)(24 * sc); promptL.Padding = new Padding((int)(10 * sc), 0, 0, 0);
        promptL.Visible = d.Edit;

        var strip = new StatusStrip { SizingGrip = true };
        strip.Items.AddRange(new ToolStripItem[] { status, whereL });
        var sep = new Splitter { Dock = DockStyle.Right, Width = 1, Enabled = false, BackColor = SystemColors.ControlDark };
        // WinForms docks the controls added last first. So the strip and toolbar span the full
        // width, and the layer panel and splitter line take the right side between them. The
        // instruction line sits above the canvas, and the canvas, added first, fills what remains.
        Controls.Add(view); Controls.Add(promptL); Controls.Add(sep); Controls.Add(panel); Controls.Add(tb); Controls.Add(strip);
        tb.Dock = DockStyle.Top; strip.Dock = DockStyle.Bottom;
        // What the drawing area gives up while it is on its own: everything but it, so the
        // whole drawing is what the window shows and a screenshot of it holds the drawing on its own
        chrome = new Control[] { tb, strip, panel, sep };

        // A model change refreshes the buttons and measure text at once, while the status refresh
        // is only queued.
        view.Changed += () => { MeasurePaint(); StatusSoon(); };
        view.Painted += () =>
        {
            if (openMs == 0)
            {
                // Milliseconds from the drawing's T0 timestamp to the first frame. Math.Max keeps
                // it at least 1, so 0 still marks "not yet painted". Example: 0.8 s of ticks gives
                // 800.
                openMs = Math.Max(1, (int)((Stopwatch.GetTimestamp() - d.T0) * 1000.0 / Stopwatch.Frequency));
                memNow = memMB();
                // Queued with BeginInvoke so the status text is set after the paint returns.
                BeginInvoke(new Action(StatusPaint));
                // Memory polling starts only once the drawing has been painted.
                memTick.Start();
            }
            else StatusSoon();
        };
        memTick = new System.Windows.Forms.Timer { Interval = 2000 };
        memTick.Tick += (_, _) => { memNow = memMB(); StatusPaint(); };
        // Closing the window any other way still reports back. It passes true so Finish does not
        // queue a second Close.
        FormClosing += (_, _) => Finish(true);
        Shown += (_, _) =>
        {
            // Start with the arrow; in edit mode tell the page what this window can take.
            view.SetMode(NativeCadCanvas.Tool.Select);
            if (!bareOn) view.Focus();   // bare mode keeps the hotkeys on the window (what the screenshot was taken for)
            // The hello message lists what this window can handle: delta, snaps3, preview and run.
            if (d.Edit) view.Send?.Invoke(new JsonObject { ["op"] = "hello", ["can"] = new JsonArray("delta", "snaps3", "preview", "run") });
        };
    }

    /// <summary>The layer list: a colour swatch, the layer's name (the current one marked in edit mode) and
    /// a check box for whether it is shown in this view.</summary>
    void FillLayers()
    {
        filling = true;
        // The old swatch images are disposed before the lists are cleared, because the rebuild
        // makes a new swatch for every layer.
        list.BeginUpdate(); list.Items.Clear(); foreach (Image im in imgs.Images) im.Dispose(); imgs.Images.Clear();
        for (int i = 0; i < d.Layers.Count; i++)
        {
            var bmp = new Bitmap(sw, sw);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                using var br = new SolidBrush(Color.FromArgb(255, d.Layers[i].Color));
                g.FillRectangle(br, 0, 0, sw - 1, sw - 1);
                g.DrawRectangle(Pens.Gray, 0, 0, sw - 1, sw - 1);
            }
            imgs.Images.Add(bmp);
            // A layer with an empty name shows its Id instead.
            string t = d.Layers[i].Name.Length > 0 ? d.Layers[i].Name : d.Layers[i].Id;
            if (d.Edit && i == d.Cur) t += "  (current)";
            // The image index equals the layer index because swatches are added in the same order.
            // Layers past the end of LayerOn show unchecked.
            list.Items.Add(new ListViewItem(t, i) { Checked = i < view.LayerOn!.Length && view.LayerOn[i], Tag = i });
        }
        list.EndUpdate();
        filling = false;
    }

    /// <summary>Switch tools: the tool's button is the only one checked, and the canvas takes the tool.</summary>
    void SetTool(NativeCadCanvas.Tool t)
    {
        foreach (var (tt, b) in toolB) b.Checked = tt == t;
        view.SetMode(t);
        view.Invalidate();
        view.Focus();
    }

    /// <summary>The tool window's one words about the measure state, the instruction line and the buttons' enabling — wherever
    /// a measurement or an edit is made known.</summary>
    void MeasurePaint()
    {
        string mt = view.MeasureText;
        if (measL.Text != mt) measL.Text = mt;
        // Clear stays enabled while either a stored measure or the measure text remains.
        clearB.Enabled = view.Measures.Count > 0 || measL.Text.Length > 0;
        string pl = view.Line1;         // the instruction line
        if (promptL.Text != pl) promptL.Text = pl;
        // Undo, Redo and Delete follow the canvas's state on every call; Delete needs at least one
        // picked object.
        undoB.Enabled = view.CanUndo; redoB.Enabled = view.CanRedo; delB.Enabled = view.SelIds.Count > 0;
    }

    public void Update(NativeCadDrawing n)
    {
        // The canvas takes the new drawing before the layer list is rebuilt, so FillLayers reads
        // the canvas's updated LayerOn.
        view.Replace(n);
        d = n;
        FillLayers();
        Text = d.Name + " · " + product + " (native view)";
        MeasurePaint();
        StatusSoon();
    }

    /// <summary>One edit DrivenCAD carried out while this window is up, applied to the canvas's model.</summary>
    public void Did(JsonNode o)
    {
        view.Did(o);
        MeasurePaint();
    }

    /// <summary>DrivenCAD's preview of a command waiting in this drawing, handed to the canvas to draw.</summary>
    public void Preview(JsonNode o) => view.Preview(o);

    /// <summary>The embed box changed size: the canvas lays out again at its new size.</summary>
    public void SyncSize() { PerformLayout(); view.Invalidate(); }

    /// <summary>The page's view for the overlay: its centre and scale, when it carries them.</summary>
    public void SyncOverlay(JsonObject? o)
    {
        if (o?["view"] is not JsonObject v || N3J.Num(v["s"]) is not double s || s <= 0) return;
        view.Vx = N3J.Num(v["x"]) ?? view.Vx; view.Vy = N3J.Num(v["y"]) ?? view.Vy; view.S = s;
        view.Invalidate();
    }

    /// <summary>The colour under the pop buttons: the drawing's background.</summary>
    public Color UnderPop() => view.BackColor;

    /// <summary>Words for a command that needs one (a layer's name, a block's name): one line, the title the
    /// command's own words, Add/Cancel. Null when it is cancelled, the text as typed otherwise.</summary>
    static string? AskText(IWin32Window owner, string title, string def)
    {
        // The using disposes the dialog, and with it its controls, once ShowDialog returns.
        using var dlg = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, AutoScaleMode = AutoScaleMode.Dpi, ClientSize = new Size(380, 110), Font = SystemFonts.MessageBoxFont };
        // A null default becomes an empty box.
        var tb = new TextBox { Left = 12, Top = 14, Width = 356, Text = def ?? "" };
        var ok = new Button { Text = "Add", DialogResult = DialogResult.OK, Left = 212, Top = 64, Width = 75 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 293, Top = 64, Width = 75 };
        dlg.Controls.AddRange(new Control[] { tb, ok, cancel });
        // Enter presses Add and Escape presses Cancel. Closing by the title bar also gives a
        // non-OK result, so null is returned.
        dlg.AcceptButton = ok; dlg.CancelButton = cancel;
        return dlg.ShowDialog(owner) == DialogResult.OK ? tb.Text : null;
    }

    void StatusSoon()
    {
        long now = Stopwatch.GetTimestamp();
        // Allows at most one queued refresh per 120 ms. A call 50 ms after the last one does
        // nothing; one 130 ms after it queues StatusPaint. Dropped calls show up at the next paint
        // or memTick. An exception from BeginInvoke is ignored.
        if ((now - statusAt) * 1000.0 / Stopwatch.Frequency > 120) { statusAt = now; try { BeginInvoke(new Action(StatusPaint)); } catch { } }
    }

    void StatusPaint()
    {
        // Queued refreshes can arrive after the window is gone; they stop here.
        if (IsDisposed) return;
        // Example: Mem0 300 and memNow 420 show "this window +120 MB (whole program 420 MB)". A
        // reading below Mem0 shows +0, and with Mem0 at 0 only the total is shown.
        int extra = Math.Max(0, memNow - d.Mem0);
        string mem = d.Mem0 > 0 ? "this window +" + extra.ToString("N0") + " MB (whole program " + memNow.ToString("N0") + " MB)" : memNow.ToString("N0") + " MB in use";
        // Frame times use one decimal in invariant culture, and the open time appears once known:
        // 1234 ms shows as "opened in 1.23 s".
        status.Text = d.Total.ToString("N0") + " object" + (d.Total == 1 ? "" : "s") + " · frame " + F1(view.LastFrameMs) + " ms (full redraw " + F1(view.LastFullMs) + " ms) · " + mem
            + (openMs > 0 ? " · opened in " + (openMs / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " s" : "");
        // The where: the space shown and the pointer's place in the drawing.
        string where = d.SpaceIsLayout ? d.Space + " is open in " + product + "; this view shows Model space" : "Model space";
        // With a null pointer position, only the space is shown.
        var q = view.PointerWorld;
        if (q != null) where += " · " + NativeCadDrawing.F2(q[0]) + ", " + NativeCadDrawing.F2(q[1]) + " mm";
        whereL.Text = where;
        static string F1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);
    }

    // The hotkeys, while MainForm.EmbedActive says this window has the keyboard. Enter goes to the canvas first;
    // in a drawing opened only to look at, an Enter the canvas doesn't take is Done.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // When MainForm.EmbedActive returns false for this window, every key takes the normal
        // route.
        if (!MainForm.EmbedActive(this)) return base.ProcessCmdKey(ref msg, keyData);
        switch (keyData)
        {
            case Keys.Enter:
                // EnterKey reports whether the canvas used the Enter. Only an unused Enter in a
                // view-only drawing finishes.
                if (!view.EnterKey() && !d.Edit) Finish(false);
                // Returning true consumes the key, so handled keys never reach the focused
                // control.
                return true;
            case Keys.Escape: view.Escape(); return true;
            // Delete and the undo keys are consumed even in view-only mode, where they do nothing.
            case Keys.Delete: if (d.Edit) view.Erase(); return true;
            case Keys.Control | Keys.Z: if (d.Edit) view.Undo(); return true;
            case Keys.Control | Keys.Y: case Keys.Control | Keys.Shift | Keys.Z: if (d.Edit) view.Redo(); return true;
            // Toggling the button raises its CheckedChanged, so hotkeys get the same canvas update
            // and Ortho/Polar exclusion as clicks.
            case Keys.F3: snapB.Checked = !snapB.Checked; return true;
            case Keys.F8: orthoB.Checked = !orthoB.Checked; return true;
            case Keys.F10: polarB.Checked = !polarB.Checked; return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    void Finish(bool closing)
    {
        if (finished) return;
        finished = true;
        memTick.Stop();
        var arr = new JsonArray();
        // Each measure holds x1, y1, x2, y2, and d is sqrt(dx² + dy²). For example, (0,0) to (3,4)
        // gives 5.
        foreach (var m in view.Measures)
            arr.Add(new JsonObject { ["a"] = new JsonArray(m[0], m[1]), ["b"] = new JsonArray(m[2], m[3]),
                ["d"] = Math.Sqrt((m[2] - m[0]) * (m[2] - m[0]) + (m[3] - m[1]) * (m[3] - m[1])) });
        // memMB is read again here, so memMB and memBeforeMB in the stats are readings taken after
        // and before.
        var stats = new JsonObject { ["openMs"] = openMs, ["frameMs"] = view.LastFrameMs, ["fullMs"] = view.LastFullMs, ["memMB"] = memMB(), ["memBeforeMB"] = d.Mem0, ["objects"] = d.Total, ["items"] = d.ItemCount, ["engine"] = "GDI+" };
        // The view is carried as the canvas's Vx, Vy and S values.
        var payload = new JsonObject { ["view"] = new JsonObject { ["x"] = view.Vx, ["y"] = view.Vy, ["s"] = view.S }, ["measures"] = arr, ["stats"] = stats };
        try { OnDone?.Invoke(payload); } catch { }
        // From Done or Enter, the close is queued to run after the click or key handler. Its
        // FormClosing then finds finished set and returns.
        if (!closing) BeginInvoke(new Action(() => { try { Close(); } catch { } }));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The timer was stopped in Finish and is disposed only after the form has closed.
        base.OnFormClosed(e);
        memTick.Dispose();
    }
}
