/*
 * Runs a report pane: a search strip on top, the row canvas filling the middle and a status line
 * at the bottom. Search typing is debounced for 160 ms, and the query is sent as a "search"
 * message only when it differs from the last one sent. Canvas actions, row opens and menu choices
 * all go out through Send as small JSON messages. Take applies each new document without echoing
 * its query back. The status line is redrawn at most every 250 ms on paint, and every 2 s with a
 * fresh memory reading.
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

// ============================================================================
// N3NativeRep — the compact report surface: a search box (typing anywhere
// types into it), Down or Enter moves into the rows, action menus on the
// cells, and a status line with rows, frame time and memory.
// ============================================================================

internal sealed class NativeRepView : UserControl
{
    public NativeRepDoc? D;
    public Action<JsonObject>? Send;
    public Func<int>? MemMB;
    public int Mem0;

    public readonly NativeRepCanvas Canvas = new() { Dock = DockStyle.Fill };
    readonly Panel top = new() { Dock = DockStyle.Top };
    readonly TextBox search = new();
    readonly Label status = new() { Dock = DockStyle.Bottom, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
    /// <summary>
    /// Debounce timer: each keystroke restarts it, so a query goes out only after a 160 ms pause.
    /// </summary>
    readonly System.Windows.Forms.Timer typed = new() { Interval = 160 };
    readonly System.Windows.Forms.Timer memTick = new() { Interval = 2000 };
    /// <summary>
    /// The last query sent; a tick or an incoming document with the same text sends nothing.
    /// </summary>
    string sentQ = "";
    int memNow;
    long statusAt;
    /// <summary>
    /// True while Take writes the query into the box, so that write does not start the debounce.
    /// </summary>
    bool filling;

    public NativeRepView()
    {
        DoubleBuffered = true;
        Font = SystemFonts.MessageBoxFont;
        // Scale factor for the pixel sizes below: at 144 DPI it is 1.5, so the top strip is 60 px
        // high.
        float dpi = this.ScreenDpi() / 96f;
        top.Height = (int)(40 * dpi);
        top.Padding = new Padding((int)(16 * dpi), (int)(8 * dpi), (int)(16 * dpi), (int)(4 * dpi));
        search.Dock = DockStyle.Left;
        search.Width = (int)(320 * dpi);
        top.Controls.Add(search);
        status.Height = (int)(24 * dpi);
        status.Padding = new Padding((int)(12 * dpi), 0, 0, 0);
        // The canvas is added first, so it is docked last and fills only the space the top strip
        // and status line leave.
        Controls.Add(Canvas);
        Controls.Add(top);
        Controls.Add(status);
        search.TextChanged += (_, _) => { if (filling) return; typed.Stop(); typed.Start(); };
        typed.Tick += (_, _) => { typed.Stop(); if (search.Text != sentQ) { sentQ = search.Text; Send?.Invoke(new JsonObject { ["op"] = "search", ["q"] = search.Text }); } };
        search.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the Enter or Down key from also reaching the text box.
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Enter)
            { Canvas.Focus(); e.Handled = e.SuppressKeyPress = true; }
        };
        // "v" is left out of the message when the action carries no value.
        Canvas.Act = (key, v) => { var a = new JsonObject { ["op"] = "act", ["k"] = key }; if (v != null) a["v"] = v; Send?.Invoke(a); };
        Canvas.Open = id => Send?.Invoke(new JsonObject { ["op"] = "open", ["row"] = id });
        Canvas.Choose = (a, at) =>
        {
            var m = new ContextMenuStrip();
            foreach (string[] o in a.Opts)
            {
                // Copies taken per option, so each menu item's handler sends its own value; o[0]
                // is the value sent, o[1] the label shown.
                string v = o[0], key = a.K;
                m.Items.Add(new ToolStripMenuItem(o[1], null, (_, _) => Send?.Invoke(new JsonObject { ["op"] = "act", ["k"] = key, ["v"] = v })) { Checked = v == a.Value });
            }
            // Disposal is posted rather than done inside Closed, so the menu is not disposed while
            // its own event is still running.
            m.Closed += (_, _) => BeginInvoke(new Action(() => m.Dispose()));
            m.Show(Canvas, at);
        };
        Canvas.TypeChar = ch =>
        {
            if (!top.Visible) return;        // no search on screen, no search
            search.Focus();
            // The typed character is appended and the caret moved to the end, so typing continues
            // where the canvas left off.
            search.Text += ch;
            search.SelectionStart = search.Text.Length;
        };
        // Throttles paint-driven updates: with statusAt at 900, a paint at 1000 is skipped and one
        // at 1200 refreshes.
        Canvas.Painted = () => { long t = Environment.TickCount64; if (t - statusAt > 250) { statusAt = t; Status(); } };
        memTick.Tick += (_, _) => { memNow = MemMB?.Invoke() ?? 0; Status(); };
        memTick.Start();
    }

    public void Take(NativeRepDoc n)
    {
        // True when the previous document has the same St; Canvas.Take receives it.
        bool same = D != null && D.St == n.St;
        D = n;
        BackColor = n.Bg;                       // the floor around the rows
        top.BackColor = n.Bg;
        status.BackColor = n.Bg;
        status.ForeColor = n.Mute;
        Canvas.BackColor = n.Bg;
        top.Visible = n.Search;
        search.PlaceholderText = n.Ph.Length > 0 ? n.Ph : "Search";
        // The query is only overwritten while the user is not editing the box; setting sentQ keeps
        // the incoming query from being sent back.
        if (n.Search && !search.Focused && search.Text != n.Q) { filling = true; search.Text = n.Q; filling = false; sentQ = n.Q; }
        Canvas.Take(n, same);
        Status();
    }

    void Status()
    {
        if (D == null) return;
        // Zero means no reading yet, so one is taken now instead of waiting for the first 2 s
        // tick.
        if (memNow == 0) memNow = MemMB?.Invoke() ?? 0;
        status.Text = NativeRepLayout.Status(D.RowCount, D.Blocks.Count, Canvas.LastFrameMs, memNow, Mem0);
    }

    /// <summary>
    /// Reads memory afresh rather than using the cached value shown in the status line.
    /// </summary>
    public void Stats() => Send?.Invoke(new JsonObject
    {
        ["op"] = "stats", ["frameMs"] = Canvas.LastFrameMs, ["memMB"] = MemMB?.Invoke() ?? 0, ["memBeforeMB"] = Mem0, ["rows"] = D?.RowCount ?? 0
    });

    protected override void Dispose(bool disposing)
    {
        if (disposing) { typed.Dispose(); memTick.Dispose(); }
        base.Dispose(disposing);
    }
}
