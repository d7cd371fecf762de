/*
 * Builds a panel with header labels, a wrapping toolbar, a grid canvas that fills the remaining
 * space and a status line, and rebuilds all of it from each list passed to Take. Every tab,
 * dropdown, checkbox, button, menu item and canvas callback becomes a JsonObject with an "op"
 * field and is handed to Send. The control never applies these actions itself; it waits for the
 * host to call Take again. Typing filters rows locally at once, but sends a "search" message only
 * after a 160 ms pause. The status line is refreshed by painting, by a 2-second memory timer and
 * by filtering, and stays unchanged until Take has set L.
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

sealed class NativeProdView : UserControl
{
    /// <summary>
    /// Current list. It stays null until the first Take, and Filter and Status do nothing until
    /// then.
    /// </summary>
    public NativeProdList? L;
    public Action<JsonObject>? Send;
    public Func<int>? MemMB;
    /// <summary>
    /// Baseline memory figure, passed unchanged to the status text and to the stats message.
    /// </summary>
    public int Mem0;
    public readonly NativeProdCanvas Canvas = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Wraps and auto-sizes, so the bar grows to as many rows of controls as the list needs.
    /// </summary>
    readonly FlowLayoutPanel bar = new() { Dock = DockStyle.Top, WrapContents = true, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12, 4, 12, 6) };
    readonly TextBox search = new() { Width = 260 };
    readonly Label title = new() { AutoSize = false, Dock = DockStyle.Top }, sub = new() { AutoSize = false, Dock = DockStyle.Top }, notes = new() { AutoSize = false, Dock = DockStyle.Top };
    readonly Label status = new() { Dock = DockStyle.Bottom, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// typed debounces search messages; memTick polls memory every 2 seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer typed = new() { Interval = 160 }, memTick = new() { Interval = 2000 };
    /// <summary>
    /// The last query sent or loaded from the list, so typing back to the same text sends nothing.
    /// </summary>
    string sentQ = "";
    int memNow;
    long statusAt;
    int menuSeq;
    /// <summary>
    /// Set while code writes search.Text, so that TextChanged neither filters nor restarts the
    /// debounce.
    /// </summary>
    bool filling;

    public NativeProdView()
    {
        DoubleBuffered = true;
        Font = SystemFonts.MessageBoxFont!;
        // Scale from 96 DPI; at 144 DPI k is 1.5, so the title font becomes 30 pixels.
        float k = this.ScreenDpi() / 96f;
        title.Font = new Font(Font.FontFamily, 20 * k, FontStyle.Bold, GraphicsUnit.Pixel);
        title.Height = (int)(34 * k); title.Padding = new Padding((int)(14 * k), (int)(6 * k), 0, 0);
        sub.Height = (int)(20 * k); sub.Padding = new Padding((int)(16 * k), 0, 0, 0);
        notes.Height = (int)(20 * k); notes.Padding = new Padding((int)(16 * k), 0, 0, 0);
        status.Height = (int)(24 * k); status.Padding = new Padding((int)(12 * k), 0, 0, 0);
        // Docking runs from the last-added control inward, so status and title take the outer
        // edges, then sub, bar and notes stack below title, and Canvas, added first, fills what is
        // left.
        Controls.Add(Canvas); Controls.Add(notes); Controls.Add(bar); Controls.Add(sub); Controls.Add(title); Controls.Add(status);
        // Each keystroke filters immediately and restarts the 160 ms timer.
        search.TextChanged += (_, _) => { if (filling) return; Filter(true); typed.Stop(); typed.Start(); };
        typed.Tick += (_, _) => { typed.Stop(); if (search.Text != sentQ) { sentQ = search.Text; Send?.Invoke(new JsonObject { ["op"] = "search", ["q"] = search.Text }); } };
        // Down or Enter moves focus to the grid and keeps the key from reaching the textbox.
        search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Enter) { Canvas.Focus(); e.Handled = e.SuppressKeyPress = true; } };
        Canvas.Open = id => Send?.Invoke(new JsonObject { ["op"] = "open", ["row"] = id });
        Canvas.Act = (id, key) => Send?.Invoke(new JsonObject { ["op"] = "act", ["row"] = id, ["k"] = key });
        // int.MinValue marks a relative move, sending "d"; any other value sends an absolute
        // position in "to".
        Canvas.MoveJob = (id, d, to) => Send?.Invoke(to == int.MinValue ? new JsonObject { ["op"] = "move", ["row"] = id, ["d"] = d } : new JsonObject { ["op"] = "move", ["row"] = id, ["to"] = to });
        Canvas.Menu = (id, p) => ShowMenu(id, p);
        // Characters typed with the grid focused go into search
        Canvas.TypeChar = ch => { if (search.Visible) { search.Focus(); search.Text += ch; search.SelectionStart = search.Text.Length; } };
        // Refreshes the status at most once per 250 ms of painting.
        Canvas.Painted = () => { long now = Environment.TickCount64; if (now - statusAt > 250) { statusAt = now; Status(); } };
        memTick.Tick += (_, _) => { memNow = MemMB?.Invoke() ?? 0; Status(); };
        memTick.Start();
    }

    public void Take(NativeProdList n)
    {
        // The old scroll position is kept only when St is unchanged; see Filter(same) at the end.
        bool same = L != null && L.St == n.St;
        L = n; Canvas.L = n;
        float k = this.ScreenDpi() / 96f;
        BackColor = n.Bg;
        foreach (Control c in new Control[] { title, sub, notes, bar, status }) c.BackColor = n.Bg;
        Canvas.BackColor = n.Bg;
        title.ForeColor = n.Fg; sub.ForeColor = n.Mute; notes.ForeColor = n.Mute; status.ForeColor = n.Mute;
        title.Text = n.Title; title.Visible = n.Title.Length > 0;
        sub.Text = n.Sub; sub.Visible = n.Sub.Length > 0;
        // With Hint "" and Notes ["a", "b"], empty parts are dropped and the line is "a  ·  b".
        string notesLine = string.Join("  ·  ", new[] { n.Hint }.Concat(n.Notes).Where(s => s.Length > 0));
        notes.Text = notesLine; notes.Visible = notesLine.Length > 0;
        bar.SuspendLayout();
        // The search box is reused rather than disposed, so it keeps its text and focus across
        // rebuilds; Clear then detaches it too.
        foreach (Control c in bar.Controls.Cast<Control>().ToList()) if (c != search) c.Dispose();
        bar.Controls.Clear();
        foreach (var g in n.Groups)
        {
            foreach (var t in g)
            {
                // Local copy, so each button's closure sends its own tab key.
                string tk = t.K;
                var b = new Button { Text = t.HasN ? $"{t.Label}  {t.N:N0}" : t.Label, AutoSize = true, FlatStyle = FlatStyle.Flat, Height = (int)(30 * k), Margin = new Padding(0, 2, (int)(4 * k), 2) };
                b.ForeColor = t.On ? (n.Dark ? Color.Black : Color.FromArgb(11, 36, 16)) : n.Fg;
                b.BackColor = t.On ? n.Acc : n.Card;
                b.FlatAppearance.BorderColor = n.Line;
                b.Click += (_, _) => Send?.Invoke(new JsonObject { ["op"] = "act", ["k"] = tk });
                bar.Controls.Add(b);
            }
            // Narrow spacer that separates tab groups.
            bar.Controls.Add(new Label { Width = (int)(14 * k), Height = 4 });
        }
        // Select dropdowns
        foreach (var sl in n.Selects)
        {
            if (sl.Label.Length > 0) bar.Controls.Add(new Label { Text = sl.Label, AutoSize = true, ForeColor = n.Mute, Margin = new Padding(0, (int)(9 * k), 4, 0) });
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = (int)(170 * k), Margin = new Padding(0, 4, (int)(10 * k), 2) };
            string sk = sl.K;
            foreach (var o in sl.Opts) cb.Items.Add(o[1]);
            // FindIndex returns -1 when no option matches the value, so the first option is
            // selected.
            cb.SelectedIndex = Math.Max(0, sl.Opts.FindIndex(o => o[0] == sl.Value));
            // Fires only on a user choice, not on the SelectedIndex set above. It sends the
            // option's value, element 0, while the list shows element 1.
            cb.SelectionChangeCommitted += (_, _) => { int i = cb.SelectedIndex; var st = n.Selects.FirstOrDefault(x => x.K == sk); if (st != null && i >= 0 && i < st.Opts.Count) Send?.Invoke(new JsonObject { ["op"] = "act", ["k"] = sk, ["v"] = st.Opts[i][0] }); };
            bar.Controls.Add(cb);
        }
        if (n.Search)
        {
            search.PlaceholderText = n.Ph.Length > 0 ? n.Ph : "Search";
            search.Margin = new Padding(0, 4, (int)(10 * k), 2);
            bar.Controls.Add(search);
            // Text is not overwritten while the user is typing in the box. Syncing sentQ stops the
            // debounce from sending the loaded query back.
            if (!search.Focused && search.Text != n.Q)
            {
                filling = true; search.Text = n.Q; filling = false; sentQ = n.Q;
            }
        }
        else if (search.Text.Length > 0) { filling = true; search.Text = ""; filling = false; }
        foreach (var a in n.Acts)
        {
            string ak = a.K;
            Control w;
            if (a.Check)
            {
                var cb = new CheckBox { Text = a.Label, Checked = a.On, AutoSize = true, ForeColor = n.Fg, Margin = new Padding(0, (int)(8 * k), (int)(10 * k), 2) };
                cb.Click += (_, _) => { cb.Checked = a.On; Send?.Invoke(new JsonObject { ["op"] = "act", ["k"] = ak }); }; // swallow the native toggle: the server is the truth
                w = cb;
            }
            else
            {
                var b = new Button { Text = a.Label, AutoSize = true, FlatStyle = FlatStyle.Flat, Enabled = !a.Dis, Height = (int)(30 * k), Margin = new Padding(0, 2, (int)(6 * k), 2) };
                b.ForeColor = a.Danger ? Color.FromArgb(198, 40, 40) : n.Fg;
                b.BackColor = n.Card; b.FlatAppearance.BorderColor = n.Line;
                b.Click += (_, _) => Send?.Invoke(new JsonObject { ["op"] = "act", ["k"] = ak });
                w = b;
            }
            bar.Controls.Add(w);
        }
        // Hides the bar when the list produced no controls.
        bar.Visible = bar.Controls.Count > 0;
        bar.ResumeLayout();
        Filter(same);
    }

    /// <summary>
    /// Passes the search text only when the list allows search; otherwise "" is passed, so no
    /// search filter applies.
    /// </summary>
    void Filter(bool keepTop)
    {
        if (L == null) return;
        Canvas.SetRows(NativeProdLayout.Filter(L.Rows, L.Search ? search.Text : ""), keepTop);
        Status();
    }

    void Status()
    {
        if (L == null) return;
        // Reads memory immediately if the timer has not yet ticked.
        if (memNow == 0) memNow = MemMB?.Invoke() ?? 0;
        // "dock" becomes docket, "yard" becomes order, and any other screen becomes job.
        string kind = L.Screen == "dock" ? "docket" : L.Screen == "yard" ? "order" : "job";
        status.Text = NativeProdLayout.Status(Canvas.Ix.Length, L.Rows.Count, kind, Canvas.LastFrameMs, memNow, Mem0);
    }

    void ShowMenu(string id, Point at)
    {
        // The row may have vanished in a later Take; in that case no menu is shown.
        var row = L?.Rows.FirstOrDefault(x => x.Id == id);
        if (row == null) return;
        var m = new ContextMenuStrip();
        menuSeq++;
        m.Items.Add("Open", null, (_, _) => Send?.Invoke(new JsonObject { ["op"] = "open", ["row"] = id }));
        // Move items appear if the row can move either way, and each one is disabled when its
        // direction is blocked.
        if (row.Up || row.Down)
        {
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Move up", null, (_, _) => Send?.Invoke(new JsonObject { ["op"] = "move", ["row"] = id, ["d"] = -1 })).Enabled = row.Up;
            m.Items.Add("Move down", null, (_, _) => Send?.Invoke(new JsonObject { ["op"] = "move", ["row"] = id, ["d"] = 1 })).Enabled = row.Down;
        }
        if (row.Acts.Count > 0) m.Items.Add(new ToolStripSeparator());
        foreach (var a in row.Acts)
        {
            string key = a.K;
            // A tick is shown only for check-type actions that are on.
            var mi = new ToolStripMenuItem(a.Label) { Enabled = !a.Dis, Checked = a.Check && a.On };
            if (a.Danger) mi.ForeColor = Color.FromArgb(198, 40, 40);
            mi.Click += (_, _) => Send?.Invoke(new JsonObject { ["op"] = "act", ["row"] = id, ["k"] = key });
            m.Items.Add(mi);
        }
        m.Closed += (_, _) => BeginInvoke(() => m.Dispose()); // after the click event has run
        m.Show(Canvas, at);
    }

    /// <summary>
    /// Reads memory fresh here instead of using the cached memNow.
    /// </summary>
    public void Stats() => Send?.Invoke(new JsonObject { ["op"] = "stats", ["frameMs"] = Canvas.LastFrameMs, ["memMB"] = MemMB?.Invoke() ?? 0, ["memBeforeMB"] = Mem0, ["rows"] = L?.Rows.Count ?? 0 });

    protected override void Dispose(bool disposing)
    {
        // The timers are not in Controls, so they must be disposed here explicitly.
        if (disposing) { typed.Dispose(); memTick.Dispose(); }
        base.Dispose(disposing);
    }
}
