/*
 * Shows a job list snapshot sent by a host, filters and sorts it locally as the user types or
 * clicks, and reports every user action back as a JSON message through Send. Take installs a
 * snapshot and rebuilds the header, tabs and action buttons, then Filter reorders the rows through
 * NativeJobsOrder and hands them to the table. Typing filters locally at once, while a 150 ms
 * timer holds back the "search" message to the host until typing pauses. Right-clicks send a
 * numbered "menu" request, and ShowMenu builds the menu from the host's reply only if that reply
 * answers the latest request. The status line combines shown and total rows, the table's last
 * frame time and memory use.
 */
using System.Text.Json.Nodes;
namespace DesktopWin;

/// <summary>One screen for any job list — typing is answered in one frame, never a network call.</summary>
internal sealed class NativeJobsView : UserControl
{
    public readonly NativeJobsTable Table = new() { Dock = DockStyle.Fill };
    readonly FlowLayoutPanel tabs = new() { Dock = DockStyle.Fill, WrapContents = false, AutoSize = false, Padding = new(0) };
    readonly TextBox search = new() { Width = 320 };
    readonly Label title = new() { AutoSize = true }, stats = new() { AutoSize = true }, hint = new();
    readonly Label status = new() { Dock = DockStyle.Bottom, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    readonly Label totals = new() { Dock = DockStyle.Bottom, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Visible = false };
    readonly Panel top = new() { Dock = DockStyle.Top };
    /// <summary>
    /// typed is restarted on every keystroke, so the host hears a search only after 150 ms without
    /// typing; memTick polls memory every 2 seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer typed = new() { Interval = 150 }, memTick = new() { Interval = 2000 };
    /// <summary>
    /// The last query sent to the host or taken from a snapshot; a tick with unchanged text sends
    /// nothing.
    /// </summary>
    string sentQ = "";
    public NativeJobsList? L;
    public Action<JsonObject>? Send;
    /// <summary>Current memory use of the process, in MB.</summary>
    public Func<int>? MemMB;
    /// <summary>
    /// Passed through unchanged as the baseline to the status line and to the "memBeforeMB" field
    /// of Stats.
    /// </summary>
    public int Mem0;
    /// <summary>
    /// Cached memory reading; 0 means not read yet, and Status then reads it once.
    /// </summary>
    int memNow;
    long statusAt;          // last status refresh, so one long frame is not repainted on the next tick too
    /// <summary>
    /// Raised on every right-click and sent with the request; ShowMenu drops replies carrying an
    /// older number.
    /// </summary>
    int menuSeq;
    /// <summary>
    /// Where the right-click happened, kept until the host's reply arrives so the menu opens there.
    /// </summary>
    Point menuAt;

    /// <summary>The site's word for a row — "jobs" for the list, "pieces" for skids. The table does not know which.</summary>
    public string Noun
    {
        get => Table.Noun;
        set => Table.Noun = value;
    }

    public NativeJobsView()
    {
        DoubleBuffered = true;
        Font = SystemFonts.MessageBoxFont;
        // Layout sizes are written for 96 DPI and scaled; at 144 DPI d is 1.5, so the 118-pixel
        // header becomes 177.
        float d = this.ScreenDpi() / 96f;
        top.Height = (int)(118 * d); top.Padding = new((int)(16 * d), (int)(10 * d), (int)(16 * d), (int)(6 * d));
        title.Font = new(Font.FontFamily, 18 * d, FontStyle.Bold, GraphicsUnit.Pixel);
        title.Location = new((int)(16 * d), (int)(10 * d)); stats.Location = new((int)(16 * d), (int)(42 * d));
        hint.AutoSize = true; hint.Dock = DockStyle.None; hint.Location = new((int)(16 * d), (int)(62 * d));
        var find = new Panel { Dock = DockStyle.Bottom, Height = (int)(40 * d) };
        search.Dock = DockStyle.Right; search.PlaceholderText = "Search job no., project or client";
        find.Controls.Add(tabs); find.Controls.Add(search);
        top.Controls.Add(title); top.Controls.Add(stats); top.Controls.Add(find); top.Controls.Add(hint);
        status.Height = (int)(26 * d); status.Padding = new((int)(12 * d), 0, 0, 0);
        totals.Height = (int)(30 * d);
        totals.Padding = new((int)(12 * d), 0, 0, 0);
        totals.Font = new(Font.FontFamily, 12.5f * d, FontStyle.Bold, GraphicsUnit.Pixel);
        // WinForms docks the last-added control first, so status lands lowest, totals above it,
        // the header on top, and the table, added first, fills what is left.
        Controls.Add(Table); Controls.Add(top); Controls.Add(totals); Controls.Add(status);
        // Filters immediately with keepTop true, then restarts the timer.
        search.TextChanged += (_, _) => { Filter(true); typed.Stop(); typed.Start(); };
        typed.Tick += (_, _) =>
        {
            typed.Stop();
            if (search.Text != sentQ) { sentQ = search.Text; Send?.Invoke(new() { ["op"] = "search", ["q"] = search.Text }); }
        };
        search.KeyDown += (_, e) =>
        {
            // Down or Enter moves into the table; SuppressKeyPress keeps the key from also
            // reaching the text box.
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Enter) { Table.Focus(); e.Handled = e.SuppressKeyPress = true; }
        };
        Table.Open = id => Send?.Invoke(new() { ["op"] = "open", ["row"] = id });
        Table.Menu = (id, p) => { menuAt = p; Send?.Invoke(new() { ["op"] = "menu", ["row"] = id, ["seq"] = ++menuSeq }); };
        // Clicking a new column sorts numeric and date columns descending, others ascending; a
        // second click flips that once and a third clears sorting. A numeric column goes -1, 1,
        // then off; a text column goes 1, -1, then off.
        Table.SortBy = c =>
        {
            if (Table.SortCol != c)
            {   // Default the first click to the direction people actually want — largest or newest first.
                Table.SortCol = c; Table.SortDir = L != null && c < L.Cols.Count && (L.Cols[c].Num || IsDateCol(c)) ? -1 : 1;
            }
            else if (Table.SortDir == (IsDown(c) ? -1 : 1)) Table.SortDir = -Table.SortDir;
            else { Table.SortCol = -1; Table.SortDir = 0; }
            Filter(true);
        };
        // Typing while the table has focus moves into search and appends the character with the
        // caret at the end; TextChanged then filters.
        Table.TypeChar = ch => { search.Focus(); search.Text += ch; search.SelectionStart = search.Text.Length; };
        // The status line only needs to turn over a few times a second.
        Table.Painted = () =>
        {
            long now = Environment.TickCount64;
            if (now - statusAt > 250) { statusAt = now; Status(); }
        };
        // Reads memory fresh on each tick, unlike Status, which reads it only while the cache is
        // 0.
        memTick.Tick += (_, _) => { memNow = MemMB?.Invoke() ?? 0; Status(); };
        memTick.Start();
    }

