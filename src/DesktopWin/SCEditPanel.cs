/*
 * Lays out an editing panel of labelled controls, turns each button press or committed choice into
 * a JSON message starting with an op name, and hands it to Send. Load stores the edit-state JSON
 * and calls Fill, which rebuilds every control from that state for the selected side and bay. Pick
 * changes that selection, and Did shows the outcome of a sent op. The handlers share the stored
 * state, the selected side and bay, the per-dropdown value lists and the filling flag. Together
 * these keep every outgoing message in step with what the panel shows.
 */
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopWin;

/// <summary>
/// The 'Edit' side panel for a scaffold tower: lifts, decks and braces, then a side's width and
/// hop-ups, a bay's length, and the ties. Every change is sent as an <c>{op, ...}</c> message,
/// and <b>Undo</b> / <b>Redo</b> step through the changes.
/// </summary>
internal sealed class SCEditPanel : Panel
{
    /// <summary>
    /// Receives every outgoing op message. When nothing is attached, Op still shows "Working..."
    /// but the message goes nowhere.
    /// </summary>
    public Action<JsonObject>? Send;
    /// <summary>
    /// The last state given to Load. Fill does nothing until this is set.
    /// </summary>
    JsonObject? edit;
    /// <summary>
    /// side holds a side's fi value rather than a list index, and -1 means no side is chosen. bay
    /// is a 0-based index into that side's bays.
    /// </summary>
    int side = -1, bay;
    /// <summary>
    /// Set only while Fill runs, so that setting the braces box in code sends no op.
    /// </summary>
    bool filling;

