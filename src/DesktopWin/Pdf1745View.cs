using System;
using System.Drawing;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin {
// This document's extra (view-only) marks, each with its cloud flag, text colour,
// opacity, number, applied flag and link, plus the rules' cloud path.
internal static class Pdf1745View {

    // (Re)provide dt-rules.js's view marks and its cloud, for this document. Called after every NativePdfCanvas.Load.
    public static void Load(NativePdfCanvas c, NativePdfDoc doc, JsonObject rq, Pdf1745Rules r) {
        if (doc != null) doc.NoAnnots = true;               // the page's OWN annotations aren't drawn over the canvas
        c.ViewOnly.Clear();
        foreach (JsonNode vn in NK.A(rq?["view"])) {
            NativePdfMark m;
            try { m = NativePdfMark.From(vn); } catch { continue; }
            if (m == null) continue;                        // a mark shape with no draw of its own
            m.Cloudy = NK.B(vn?["cloudy"]) || NK.B(vn?["cloud"]);
            m.TColor = vn?["tcolor"] == null ? null : NK.S(vn["tcolor"]);
            m.Op = vn?["op"] == null ? 1 : NK.N(vn["op"]);
            m.N = (int)NK.N(vn?["n"]);
            m.Applied = NK.B(vn?["applied"]);
            m.Link = vn?["link"] == null ? null : NK.S(vn["link"]);
            c.ViewOnly.Add(m);
        }
        // The cloud path from the rules (dt-rules.js). Empty means "no cloud right now" —
        // the canvas falls back to its own.
        c.CloudPath = r == null ? null : (P, closed, box) => {
            string d = r.Cloud(P, closed, box);
            return string.IsNullOrEmpty(d) ? null : (System.Drawing.Drawing2D.GraphicsPath)Pdf1745Icon.Path(d).Clone();
        };
        c.Invalidate();
    }
}

// A toolbar that's a window: draws one bar of the screen behind it, in the same
// light/dark, and can be dragged by its grip.
internal sealed class Pdf1745Float : NKScreen {
    private readonly Pdf1745Screen o;
    internal Pdf1745Screen.Bar1745 B;                   // null until told what to show
    internal bool Across;                               // the popped-toolbar pill: tools HORIZONTAL
    private System.Drawing.Point? from;
    private bool moved;
    public Pdf1745Float(Pdf1745Screen o) => this.o = o;
    DTStyle Box => PdfTheme1745.Cur(Dark).St("");       // this screen's ROOT box, regardless of bar
    // The root box's own colour, or the desk colour when it has none.
    protected override System.Drawing.Color PageBg =>
        Box.HasBg ? Box.BgC : PdfTheme1745.Cur(Dark).St("pdf.desk").BgC;
    protected override void Draw(System.Drawing.Graphics g) {
        if (B != null) o.DrawBar(g, Px, (r, go, tip) => Hit(r, go, tip, null), B, 0, 0, Across, 1);
    }
    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        if (Width <= 0 || Height <= 0) return;
        // The window's outline follows the root box's rounded corners.
        using var p = NK.Round(new System.Drawing.RectangleF(0, 0, Width, Height), System.Math.Max(0, Box.Radius) * Px);
        Region?.Dispose();
        Region = new Region(p);
    }
    // The grip's square (padX + bw + 14 design px), from its edge.
    bool OnGrip(System.Drawing.Point e) {
        float g = (Box.PadX + Box.Bw + 14) * Px;
        return Across ? e.X < g : e.Y < g;
    }
    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.Button == MouseButtons.Left && B?.Where == "float" && OnGrip(e.Location)) {
            // ⣿ is the handle: drag moves the toolbar wherever you put it.
            from = e.Location; moved = false; Capture = true;
            return;
        }
        base.OnMouseDown(e);
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        if (from.HasValue) {
            int dx = e.X - from.Value.X, dy = e.Y - from.Value.Y;
            if (moved || System.Math.Abs(dx) + System.Math.Abs(dy) >= 4) {     // a few px of shake isn't a move
                moved = true;
                Location = new System.Drawing.Point(Left + dx, Top + dy);
            }
            return;
        }
        base.OnMouseMove(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        if (from.HasValue) {
            from = null; Capture = false;
            if (moved) { if (B != null) o.FloatMoved(B, Bounds); }   // where it sits NOW is read again
            else if (B != null) o.GripMenu(B);          // a click, not a drag: the handle's menu
            return;
        }
        base.OnMouseUp(e);
    }
    protected override void OnMouseClick(MouseEventArgs e) {
        if (from.HasValue) { base.OnMouseClick(e); return; }
        if (B?.Where == "float" && OnGrip(e.Location)) return;   // clicks on the grip are swallowed
        base.OnMouseClick(e);
    }
}

} // namespace DesktopWin
