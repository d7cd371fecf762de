/*
 * Runs a Windows Forms window over one open PDF document: a NativePdfCanvas fills the middle and
 * does the drawing, while two toolbars, a status strip, an optional page-thumbnail strip and an
 * optional tabbed side panel drive it through its properties and methods. The canvas raises
 * Changed, Picked, Say, ToolChanged and PageChanged, and the window repaints its buttons and
 * labels from the canvas's state each time. The side panels are built only when the canvas's
 * request carries panel data, and they reach the host through the Ask4 callback. Finish gathers
 * new, changed and deleted markups plus scale, page and UI choices into one JsonObject and hands
 * it to OnDone once, whether the user presses Done or Cancel, presses Enter, picks a Print/export
 * item or closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin;

// One window for one sheet: the picture drawn by PDFium, and the markups drawn
// on top. A marks list down the right edits the sheet's markups by their ids,
// and four tabs - Markups, Measurements, Layers, Tool Chest - call back into
// the program and redraw from what it returns.
internal sealed class NativePdfWindow : Form
{
    /// <summary>
    /// The open document. The canvas and the thumbnail strip share it, a search runs on it from the
    /// thread pool, and it is disposed on a worker thread once the window has closed.
    /// </summary>
    private readonly NativePdfDoc doc;
    /// <summary>
    /// The drawing surface. Nearly every button, label and panel reads its state from this and
    /// writes through its methods.
    /// </summary>
    private readonly NativePdfCanvas view;
    /// <summary>
    /// Written into every new markup's JSON in Finish, and also given to the canvas as its Author.
    /// </summary>
    private readonly string author;
    /// <summary>
    /// Receives the result object built in Finish. Any exception it throws is swallowed there, so
    /// the window still closes.
    /// </summary>
    public Action<JsonObject>? OnDone;
    /// <summary>
    /// A Stopwatch timestamp from the caller. openMs is measured from it when the first picture
    /// appears.
    /// </summary>
    private readonly long t0;
    /// <summary>
    /// Called on every status repaint (every two seconds once open) and once more for the stats
    /// sent back.
    /// </summary>
    private readonly Func<int> memMB;
    /// <summary>
    /// Its text comes from view.Counts() on each BarsPaint.
    /// </summary>
    private readonly ToolStripLabel count = new("No changes") { Alignment = ToolStripItemAlignment.Right, ForeColor = SystemColors.GrayText };
    private readonly ToolStripLabel pageLbl = new("");
    /// <summary>
    /// Added to the second toolbar only when the set has more than one page.
    /// </summary>
    private readonly ToolStripButton prev = new("‹") { ToolTipText = "Previous page (Page Up)" },
                                     next = new("›") { ToolTipText = "Next page (Page Down)" };
    /// <summary>
    /// Spring lets the message label take whatever width the other status labels leave. Its text is
    /// built in StatusPaint.
    /// </summary>
    private readonly ToolStripStatusLabel status = new("Opening…") { Spring = true, TextAlign = ContentAlignment.MiddleLeft },
        scaleLbl = new("Scale not set"),
        snapLbl = new("Snap") { IsLink = false, BorderSides = ToolStripStatusLabelBorderSides.All,
                                ToolTipText = "Snap to the drawing's lines (S). Hold Alt to draw free." },
        xhLbl = new("Crosshair") { BorderSides = ToolStripStatusLabelBorderSides.All, ToolTipText = "Crosshair (X)" },
        shiftLbl = new("Shift: square") { ForeColor = SystemColors.GrayText, ToolTipText = "Hold Shift to keep lines at 0°, 45° or 90°" };
    /// <summary>
    /// Public so the caller can set it. A value of zero or less makes MemLine report only the
    /// whole-program figure.
    /// </summary>
    public int MemBefore;                                  // megabytes before the picture opened
    private readonly ToolStripButton undoB = new("Undo") { ToolTipText = "Undo (Ctrl+Z)" },
                                     redoB = new("Redo") { ToolTipText = "Redo (Ctrl+Y)" },
                                     delB = new("Delete") { ToolTipText = "Delete what is picked (Del)" };
    /// <summary>
    /// The Scale, Measure and Edit drop-downs are filled in the constructor. Colour and Fill show a
    /// swatch of the current choice.
    /// </summary>
    private readonly ToolStripDropDownButton colour = new("Colour"), fill = new("Fill: none"), scale = new("Scale"),
                                             measure = new("Measure"), edit = new("Edit");
    /// <summary>
    /// All three boxes are drop-down lists, so only the listed values can be picked.
    /// </summary>
    private readonly ToolStripComboBox
        widthBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 64, ToolTipText = "Line width" },
        stampBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 170, ToolTipText = "Stamp" },
        counterBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, AutoSize = false, Width = 140, ToolTipText = "Counter" };
    private readonly ToolStripTextBox find = new() { AutoSize = false, Width = 150,       // search the sheet's own words
        ToolTipText = "Search the sheet's own words (Ctrl+F; Enter for the next)" };
    /// <summary>
    /// Tool buttons keyed by the tool keys in ToolList. They are used to tick the current tool, to
    /// enable tools per page, and to tell whether a Tool Chest entry has a desktop tool at all.
    /// </summary>
    private readonly Dictionary<string, ToolStripButton> tools;
    /// <summary>
    /// Runs parallel to counterBox's items: index i in the box maps to counterIds[i]. The last
    /// entry, null, stands for "New counter".
    /// </summary>
    private readonly List<string> counterIds = new();
    /// <summary>
    /// finding stops a second search from starting while one is awaited. finished makes Finish run
    /// only once.
    /// </summary>
    private bool finding, finished;
    private string findQ = "";                     // the text the current hits were found for
    /// <summary>
    /// Started when the first picture is on screen. It refreshes the status line every two seconds
    /// so the memory figure stays current; Finish stops it and OnFormClosed disposes it.
    /// </summary>
    private readonly System.Windows.Forms.Timer memTick = new() { Interval = 2000 };
    private NativePdfThumbs? thumbs;                // the pages down the left, on demand
    private int openMs;                            // filled in when the first picture is on screen
    /// <summary>
    /// The last message, shown first on the status line until something replaces it. Say("") clears
    /// it.
    /// </summary>
    private string said = "";

    /// <summary>
    /// Hex colours for the Colour menu. Each one becomes a menu item with its own swatch.
    /// </summary>
    private static readonly string[] Std = { "#E53935", "#F4511E", "#FB8C00", "#B8930F", "#7CB342", "#2E7D32", "#00897B", "#00ACC1",
        "#1E63C4", "#283593", "#8E5BD0", "#D81B60", "#6D4C41", "#78909C", "#22282E", "#FFFFFF" };
    /// <summary>
    /// Offered as invariant-culture strings (0.5 shows as "0.5"), so the parse in the width handler
    /// reads them back the same way on any locale.
    /// </summary>
    private static readonly double[] Widths = { 0.5, 1, 1.5, 2, 3, 4, 5, 6, 8, 10, 12, 16, 20, 24, 32, 40, 48, 56, 64 };
    /// <summary>
    /// "none" comes first and stands for no fill. The others are hex colours.
    /// </summary>
    private static readonly string[] Fills = { "none", "#E53935", "#FB8C00", "#FFE600", "#7CB342", "#2E7D32", "#00ACC1", "#1E63C4",
        "#8E5BD0", "#D81B60", "#6D4C41", "#78909C", "#22282E", "#FFFFFF" };
    /// <summary>
    /// The Stamp box shows these in this order, with the first one selected at start.
    /// </summary>
    private static readonly string[] Stamps = { "APPROVED", "APPROVED AS NOTED", "REVISE AND RESUBMIT", "NOT APPROVED", "FOR CONSTRUCTION", "CHECKED" };
    /// <summary>
    /// The key is what SetTool and the canvas use, and the label is the button text. The third
    /// field only feeds the tooltip; the shortcuts themselves are handled in ProcessCmdKey.
    /// </summary>
    private static readonly (string key, string label, string keys)[] ToolList =
    {
        ("select", "Select", "V"), ("hand", "Hand", "Space"), ("lasso", "Lasso", "draw round markups"),
        ("pen", "Pen", "P"), ("hl", "Highlight", "H"), ("line", "Line", "L"), ("arrow", "Arrow", "A"),
        ("rect", "Rectangle", "R"), ("ellipse", "Ellipse", "E"), ("cloud", "Cloud", "C"), ("polyline", "Polyline", "N"),
        ("polygon", "Polygon", "Shift+N"), ("arc", "Arc", "Shift+A"), ("dim", "Dimension", "Shift+D"), ("text", "Text", "T"),
        ("callbox", "Callout", "Q"), ("stamp", "Stamp", "Shift+S"), ("len", "Length", "Shift+Alt+L"),
        ("poly", "Polylength", "Shift+Alt+P"), ("area", "Area", "Shift+Alt+A"), ("count", "Count", "Shift+Alt+C"),
        ("ang", "Angle", "Shift+Alt+G"), ("diam", "Diameter", "Shift+Alt+D"), ("perim", "Perimeter", "Shift+Alt+M"),
        ("vol", "Volume", "Shift+Alt+V")
    };
    /// <summary>
    /// PageWays and PageKeys run in parallel: the index of the label the user chose picks the key
    /// sent to ApplyPages.
    /// </summary>
    private static readonly string[] PageWays = { "All pages", "Pages", "Even pages", "Odd pages", "Landscape pages", "Portrait pages" };
    private static readonly string[] PageKeys = { "all", "range", "even", "odd", "land", "port" };
    /// <summary>
    /// SlopeWays and SlopeKeys run in parallel. The last label maps to a null key, which SetSlope
    /// receives as "no slope".
    /// </summary>
    private static readonly string[] SlopeWays = { "Pitch in degrees", "1 in …", "Rise or drop over a run (mm)", "No slope" };
    private static readonly string?[] SlopeKeys = { "deg", "ratio", "rise", null };

    /// Opens the sheet (doc is already open, on whichever thread). OnDone
    /// receives what the screen decided, exactly once.
    public NativePdfWindow(NativePdfDoc doc, string name, string product,
        int startPage, int sheetRot, string author, long t0, Func<int> memMB,
        JsonNode? req = null)
    {
        // Sets the window size from the screen under the cursor: 1500×980 logical pixels scaled by
        // DPI, capped at 90% of the working area. At 144 DPI on a 1920-wide working area the width
        // is min(2250, 1728) = 1728.
        this.doc = doc; this.author = author; this.t0 = t0; this.memMB = memMB;
        Text = name + " · " + product + " (native)";
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = SystemFonts.MessageBoxFont!;
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        double dpi = this.ScreenDpi() / 96.0;
        Size = new Size((int)Math.Min(1500 * dpi, wa.Width * 0.9),
                        (int)Math.Min(980 * dpi, wa.Height * 0.9));
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size((int)(640 * dpi), (int)(420 * dpi));
        // The icon is optional. A missing or unreadable file leaves the default icon and does not
        // stop the window from opening.
        try
        {
            string ico = System.IO.Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (System.IO.File.Exists(ico)) Icon = new Icon(ico);
        }
        catch { }

        // Loads the request before the toolbars are built, because the code below reads
        // view.Items, view.Color and view.PageCount from the loaded canvas.
        view = new NativePdfCanvas(doc, startPage, sheetRot) { Dock = DockStyle.Fill, Author = author };
        view.Load(req);

        // ----- the two toolbars across the top ------------------------
        var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 2, 8, 2),
                                  RenderMode = ToolStripRenderMode.System, CanOverflow = true };
        tools = new Dictionary<string, ToolStripButton>();
        // One button per ToolList entry. Hand starts ticked, separators go before Pen and Length,
        // and the Scale menu sits right after Stamp.
        foreach (var (key, label, keys) in ToolList)
        {
            if (key is "pen" or "len") bar.Items.Add(new ToolStripSeparator());
            var b = new ToolStripButton(label) { ToolTipText = label + " (" + keys + ")",
                                                 Checked = key == "hand" };
            b.Click += (_, _) => SetTool(key);
            tools[key] = b;
            bar.Items.Add(b);
            if (key == "stamp")
            {
                bar.Items.Add(new ToolStripSeparator());
                scale.ToolTipText = "The sheet's scale";
                bar.Items.Add(scale);
            }
        }
        measure.ToolTipText = "Radius, arc length, wall area and slope";
        bar.Items.Add(measure);

        var bar2 = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8, 2, 8, 2),
                                   RenderMode = ToolStripRenderMode.System, CanOverflow = true };
        // Picking a colour sets it for the next markup, updates the button's swatch, and restyles
        // the picked markups when there are any.
        foreach (string c in Std)
        {
            var m = new ToolStripMenuItem(c, Swatch(c));
            m.Click += (_, _) => { view.Color = c; colour.Image = Swatch(c);
                                   if (view.Sel != null) view.Restyle(x => x.Color = c); };
            colour.DropDownItems.Add(m);
        }
        colour.Image = Swatch(view.Color); colour.ToolTipText = "Line colour";
        foreach (string c in Fills)
        {
            // "None" clears the canvas's fill for new markups (FillC null). On restyle, only
            // rectangles, ellipses, clouds, polygons and callouts take the fill. A fill colour on
            // a markup with no opacity gets 0.25: picking #1E63C4 with a rectangle picked gives
            // Fill "#1E63C4" and FillOp 0.25, while a picked line is left as it was.
            var m = new ToolStripMenuItem(c == "none" ? "None" : c, c == "none" ? null : Swatch(c));
            m.Click += (_, _) => { view.FillC = c == "none" ? null : c;
                                   fill.Text = c == "none" ? "Fill: none" : "Fill";
                                   fill.Image = c == "none" ? null : Swatch(c);
                                   if (view.Sel != null) view.Restyle(m2 =>
                                   {
                                       if (m2.K is "rect" or "ellipse" or "cloud" or "polygon" or "callbox")
                                       { m2.Fill = c; if (c != "none" && m2.FillOp is null) m2.FillOp = 0.25; }
                                   }); };
            fill.DropDownItems.Add(m);
        }
        fill.ToolTipText = "Fill (rectangles, ellipses, clouds, polygons)";
        // The list is filled with invariant strings and "2" is selected, so new markups start at
        // width 2.
        foreach (double w in Widths) widthBox.Items.Add(w.ToString(System.Globalization.CultureInfo.InvariantCulture));
        widthBox.SelectedItem = "2";
        widthBox.SelectedIndexChanged += (_, _) =>
        {
            if (double.TryParse(widthBox.SelectedItem?.ToString(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double w))
            {
                // A new markup starts at the width that is showing; the picked
                // markups take it only where their own width differs.
                view.LineW = w;
                // Restyle runs only when some picked markup's width differs by more than 1e-9.
                // With nothing picked, Sels is empty and only LineW changes.
                if (view.Sels.Any(m => Math.Abs(m.W - w) > 1e-9))
                    view.Restyle(m => m.W = w);
            }
            // Focus returns to the canvas so the next key press goes to the drawing, not the combo
            // box.
            view.Focus();
        };
        foreach (string s in Stamps) stampBox.Items.Add(s);
        stampBox.SelectedIndex = 0;
        // A null selection falls back to "APPROVED".
        stampBox.SelectedIndexChanged += (_, _) => { view.StampText = stampBox.SelectedItem?.ToString() ?? "APPROVED"; view.Focus(); };
        // Lists the canvas's count items by label and keeps their ids in counterIds, then adds
        // "New counter" with a null id. With no counters, counterIds[0] is null and the only entry
        // is selected. With counters A and B the box is [A, B, New counter], index 0 is selected
        // and CountItem is A's id.
        foreach (var kv in view.Items.Where(x => x.Value.cat == "count"))
        { counterBox.Items.Add(kv.Value.label); counterIds.Add(kv.Key); }
        counterBox.Items.Add("New counter"); counterIds.Add(null);
        counterBox.SelectedIndex = counterIds[0] is null ? counterBox.Items.Count - 1 : 0;
        view.CountItem = counterIds[0];
        // Switching counters also cancels any drawing in progress, so a half-placed count cannot
        // land on the wrong counter.
        counterBox.SelectedIndexChanged += (_, _) =>
        { view.CountItem = counterBox.SelectedIndex >= 0 ? counterIds[counterBox.SelectedIndex] : null; view.CancelDraw(); view.Focus(); };

        // BarsPaint after each action brings the Undo, Redo and Delete enabled states up to date.
        undoB.Click += (_, _) => { view.Undo(); BarsPaint(); };
        redoB.Click += (_, _) => { view.Redo(); BarsPaint(); };
        delB.Click += (_, _) => { view.DeleteSel(); BarsPaint(); };

        var zoomOut = new ToolStripButton("−") { ToolTipText = "Zoom out (Ctrl+−)" };
        var zoomFit = new ToolStripButton("Fit") { ToolTipText = "Fit the page (Ctrl+0)" };
        var zoomIn = new ToolStripButton("+") { ToolTipText = "Zoom in (Ctrl++)" };
        // The zoom factors are reciprocal (0.8 × 1.25 = 1), so zooming out and then in returns to
        // the same zoom.
        zoomOut.Click += (_, _) => view.ZoomBy(0.8);
        zoomFit.Click += (_, _) => view.Fit();
        zoomIn.Click += (_, _) => view.ZoomBy(1.25);
        var findNext = new ToolStripButton("Find") { ToolTipText = "Find the next place (Enter)" };
        findNext.Click += (_, _) => FindNext();
        // Enter runs the next search. Escape clears the text and the highlighted hits (Hit = -1
        // means none) and hands focus back to the drawing.
        find.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; FindNext(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; find.Text = ""; view.Hits = new(); view.Hit = -1; view.Invalidate(); view.Focus(); }
        };
        // The pages down the left of the drawing.
        var pagesB = new ToolStripButton("Pages") { CheckOnClick = true, ToolTipText = "The pages down the left" };

        bar2.Items.AddRange(new ToolStripItem[]
        {
            colour, new ToolStripLabel("Width"), widthBox, fill,
            new ToolStripSeparator(), new ToolStripLabel("Stamp"), stampBox,
            new ToolStripLabel("Counter"), counterBox,
            new ToolStripSeparator(), undoB, redoB, delB, edit,
            new ToolStripSeparator(), zoomOut, zoomFit, zoomIn });
        // Page buttons and the Pages toggle only exist for sets of more than one page. PagePaint
        // keeps them enabled or disabled.
        if (view.PageCount > 1)
        {
            bar2.Items.Add(new ToolStripSeparator());
            prev.Click += (_, _) => view.GoTo(view.Page - 1);
            next.Click += (_, _) => view.GoTo(view.Page + 1);
            bar2.Items.AddRange(new ToolStripItem[] { pagesB, prev, pageLbl, next });
        }
        bar2.Items.AddRange(new ToolStripItem[] { new ToolStripSeparator(), find, findNext });

        var done = new ToolStripButton("Done") { Alignment = ToolStripItemAlignment.Right,
            Font = new Font(Font, FontStyle.Bold), ToolTipText = "Put the changes on the sheet (Enter)" };
        var cancel = new ToolStripButton("Cancel") { Alignment = ToolStripItemAlignment.Right,
            ToolTipText = "Close without the changes" };
        done.Click += (_, _) => Finish(true);
        cancel.Click += (_, _) => Finish(false);
        bar2.Items.AddRange(new ToolStripItem[] { done, cancel, count });

        // "cal" has no button in ToolList, so choosing Calibrate unticks every tool button.
        var calm = new ToolStripMenuItem("Calibrate: measure a length you know");
        calm.Click += (_, _) => SetTool("cal");
        scale.DropDownItems.Add(calm);
        // Preset ratios go through CalFromRatio. The first string is the stored scale label and
        // the second is the status message.
        foreach (int n in new[] { 50, 100, 200, 500 })
        {
            var m = new ToolStripMenuItem($"1:{n} on this sheet");
            m.Click += (_, _) => { view.SetScale(NativePdfMeasure.CalFromRatio(n), "1:" + n, $"Scale 1:{n}"); BarsPaint(); };
            scale.DropDownItems.Add(m);
        }
        var scalem = new ToolStripMenuItem("Another scale (1:N)…");
        // Accepts "1:250" or "250": the text is trimmed, a leading "1:" is dropped, and the rest
        // must parse as a positive invariant number. " 1:250 " gives n = 250 and the label
        // "1:250". "1:0" or "abc" gets the hint, and Cancel (null) does nothing.
        scalem.Click += (_, _) =>
        {
            string? r = NativePdfTextBox.Ask(this, "Scale", "e.g. 1:250 or 250", "Set");
            if (r is null) return;
            string t = r.Trim();
            if (t.StartsWith("1:")) t = t[2..];
            if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double n) && n > 0)
            { view.SetScale(NativePdfMeasure.CalFromRatio(n), "1:" + n.ToString(System.Globalization.CultureInfo.InvariantCulture), "Scale 1:" + n.ToString(System.Globalization.CultureInfo.InvariantCulture)); BarsPaint(); }
            else Say("Type a scale such as 1:250.");
        };
        scale.DropDownItems.Add(scalem);

        // Each menu item runs its action, then repaints and refocuses the canvas. The key argument
        // is only the shortcut text shown in the menu; ProcessCmdKey handles the keys themselves.
        void Add(ToolStripDropDownButton dd, string t, Action a, string? key = null)
        {
            var m = new ToolStripMenuItem(t) { ShortcutKeyDisplayString = key };
            m.Click += (_, _) => { a(); BarsPaint(); view.Focus(); };
            dd.DropDownItems.Add(m);
        }
        // Radius and Arc length both use the arc tool. ArcAm is set after SetTool, and SetTool
        // only clears ArcAm for tools other than arc.
        Add(measure, "Radius", () => { SetTool("arc"); view.ArcAm = "radius";
            Say("Radius: click the start, a point on the curve, then the end."); });
        Add(measure, "Arc length", () => { SetTool("arc"); view.ArcAm = "arc";
            Say("Arc length: click the start, a point on the curve, then the end."); });
        // ArcNext returns false when no polylength or area is being drawn, and that case only
        // shows the hint.
        Add(measure, "Arc segment (A) while measuring", () => { if (!view.ArcNext()) Say("Start a polylength or area first, then press A."); }, "A");
        measure.DropDownItems.Add(new ToolStripSeparator());
        Add(measure, "Height for wall area…", AskHeight);
        Add(measure, "Slope…", AskSlope);

        Add(edit, "Cut", () => view.Copy(true), "Ctrl+X");
        Add(edit, "Copy", () => view.Copy(false), "Ctrl+C");
        Add(edit, "Paste", () => view.Paste(false), "Ctrl+V");
        Add(edit, "Paste in place", () => view.Paste(true), "Ctrl+Shift+V");
        Add(edit, "Duplicate", view.Duplicate, "Ctrl+D");
        Add(edit, "Select all markups", () => { SetTool("select"); view.SelectAll(); }, "Ctrl+A");
        edit.DropDownItems.Add(new ToolStripSeparator());
        Add(edit, "Group", view.Group, "Ctrl+G");
        Add(edit, "Ungroup", view.Ungroup, "Ctrl+Shift+G");
        edit.DropDownItems.Add(new ToolStripSeparator());
        Add(edit, "Apply to pages…", AskPages);
        Add(edit, "Multiply…", AskMultiply);
        // The canvas can raise these same prompts itself, so they run the same code as the menu
        // items.
        view.AskPages += AskPages;
        view.AskMultiply += AskMultiply;
        view.AskHeight += AskHeight;
        view.AskSlope += AskSlope;
        var strip = new StatusStrip { SizingGrip = true };
        // The Snap and Crosshair status labels work as toggles, and BarsPaint redraws their text and
        // sunken border.
        snapLbl.Click += (_, _) => { view.ToggleSnap(); BarsPaint(); };
        xhLbl.Click += (_, _) => { view.ToggleXhair(); BarsPaint(); };
        strip.Items.AddRange(new ToolStripItem[] { status, snapLbl, xhLbl, shiftLbl, scaleLbl,
            new ToolStripStatusLabel("Native screens: switch back to the web screens in Settings ▸ You") { ForeColor = SystemColors.GrayText } });

        // Drawing docks FIRST: dock layout is decided by add order, last added
        // claiming a full edge.
        Controls.Add(view);
        // Created hidden. The Pages button's tick shows or hides it.
        if (view.PageCount > 1)
        {
            thumbs = new NativePdfThumbs(doc, view) { Dock = DockStyle.Left, Visible = false };
            Controls.Add(thumbs);
            pagesB.CheckedChanged += (_, _) => thumbs!.Visible = pagesB.Checked;
        }
        Controls.Add(bar2);
        Controls.Add(bar);
        Controls.Add(strip);
        bar.Dock = DockStyle.Top; bar2.Dock = DockStyle.Top; strip.Dock = DockStyle.Bottom;
        // The canvas events drive the repaints. ToolChanged passes fromView=true so SetTool only
        // updates the buttons and does not call back into view.SetTool.
        view.Changed += BarsPaint;
        view.Picked += BarsPaint;
        view.Say += Say;
        view.ToolChanged += () => SetTool(view.Tool, true);
        view.PageChanged += PagePaint;
        // Runs after the main layout. It may add the side panel and then bring the canvas to the
        // front so the canvas fills the space that is left.
        Setup4(bar, bar2);

        // Page label and toolbar state are painted once before any canvas event arrives.
        PagePaint(); BarsPaint();
        view.FirstPicture += () =>
        {
            // Converts Stopwatch ticks to milliseconds. A gap of 2.5 × Frequency ticks gives
            // openMs = 2500, shown as "opened in 2.50 s".
            openMs = (int)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
            StatusPaint();                       // the first thing said: opened in N seconds
            memTick.Start();
        };
        memTick.Tick += (_, _) => StatusPaint();
        // Closing by any route ends an open text edit first. keep is true only when Finish has not
        // yet run and the canvas holds changes. closing: true stops Finish from calling Close
        // again. After Done or Cancel, finished is already true and Finish returns at once.
        FormClosing += (_, _) =>
        {
            view.FinishEdit(true);
            Finish(!finished && view.Dirty, closing: true);
        };
        // Focus goes to the canvas so the single-letter tool keys work straight away.
        Shown += (_, _) => view.Focus();
    }

    /// <summary>
    /// Returns a new 14×14 bitmap filled with the colour and given a grey border. A hex string that
    /// will not parse paints red.
    /// </summary>
    private static Bitmap Swatch(string hex)
    {
        var b = new Bitmap(14, 14);
        using var g = Graphics.FromImage(b);
        try { g.Clear(ColorTranslator.FromHtml(hex)); }
        catch { g.Clear(Color.Red); }
        g.DrawRectangle(Pens.Gray, 0, 0, 13, 13);
        return b;
    }

    /// <summary>
    /// Stores the message (null becomes "") and repaints the status line, where it shows first.
    /// </summary>
    private void Say(string s) { said = s ?? ""; StatusPaint(); }

    /// <summary>
    /// Off the sheet's own page only Select and Hand are accepted; other requests do nothing. With
    /// fromView the canvas already holds the tool, so only the buttons follow. Otherwise the canvas
    /// is switched and any Tool Chest choice is dropped. A measuring tool on a sheet whose Cal is
    /// not above zero (which includes NaN) gets the set-the-scale hint.
    /// </summary>
    private void SetTool(string t, bool fromView = false)
    {
        if (t != "select" && t != "hand" && !view.OnSheetPage) return;
        if (!fromView)
        {
            view.SetTool(t);
            view.ChestTool4 = null;                       // a tool from the panel, used once
            view.ChestId4 = null;
        }
        if (t != "arc") view.ArcAm = null;                // a new tool says what you measure
        foreach (var kv in tools) kv.Value.Checked = kv.Key == t;
        if (fromView) { BarsPaint(); return; }
        if (t == "cal") Say("Calibrate: click two points a known distance apart.");
        else if (NativePdfCanvas.NeedsScale(t) && !(view.Cal > 0)) Say("Set the scale first: Scale ▸ Calibrate, or pick 1:100.");
        else Say("");
        view.Focus();
        BarsPaint();
    }

    /// <summary>
    /// Refreshes everything that follows canvas state. ScaleText yields "Scale not set" when there
    /// is no scale, so the status label shows that text as is, or "Scale 1:100", and the toolbar
    /// button shows "Scale" or "Scale 1:100".
    /// </summary>
    private void BarsPaint()
    {
        count.Text = view.Counts();
        undoB.Enabled = view.CanUndo; redoB.Enabled = view.CanRedo; delB.Enabled = view.Sel != null;
        string sc = NativePdfMeasure.ScaleText(view.Cal, view.CalBy);
        scaleLbl.Text = sc == "Scale not set" ? sc : "Scale " + sc;
        scale.Text = sc == "Scale not set" ? "Scale" : "Scale " + sc;
        snapLbl.Text = view.SnapOn ? "Snap: on" : "Snap: off";
        snapLbl.BorderStyle = view.SnapOn ? Border3DStyle.SunkenInner : Border3DStyle.Flat;
        xhLbl.Text = view.Xhair ? "Crosshair: on" : "Crosshair: off";
        xhLbl.BorderStyle = view.Xhair ? Border3DStyle.SunkenInner : Border3DStyle.Flat;
        StatusPaint();
    }

    /// <summary>
    /// Page numbers are shown one-based: page 0 of 3 reads "Page 1 of 3" with the previous button
    /// off. Off the sheet's own page the drawing tools are disabled, and a drawing tool in use is
    /// switched to Hand.
    /// </summary>
    private void PagePaint()
    {
        pageLbl.Text = $"Page {view.Page + 1} of {view.PageCount}";
        prev.Enabled = view.Page > 0; next.Enabled = view.Page < view.PageCount - 1;
        foreach (var kv in tools) if (kv.Key is not "hand" and not "select") kv.Value.Enabled = view.OnSheetPage && !view.Locked4;
        if (!view.OnSheetPage && view.Tool is not ("hand" or "select")) SetTool("hand");
        // Before the first picture the status still reads "Opening…", so there is nothing to
        // refresh.
        if (openMs > 0) StatusPaint();
    }

    /// <summary>
    /// Builds the status line as message · picked markup · opening line. With said "2 copies made",
    /// a picked "Rectangle" and openMs 1250 on 3 pages it reads "2 copies made · Rectangle · 3
    /// pages opened in 1.25 s · …".
    /// </summary>
    private void StatusPaint()
    {
        int pages = view.PageCount;
        string first = openMs <= 0 ? "Opening…"
            : $"{pages} page{(pages == 1 ? "" : "s")} opened in {openMs / 1000.0:0.00} s · {MemLine()}";
        string line = first;
        if (!view.OnSheetPage) line += " · markups go on this sheet's own page: go back to it to draw";
        string on = view.Picked3();
        if (on.Length > 0) line = on + " · " + line;
        if (said.Length > 0) line = said + " · " + line;
        status.Text = line;
    }

    /// "Multiply" copies the picked markups again and again, each spaced a set
    /// distance from the last: the way walls step along a run, or rooms line
    /// up. The distances are typed in millimetres, the way the scale is read.
    private void AskMultiply()
    {
        // Text that will not parse reads as 0. Copies run through Math.Max(1, …) with 0 turned
        // into 1: "abc" or "0" makes 1 copy, "-2" makes 1, and "4.7" makes 4. Multiply returns how
        // many it made, and the message is pluralised from that number.
        static double D(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
        if (view.Sel == null) { Say("Pick a markup first."); return; }
        var f = NativePdfTextBox.Form(this, "Multiply",
            "Copies of the picked markups, each the distance on from the last (mm at " +
            "the sheet's scale; down is +).",
            new (string, string, string[]?)[]
            {
                ("Across (mm)", "1000", null),
                ("Down (mm)", "0", null),
                ("How many copies", "3", null)
            },
            "Make the copies");
        if (f == null) return;
        int n = view.Multiply(D(f[0]), D(f[1]), Math.Max(1, (int)D(f[2]) == 0 ? 1 : (int)D(f[2])));
        Say($"{n} cop{(n == 1 ? "y" : "ies")} made");
        BarsPaint();
    }

    /// "Apply to pages": put the picked markups on their page (same place) on
    /// the other pages of this set. They are put on when you press Done.
    private void AskPages()
    {
        // A label not found by Array.IndexOf (-1) falls back to "all". The "Pages" choice needs
        // the range text, and a blank range stops before ApplyPages runs.
        if (view.Sel == null) { Say("Pick a markup first."); return; }
        var f = NativePdfTextBox.Form(this, "Apply to pages",
            "At the same spot on each page you choose (this page is left as it is). They go on when you press Done.",
            new (string, string, string[]?)[]
            {
                ("Which pages", PageWays[0], PageWays),
                ("Pages (e.g. 1-5, 8)", "", null)
            },
            "Apply");
        if (f == null) return;
        string k = PageKeys[Math.Max(0, Array.IndexOf(PageWays, f[0]))];
        if (k == "range" && f[1].Trim().Length == 0) { Say("Type the pages, e.g. 1-5, 8."); return; }
        view.ApplyPages(k, f[1]);
        BarsPaint();
    }

    /// "Height for wall area" and "Slope": the web app's prompts, with the
    /// same fields, defaults and rules for cancel/blank.
    private void AskHeight()
    {
        // Only picked lengths and polylengths take a height. The field starts at the first pick's
        // height, or 2700 when it has none. A blank or unparseable entry leaves v at 0, which
        // SetHeight receives as "take the height off".
        var picks = view.Sels.Where(m => m.K is "len" or "poly").ToList();
        if (picks.Count == 0) { Say("Pick a length or polylength first."); return; }
        var f = NativePdfTextBox.Form(this, "Height for wall area",
            "The wall area is the length times this height. Blank or 0 takes it off.",
            new (string, string, string[]?)[]
            {
                ("Height (mm)", (picks[0].H > 0 ? picks[0].H : 2700).ToString(
                    System.Globalization.CultureInfo.InvariantCulture), null)
            },
            "Set");
        if (f == null) return;            // the form reads Cancel as null
        double.TryParse(f[0], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v);
        view.SetHeight(v);
        BarsPaint();
    }

    private void AskSlope()
    {
        // Fields start from the first picked markup. A null kind shows "Pitch in degrees", and a
        // NaN value shows its blank default ("15" for the pitch, empty for rise and run).
        var picks = view.Sels.Where(m => m.K is "len" or "poly" or "area").ToList();
        if (picks.Count == 0) { Say("Pick a length, polylength or area first."); return; }
        string N(double v, string blank) => double.IsNaN(v)
            ? blank : v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var m0 = picks[0];
        var f = NativePdfTextBox.Form(this, "Slope",
            "The plan shows it flat; the slope gives the true length or area along it.",
            new (string, string, string[]?)[]
            {
                ("Given as", SlopeWays[Math.Max(0, Array.IndexOf(SlopeKeys, m0.SlopeKind ?? "deg"))], SlopeWays),
                ("Pitch ° or the … of 1 in …", N(m0.SlopeV, "15"), null),
                ("Rise / drop (mm)", N(m0.SlopeRise, ""), null),
                ("over a run of (mm)", N(m0.SlopeRun, ""), null)
            },
            "Set");
        if (f == null) return;
        static double D(string s) => double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;
        // The chosen label is mapped back to its key, so "No slope" sends null. Fields that will
        // not parse are sent as 0.
        string? k = SlopeKeys[Math.Max(0, Array.IndexOf(SlopeWays, f[0]))];
        view.SetSlope(k, D(f[1]), D(f[2]), D(f[3]));
        BarsPaint();
    }

    /// <summary>
    /// Steps to the next hit on this page when there is one. Otherwise it searches page by page,
    /// wrapping around. From the last of 3 hits on page 2 of 4 it tries pages 3, 0, 1, 2, so this
    /// page comes last. With no hits it starts at page 2: 2, 3, 0, 1. The first page with hits is
    /// shown at its first hit.
    /// </summary>
    private async void FindNext()
    {
        string q = find.Text.Trim(); if (q.Length == 0 || finding) return;
        if (q != findQ) { view.Hits = new(); view.Hit = -1; findQ = q; }
        if (view.Hits.Count > 0 && view.Hit < view.Hits.Count - 1)
        { view.Hit++; view.Show(view.Hits[view.Hit]); Say($"{view.Hit + 1} of {view.Hits.Count} on this page"); return; }
        for (int tries = 1; tries <= view.PageCount; tries++)
        {
            int p = (view.Page + (view.Hits.Count > 0 ? tries : tries - 1)) % view.PageCount;
            int rot = view.RotOf(p);
            // The flag is raised around each await so Enter pressed during a search is ignored.
            // finally lowers it even when Find throws.
            finding = true;
            List<double[]> hits;
            try { hits = await System.Threading.Tasks.Task.Run(() => doc.Find(p, q, rot)); }
            finally { finding = false; }
            // The window may have closed while the search ran, so nothing more is touched after
            // that.
            if (IsDisposed) return;
            if (hits.Count == 0) continue;
            if (p != view.Page) view.GoTo(p);
            view.Hits = hits; view.Hit = 0; view.Show(hits[0]);
            Say($"1 of {hits.Count} on this page");
            return;
        }
        // Reached only when no page matched. The highlights are cleared and the status line says
        // the text was not found.
        view.Hits = new(); view.Hit = -1; view.Invalidate();
        Say($"\"{q}\" isn't in this drawing's text");
    }

    /// What memory is in use, with the program's own share taken out: the
    /// whole program includes the browser it runs in behind the scenes, and
    /// saying "278 MB" as though this window used that much would invite the
    /// wrong worry.
    private string MemLine()
    {
        // The window's share is floored at zero. With 410 MB in use and 278 MB before it reads
        // "this window +132 MB (whole program 410 MB)". With MemBefore at zero it reads "410 MB in
        // use".
        int whole = memMB();
        int mine = Math.Max(0, whole - MemBefore);
        return MemBefore <= 0 ? $"{whole:N0} MB in use"
            : $"this window +{mine:N0} MB (whole program {whole:N0} MB)";
    }

    /// <summary>
    /// Handles shortcuts before the focused control sees them. Returning true consumes a key, and
    /// anything not listed goes to the base handler. keyData carries the modifiers, so S and
    /// Shift+S are different cases.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // As with the web screen: nothing for a screen you are not looking at,
        // nothing while a sheet is still drawing, nothing for the find box.
        if (!MainForm.EmbedActive(this) || find.Focused || q4 is { Focused: true } || cq4 is { Focused: true }
            || (view.Drawing && view.ContainsFocus && !view.Focused))
            return base.ProcessCmdKey(ref msg, keyData);
        // The is-pattern binds to Tool, so this reads Drawing && (Tool is "poly" or "area"): A
        // starts an arc segment only while a polylength or area is being drawn, and otherwise
        // picks the Arrow tool.
        bool arcable = view.Drawing && view.Tool is "poly" or "area";
        switch (keyData)
        {
            // Enter ends the shape being drawn. Failing that, it opens the words of a single
            // picked dimension, callout or text markup. Failing both, it acts as Done.
            case Keys.Enter:
                if (view.Drawing) { view.Finish(); BarsPaint(); }
                else if (view.Sel is { K: "dim" or "callbox" or "text" } && view.Sels.Count == 1)
                    view.BeginEditSel();                            // type the words into the markup
                else Finish(true);
                return true;
            // Every handled key repaints where the canvas state may have changed, then returns
            // true so no control also handles it.
            case Keys.Control | Keys.Z: view.Undo(); BarsPaint(); return true;
            case Keys.Control | Keys.Y: case Keys.Control | Keys.Shift | Keys.Z: view.Redo(); BarsPaint(); return true;
            case Keys.Control | Keys.F: find.Focus(); return true;
            case Keys.Control | Keys.Oemplus: case Keys.Control | Keys.Add: view.ZoomBy(1.25); return true;
            case Keys.Control | Keys.OemMinus: case Keys.Control | Keys.Subtract: view.ZoomBy(0.8); return true;
            case Keys.Control | Keys.D0: case Keys.Control | Keys.NumPad0: view.Fit(); return true;
            case Keys.Control | Keys.A: SetTool("select"); view.SelectAll(); BarsPaint(); return true;
            case Keys.Control | Keys.C: view.Copy(false); BarsPaint(); return true;
            case Keys.Control | Keys.X: view.Copy(true); BarsPaint(); return true;
            case Keys.Control | Keys.V: view.Paste(false); BarsPaint(); return true;
            case Keys.Control | Keys.Shift | Keys.V: view.Paste(true); BarsPaint(); return true;
            case Keys.Control | Keys.D: view.Duplicate(); BarsPaint(); return true;
            case Keys.Control | Keys.G: view.Group(); BarsPaint(); return true;
            case Keys.Control | Keys.Shift | Keys.G: view.Ungroup(); BarsPaint(); return true;
            case Keys.S: view.ToggleSnap(); BarsPaint(); return true;
            case Keys.X: view.ToggleXhair(); BarsPaint(); return true;
            case Keys.V: SetTool("select"); return true;
            case Keys.P: SetTool("pen"); return true;
            case Keys.H: SetTool("hl"); return true;
            case Keys.L: SetTool("line"); return true;
            case Keys.R: SetTool("rect"); return true;
            case Keys.A:
                if (arcable) { view.ArcNext(); return true; }            // start the next segment
                SetTool("arrow"); return true;
            case Keys.E: SetTool("ellipse"); return true;
            case Keys.C: SetTool("cloud"); return true;
            case Keys.N: SetTool("polyline"); return true;
            case Keys.Shift | Keys.N: SetTool("polygon"); return true;
            case Keys.T: SetTool("text"); return true;
            case Keys.Q: SetTool("callbox"); return true;
            case Keys.Shift | Keys.S: SetTool("stamp"); return true;
            case Keys.Shift | Keys.D: SetTool("dim"); return true;
            case Keys.Shift | Keys.A: SetTool("arc"); return true;
            case Keys.Alt | Keys.Shift | Keys.L: SetTool("len"); return true;
            case Keys.Alt | Keys.Shift | Keys.P: SetTool("poly"); return true;
            case Keys.Alt | Keys.Shift | Keys.A: SetTool("area"); return true;
            case Keys.Alt | Keys.Shift | Keys.C: SetTool("count"); return true;
            case Keys.Alt | Keys.Shift | Keys.G: SetTool("ang"); return true;
            case Keys.Alt | Keys.Shift | Keys.D: SetTool("diam"); return true;
            case Keys.Alt | Keys.Shift | Keys.M: SetTool("perim"); return true;
            case Keys.Alt | Keys.Shift | Keys.V: SetTool("vol"); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ----- Done / Cancel --------------------------------------------------

    private void Finish(bool keep, bool closing = false)
    {
        // The finished flag makes this run once. A locked sheet always sends keep=false. New
        // markups (null Id) are sent whole, existing ones as a Diff against their snapshot in Orig
        // (null means unchanged), and Orig ids no longer present are sent as deleted. With Orig
        // {a, b}, a moved and one new markup: marks [new], changed [a's diff], deleted [b].
        if (finished) return;
        finished = true;
        memTick.Stop();
        view.FinishEdit(true);                     // a half-typed callout counts
        if (view.Locked4) keep = false;            // read only: nothing comes back
        var marks = new JsonArray(); var changed = new JsonArray(); var deleted = new JsonArray();
        if (keep)
        {
            foreach (var m in view.Marks)
            {
                if (m.Id == null) { marks.Add(m.Json(author)); continue; }
                if (view.Orig.TryGetValue(m.Id, out var o))
                { var d = m.Diff(o); if (d != null) changed.Add(d); }
            }
            foreach (string id in view.Orig.Keys)
                if (!view.Marks.Any(m => m.Id == id)) deleted.Add(id);
        }
        // The three arrays are always present, and they are empty on Cancel.
        var r = new JsonObject { ["marks"] = marks, ["changed"] = changed, ["deleted"] = deleted };
        if (keep)
        {
            // The scale is sent only when it changed and is above zero, so a cleared scale is not
            // sent.
            if (view.Cal != view.Cal0 || view.CalBy != view.CalBy0)
            { if (view.Cal > 0) { r["cal"] = view.Cal; r["calBy"] = view.CalBy; } }
        }
        // Re-parsing gives a fresh node tree. A JsonNode can have only one parent, so the canvas's
        // own object cannot be attached here directly.
        if (keep && view.Pages1712.Count > 0)
            r["pages1712"] = JsonNode.Parse(view.Pages1712.ToJsonString());
        // Snap and crosshair choices go back whenever they changed, even on Cancel.
        if (view.SnapOn != view.SnapOn0 || view.Xhair != view.Xhair0)
            r["ui1712"] = new JsonObject { ["snap"] = view.SnapOn, ["xhair"] = view.Xhair };
        Finish4(r, keep);                                       // the panels' edits and changes
        // Stats are always sent, kept or not.
        r["stats"] = new JsonObject
        {
            ["openMs"] = openMs, ["memMB"] = memMB(), ["memBeforeMB"] = MemBefore,
            ["pages"] = view.PageCount, ["engine"] = "PDFium",
            ["snapPieces"] = view.SnapPieces,                 // how much geometry a snap could look at this sheet
            ["font"] = NativePdfFonts.Figtree ? "Figtree" : "Arial"
        };
        // An exception from the receiver is swallowed so closing still happens.
        try { OnDone?.Invoke(r); } catch { }
        // Close is posted with BeginInvoke so it runs after the current click or key handler has
        // returned. When the window is already closing, no second Close is started.
        if (!closing) BeginInvoke(() => { try { Close(); } catch { } });
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        memTick.Dispose();
        // Disposal of the document is started on the thread pool and not awaited, so the form
        // closes without waiting for it.
        _ = System.Threading.Tasks.Task.Run(doc.Dispose);
    }

    // ================================================================
    // The markups list and the four panels. Every button here calls back
    // into the program and redraws from what comes back.
    // ================================================================

    private TabControl? panels4;
    /// <summary>
    /// Markups list, Measurements list and Layers list. They stay null when Setup4 builds no
    /// panels, and each paint method checks for that.
    /// </summary>
    private ListView? list4, meas4, lay4;
    private ListView? chest4;
    private TextBox? q4, cq4;
    /// <summary>
    /// Status, author and subject filters, then the shown/hidden filter. Index 0 of each means no
    /// filter.
    /// </summary>
    private ComboBox? fSt4, fAu4, fSu4, fHid4;
    /// <summary>
    /// Sort column key from Cols4 and direction (1 ascending, -1 descending). Together they form
    /// ord4 keys such as "page+" or "date-".
    /// </summary>
    private string sortK4 = "page"; private int sortD4 = 1;
    private bool busy4;                                 // redrawing a panel is not the user's edit
    /// <summary>
    /// The rows the program sent, in its own order. ord4 arrays and the shown flags index into this
    /// list.
    /// </summary>
    private readonly List<JsonObject> rows4 = new();
    /// <summary>
    /// Keys are a column plus "+" or "-", for example "author-".
    /// </summary>
    private readonly Dictionary<string, int[]> ord4 = new();     // per column, the row order the program computed

    /// <summary>
    /// Null means the window has no route to the program, and Compare then shows a hint instead.
    /// AskCmp4 moves the answer back onto the window's thread with BeginInvoke before touching any
    /// control.
    /// </summary>
    public Action<string, JsonObject?, Action<JsonNode?>>? Ask4;   // (verb, body, answer)

    // ----------------------------------------------------------------
    // Panel plumbing
    // ----------------------------------------------------------------

    private void Setup4(ToolStrip bar, ToolStrip bar2)
    {
        // Does nothing unless the request carries a list4 or locked4 entry; && binds tighter than
        // ||, so either one being present is enough. A locked sheet disables the drawing tools.
        // The rest adds Arrange, Style, Compare, Print/export and Panels to the first toolbar and
        // builds the hidden tab control.
        var req = view.Req4;
        if (req == null || req["list4"] == null && req["locked4"] == null) return;   // answered with nothing at all
        if (view.Locked4)                              // read only: look only
        {
            foreach (var kv in tools) if (kv.Key is not "hand" and not "select") kv.Value.Enabled = false;
            Say("Markups are locked on the web (Document ▸ Security): look only; nothing here comes back.");
        }

        // ----- Arrange ----------------------------------------------
        var arrange = new ToolStripDropDownButton("Arrange") { ToolTipText = "Bring to front, Send to back, Align, Space evenly, Flip" };
        // Each Arrange item shows the message Arrange4 returns, then repaints.
        void Pick(string t, string how, string? key = null)
        { var m = new ToolStripMenuItem(t) { ShortcutKeyDisplayString = key };
          m.Click += (_, _) => { Say(view.Arrange4(how)); BarsPaint(); view.Focus(); }; arrange.DropDownItems.Add(m); }
        Pick("Bring to front", "front", "Ctrl+]");
        Pick("Send to back", "back", "Ctrl+[");
        arrange.DropDownItems.Add(new ToolStripSeparator());
        Pick("Align left", "left"); Pick("Align centre", "centre"); Pick("Align right", "right");
        Pick("Align top", "top"); Pick("Align middle", "middle"); Pick("Align bottom", "bottom");
        arrange.DropDownItems.Add(new ToolStripSeparator());
        Pick("Space evenly across", "across"); Pick("Space evenly down", "down");
        arrange.DropDownItems.Add(new ToolStripSeparator());
        Pick("Flip across", "flipacross"); Pick("Flip down", "flipdown");

        // ----- Style ------------------------------------------------
        var style = new ToolStripDropDownButton("Style") { ToolTipText = "Line styles, hatches and round corners" };
        var linem = new ToolStripMenuItem("Line style");
        style.DropDownItems.Add(linem);
        // Only name, dash, sym and every are copied, as deep clones, because the originals belong
        // to the request. The copy is serialised when the item is clicked, and a null result from
        // StyleSel4 shows the pick-lines hint.
        if (req["ls4"] is JsonArray styles)
            foreach (var s in styles)
                if (s is JsonObject so)
                {
                    var clean = new JsonObject
                    {
                        ["name"] = so["name"]?.DeepClone(), ["dash"] = so["dash"]?.DeepClone(),
                        ["sym"] = so["sym"]?.DeepClone(), ["every"] = so["every"]?.DeepClone()
                    };
                    var m = new ToolStripMenuItem(so["name"]?.ToString() ?? "Style");
                    m.Click += (_, _) => { Say(view.StyleSel4(clean.ToJsonString(), null, true) ?? "Pick lines first to give them a style."); BarsPaint(); };
                    linem.DropDownItems.Add(m);
                }
        { var m = new ToolStripMenuItem("Plain line"); m.Click += (_, _) => { Say(view.StyleSel4(null, null, true) ?? "Pick lines first."); BarsPaint(); }; linem.DropDownItems.Add(m); }
        var hatchm = new ToolStripMenuItem("Hatch");
        style.DropDownItems.Add(hatchm);
        // Hatch names come from hatch4. When it is missing, the Hatch menu holds only "None".
        foreach (string p in (req["hatch4"] as JsonArray)?.Select(n => n?.ToString()) ?? Array.Empty<string>())
        {
            string pat = p;
            var m = new ToolStripMenuItem(pat);
            m.Click += (_, _) =>
            {
                string? r = NativePdfTextBox.Ask(this, "Hatch: " + pat, "Scale, angle (e.g. 1, 45)", "Apply");
                if (r == null) return;
                // Reads "scale, angle", split on commas or spaces, with unreadable parts as NaN.
                // Scale must be above zero, otherwise 1; a NaN angle becomes 0. "2, 30" gives 2
                // and 30, "x" gives 1 and 0, and "-1 45" gives 1 and 45. The hatch takes the first
                // picked markup's colour, or black.
                double[] n = r.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => double.TryParse(t, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : double.NaN).ToArray();
                double sc = n.Length > 0 && n[0] > 0 ? n[0] : 1, ang = n.Length > 1 && !double.IsNaN(n[1]) ? n[1] : 0;
                string col = view.Sel?.Color ?? "#000000";
                Say(view.StyleSel4(null, new JsonObject { ["p"] = pat, ["sc"] = sc, ["ang"] = ang, ["col"] = col }.ToJsonString(), false)
                    ?? "Pick a rectangle, ellipse, cloud or area first.");
                BarsPaint();
            };
            hatchm.DropDownItems.Add(m);
        }
        { var m = new ToolStripMenuItem("None"); m.Click += (_, _) => { Say(view.StyleSel4(null, null, false) ?? "Pick an outline first."); BarsPaint(); }; hatchm.DropDownItems.Add(m); }
        { var m = new ToolStripMenuItem("Round corners…");
          m.Click += (_, _) =>
          {
              // "500: 2, 3" gives radius 500 and corners [1, 2], turned from one-based to
              // zero-based with anything below 1 dropped. "500" gives an empty list, meaning all
              // corners. !(rad > 0) also rejects NaN.
              string? r = NativePdfTextBox.Ask(this, "Round corners",
                  "Radius in mm, then the corners (e.g. 500 or 500: 2, 3); none listed: all", "Round");
              if (r == null) return;
              var p = r.Split(':');
              if (!double.TryParse(p[0].Trim(), System.Globalization.NumberStyles.Float,
                  System.Globalization.CultureInfo.InvariantCulture, out double rad) || !(rad > 0))
              { Say("Type a radius in mm."); return; }
              int[] which = p.Length > 1
                  ? p[1].Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => int.TryParse(t, out int i) ? i - 1 : -1).Where(i => i >= 0).ToArray()
                  : Array.Empty<int>();
              Say(view.RoundSel4(rad, which));
              BarsPaint();
          };
          style.DropDownItems.Add(m); }

        // ----- Compare ----------------------------------------------
        var cmp = new ToolStripDropDownButton("Compare") { ToolTipText = "Compare with an older drawing (red: only in the older, blue: only in this one)" };
        // Each compare entry needs a v. Its label falls back to v when absent.
        if (req["cmp4"] is JsonArray others)
            foreach (var o in others)
            {
                string v = o?["v"]?.ToString()!; string lab = o?["label"]?.ToString() ?? v;
                var m = new ToolStripMenuItem("With " + lab);
                m.Click += (_, _) => AskCmp4(v, lab);
                cmp.DropDownItems.Add(m);
            }
        // A disabled placeholder appears only when no compare entries came with the request.
        if (cmp.DropDownItems.Count == 0)
            cmp.DropDownItems.Add(new ToolStripMenuItem("No other sheet or revision to compare with") { Enabled = false });
        cmp.DropDownItems.Add(new ToolStripSeparator());
        { var m = new ToolStripMenuItem("Next change"); m.Click += (_, _) => { view.CmpNext4(); Say(view.CmpBoxes4.Count == 0 ? "No changes found." : $"Change {view.CmpAt4 + 1} of {view.CmpBoxes4.Count}"); }; cmp.DropDownItems.Add(m); }
        { var m = new ToolStripMenuItem("Compare off"); m.Click += (_, _) => { view.SetCmp4(null); Say("Compare off"); }; cmp.DropDownItems.Add(m); }

        // ----- Print / export -----------------------------------------
        var outB = new ToolStripDropDownButton("Print / export") { ToolTipText = "Your changes go on the sheet, then the web's own print or file is made" };
        // Each export keeps the changes: Out4 records which output is wanted, and Finish(true)
        // sends it with the result and closes.
        void Out(string t, string how)
        { var m = new ToolStripMenuItem(t); m.Click += (_, _) => { view.Out4 = how; Finish(true); }; outB.DropDownItems.Add(m); }
        Out("Print…", "print");
        Out("The set with markups (PDF)", "pdf");
        Out("The set without markups (PDF)", "clean");
        Out("Flatten markups on this page…", "flat");
        Out("Markups summary (PDF)", "sum");
        Out("Markups list (CSV)", "csv");
        Out("Measurements (Excel)", "xl");

        var panB = new ToolStripButton("Panels") { CheckOnClick = true, ToolTipText = "Markups List, Measurements, Layers and Tool Chest" };
        bar.Items.AddRange(new ToolStripItem[] { new ToolStripSeparator(), arrange, style, cmp, outB, panB });

        // Width is 420 logical pixels scaled by DPI. Docking runs from the back of the z-order to
        // the front, so bringing the canvas to the front last lets it fill what the bars and panel
        // leave.
        panels4 = new TabControl { Dock = DockStyle.Right, Width = (int)(420 * this.ScreenDpi() / 96.0), Visible = false };
        panels4.TabPages.Add(ListTab4());
        panels4.TabPages.Add(MeasTab4());
        panels4.TabPages.Add(LayerTab4());
        panels4.TabPages.Add(ChestTab4());
        Controls.Add(panels4);
        panels4.BringToFront();
        view.BringToFront();
        // The panel repaints when shown, on a tab change and after each canvas change. A new pick
        // only repaints the Markups list, and only while that tab is on screen.
        panB.CheckedChanged += (_, _) => { panels4.Visible = panB.Checked; if (panB.Checked) Refresh4(); };
        panels4.SelectedIndexChanged += (_, _) => Refresh4();
        view.Changed += Refresh4;
        view.Picked += () => { if (panels4.Visible && panels4.SelectedIndex == 0) PaintList4(); };
    }

    private void AskCmp4(string with, string label)
    {
        // The request names the sheet through sheet4. A null answer or one carrying "error"
        // reports failure; otherwise the canvas draws the compare boxes and the message gives
        // their count.
        if (Ask4 == null) { Say("Compare needs the page: close and use Compare on the web screen."); return; }
        Say("Comparing with " + label + "…");
        Ask4("compare", new JsonObject { ["sheet"] = view.Req4?["sheet4"]?.ToString(), ["with"] = with }, r => { if (IsDisposed) return; try { BeginInvoke(() =>
        {
            if (r == null || r["error"] != null) { Say("Couldn't compare: " + (r?["error"]?.ToString() ?? "no answer")); return; }
            view.SetCmp4(r);
            Say($"Compared with {label}: red is only in the older drawing, blue only in this one · {view.CmpBoxes4.Count} change{(view.CmpBoxes4.Count == 1 ? "" : "s")} boxed (Compare ▸ Next change)");
        }); } catch (InvalidOperationException) { } });
    }

    private void Refresh4()
    {
        // Only the visible tab is repainted; the Tool Chest tab paints when it is built and as its
        // search changes. busy4 blocks re-entry while painting and makes the layer tick handler
        // ignore ticks set by the repaint.
        if (panels4 == null || !panels4.Visible || busy4) return;
        busy4 = true;
        try
        {
            switch (panels4.SelectedIndex)
            {
                case 0: PaintList4(); break;
                case 1: PaintMeas4(); break;
                case 2: PaintLayers4(); break;
            }
        }
        finally { busy4 = false; }
    }

    /// <summary>
    /// Null reads as an empty string, so the row code can test Length without null checks.
    /// </summary>
    private static string S(JsonNode? n) => n?.ToString() ?? "";

    // ----------------------------------------------------------------
    // Markups List
    // ----------------------------------------------------------------

    private TabPage ListTab4()
    {
        // Builds the filter bar and the list, then loads rows, sort orders, sort key and
        // direction, search text and filters from list4. A missing sort key gives "page", and a
        // negative d gives descending.
        var page = new TabPage("Markups");
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        q4 = new TextBox { Width = 140, PlaceholderText = "Search" };
        fSt4 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        fAu4 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        fSu4 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        fHid4 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
        bar.Controls.AddRange(new Control[] { q4, fSt4, fAu4, fSu4, fHid4 });
        list4 = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
        foreach ((string t, int w) in new[] { ("Subject", 110), ("Page", 60), ("Comments", 150), ("Author", 80),
                ("Date", 80), ("Status", 80), ("Colour", 50), ("Layer", 80), ("Space", 70) })
            list4.Columns.Add(t, w);
        var data = view.Req4?["list4"];
        if (data?["rows"] is JsonArray rows) foreach (var n in rows) if (n is JsonObject o) rows4.Add(o);
        if (data?["ord"] is JsonObject ord)
            foreach (var kv in ord)
                if (kv.Value is JsonArray a) ord4[kv.Key] = a.Select(x => (int)D(x)).ToArray();
        sortK4 = S(data?["sort"]?["k"]) is { Length: > 0 } k ? k : "page";
        sortD4 = D(data?["sort"]?["d"]) < 0 ? -1 : 1;
        q4.Text = S(data?["q"]);
        // Keeps the saved filter only when it is among the values; otherwise the "all" entry is
        // selected.
        void Fill(ComboBox cb, string all, IEnumerable<string> vals, string cur)
        {
            cb.Items.Clear(); cb.Items.Add(all); foreach (string v in vals) cb.Items.Add(v);
            cb.SelectedItem = cur != null && cur.Length > 0 && cb.Items.Contains(cur) ? cur : all;
        }
        Fill(fSt4, "Status: all", Uniq("status"), S(data?["f"]?["status"]));
        Fill(fAu4, "Author: all", Uniq("author"), S(data?["f"]?["author"]));
        Fill(fSu4, "Subject: all", Uniq("subject"), S(data?["f"]?["subject"]));
        fHid4.Items.AddRange(new object[] { "Shown and hidden", "Shown only", "Hidden only" });
        fHid4.SelectedIndex = S(data?["hid"]) == "shown" ? 1 : S(data?["hid"]) == "hidden" ? 2 : 0;
        // Distinct non-empty values of one field across all rows, sorted in the current culture.
        IEnumerable<string> Uniq(string t) => rows4.Select(u => S(u[t])).Where(x => x.Length > 0).Distinct().OrderBy(x => x, StringComparer.CurrentCulture);
        q4.TextChanged += (_, _) => PaintList4();
        foreach (var cb in new[] { fSt4, fAu4, fSu4, fHid4 }) cb.SelectedIndexChanged += (_, _) => PaintList4();
        // Clicking the sorted column flips its direction, and another column starts ascending:
        // page+ then page gives page-, and then Author gives author+.
        list4.ColumnClick += (_, e) => { string k = Cols4[e.Column]; sortD4 = sortK4 == k ? -sortD4 : 1; sortK4 = k; PaintList4(); };
        list4.ItemActivate += (_, _) => GoRow4();
        // A left click opens the row just as activation does. A right click opens the status menu.
        list4.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) StatusMenu4(e.Location);
            else if (e.Button == MouseButtons.Left) GoRow4();
        };
        page.Controls.Add(list4);                     // fill first so the bar lands above it
        page.Controls.Add(bar);
        return page;
    }

    /// <summary>
    /// Must match the order of the list's columns: ColumnClick and the header arrows index this
    /// array by column position.
    /// </summary>
    private static readonly string[] Cols4 = { "subject", "page", "comments", "author", "date", "status", "colour", "layer", "space" };
    /// <summary>
    /// Null, or a node that is not a number, reads as 0.
    /// </summary>
    private static double D(JsonNode? n) { try { return n?.GetValue<double>() ?? 0; } catch { return 0; } }

    /// The current sheet's mark for a row, if it is one.
    private NativePdfMark? MarkOf4(string? id) => view.Marks.FirstOrDefault(m => m.Id == id || m.Nid == id);

    private void PaintList4()
    {
        if (list4 == null) return;
        string Pick(ComboBox cb) => cb.SelectedIndex <= 0 ? "" : cb.SelectedItem!.ToString()!;
        string hid = fHid4!.SelectedIndex == 1 ? "shown" : fHid4.SelectedIndex == 2 ? "hidden" : "all";
        var shown = new bool[rows4.Count];
        var cells = new string[rows4.Count][];
        for (int i = 0; i < rows4.Count; i++)
        {
            var o = rows4[i];
            bool nat = o["nat"] is JsonValue jv && jv.TryGetValue<bool>(out bool b) && b;
            var m = nat ? MarkOf4(S(o["id"])) : null;
            // A skipped row keeps shown[i] false and cells[i] null. Both ordering routes keep
            // shown rows only, so a null row never reaches a ListViewItem.
            if (nat && m == null) continue;            // another sheet's: no refs to read back
            cells[i] = new[] { S(o["subject"]), S(o["page"]) + (S(o["sheet"]).Length > 0 ? " " + S(o["sheet"]) : ""),
                S(o["comments"]), S(o["author"]), S(o["dateText"]), m?.Status ?? S(o["status"]),
                S(o["colour"]), S(o["layer"]), S(o["space"]) };
            var cells2 = new[] { cells[i][0], S(o["page"]), cells[i][2], cells[i][3], cells[i][4],
                cells[i][5], cells[i][6], cells[i][7], cells[i][8] };
            shown[i] = NativePdfPanels.ListMatch(cells2, Pick(fSt4!), Pick(fAu4!), Pick(fSu4!),
                q4!.Text, hid, o["hidden"] is JsonValue jv2 && jv2.TryGetValue<bool>(out bool h) && h);
        }
        // The key joins the column and direction, for example "date-". Keep narrows the program's
        // order to the rows that are shown.
        int[] order = ord4.TryGetValue(sortK4 + (sortD4 > 0 ? "+" : "-"), out int[]? o2)
            ? NativePdfPanels.Keep(o2, shown)              // the program's order, the shown rows only
            : Enumerable.Range(0, rows4.Count).Where(i => shown[i]).ToArray();
        list4.BeginUpdate(); list4.Items.Clear();
        foreach (int i in order.Take(2000))
        {
            var it = new ListViewItem(cells[i]) { Tag = S(rows4[i]["id"]) };
            // The row of the canvas's picked markup, matched by Id or else Nid, is selected to
            // mirror the drawing.
            if (view.Sel != null && (view.Sel.Id ?? view.Sel.Nid) == S(rows4[i]["id"])) it.Selected = true;
            list4.Items.Add(it);
        }
        foreach (var m in view.Marks.Where(m => m.Id == null))        // new here since the answer came back
            list4.Items.Add(new ListViewItem(new[] { m.Subject ?? m.K, "this sheet", m.Text ?? "", m.Author ?? "", "new",
                m.Status, m.Color ?? "", m.Ml ?? (m.Meas ? "Measurements" : "Markups"), "" })
            { Tag = view.Ref4(m), ForeColor = SystemColors.GrayText });
        // Strips any old ▲/▼ from each header and adds one to the sorted column only.
        for (int i = 0; i < list4.Columns.Count; i++)
            list4.Columns[i].Text = list4.Columns[i].Text.TrimEnd(' ', '▲', '▼') +
                (Cols4[i] == sortK4 ? (sortD4 > 0 ? " ▲" : " ▼") : "");
        list4.EndUpdate();
    }

    private void GoRow4()
    {
        // A row for a markup on this sheet switches to Select and picks it on the canvas.
        // Otherwise the row's here flag decides which explanation is shown.
        if (list4!.SelectedItems.Count == 0) return;
        string? id = list4.SelectedItems[0].Tag as string;
        var m = MarkOf4(id);
        if (m != null)
        {
            if (view.Tool != "select") SetTool("select");
            view.Pick4(m);
            return;
        }
        // Another sheet's, or one the web draws here and the desktop shows in the picture.
        var o = rows4.FirstOrDefault(x => S(x["id"]) == id);
        if (o == null) return;
        bool here = o["here"] is JsonValue jv && jv.TryGetValue<bool>(out bool b) && b;
        Say(here
            ? "That markup is drawn by the web screen (it shows here as part of the picture): change it there."
            : $"That markup is on page {S(o["page"])} {S(o["sheet"])}: open that sheet to see it.");
    }

    /// The Status column's edit: the statuses the row offers, or the usual ones.
    private void StatusMenu4(Point at)
    {
        // Ignored on a locked sheet or away from any row. The row's own opts list is offered when
        // present, otherwise a fixed list. A markup not on this sheet only gets the hint.
        // Duplicate statuses appear once, and the current status is ticked.
        var hit = list4!.GetItemAt(at.X, at.Y);
        if (hit == null || view.Locked4) return;
        hit.Selected = true;
        string? id = hit.Tag as string;
        var m = MarkOf4(id);
        var opts = rows4.FirstOrDefault(x => S(x["id"]) == id)?["opts"] as JsonArray;
        var offered = opts?.Select(n => S(n)).ToList()
            ?? new List<string> { "Open", "Accepted", "Rejected", "Cancelled", "Completed", "Done", "For review" };
        if (m == null) { Say("Set the status of a markup on another sheet, or drawn by the web screen, in the web's Markups List."); return; }
        var menu = new ContextMenuStrip();
        foreach (string s in offered.Distinct())
        {
            var item = new ToolStripMenuItem("Status: " + s) { Checked = m.Status == s };
            item.Click += (_, _) => { view.SetStatus4(m, s); BarsPaint(); PaintList4(); };
            menu.Items.Add(item);
        }
        menu.Show(list4, at);
    }

    // ----------------------------------------------------------------
    // Measurements
    // ----------------------------------------------------------------

    private TabPage MeasTab4()
    {
        // A plain two-column list, repainted by PaintMeas4 whenever the tab is shown or the canvas
        // changes.
        var page = new TabPage("Measurements");
        meas4 = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true };
        meas4.Columns.Add("Item", 170); meas4.Columns.Add("Quantity", 200);
        page.Controls.Add(meas4);
        return page;
    }

    private void PaintMeas4()
    {
        if (meas4 == null) return;
        meas4.BeginUpdate(); meas4.Items.Clear();
        var req = view.Req4?["meas4"];
        if (!(view.Cal > 0))
            meas4.Items.Add(new ListViewItem(new[] { "This sheet has no scale yet.", "Scale ▸ Calibrate" }) { ForeColor = Color.DarkOrange });
        // the web's list: the set's own items (its colours), the plain markups
        // going into a new one, and the counters at the bottom
        if (req?["items"] is JsonArray items)
            foreach (var it in items)
            {
                string id = S(it?["id"]);
                double n = D(it?["runs"]), mm = D(it?["mm"]), m2 = D(it?["mm2"]), c = D(it?["n"]);
                foreach (var mk in view.Marks.Where(m => m.Meas && m.Item == id))
                {
                    n++;
                    var q = NativePdfPanels.MeasOf(mk.K, mk.P, view.Cal);
                    mm += q[1]; m2 += q[2]; c += q[3];
                }
                var li = new ListViewItem(new[] { S(it?["name"]), NativePdfPanels.MeasLine(n, mm, m2, c) });
                try { li.ForeColor = ColorTranslator.FromHtml(S(it?["color"])); } catch { }
                meas4.Items.Add(li);
            }
        // New length, polylength and area markups with no item are each listed in grey as a single
        // run that becomes an item on Done.
        foreach (var mk in view.Marks.Where(m => m.Id == null && m.Meas && string.IsNullOrEmpty(m.Item)
                                              && m.K is "len" or "poly" or "area"))
        {
            var q = NativePdfPanels.MeasOf(mk.K, mk.P, view.Cal);
            meas4.Items.Add(new ListViewItem(new[] {
                (mk.Subject ?? mk.K) + " (new item on Done)",
                NativePdfPanels.MeasLine(1, q[1], q[2], q[3]) }) { ForeColor = SystemColors.GrayText });
        }
        // The counters heading and rows appear only when ctrs has entries. Each row shows the here
        // and set-wide counts as sent.
        if (req?["ctrs"] is JsonArray cs && cs.Count > 0)
        {
            meas4.Items.Add(new ListViewItem(new[] { "Counters", "" }) { Font = new Font(meas4.Font, FontStyle.Bold) });
            foreach (var c in cs)
                meas4.Items.Add(new ListViewItem(new[] { S(c?["name"]), S(c?["here"]) + " here · " + S(c?["all"]) + " in the set" }));
        }
        meas4.EndUpdate();
    }

    // ----------------------------------------------------------------
    // Layers
    // ----------------------------------------------------------------

    private TabPage LayerTab4()
    {
        // Lock toggles only the layer object this window holds, so it lasts while the window is
        // open. Move sends the selected layer's name, and the "No layer" row sends "". Add asks
        // for a name and does nothing on Cancel.
        var page = new TabPage("Layers");
        lay4 = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, CheckBoxes = true, FullRowSelect = true, MultiSelect = false };
        lay4.Columns.Add("Markup layer (ticked: shown)", 190); lay4.Columns.Add("Markups", 70); lay4.Columns.Add("Lock", 60);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        var lockB = new Button { Text = "Lock / unlock", AutoSize = true };
        var moveB = new Button { Text = "Move picked here", AutoSize = true };
        var addB = new Button { Text = "+ Markup layer", AutoSize = true };
        lockB.Click += (_, _) =>
        {
            if (lay4.SelectedItems.Count == 0 || lay4.SelectedItems[0].Tag is not NativePdfLayer4 l) return;
            l.Lk = !l.Lk;
            Say(l.Lk ? l.N + " locked while this window is open" : l.N + " unlocked");
            PaintLayers4(); view.Invalidate();
        };
        moveB.Click += (_, _) =>
        {
            if (lay4.SelectedItems.Count == 0) return;
            Say(view.ToLayer4((lay4.SelectedItems[0].Tag as NativePdfLayer4)?.N)); BarsPaint();
        };
        addB.Click += (_, _) =>
        {
            string? n = NativePdfTextBox.Ask(this, "Markup layer", "Name", "Add");
            if (n != null) { view.LayerAdd4(n); PaintLayers4(); }
        };
        // Ticks set while busy4 is raised come from a repaint and are ignored. Only a tick by hand
        // changes what the canvas shows.
        lay4.ItemChecked += (_, e) =>
        {
            if (busy4 || e.Item.Tag is not NativePdfLayer4 l) return;
            view.LayerShow4(l, e.Item.Checked);
            BarsPaint();
        };
        bar.Controls.AddRange(new Control[] { lockB, moveB, addB });
        page.Controls.Add(lay4);
        page.Controls.Add(bar);
        // Without layers4 in the request, the list and its buttons are disabled.
        if (view.Req4?["layers4"] == null)
        {
            lay4.Enabled = false; bar.Enabled = false;   // the markups list works; layers need the web
        }
        return page;
    }

    private void PaintLayers4()
    {
        if (lay4 == null) return;
        bool was = busy4; busy4 = true;               // repainting is not flipping a tick by hand
        lay4.BeginUpdate(); lay4.Items.Clear();
        foreach (var l in view.Layers4)
            lay4.Items.Add(new ListViewItem(new[] { l.N, view.Marks.Count(m => m.Ml == l.N).ToString(System.Globalization.CultureInfo.InvariantCulture),
                l.Lk ? "Locked" : "" }) { Checked = l.On, Tag = l });
        lay4.Items.Add(new ListViewItem(new[] { "No layer", view.Marks.Count(m => string.IsNullOrEmpty(m.Ml)).ToString(System.Globalization.CultureInfo.InvariantCulture), "" })
        { Checked = true, Tag = new NativePdfLayer4 { N = "" } });
        lay4.EndUpdate();
        busy4 = was;
    }

    // ----------------------------------------------------------------
    // Tool Chest
    // ----------------------------------------------------------------

    private TabPage ChestTab4()
    {
        // "Add" needs a picked markup and a non-blank name. It queues the markup's reference and
        // the trimmed name in ChestAdd4, and it reaches the Tool Chest on Done.
        var page = new TabPage("Tool Chest");
        cq4 = new TextBox { Dock = DockStyle.Top, PlaceholderText = "Find a tool" };
        chest4 = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true,
            MultiSelect = false, ShowGroups = true };
        chest4.Columns.Add("Tool", 200); chest4.Columns.Add("Kind", 110);
        var add = new Button { Text = "Add the selected markup", Dock = DockStyle.Bottom };
        add.Click += (_, _) =>
        {
            var m = view.Sel; if (m == null) { Say("Select a markup first."); return; }
            string? n = NativePdfTextBox.Ask(this, "Add to the Tool Chest", "Name", "Add");
            if (string.IsNullOrWhiteSpace(n)) return;
            view.ChestAdd4.Add(new JsonObject { ["ref"] = view.Ref4(m), ["name"] = n!.Trim() });
            Say(n!.Trim() + " goes in the Tool Chest on Done");
            BarsPaint();
        };
        cq4.TextChanged += (_, _) => PaintChest4();
        chest4.ItemActivate += (_, _) => UseChest4();
        chest4.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) UseChest4(); };
        page.Controls.Add(chest4);                    // fill first so the search box and the
        page.Controls.Add(cq4);                       // buttons land where their docks say
        page.Controls.Add(add);
        PaintChest4();
        return page;
    }

    private void PaintChest4()
    {
        if (chest4 == null) return;
        var data = view.Req4?["toolChest4"];
        chest4.BeginUpdate(); chest4.Items.Clear(); chest4.Groups.Clear();
        string q = (cq4!.Text ?? "").ToLowerInvariant();
        bool ok(JsonNode? c) => q.Length == 0 ||
            $"{S(c?["name"])} {S(c?["k"])} {S(c?["subject"])}".ToLowerInvariant().Contains(q, StringComparison.Ordinal);
        void Add(string set, IEnumerable<JsonNode?> L)
        {
            var g = new ListViewGroup(set, set); chest4.Groups.Add(g);
            foreach (var c in L.Where(ok))
            {
                string k = S(c?["k"]);
                // An unknown kind yields the default tuple, whose label is null, so the raw key is
                // shown instead.
                var it = new ListViewItem(new[] { S(c?["name"]), ToolList.FirstOrDefault(x => x.key == k).label ?? k }, g)
                { Tag = c as JsonObject };
                if (!tools.ContainsKey(k)) it.ForeColor = SystemColors.GrayText;
                else { try { it.ForeColor = ColorTranslator.FromHtml(S(c?["color"])); } catch { } }
                chest4.Items.Add(it);
            }
        }
        if (data?["recent"] is JsonArray rec) Add("Recent Tools", rec);
        if (data?["sets"] is JsonArray sets && data["tools"] is JsonArray all)
            foreach (string set in sets.Select(S))
                Add(set, all.Where(c => S(c?["set"]) == set));
        chest4.EndUpdate();
    }

    private void UseChest4()
    {
        if (chest4!.SelectedItems.Count == 0 || chest4.SelectedItems[0].Tag is not JsonObject c) return;
        if (view.Locked4) return;                              // read only: look only
        string k = S(c["k"]);
        if (!tools.ContainsKey(k)) { Say(S(c["name"]) + " is a " + k + " tool: use it on the web screen."); return; }
        SetTool(k);
        if (view.UseTool4(c))
        {
            SetTool(k, true);
            colourPaint4();
            Say(S(c["name"]) + ": draw with it on the sheet");
        }
    }

    /// The Colour menu's own swatch follows what the next markup comes out in.
    private void colourPaint4()
    {
        // Finds the button whose text is "Colour" on the window's toolbars and redraws its swatch
        // from the canvas colour. Any failure leaves the swatch as it was.
        try
        {
            var b = Controls.OfType<ToolStrip>().SelectMany(s => s.Items.OfType<ToolStripDropDownButton>())
                .FirstOrDefault(b => b.Text == "Colour");
            if (b != null) b.Image = Swatch(view.Color);
        }
        catch { }
    }

    /// <summary>
    /// The canvas adds the panels' edits to the result; keep tells it whether the changes are kept.
    /// </summary>
    private void Finish4(JsonObject r, bool keep) => view.Answer4(r, keep);
}
