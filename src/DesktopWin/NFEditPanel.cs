/*
 * Builds a scrolling list of labels, number boxes and buttons from a part's edit state, and turns
 * each user edit into a JSON request handed to Send. Show rebuilds the whole list only when the
 * revision-and-bend-count key changes, and Note writes status or validation text into the bottom
 * label. Number boxes commit on Enter or on leaving the box, and only when the trimmed text
 * differs from the last committed value. Input is checked before sending: bad values only set a
 * red note and send nothing.
 */
using System.Text.Json.Nodes;

// The native Edit panel for an unfolded part: inside radius, each bend's angle
// and direction, bumped radii and the bend order, beside the 3D view.
// Every change the person makes is sent on as a request through Send.

namespace DesktopWin;

internal sealed class NFEditPanel : Panel
{
    /// <summary>
    /// Every request goes through a null-conditional call, so while this is unset, edits are
    /// silently dropped.
    /// </summary>
    public Action<JsonObject> Send;
    private readonly FlowLayoutPanel list = new FlowLayoutPanel()
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoScroll = true,
        Padding = new Padding(10, 8, 10, 8),
    };
    private readonly Label note = new Label()
    {
        Dock = DockStyle.Bottom,
        AutoSize = false,
        Height = 44,
        Padding = new Padding(10, 4, 10, 4),
        ForeColor = SystemColors.GrayText,
    };
    /// <summary>
    /// The built key always contains a colon, so it never matches this initial value and the first
    /// Show with edit data always builds the list.
    /// </summary>
    private string lastKey = "";
    private readonly List<Font> made = new List<Font>();

    private Font Bold()
    {
        var f = new Font(Font, FontStyle.Bold);
        made.Add(f);
        return f;
    }

    public NFEditPanel()
    {
        Controls.Add(list);
        Controls.Add(note);
        BorderStyle = BorderStyle.None;
    }

    public void Note(string t, bool bad = false)
    {
        note.Text = t;
        note.ForeColor = bad ? Color.Firebrick : SystemColors.GrayText;
    }

    /// <summary>
    /// Wrap width for labels is the client width less 34 px, floored at 120: a width of 300 gives
    /// 266, and a width of 100 gives 120.
    /// </summary>
    private int W => Math.Max(120, ClientSize.Width - 34);

    /// <summary>
    /// Bold labels act as section headings, with a 10 px top margin and a new bold Font made for
    /// each one.
    /// </summary>
    private Label L(string t, bool bold = false, Color? c = null) => new Label
    {
        Text = t,
        AutoSize = true,
        MaximumSize = new Size(W, 0),
        Font = bold ? Bold() : Font,
        ForeColor = c ?? SystemColors.ControlText,
        Margin = new Padding(0, bold ? 10 : 2, 0, 2),
    };
    private static FlowLayoutPanel Row() => new FlowLayoutPanel
    {
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        AutoSize = true,
        Margin = new Padding(0, 2, 0, 2),
    };
    private Button B(string t, Action a, bool on = false, bool enabled = true)
    {
        var b = new Button { Text = t, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Enabled = enabled, Margin = new Padding(2, 0, 2, 0) };
        if (on) b.Font = Bold();
        b.Click += (_, _) => a();
        return b;
    }
    /// <summary>
    /// The width is scaled from 96 DPI, so 56 at 144 DPI gives 84 px. The parameter v is captured
    /// and reused as the last committed text.
    /// </summary>
    private TextBox Num(string v, int w, Action<double?> go, string tip = "")
    {
        var t = new TextBox { Text = v, Width = (int)(w * this.ScreenDpi() / 96.0), Margin = new Padding(2, 0, 2, 0), PlaceholderText = tip };
        void g()
        {
            // Because v is updated before go runs, a Leave that follows an Enter, or a focus
            // change with the text untouched, sends nothing twice.
            if (t.Text.Trim() == v) return;
            v = t.Text.Trim();
            // go receives whatever NFEdit.Typed makes of the raw text. Each caller treats a null
            // or out-of-range value as bad input.
            go(NFEdit.Typed(t.Text));
        }
        t.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; g(); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; t.Text = v; }
        };
        t.Leave += (_, _) => g();
        return t;
    }

    // The panel, written again only when a change has come back.
    public void Show(NFPart p)
    {
        var ed = p.Edit;
        if (ed == null) return;
        // The panel rebuilds only when the revision or the bend count changes. This keeps a box
        // the user is typing in from being replaced by an unrelated refresh.
        var key = $"{ed.Rev}:{p.Bends.Count}";
        if (key == lastKey) return;
        lastKey = key;
        // Layout is suspended on both panels so the many additions below reflow once, at the
        // matching resumes.
        SuspendLayout();
        list.SuspendLayout();
        for (var i = list.Controls.Count - 1; i >= 0; i--) list.Controls[i].Dispose();
        list.Controls.Clear();
        foreach (var f in made) f.Dispose();
        made.Clear();
        var g = SystemColors.GrayText;

        list.Controls.Add(L("The part", bold: true));
        list.Controls.Add(L("Flat blank " + ed.Blank));
        list.Controls.Add(L("Weight " + ed.Kg, c: g));
        list.Controls.Add(L($"Inside radius {ed.RiTxt} · K-factor {ed.K} · V{ed.V}", c: g));
        list.Controls.Add(L("Bend allowance: " + ed.BaSrc, c: g));

        var ri = Row();
        ri.Controls.Add(L("Inside radius mm"));
        // With no explicit radius the box is empty and its placeholder shows the automatic value.
        ri.Controls.Add(Num(ed.Ri.HasValue ? NFMeasure.F(ed.Ri.Value) : "", 56, v =>
        {
            if (v.HasValue && v.Value > 0) Send?.Invoke(NFEdit.Radius(v.Value));
            else Note("Type an inside radius over 0, or press Auto.", true);
        }, "auto " + ed.RiAuto));
        // Auto sends a null radius, and the button is bold while no explicit radius is set.
        ri.Controls.Add(B("Auto", () => Send?.Invoke(NFEdit.Radius(null)), on: !ed.Ri.HasValue));
        list.Controls.Add(ri);

        list.Controls.Add(L("Bends", bold: true));
        foreach (var b in ed.Bends)
        {
            var row = Row();
            // The index is copied to a local so that each row's lambdas send for their own bend.
            var bi = b.I;
            row.Controls.Add(L("B" + (bi + 1), bold: true));
            row.Controls[0].Margin = new Padding(0, 4, 4, 0);
            row.Controls.Add(Num(NFMeasure.F(b.Ang), 48, v =>
            {
                // The accepted range is strictly between 0 and 180, so 90 is sent while 0 and 180
                // are rejected.
                if (v.HasValue && v.Value > 0 && v.Value < 180) Send?.Invoke(NFEdit.Ang(bi, v.Value));
                else Note("Type an included angle over 0° and under 180° (90 for a square fold).", true);
            }));
            row.Controls.Add(L("°"));
            row.Controls.Add(B("Up", () => Send?.Invoke(NFEdit.Dir(bi, true)), on: b.Up));
            row.Controls.Add(B("Down", () => Send?.Invoke(NFEdit.Dir(bi, false)), on: !b.Up));
            list.Controls.Add(row);
            list.Controls.Add(L($"   {(b.Kind == "hem" ? "Hem" : b.Kind == "bump" ? "Bumped radius" : "Fold")} · allowance {b.Ba} · R{b.Ri} · K {b.K}", c: g));
            // Only bumped bends get their own radius box.
            if (b.Kind == "bump")
            {
                var r = Row();
                r.Controls.Add(L("   Inside radius mm"));
                r.Controls.Add(Num(b.R.HasValue ? NFMeasure.F(b.R.Value) : "", 56, v =>
                {
                    if (v.HasValue && v.Value > 0) Send?.Invoke(NFEdit.Bump(bi, v.Value));
                    else Note("Type an inside radius over 0.", true);
                }));
                list.Controls.Add(r);
            }
        }
        if (ed.Order.Count > 0)
        {
            list.Controls.Add(L(ed.HandOrder ? "Bend order (yours)" : "Bend order (the best, worked out)", bold: true));
            for (var i = 0; i < ed.Order.Count; i++)
            {
                var o = ed.Order[i];
                var row = Row();
                // Each entry is named from the step at the same index, or else numbered from 1:
                // with two steps, i=3 shows "Step 4".
                var nm = i < p.Steps.Count ? p.Steps[i].Label : $"Step {i + 1}";
                // Flat entries get no move buttons. Others send -1 to move up and +1 to move down,
                // and each button is disabled when CanUp or CanDown is false.
                if (!o.Flat)
                {
                    var si = o.Si;
                    row.Controls.Add(B("↑", () => Send?.Invoke(NFEdit.Order1(si, -1)), false, o.CanUp));
                    row.Controls.Add(B("↓", () => Send?.Invoke(NFEdit.Order1(si, +1)), false, o.CanDown));
                }
                // Entries that are not Ok are marked with ✖ in Firebrick.
                row.Controls.Add(L(nm + (o.Ok ? "" : " ✖"), false, o.Ok ? (Color?)null : Color.Firebrick));
                list.Controls.Add(row);
            }
            var sh = Row();
            if (ed.HandOrder) sh.Controls.Add(B("Let it choose", () => Send?.Invoke(NFEdit.Op("auto")), false, true));
            sh.Controls.Add(B("Find the best order", () => Send?.Invoke(NFEdit.Op("best")), false, true));
            list.Controls.Add(sh);
        }
        foreach (var w in ed.Issues) list.Controls.Add(L("⚠ " + w, c: Color.DarkGoldenrod));
        // Known step codes are mapped to display names, and any other code is shown as it is.
        list.Controls.Add(L("DrivenFold is on " + (ed.Step == "draw" ? "Draw" : ed.Step == "order" ? "Bend order" : ed.Step == "sim" ? "Simulate" : ed.Step == "tools" ? "Tools" : ed.Step) + ". Changes here are made there, as if typed on the web screen.", c: g));
        list.ResumeLayout();
        ResumeLayout();
    }
}
