/*
 * Paints a timeline strip of playback glyphs and part chips, copies the main theme gradient into
 * the 3D view's background values, maps shortcut keys to editing operations, and renders the
 * window into a bitmap. Chip clicks and Escape both go through Pick, while the duplicate and
 * delete keys act on the first entry of Sel, so selection state links drawing and keyboard
 * handling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using static DesktopWin.NK;

namespace DesktopWin
{
    public sealed partial class D3ScreenWin : NKScreen
    {
        private static readonly CultureInfo AU = CultureInfo.GetCultureInfo("en-AU");
        private static readonly HashSet<string> NativeKinds = new HashSet<string> { "plate", "section", "fold" };
        private static readonly DTStyle BadgeSt = new DTStyle(10.5f, 700, 1, true);
        private static readonly string[] NavTools = { "select", "orbit", "pan", "zoom" };

        private void Timeline(Graphics g, RectangleF r)
        {
            var nb = St("time"); if (nb.HasBg) using (var bg = new SolidBrush(nb.BgC)) g.FillRectangle(bg, r); else using (var bg = new SolidBrush(PageBg)) g.FillRectangle(bg, r);
            if (nb.HasBorder) using (var bp = new Pen(nb.BorderC, Math.Max(1f, nb.Bw * Px))) g.DrawLine(bp, r.X, r.Y + .5f, r.Right, r.Y + .5f);
            // x is a running cursor: each button glyph advances it by the returned width plus an
            // 18-unit gap, and the chips continue from where the buttons end.
            float x = r.X + nb.PadX * Px + 8f * Px;
            var ctl = new DTStyle(12, 600, fg: St("play").Fg);
            foreach (var b in Txt("play", "⏮|◀|▶|⏭").Split('|'))
                x += NK.T(g, b, ctl, Px, x, r.Y + (r.Height - LineH(ctl, Px)) / 2, 1e6f) + 18f * Px;
            x += 2 * Px;
            // Clipping to the strip keeps chips that run past the right edge from drawing outside
            // it; the saved state is restored after the end marker.
            var clip = g.Save(); g.SetClip(r);
            foreach (var o in Parts.OfType<JsonObject>())
            {
                string id = S(o["id"]);
                bool on = Sel.Contains(id);
                var chip = St(on ? "tiOn" : "ti");
                // Repeats are clamped to 1..4, so a value of 0 still gives one chip and 7 gives
                // four.
                int n = Math.Max(1, Math.Min((int)N(o["n"]), 4));
                for (int k = 0; k < n; k++)
                {
                    // A chip style without a positive width or height falls back to 30 by 28
                    // units.
                    float w = (chip.W > 0 ? chip.W : 30) * Px, hgt = (chip.H > 0 ? chip.H : 28) * Px;
                    var c = new RectangleF(x, r.Y + (r.Height - hgt) / 2, w, hgt);
                    Box(g, c, chip, Px, on ? Color.FromArgb(36, Green(Dark)) : null, on ? Green(Dark) : null);
                    // An SVG icon for the kind is used when one exists; otherwise KindIcon draws
                    // it, at alpha 204 when unselected.
                    string vk = Ico("ico." + S(o["kind"]));
                    if (vk.Length > 0) DTSvg.Draw(g, vk, c, on ? Green(Dark) : chip.FgC, Px);
                    else KindIcon(g, S(o["kind"]), c, on ? Green(Dark) : Color.FromArgb(204, chip.FgC));
                    // Every repeat chip of a part selects that one id alone, replacing any prior
                    // selection.
                    Hit(c, () => Pick(new List<string> { id }), S(o["name"]));
                    x += w + 4 * Px;
                }
            }
            // A 3-unit bar, 28 units tall and centred vertically, marks the end of the chips.
            using (var br = new SolidBrush(Green(Dark))) g.FillRectangle(br, x + 4 * Px, r.Y + (r.Height - 28f * Px) / 2, 3f * Px, 28f * Px);
            g.Restore(clip);
        }

        /// <summary>Takes the main theme gradient's stops and geometry as the 3D scene's background.</summary>
        public void Look()
        {
            if (T.Grad.TryGetValue("main", out var dg) && dg.Stops.Length > 0)
            {
                // Stops whose colour fails to parse are dropped before slots are filled.
                var st = dg.Stops.Select(q => new { C = DTTheme.Parse(q.Color), P = q.Pos }).Where(q => q.C.HasValue).ToList();
                if (st.Count > 0)
                {
                    // Layout: four slots of red, green, blue and position at 0-15, geometry at
                    // 16-19, the real stop count at 20, then 21-23.
                    var vals = new float[24];
                    for (int i = 0; i < 4; i++)
                    {
                        // With fewer than four stops the last one is repeated; for two stops,
                        // slots 2 and 3 copy stop 2's colour and get position 1.
                        var s = st[Math.Min(i, st.Count - 1)]; var c = s.C.Value;
                        vals[i * 4] = c.R / 255f; vals[i * 4 + 1] = c.G / 255f; vals[i * 4 + 2] = c.B / 255f;
                        vals[i * 4 + 3] = i >= st.Count ? 1f : s.P;
                    }
                    // Geometry that does not have exactly four values is replaced by the default.
                    var geo = dg.Geo.Length == 4 ? dg.Geo : new[] { .5f, .2f, 1.2f, .9f };
                    for (int i = 0; i < 4; i++) vals[16 + i] = geo[i];
                    vals[20] = Math.Min(st.Count, 4);   // how many of the slots above are real stops
                    vals[21] = 1; vals[22] = 1;
                    vals[23] = 0;
                    N3.Bg = new N3BG { V = vals };
                }
            }
            foreach (var w in fields.Values) w.Visible = false;
            N3.Invalidate(); Invalidate(); status.Invalidate(); nav.Invalidate();
        }

        // In a field, Ctrl+Z stays the field's own undo, so any key is declined while a text box has focus.
        protected override bool ProcessCmdKey(ref Message msg, Keys k)
        {
            if (fields.Values.Any(t => t.Focused)) return base.ProcessCmdKey(ref msg, k);
            switch (k)
            {
                case Keys.Control | Keys.Z: Op("undo"); return true;
                case Keys.Control | Keys.Shift | Keys.Z:
                case Keys.Control | Keys.Y: Op("redo"); return true;
                // Only the first selected id is duplicated or deleted, and the key is consumed
                // even when nothing is selected.
                case Keys.Control | Keys.D: if (Sel.Count > 0) Op("dup", Sel[0]); return true;
                case Keys.Delete: if (Sel.Count > 0) Op("del", Sel[0]); return true;
                case Keys.Escape: if (Sel.Count > 0) Pick(new List<string>()); return true;
                default: return base.ProcessCmdKey(ref msg, k);
            }
        }

        /// <summary>Render the full window to a bitmap without showing it.</summary>
        public Bitmap ShotAll(int w, int h)
        {
            Size = new Size(w, h);
            // The handle is created so the form can be drawn while never shown, and layout runs so
            // child controls fit the new size first.
            CreateControl();
            PerformLayout();
            var bmp = new Bitmap(w, h);
            DrawToBitmap(bmp, new Rectangle(0, 0, w, h));
            return bmp;
        }
    }
}