    /// <summary>
    /// A column counts as a date column when it is not numeric and at least one row has a value
    /// (HasV) in that cell.
    /// </summary>
    bool IsDateCol(int c) => L != null && L.Rows.Any(r => c < r.Cells.Length && r.Cells[c].HasV) && !L.Cols[c].Num;
    /// <summary>
    /// True when the column's first click sorts descending; the sort cycle compares against this to
    /// decide whether the next click flips or clears.
    /// </summary>
    bool IsDown(int c) => L != null && c < L.Cols.Count && (L.Cols[c].Num || IsDateCol(c));

    /// <summary>Rebuilds from a snapshot. Keeps scroll and selection when it is just a refresh.</summary>
    public void Take(NativeJobsList n)
    {
        // An equal St marks a refresh of the same list, which keeps sorting and the scroll
        // position.
        bool same = L != null && L.St == n.St;
        L = n; Table.L = n;
        float d = this.ScreenDpi() / 96f;
        var look = NJLook.From(n.Look);
        Table.Look = look;
        // A hosted table owns its layout; the header and status line are hidden then.
        top.Visible = look == null; status.Visible = look == null;
        BackColor = n.Bg; top.BackColor = n.Bg; status.BackColor = n.Bg;
        Table.BackColor = n.Card;
        title.ForeColor = n.Fg; stats.ForeColor = n.Mute; hint.ForeColor = n.Mute; status.ForeColor = n.Mute;
        totals.BackColor = n.Card; totals.ForeColor = n.Fg;
        // Totals show element 1 before element 0, while stats below show element 0 first.
        totals.Text = string.Join("     ", n.Totals.Select(s => s[1] + " " + s[0]));
        totals.Visible = look == null && n.Totals.Count > 0;
        title.Text = n.Title;
        stats.Text = string.Join("     ", n.Stats.Select(s => s[0] + " " + s[1]));
        hint.Text = n.Hint;
        if (n.Ph.Length > 0) search.PlaceholderText = n.Ph;
        // Never overwrites text the user is typing; setting sentQ too stops the timer from echoing
        // the host's own query back.
        if (!search.Focused && search.Text != n.Q) { search.Text = n.Q; sentQ = n.Q; }
        // A different list starts unsorted.
        if (!same) { Table.SortCol = -1; Table.SortDir = 0; }

        // Layout is suspended so the panel arranges once after all buttons are rebuilt.
        tabs.SuspendLayout();
        var old = tabs.Controls.Cast<Control>().ToArray();
        tabs.Controls.Clear();
        foreach (var oc in old) oc.Dispose();
        foreach (var t in n.Tabs)
        {
            // Copied into a local so each click handler keeps its own tab key.
            string tk = t.K;
            // A negative N hides the count; otherwise N0 adds group separators, for example "Open
            // 1,234". The active tab takes the accent background.
            var b = new Button { Text = t.N < 0 ? t.Label : $"{t.Label}  {t.N:N0}", AutoSize = true, FlatStyle = FlatStyle.Flat,
                Height = (int)(30 * d), Margin = new((int)(0 * d), 0, (int)(6 * d), 0), ForeColor = t.On ? (n.Dark ? Color.Black : Color.FromArgb(11, 36, 16)) : n.Fg, BackColor = t.On ? n.Acc : n.Card,
                TabStop = true };
            b.FlatAppearance.BorderColor = n.Line;
            b.Click += (_, _) => Send?.Invoke(new() { ["op"] = "tab", ["k"] = tk });
            tabs.Controls.Add(b);
        }
        for (int i = 0; i < n.Acts.Count; i++)
        {
            string ak = n.Acts[i][0];
            // Only the first action button gets an 18-pixel left margin, setting the actions apart
            // from the tabs.
            var b = new Button { Text = n.Acts[i][1], AutoSize = true, FlatStyle = FlatStyle.Flat,
                Height = (int)(30 * d), Margin = new((int)((i == 0 ? 18 : 0) * d), 0, (int)(6 * d), 0), ForeColor = n.Fg, BackColor = n.Bg,
                TabStop = true };
            b.FlatAppearance.BorderColor = n.Line;
            // Toolbar actions belong to no row, so row is sent empty.
            b.Click += (_, _) => Send?.Invoke(new() { ["op"] = "act", ["row"] = "", ["k"] = ak });
            tabs.Controls.Add(b);
        }
        tabs.ResumeLayout();
        if (look != null) { BackColor = n.Bg; Table.BackColor = n.Bg; }   // after a theme change, not only on open
        // Scroll position is kept only when this snapshot refreshes the same list.
        Filter(same);
    }

