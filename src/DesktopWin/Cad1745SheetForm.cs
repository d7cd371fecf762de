/*
 * Builds a dialog from a JSON sheet contract and sends each user edit back to the Cad1745Model.
 * Fill throws away any previous rows, then rebuilds the whole form: the title, one GroupBox per
 * group, an optional gray note and a row of buttons. A group with a positive cols becomes a grid
 * of text boxes; otherwise it becomes a vertical list of labelled rows built by Field. Checkboxes
 * push a change on every toggle, selects push theirs asynchronously, and text boxes push on focus
 * loss. Each text box also registers a commit closure in a shared list, which CommitAll runs
 * before OK or an action reads the model.
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>A simple dialog composed from a sheet contract: a title, grouped input fields, an optional
/// note and OK/Cancel/action buttons. Field edits go to the model through M.SheetSet(key, value),
/// actions through M.SheetAct(id); text boxes commit their edit when they lose focus.</summary>
internal sealed class Cad1745SheetForm : Form {
    private readonly Cad1745Model M;
    /// <summary>
    /// Set to true only by the OK button, just before M.SheetOK runs; closing through Cancel,
    /// Escape or the window's close box leaves it as it was.
    /// </summary>
    public bool Quiet;
    private readonly FlowLayoutPanel body = new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16) };

    // Every live, user-committable text control — registered as it's built so OK/an action can
    // flush an in-flight edit before it looks at the model.
    private readonly List<Action> commits = new();

    public Cad1745SheetForm(Cad1745Model m, bool dark) {
        M = m;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        KeyPreview = true;
        Font = DTTheme.Font(400, 13, 1);
        if (dark) {
            BackColor = Color.FromArgb(31, 35, 41);
            ForeColor = Color.FromArgb(230, 234, 238);
        }
        Controls.Add(body);
        // KeyPreview lets the form see Escape before the focused child does, so Escape closes the
        // dialog even when the contract has turned the Cancel button off.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; } };
    }

    /// <summary>
    /// Runs over a snapshot, so if a commit leads to Fill clearing and refilling the list mid-loop,
    /// the loop doesn't fail; closures for disposed boxes return early on their IsDisposed check.
    /// </summary>
    private void CommitAll() { foreach (var c in commits.ToList()) c(); }

    /// <summary>Renders `sheetContract` — `{title, note?, groups:[{legend,cols?,fields:[{k,l,t,v,o?,act?}]}], acts:[[id, label]], ok?, cancel?}`.</summary>
    public void Fill(JsonObject S) {
        SuspendLayout();
        body.SuspendLayout();
        foreach (Control c in body.Controls.Cast<Control>().ToList()) c.Dispose();   // dispose the OLD rows — Controls.Clear() alone only removes them, their handles would leak a little each refresh
        body.Controls.Clear();
        // The old closures point at text boxes that were just disposed; clearing them keeps
        // CommitAll limited to the current sheet's fields.
        commits.Clear();
        Text = NK.S(S["title"]);
        body.Controls.Add(new Label { Text = NK.S(S["title"]), Font = DTTheme.Font(700, 17, 1), AutoSize = true, Margin = new Padding(0, 0, 0, 10) });

        foreach (var g in NK.A(S["groups"]).OfType<JsonObject>()) {
            var box = new GroupBox { Text = NK.S(g["legend"]), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(420, 0),
                                     Padding = new Padding(10), Margin = new Padding(0, 0, 0, 8), ForeColor = ForeColor };
            // A missing or zero cols gives the list layout. For example, cols 3 with 7 fields
            // gives a three-column grid filled row by row, and its last row holds one box.
            int cols = (int)NK.N(g["cols"]);
            if (cols > 0) {
                var grid = new TableLayoutPanel { ColumnCount = cols, AutoSize = true, Dock = DockStyle.Fill };
                foreach (var f in NK.A(g["fields"]).OfType<JsonObject>())
                    grid.Controls.Add(TextField(f, 90, NK.S(f["l"])));   // a grid of small boxes, each labelled by its placeholder
                box.Controls.Add(grid);
            } else {
                var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
                foreach (var f in NK.A(g["fields"]).OfType<JsonObject>())
                    list.Controls.Add(Field(f));
                box.Controls.Add(list);
            }
            body.Controls.Add(box);
        }

        string note = NK.S(S["note"]);
        // An absent or empty note adds nothing; the 440 width cap makes a long note wrap instead
        // of widening the dialog.
        if (note != null && note.Length > 0)
            body.Controls.Add(new Label { Text = note, AutoSize = true, MaximumSize = new Size(440, 0), ForeColor = Color.Gray,
                                          Margin = new Padding(0, 0, 0, 8) });

        // The button row packs right-to-left: OK, then Cancel, then the actions.
        var bot = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, MinimumSize = new Size(420, 0), Margin = new Padding(0) };
        Button ok = new();
        ok.Text = NK.S(S["ok"]) is { Length: > 0 } okMeta ? okMeta : "OK";
        ok.AutoSize = true;
        // Pending text edits are flushed first so SheetOK sees them; the IsDisposed check skips
        // Close when the form is already gone by the time SheetOK returns.
        ok.Click += (_, _) => { CommitAll(); Quiet = true; M.SheetOK(); if (!IsDisposed) Close(); };
        bot.Controls.Add(ok);
        AcceptButton = ok;
        // Cancel is shown unless the contract sets cancel to a JSON false; a missing key, a
        // non-boolean value or true all keep it.
        if (S["cancel"] is not JsonValue cn || !cn.TryGetValue(out bool cv) || cv) {
            Button cancel = new() { Text = "Cancel", AutoSize = true };
            cancel.Click += (_, _) => Close();
            bot.Controls.Add(cancel);
            CancelButton = cancel;
        } else CancelButton = null;
        foreach (var a in NK.A(S["acts"]).OfType<JsonArray>().Where(a => a.Count >= 2).Reverse()) {  // they pack right-to-left → reversed = left-to-right
            string id = NK.S(a[0]);
            Button b = new() { Text = NK.S(a[1]), AutoSize = true };
            // Unlike OK, an action leaves the dialog open and Quiet untouched; pending text edits
            // are still flushed first.
            b.Click += (_, _) => { CommitAll(); M.SheetAct(id); };
            bot.Controls.Add(b);
        }
        body.Controls.Add(bot);

        body.ResumeLayout();
        // ResumeLayout(true) forces a layout pass, so AutoSize resizes the form to fit the new
        // content.
        ResumeLayout(true);
    }

    /// <summary>One field → the row control: a checkbox is self-labelled; a select becomes
    /// "label [combo]" (a select with .act → act on change); anything else "label [text box]".</summary>
    private Control Field(JsonObject f) {
        string k = NK.S(f["k"]), l = NK.S(f["l"]), t = NK.S(f["t"]);
        JsonNode v = f["v"];
        // Entries shorter than [value, label] are dropped here, so positions in opts line up
        // one-to-one with the combo's items.
        var opts = NK.A(f["o"]).OfType<JsonArray>().Where(a => a.Count >= 2)
                       .Select(a => (val: a[0], label: NK.S(a[1]))).ToList();

        if (t == "chk") {
            var chk = new CheckBox { Text = l, AutoSize = true, Checked = NK.B(v) || NK.S(v) == "true" };
            // A toggle is pushed at once, so a checkbox needs no commit closure.
            chk.CheckedChanged += (_, _) => M.SheetSet(k, JsonValue.Create(chk.Checked)!);
            return chk;
        }
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        row.Controls.Add(new Label { Text = l, AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
        if (t == "sel") {
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            foreach (var (_, label) in opts) cb.Items.Add(label);
            string cur = Cad1745State.Fmt(v);
            // Either comparison may match. With no match the first option is shown; with no
            // options the combo stays at -1. The selection is set before the handler is attached,
            // so this initial pick sends nothing to the model.
            int idx = opts.FindIndex(o => Cad1745State.Fmt(o.val) == cur || NK.S(o.val) == NK.S(v));
            cb.SelectedIndex = idx >= 0 ? idx : (opts.Count > 0 ? 0 : -1);
            bool act = NK.B(f["act"]);
            cb.SelectedIndexChanged += (_, _) => {
                if (cb.SelectedIndex < 0 || cb.SelectedIndex >= opts.Count) return;   // guard against a lagging selection
                // The value is cloned because a JsonNode can have only one parent; attaching the
                // original elsewhere would throw or tie it to opts.
                var nv = opts[cb.SelectedIndex].val?.DeepClone();
                BeginInvoke(new Action(() => {           // act outside the combo's own event
                    M.SheetSet(k, nv);
                    // With act set, the action id is f: plus the field key, for example key mat
                    // gives f:mat.
                    if (act) { CommitAll(); M.SheetAct("f:" + k); }
                }));
            };
            row.Controls.Add(cb);
            return row;
        }
        row.Controls.Add(TextField(f, t == "num" ? 110 : 220));
        return row;
    }

    private Control TextField(JsonObject f, int w, string hint = null) {
        string k = NK.S(f["k"]), t = NK.S(f["t"]);
        JsonNode v = f["v"];
        var tb = new TextBox { Width = w, Text = t == "num" ? Cad1745State.Fmt(v) : NK.S(v), PlaceholderText = hint ?? "" };
        // was holds the last text loaded or pushed. A focus loss without a change therefore sends
        // nothing, and CommitAll sends each edit at most once.
        string was = tb.Text;
        void commit() {
            if (tb.IsDisposed || tb.Text == was) return;
            was = tb.Text;
            if (t == "num") {
                // The invariant culture means 2.5 parses but 2,5 does not; an unparsable number is
                // not sent, and was has already moved on, so that same text won't be retried.
                if (double.TryParse(tb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dn))
                    M.SheetSet(k, JsonValue.Create(dn)!);
            } else M.SheetSet(k, JsonValue.Create(tb.Text)!);
        }
        tb.Leave += (_, _) => commit();
        commits.Add(commit);     // CommitAll (run by OK and the action buttons) flushes any in-flight edit
        return tb;
    }
}
