/*
 * Hosts a record table and a deal board, shows one of them at a time, and turns their clicks,
 * ticks, drops and menu requests into JSON messages sent through Send. Take installs a new list
 * and resets sort and filter when its St differs from the previous list's St. Filter then orders
 * and filters the rows already held and refreshes the status line. Typed filters at once, but it
 * sends a search op only after 150 ms without typing, and only on the orgs and people pages.
 * ShowMenu answers a menu op and drops any reply whose seq is not the latest one requested.
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>The list view: a table of records or a deal board, drawn natively.</summary>
/// <remarks>Clicks, ticks, drops and menu picks are sent to the web app as messages through
/// <see cref="Send"/>. The header sorts and typing filters here, on the rows already in hand.</remarks>
internal sealed class NativeCrmView : UserControl
{
    public readonly NativeCrmTable Table = new() { Dock = DockStyle.Fill };
    public readonly NativeCrmBoard Board = new() { Dock = DockStyle.Fill };
    readonly Label status = new() { Dock = DockStyle.Bottom, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Restarted on each keystroke, so it fires only 150 ms after the last one.
    /// </summary>
    readonly System.Windows.Forms.Timer typed = new() { Interval = 150 };
    public NativeCrmList? L;
    string q = "";
    /// <summary>
    /// The last query sent; typing a letter and then Backspace before the tick leaves q equal to
    /// this, and nothing is sent.
    /// </summary>
    string sentQ = "";
    public Action<JsonObject>? Send;
    public Func<int>? MemMB;
    /// <summary>
    /// Memory in MB taken before, shown beside the current figure in the status line and sent in
    /// Stats.
    /// </summary>
    public int Mem0;
    /// <summary>The menu in flight. Each menu request carries a sequence number, so a late
    /// answer to an earlier click is not shown.</summary>
    int menuSeq, memNow;
    /// <summary>
    /// Tick count of the last paint-driven status update, used to throttle it.
    /// </summary>
    long statusAt;
    /// <summary>
    /// Where the right click landed, in the clicked control's pixels, held until the web app
    /// answers with the items.
    /// </summary>
    Point menuAt;
    Control? menuOn;

    public NativeCrmView()
    {
        DoubleBuffered = true;
        Font = SystemFonts.MessageBoxFont!;
        // Scale from 96 DPI; at 144 DPI k is 1.5, so the status line is 36 pixels high with 18
        // pixels of left padding.
        var k = this.ScreenDpi() / 96f;
        status.Height = (int)(24 * k);
        status.Padding = new Padding((int)(12 * k), 0, 0, 0);

        Controls.Add(Table);
        Controls.Add(Board);
        Controls.Add(status);
        // Both fill the same area; Take decides which one is visible.
        Board.Visible = false;

        // The search is sent only once the typing stops.
        typed.Tick += (_, _) =>
        {
            typed.Stop();
            if (q != sentQ)
            {
                sentQ = q;
                Send?.Invoke(new JsonObject { ["op"] = "search", ["q"] = q });
            }
        };

        // One lambda serves both controls, since these messages carry only the row id.
        Table.Open = Board.Open = id => Send?.Invoke(new JsonObject { ["op"] = "open", ["row"] = id });
        Table.Tick = Board.Tick = id => Send?.Invoke(new JsonObject { ["op"] = "tick", ["row"] = id });
        // The menu's items come back from the web app, in ShowMenu.
        Table.Menu = (id, p) => { menuAt = p; menuOn = Table; Send?.Invoke(new JsonObject { ["op"] = "menu", ["row"] = id, ["seq"] = ++menuSeq }); };
        Board.Menu = (id, p) => { menuAt = p; menuOn = Board; Send?.Invoke(new JsonObject { ["op"] = "menu", ["row"] = id, ["seq"] = ++menuSeq }); };
        // The target is given by the laid column's B and C and its column's K.
        Board.Drop = (card, col) => Send?.Invoke(new JsonObject { ["op"] = "drop", ["row"] = card.Id, ["b"] = col.B, ["c"] = col.C, ["k"] = col.Col.K });
        Board.AddDeal = col => Send?.Invoke(new JsonObject { ["op"] = "add", ["b"] = col.B, ["c"] = col.C, ["k"] = col.Col.K });

        // A header press sorts, a second reverses, a third clears the sort.
        Table.SortBy = c =>
        {
            if (L == null) return;
            // The first press picks a start direction: descending for numeric columns or columns
            // where any row has a value (HasV), ascending otherwise. A second press in that start
            // direction flips it, and any other state clears to -1 and 0. For a numeric column the
            // presses give -1, then 1, then no sort.
            if (Table.SortCol != c) { Table.SortCol = c; Table.SortDir = IsDown(c) ? -1 : 1; }
            else if (Table.SortDir == (IsDown(c) ? -1 : 1)) Table.SortDir = -Table.SortDir;
            else { Table.SortCol = -1; Table.SortDir = 0; }
            // keep is true here, while a change to the filter text passes false.
            Filter(keep: true);
        };

        // A typed letter filters the rows; Backspace takes one back.
        Table.TypeChar = ch => Typed(q + ch);
        Table.Back = () => { if (q.Length > 0) Typed(q[..^1]); };

        // The status line follows the paints, at most four times a second.
        Table.Painted = Board.Painted = () =>
        {
            var t = Environment.TickCount64;
            // At most one update per 250 ms; paints at 0, 100 and 300 ms update the line at 0 and
            // 300 only.
            if (t - statusAt <= 250) return;
            statusAt = t;
            Status();
        };

        // Memory is read every two seconds rather than on each paint, and kept in memNow.
        memTick.Tick += (_, _) => { memNow = MemMB?.Invoke() ?? 0; Status(); };
        memTick.Start();
    }

    readonly System.Windows.Forms.Timer memTick = new() { Interval = 2000 };

    /// <summary>
    /// Only these pages send the text to the web app; on others typing filters only the rows in
    /// hand.
    /// </summary>
    bool Searchable => L is { Pg: "orgs" or "people" };

    void Typed(string nq)
    {
        q = nq;
        Filter(keep: false);
        // Stop followed by Start restarts the 150 ms wait.
        if (Searchable) { typed.Stop(); typed.Start(); }
    }

    /// <summary>
    /// An index past the columns gives false, and rows with fewer cells are skipped rather than
    /// indexed.
    /// </summary>
    bool IsDown(int c) => L != null && c < L.Cols.Count && (L.Cols[c].Num || L.Rows.Any(r => c < r.Cells.Length && r.Cells[c].HasV));

    public void Take(NativeCrmList n)
    {
        // The same St means the same list came back refreshed, so sort, filter and scroll survive;
        // otherwise all three reset.
        var same = L != null && L.St == n.St;
        L = n;
        Table.L = n;
        Board.L = n;
        BackColor = n.Bg;
        status.BackColor = n.Bg;
        status.ForeColor = n.Mute;
        Table.BackColor = n.Card;
        Board.BackColor = n.Bg;
        if (!same)
        {
            Table.SortCol = -1;
            Table.SortDir = 0;
            q = "";
            sentQ = "";
        }
        Board.Visible = n.IsBoard;
        Table.Visible = !n.IsBoard;
        Filter(keep: same);
    }

    void Filter(bool keep)
    {
        if (L == null) return;
        // The board re-lays with the filter text and is never sorted; only the table uses SortCol
        // and SortDir.
        if (L.IsBoard) { Board.Q = q; Board.Relay(keep); }
        else Table.SetRows(NativeCrmOrder.Order(L.Rows, Table.SortCol, Table.SortDir, q), keep);
        Status();
    }

    void Status()
    {
        if (L == null) return;
        // A status shown before the memory timer's first tick reads memory once here.
        if (memNow == 0) memNow = MemMB?.Invoke() ?? 0;
        int shown = L.IsBoard ? Board.Lay.Cards.Count : Table.Ix.Length;
        int all = L.IsBoard ? L.Cards.Count : L.Rows.Count;
        status.Text = NativeCrmOrder.Status(shown, all, NativeCrmOrder.What(L), L.IsBoard ? Board.LastFrameMs : Table.LastFrameMs, memNow, Mem0)
            // The filter words, if any.
            + (q.Length > 0 ? $"  ·  \"{q}\"" : null);
    }

    /// <summary>The web view drew the menu for one row. Shown at the point it was clicked.</summary>
    public void ShowMenu(JsonNode o)
    {
        // The seq arrives as a JSON number and is read as a double. A reply carrying another seq
        // is dropped, and one without a seq is always shown.
        if (o["seq"] != null && (int)o["seq"]!.GetValue<double>() != menuSeq) return;
        var row = o["row"]?.ToString() ?? "";
        var m = new ContextMenuStrip();
        if (o["items"] is JsonArray items)
            foreach (var it in items)
            {
                if (it == null) continue;
                if (it["sep"] != null) { m.Items.Add(new ToolStripSeparator()); continue; }
                var key = it["k"]?.ToString() ?? "";
                var li = new ToolStripMenuItem(it["label"]?.ToString() ?? key);
                // Only a danger value equal to the number 1 turns the item red; a non-numeric
                // value throws in GetValue and is ignored.
                try { if (it["danger"] != null && it["danger"]!.GetValue<double>() == 1) li.ForeColor = Color.FromArgb(198, 40, 40); } catch { }
                li.Click += (_, _) => Send?.Invoke(new JsonObject { ["op"] = "act", ["row"] = row, ["k"] = key });
                m.Items.Add(li);
            }
        if (m.Items.Count == 0) m.Items.Add(new ToolStripMenuItem("Nothing you can do here") { Enabled = false });
        // Disposed after Closed has returned, through BeginInvoke, rather than from inside its own
        // event.
        m.Closed += (_, _) => BeginInvoke(new Action(m.Dispose));
        // With no menu requested yet, the menu is shown over the table.
        m.Show(menuOn ?? Table, menuAt);
    }

    /// <summary>What the backend prints: this form's cost in one run.</summary>
    public void Stats() => Send?.Invoke(new JsonObject
    {
        ["op"] = "stats",
        ["frameMs"] = L != null && L.IsBoard ? Board.LastFrameMs : Table.LastFrameMs,
        ["memMB"] = MemMB?.Invoke() ?? 0,
        ["memBeforeMB"] = Mem0,
        ["rows"] = L == null ? 0 : L.IsBoard ? L.Cards.Count : L.Rows.Count,
    });

    protected override void Dispose(bool disposing)
    {
        // Both timers belong to this control and are released with it.
        if (disposing) { typed.Dispose(); memTick.Dispose(); }
        base.Dispose(disposing);
    }
}