    static ComboBox DD() => new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };

    static Label H(string t) => new()
    {
        Text = t, AutoSize = true, Font = new Font(SystemFonts.MessageBoxFont!, FontStyle.Bold), Margin = new Padding(0, 10, 0, 2),
    };

    static FlowLayoutPanel Row(params Control[] c)
    {
        var p = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = true,
            Margin = new Padding(0), MaximumSize = new Size(280, 0),
        };
        p.Controls.AddRange(c);
        return p;
    }

    static Label L(string t) => new() { Text = t, AutoSize = true, Margin = new Padding(0, 6, 4, 0) };

    readonly FlowLayoutPanel flow = new()
    {
        Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
        AutoScroll = true, Padding = new Padding(8),
    };
    readonly Button undoB = new() { Text = "Undo", AutoSize = true }, redoB = new() { Text = "Redo", AutoSize = true };
    readonly NumericUpDown liftN = new() { Minimum = 500, Maximum = 6000, Increment = 500, Value = 2000, Width = 80 };
    readonly Button liftSet = new() { Text = "Set", AutoSize = true }, liftAdd = new() { Text = "+ A lift", AutoSize = true },
        liftDel = new() { Text = "- A lift", AutoSize = true };
    readonly Label liftsL = new() { AutoSize = true };
    readonly ComboBox decksBox = DD();
    readonly CheckBox braces = new() { Text = "Face braces", AutoSize = true };
    readonly ComboBox sideBox = DD();
    /// <summary>
    /// Maps each sideBox row index to the fi value of the side on that row, in the order the state
    /// lists the sides.
    /// </summary>
    readonly List<int> sideFi = new();
    readonly ComboBox widthBox = DD(), hopBox = DD();
    readonly Button wSide = new() { Text = "This side", AutoSize = true }, wAll = new() { Text = "Every side", AutoSize = true },
        hSide = new() { Text = "This side", AutoSize = true }, hAll = new() { Text = "Every side", AutoSize = true };
    /// <summary>
    /// lenBox is an editable drop-down, so a length can be typed as well as picked from the list.
    /// </summary>
    readonly ComboBox bayBox = DD(), lenBox = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 110 };
    readonly Button lenSet = new() { Text = "Set length", AutoSize = true }, outB = new() { Text = "Take this bay out", AutoSize = true },
        backB = new() { Text = "Put it back", AutoSize = true };
    readonly NumericUpDown tFrom = new() { Minimum = 1, Maximum = 999, Width = 56 },
        tTo = new() { Minimum = 1, Maximum = 999, Width = 56 }, tH = new() { Minimum = 0, Maximum = 200000, Increment = 100, Width = 80 };
    readonly ComboBox tLevel = DD(), tMethod = DD();
    readonly Button tSet = new() { Text = "Set the method", AutoSize = true }, tAdd = new() { Text = "Add ties", AutoSize = true },
        tDel = new() { Text = "Take them out", AutoSize = true }, tBack = new() { Text = "Worked-out ties", AutoSize = true };
    readonly Label msg = new() { AutoSize = false, Width = 270, Height = 70 }, note = new() { AutoSize = false, Width = 270, Height = 44 };
    /// <summary>
    /// For each dropdown, the values that line up with its visible rows. The rows show text, while
    /// messages carry these values.
    /// </summary>
    readonly Dictionary<ComboBox, List<string>> vals = new();

    public SCEditPanel()
    {
        Width = 300;
        BorderStyle = BorderStyle.None;
        Controls.Add(flow);
        flow.Controls.AddRange(new Control[]
        {
            Row(undoB, redoB),
            H("This scaffold"),
            Row(L("Lift height (mm)"), liftN, liftSet),
            Row(liftsL),
            Row(liftDel, liftAdd),
            L("Decked (boarded) lifts"), decksBox, braces,
            H("A side"),
            sideBox,
            L("Width (boards across)"), widthBox, Row(wSide, wAll),
            L("Hop-ups"), hopBox, Row(hSide, hAll),
            H("A bay"),
            bayBox, Row(L("Length (mm)"), lenBox, lenSet),
            Row(outB, backB),
            H("Ties"),
            Row(L("Bays"), tFrom, L("to"), tTo),
            L("Level"), tLevel, Row(L("Or a height (mm)"), tH),
            L("Made as"), tMethod,
            Row(tSet, tAdd), Row(tDel, tBack),
            msg, note,
        });

        undoB.Click += (_, _) => Op("undo");
        redoB.Click += (_, _) => Op("redo");
        liftSet.Click += (_, _) => Op("lift", ("v", (double)liftN.Value));
        liftAdd.Click += (_, _) => Op("liftAdd");
        liftDel.Click += (_, _) => Op("liftDel");
        // SelectionChangeCommitted fires only on a user choice, so the SelectedIndex that Put sets
        // does not send an op.
        decksBox.SelectionChangeCommitted += (_, _) => { if (Val(decksBox) is { } d) Op("decks", ("v", d)); };
        braces.Click += (_, _) => { if (!filling) Op("braces", ("v", braces.Checked)); };
        // A new side starts at its first bay. Fill then clamps the bay if that side has none.
        sideBox.SelectionChangeCommitted += (_, _) => { side = SideAt(sideBox.SelectedIndex); bay = 0; Fill(); };
        bayBox.SelectionChangeCommitted += (_, _) => { bay = Math.Max(0, bayBox.SelectedIndex); Fill(); };
        wSide.Click += (_, _) => { if (Val(widthBox) is { } w) Op("width", ("side", side), ("v", w)); };
        wAll.Click += (_, _) => { if (Val(widthBox) is { } w) Op("width", ("side", side), ("v", w), ("all", true)); };
        hSide.Click += (_, _) => { if (Val(hopBox) is { } h) Op("hop", ("side", side), ("v", h)); };
        hAll.Click += (_, _) => { if (Val(hopBox) is { } h) Op("hop", ("side", side), ("v", h), ("all", true)); };
        lenSet.Click += (_, _) =>
        {
            // Strips a " mm" suffix so that picked list items parse, and parses with the invariant
            // culture. For example, "2400 mm" gives 2400.
            if (double.TryParse(lenBox.Text.Replace(" mm", ""), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var L))
                Op("bay", ("side", side), ("bay", bay), ("L", L));
            else Say("Type a length in mm, or pick one of the lengths.");
        };
        outB.Click += (_, _) => Op("bayDel", ("side", side), ("bay", bay));
        backB.Click += (_, _) => Op("bayAdd", ("side", side), ("bay", bay));
        tSet.Click += (_, _) => Axb("m");
        tAdd.Click += (_, _) => Axb("add");
        tDel.Click += (_, _) => Axb("del");
        tBack.Click += (_, _) => Axb("reset");
    }

    bool Run => Side()?["run"]?.Bool() is true;
    /// <summary>
    /// Returns -1 for an index outside the map, such as -1 when nothing is selected.
    /// </summary>
    int SideAt(int i) => i >= 0 && i < sideFi.Count ? sideFi[i] : -1;
    /// <summary>
    /// Returns null when the box has no stored values or no selection. Callers then send nothing.
    /// </summary>
    string? Val(ComboBox b) => vals.TryGetValue(b, out var v) && b.SelectedIndex >= 0 && b.SelectedIndex < v.Count
        ? v[b.SelectedIndex] : null;

    /// <summary>
    /// Replaces the items and the stored values together, so that row i always matches value i. It
    /// selects the row whose value equals cur, or else the first row, or -1 when the list is empty.
    /// For example, with values ["0","300"] and cur "300", it selects row 1.
    /// </summary>
    void Put(ComboBox b, IEnumerable<(string val, string text)> items, string? cur)
    {
        var vs = new List<string>();
        b.BeginUpdate();
        b.Items.Clear();
        var k = -1;
        foreach (var (v, t) in items)
        {
            if (v == cur) k = vs.Count;
            vs.Add(v);
            b.Items.Add(t);
        }
        b.EndUpdate();
        vals[b] = vs;
        b.SelectedIndex = k >= 0 ? k : b.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>The <c>[[value, text], …]</c> a choice comes as in the scaffold's state.</summary>
    static IEnumerable<(string, string)> Pairs(JsonNode? a)
    {
        // Rows that are not arrays of at least two entries are skipped.
        if (a is JsonArray ar) foreach (var r in ar)
                if (r is JsonArray p && p.Count >= 2) yield return (Str(p[0])!, Str(p[1])!);
    }

    /// <summary>
    /// null gives "", a string value gives itself, and any other node gives its JSON text with
    /// quotes trimmed. For example, the number 1200 gives "1200".
    /// </summary>
    static string? Str(JsonNode? n) => n switch { null => "", _ when n is JsonValue v && v.TryGetValue<string>(out var s) => s, _ => n.ToJsonString().Trim('"') };

    JsonObject? Side()
    {
        // Finds the side object whose fi equals the selected side. It returns null when there is
        // no state or no match.
        if (edit?["sides"] is not JsonArray arr) return null;
        foreach (var n in arr)
            if (n is JsonObject o && (int)(o["fi"]?.Num() ?? -1) == side) return o;
        return null;
    }

    // ---- sending / receiving ----
    void Op(string op, params (string k, object? v)[] kv)
    {
        var m = new JsonObject { ["op"] = op };
        // Only strings, bools, ints and doubles keep their value. Any other type is sent as null.
        foreach (var (k, v) in kv) m[k] = v switch
        {
            string s => s, bool b => b, int i => i, double d => d, _ => null,
        };
        // Attaches the current side to every op except undo and redo, unless the caller already
        // set one.
        if (side >= 0 && !m.ContainsKey("side") && op is not ("undo" or "redo")) m["side"] = side;
        Say("Working...");
        Send?.Invoke(m);
    }

    public void Say(string t) => msg.Text = t;
    public void Did(JsonNode? o)
    {
        var v = o?["ok"]?.Bool() is true;
        // Shows the reply's msg when it is non-empty, or else a default success or failure line
        // based on ok.
        Say(v ? (o?["msg"]?.Str() is { Length: > 0 } m ? m : "Done.") : (o?["msg"]?.Str() is { Length: > 0 } e ? e : "That couldn't be done."));
        // Undo and redo are enabled only when the reply reports a count above zero. A missing
        // count disables them.
        undoB.Enabled = (o?["undo"]?.Num() ?? 0) > 0;
        redoB.Enabled = (o?["redo"]?.Num() ?? 0) > 0;
    }

    /// <summary>Selects that side and bay.</summary>
    public void Pick(int fi, int b)
    {
        side = fi;
        // Negative bay numbers become 0. Fill clamps bays that are too large.
        bay = Math.Max(0, b);
        Fill();
    }

    /// <summary>Takes the edit-state and fills the panel from it.</summary>
    public void Load(JsonObject? e)
    {
        edit = e;
        if (e == null) return;
        // When the selected side is missing from the new state, the first listed side is chosen.
        if (Side() == null && e["sides"] is JsonArray arr && arr.Count > 0)
            side = (int)(arr[0]?["fi"]?.Num() ?? 0);
        Fill();
    }

    /// <summary>Everything from the state, for the selected side and bay.</summary>
    void Fill()
    {
        if (edit == null) return;
        // The try/finally clears the flag even if filling throws.
        filling = true;
        try
        {
            undoB.Enabled = (edit["undo"]?.Num() ?? 0) > 0;
            redoB.Enabled = (edit["redo"]?.Num() ?? 0) > 0;
            var h = edit["heights"] as JsonObject;
            var opts = edit["opts"] as JsonObject;
            // Clamps the state's lift height into the control's 500–6000 range, because assigning
            // a value outside that range would throw. For example, 7000 shows as 6000, and a
            // missing value shows as 2000.
            liftN.Value = (decimal)Math.Max((double)liftN.Minimum, Math.Min((double)liftN.Maximum, h?["lift"]?.Num() ?? 2000));
            var nlift = (h?["lifts"] as JsonArray)?.Count ?? 0;
            // The lift count is the number of entries less one. Three entries show "2 lifts", two
            // entries show "1 lift", and an empty list shows "0 lifts".
            liftsL.Text = $"{Math.Max(0, nlift - 1)} lift{(nlift == 2 ? "" : "s")} · top platform {SCScaff.Mm(h?["H"]?.Num() ?? 0)} mm";
            Put(decksBox, Pairs(opts?["decks"]), (h?["decks"]?.Str() ?? ""));
            braces.Checked = h?["fb"]?.Bool() ?? true;

            sideFi.Clear();
            var sides = new List<(string, string)>();
            if (edit["sides"] is JsonArray arr)
                foreach (var n in arr)
                    if (n is JsonObject o) { var fi = (int)(o["fi"]?.Num() ?? 0); sideFi.Add(fi); sides.Add((fi.ToString(), o["name"]?.Str() ?? $"Side {fi + 1}")); }
            // The selected side is matched by its fi text. If it is absent, Put falls back to the
            // first side.
            Put(sideBox, sides, side.ToString());
            var S = Side();
            var run = S?["run"]?.Bool() is true;

            // The width is matched through the same mm text that the width options use as their
            // values.
            Put(widthBox, Pairs(opts?["widths"]), S == null ? "" : SCScaff.Mm(S["W"]?.Num() ?? 0));
            Put(hopBox, Pairs(opts?["hops"]), S?["hop"]?.Str() ?? "0");

            // This side's own row of bays and the two ways a bay comes out.
            var Ls = (S?["bays"] as JsonArray)?.Select(v => v?.Num() ?? 0).ToList() ?? new List<double>();
            // Missing or non-numeric entries become -1, which matches no bay.
            var outs = new HashSet<int>((S?["outs"] as JsonArray)?.Select(v => (int)(v?.Num() ?? -1)) ?? Array.Empty<int>());
            var corner = new HashSet<int>((S?["corner"] as JsonArray)?.Select(v => (int)(v?.Num() ?? -1)) ?? Array.Empty<int>());
            // Keeps the bay within this side's list. An empty list gives 0.
            if (bay >= Ls.Count) bay = Math.Max(0, Ls.Count - 1);

            Put(bayBox, Ls.Select((l, i) => (i.ToString(), SCDelta.BayText(i, l, outs.Contains(i), corner.Contains(i)))), bay.ToString());
            lenBox.Items.Clear();
            if (opts?["lengths"] is JsonArray L) foreach (var v in L) lenBox.Items.Add(SCScaff.Mm(v?.Num() ?? 0));
            lenBox.Text = Ls.Count > bay ? SCScaff.Mm(Ls[bay]) : "";
            outB.Text = run ? "Remove this bay" : "Take this bay out";
            backB.Text = run ? "Add a bay after it" : "Put it back";
            // a run can always add a bay; otherwise only a taken-out bay can be put back
            backB.Enabled = run || outs.Contains(bay);
            outB.Enabled = !outs.Contains(bay);

            // the ties, on this side's tie levels plus a height of your own
            tFrom.Maximum = tTo.Maximum = Math.Max(1, Ls.Count);
            tFrom.Value = Math.Min(tFrom.Maximum, bay + 1);
            tTo.Value = Math.Min(tTo.Maximum, bay + 1);
            var lv = new List<(string, string)> { ("0", "Every level") };
            // Each level's value is its mm text, which Axb parses back into a height.
            if (S?["tieLv"] is JsonArray tl) foreach (var v in tl) { var m = SCScaff.Mm(v?.Num() ?? 0); lv.Add((m, $"{m} mm")); }
            lv.Add(("h", "Another height (below)"));
            // Each refill resets the level to "Every level".
            Put(tLevel, lv, "0");
            // The first method row has the value "", which sends m as "". Its text shows the
            // side's current method.
            Put(tMethod, new[] { ("", "As the side (" + (S?["tieM"]?.Str() ?? "worked out") + ")") }.Concat(Pairs(opts?["tiem"])), "");

            // An absent note clears the line.
            note.Text = edit["note"]?.Str() ?? "";
        }
        finally { filling = false; }
    }

    void Axb(string how)
    {
        // Every level (0), one of the listed levels, or the height typed below.
        double z = tLevel.SelectedIndex > 0
            ? (Val(tLevel) is { } v && double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var nz) ? nz : (double)tH.Value)
            : 0;
        // The last row is "Another height", whose value "h" never parses as a number, so this line
        // sets the typed height directly.
        if (tLevel.SelectedIndex == tLevel.Items.Count - 1) z = (double)tH.Value;
        // The bay numbers are converted from 1-based to 0-based and sent as doubles. The method is
        // "" when no method row is selected.
        Op("ties", ("side", side), ("a", (double)tFrom.Value - 1), ("b", (double)tTo.Value - 1), ("how", how),
            ("z", z), ("m", Val(tMethod) ?? ""));
    }
}
