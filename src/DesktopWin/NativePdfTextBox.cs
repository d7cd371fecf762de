/*
 * Shows small modal dialogs that return the user's answers as strings, with null when the user
 * cancels. Ask takes one line of text. Form lays out one labelled text box or fixed drop-down per
 * row and grows the dialog to fit the rows. Both use DPI scaling, Enter to accept and Escape to
 * cancel.
 */
namespace DesktopWin;

/// <summary>Small prompt dialogs.</summary>
static class NativePdfTextBox
{
    /// <summary>
    /// Returns the trimmed text on OK, which may be empty, or null on Cancel. A null value starts
    /// the box empty.
    /// </summary>
    public static string Ask(IWin32Window owner, string title = "Text", string hint = "e.g. CHECK LEVELS ON SITE", string ok = "Add", string value = "") {
        using var f = new Form {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96f, 96f),
            ClientSize = new Size(360, 104), Font = SystemFonts.MessageBoxFont
        };
        var t = new System.Windows.Forms.TextBox { Left = 12, Top = 16, Width = 336, PlaceholderText = hint, Text = value ?? "" };
        var op = new Button { Text = ok, DialogResult = DialogResult.OK, Left = 192, Top = 64, Width = 76 };
        var no = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 272, Top = 64, Width = 76 };
        f.Controls.AddRange(new Control[] { t, op, no });
        f.AcceptButton = op;
        f.CancelButton = no;
        // The text box has focus from the start, so the user can type at once and press Enter.
        f.ActiveControl = t;
        return f.ShowDialog(owner) == DialogResult.OK ? t.Text.Trim() : null;
    }

    /// <summary>A small dialog: a label down the left, a control down the right. Each row is
    /// (label, text, null) for a typed value or (label, current value, choices) for a fixed
    /// pick; the answers come back one per row in the same order, or null for Cancel.</summary>
    public static string[] Form(IWin32Window owner, string title, string note, (string, string, string[])[] rows, string ok = "OK") {
        using var f = new Form {
            Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96f, 96f), Font = SystemFonts.MessageBoxFont
        };
        int y = 12;
        var made = new List<Control>();
        // An optional grey note takes the top 38 pixels and pushes the rows down.
        if (!string.IsNullOrEmpty(note)) { var nl = new Label { Text = note, Left = 12, Top = y, Width = 376, Height = 34, ForeColor = SystemColors.GrayText }; f.Controls.Add(nl); y += 38; }
        foreach (var (lab, val, pick) in rows) {
            f.Controls.Add(new Label { Text = lab, Left = 12, Top = y + 3, Width = 170 });
            // A null choice list gives a free text box filled with the current value. Otherwise
            // the row gets a drop-down that allows only the listed choices.
            Control c = pick == null ? new System.Windows.Forms.TextBox { Left = 188, Top = y, Width = 200, Text = val ?? "" }
                                     : new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Left = 188, Top = y, Width = 200 };
            // A current value that is not among the choices, or is null, selects the first choice.
            if (c is ComboBox cb) { cb.Items.AddRange(pick); cb.SelectedIndex = Math.Max(0, Array.IndexOf(pick, val)); }
            f.Controls.Add(c); made.Add(c); y += 30;
        }
        var lz = new Button { Text = ok, DialogResult = DialogResult.OK, Left = 232, Top = y + 8, Width = 76 };
        var no = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 312, Top = y + 8, Width = 76 };
        f.Controls.AddRange(new Control[] { lz, no });
        // The height follows the last row, so the buttons always sit just below the rows.
        f.AcceptButton = lz; f.CancelButton = no; f.ClientSize = new Size(400, y + 44);
        // Answers come back in row order: a drop-down's selected item, or "" if none, and a text
        // box's trimmed text.
        return f.ShowDialog(owner) == DialogResult.OK ? made.Select(c => c is ComboBox cb2 ? cb2.SelectedItem?.ToString() ?? "" : c.Text.Trim()).ToArray() : null;
    }
}