    void Filter(bool keepTop)
    {
        if (L == null) return;
        // Rows are reordered from the full snapshot each time, using the current sort column,
        // direction and search text.
        Table.SetRows(NativeJobsOrder.Order(L.Rows, Table.SortCol, Table.SortDir, search.Text), keepTop);
        Status();
    }

    void Status()
    {
        if (L == null) return;
        if (memNow == 0) memNow = MemMB?.Invoke() ?? 0;
        // Table.Ix.Length is the count left after filtering, shown against the snapshot's total.
        status.Text = NativeJobsOrder.Status(Table.Ix.Length, L.Rows.Count, Table.LastFrameMs, memNow, Mem0);
    }

    /// <summary>The site decides what this row can do — Archive, Re-receive, Move to review — not a copied menu.</summary>
    public void ShowMenu(JsonNode o)
    {
        // seq is read as a double and cast to int before comparing with menuSeq; a reply without
        // seq is always shown.
        if (o["seq"] != null && (int)o["seq"]!.GetValue<double>() != menuSeq) return;   // a later right-click has taken over
        string row = o["row"]?.ToString() ?? "";
        var m = new ContextMenuStrip();
        if (o["items"] is JsonArray items) foreach (var item in items)
        {
            if (item == null) continue;
            if (item["sep"] != null) { m.Items.Add(new ToolStripSeparator()); continue; }
            string k = item["k"]?.ToString() ?? "";
            var it = new ToolStripMenuItem(item["label"]?.ToString() ?? k);
            // A danger value of 1 turns the item red; a value that is not a number is ignored by
            // the empty catch.
            try { if (item["danger"] != null && item["danger"]!.GetValue<double>() == 1) it.ForeColor = Color.FromArgb(198, 40, 40); } catch { }
            it.Click += (_, _) => Send?.Invoke(new() { ["op"] = "act", ["row"] = row, ["k"] = k });
            m.Items.Add(it);
        }
        // An empty menu still opens, with one disabled item naming the row by Noun.
        if (m.Items.Count == 0) m.Items.Add(new ToolStripMenuItem("Nothing you can do to this " + Noun + " from here") { Enabled = false });
        // The strip is disposed through BeginInvoke, after the Closed event returns, rather than
        // inside it.
        m.Closed += (_, _) => BeginInvoke(new Action(() => m.Dispose()));
        m.Show(Table, menuAt);
    }

    /// <summary>How did the last refresh do, and how much memory the process holds.</summary>
    public void Stats() => Send?.Invoke(new()
    {
        ["op"] = "stats", ["frameMs"] = Table.LastFrameMs, ["memMB"] = MemMB?.Invoke() ?? 0,
        ["memBeforeMB"] = Mem0, ["rows"] = L?.Rows.Count ?? 0,
    });

    protected override void Dispose(bool disposing)
    {
        // Both timers are disposed here.
        if (disposing) { typed.Dispose(); memTick.Dispose(); }
        base.Dispose(disposing);
    }
}
