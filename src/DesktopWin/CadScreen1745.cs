/*
 * The generation-2 CAD screen (DrivenCAD): the chrome around Cad1745Model's canvas. The top bar
 * holds the drawing's name, the tool buttons of the model's layout, undo, redo, extents, pop-out
 * and Done (the drawing goes back to the page). The right panel lists the layers (eye: on/off, name:
 * current) and the selection's properties; the bottom shows the command history, the prompt with
 * what is typed, the prompt's keywords, the pointer's coordinates and the drafting toggles. A sheet
 * the rules put up opens as a Cad1745SheetForm. Keys go to the model; characters reach it through
 * the canvas (or this screen when it has the focus).
 */
using System.Text.Json.Nodes;

namespace DesktopWin;

internal sealed class CadScreen1745 : NKScreen
{
    readonly Cad1745Model M;
    NativeCadCanvas canvas;
    Cad1745SheetForm sheet;
    string sheetKey;
    const float Top = 48, Right = 232, Bottom = 100;

    public CadScreen1745(Cad1745Model m)
    {
        M = m;
        Dark = m.St.Dark;
        M.Changed = () => { if (IsDisposed) return; Dark = M.St.Dark; Sheet(); Invalidate(); };
        M.CanvasSwapped = (old, nw) => { if (old != null) Controls.Remove(old); Host(nw); };
        Host(M.Canvas);
    }

    void Host(NativeCadCanvas c)
    {
        canvas = c;
        if (c == null) return;
        Controls.Add(c);
        Place();
    }

    void Place()
    {
        if (canvas == null) return;
        var k = Px;
        canvas.Bounds = Rectangle.Round(RectangleF.FromLTRB(0, Top * k, Math.Max(Top * k, Width - Right * k), Math.Max(Top * k + 10, Height - Bottom * k)));
        canvas.Invalidate();
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Place(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing && sheet != null) { sheet.Quiet = true; sheet.Close(); sheet = null; }
        base.Dispose(disposing);
    }

    /// <summary>The rules' sheet as a dialog while they show one.</summary>
    void Sheet()
    {
        var s = M.SheetNow;
        if (s == null)
        {
            if (sheet != null) { var f = sheet; sheet = null; f.Quiet = true; f.Close(); }
            return;
        }
        // Keyed on the rules' own sheet: the dialog's edits (SheetSet) must not rebuild the rows
        // under the pointer.
        var key = M.St.Sheet.ToJsonString();
        if (sheet != null && key == sheetKey) return;
        sheetKey = key;
        if (sheet == null)
        {
            var f = new Cad1745SheetForm(M, Dark);
            f.FormClosed += (_, _) =>
            {
                if (!ReferenceEquals(sheet, f)) return;
                sheet = null;
                if (!f.Quiet) M.SheetCancel();
                Invalidate();
            };
            sheet = f;
            f.Fill(s);
            f.Show(FindForm());
            f.Activate();
        }
        else sheet.Fill(s);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (M.Key(keyData)) { Invalidate(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnKeyPress(KeyPressEventArgs e) { base.OnKeyPress(e); M.Char(e.KeyChar); Invalidate(); }

    // The theme's cached fonts: shared, never disposed here.
    Font F(float size, int w = 400) => DTTheme.Font(w, size, Px);

    /// <summary>A text button at x on the row at y; the x after it.</summary>
    float Btn(Graphics g, string text, float x, float y, float h, bool on, Action act, string tip = null)
    {
        var k = Px;
        var f = F(12, on ? 700 : 500);
        var w = g.MeasureString(text, f).Width + 14 * k;
        var r = new RectangleF(x, y, w, h);
        using (var p = NK.Round(r, 5 * k))
        {
            using var b = new SolidBrush(on ? T.Color("--go") : T.Color("--surface-2"));
            g.FillPath(b, p);
        }
        using (var b = new SolidBrush(on ? T.Color("--go-ink") : T.Color("--fg")))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(text, f, b, r, sf);
        Hit(r, () => { act(); canvas?.Focus(); }, tip);
        return r.Right + 4 * k;
    }

    protected override void Draw(Graphics g)
    {
        var k = Px; var st = M.St;
        float W = Width, H = Height;
        using var ink = new SolidBrush(T.Color("--fg"));
        using var ink2 = new SolidBrush(T.Color("--ink-2"));
        using var line = new Pen(T.Color("--line"), k);

        // ---- the top bar ----
        using (var b = new SolidBrush(T.Color("--surfacePressed"))) g.FillRectangle(b, 0, 0, W, Top * k);
        g.DrawString(st.Name.Length > 0 ? st.Name : "DrivenCAD", F(14, 700), ink, 10 * k, 14 * k);
        float x = 180 * k, y = 10 * k, h = 28 * k;
        foreach (var grp in M.Layout)
        {
            foreach (var t in grp.T)
            {
                var key = t.K;
                x = Btn(g, t.L.Length > 0 ? t.L : key, x, y, h, st.ToolOn == key, () => M.Tool(key), grp.G);
            }
            x += 10 * k;
        }
        float rx = W - 10 * k;
        foreach (var (label, act) in new (string, Action)[] { ("Done", () => M.Close(null)), (M.Popped ? "Put back" : "Pop out", () => M.OnPop?.Invoke()), ("Extents", M.ZoomExt), ("Redo", M.Redo), ("Undo", M.Undo) })
        {
            var f = F(12, 500);
            var w = g.MeasureString(label, f).Width + 14 * k;
            rx -= w;
            Btn(g, label, rx, y, h, false, act);
            rx -= 4 * k;
        }
        g.DrawLine(line, 0, Top * k, W, Top * k);

        // ---- the right panel: layers and properties ----
        float px0 = W - Right * k;
        using (var b = new SolidBrush(T.Color("--surfacePressed"))) g.FillRectangle(b, px0, Top * k, Right * k, H - Top * k);
        g.DrawLine(line, px0, Top * k, px0, H);
        var fs = F(12);
        var fb = F(12, 700);
        float py = Top * k + 10 * k;
        g.DrawString("Layers", fb, ink, px0 + 10 * k, py); py += 24 * k;
        foreach (var l in st.Layers)
        {
            var id = NK.S(l?["id"]); var on = NK.B(l?["on"]); var cur = NK.B(l?["cur"]);
            var eye = new RectangleF(px0 + 10 * k, py, 16 * k, 16 * k);
            using (var b = new SolidBrush(on ? NativeCadDrawing.ParseColor(NK.S(l?["c"])) : T.Color("--surface-2"))) g.FillRectangle(b, eye);
            g.DrawRectangle(line, eye.X, eye.Y, eye.Width, eye.Height);
            Hit(eye, () => M.Layer("on", id, !on), on ? "Turn the layer off" : "Turn the layer on");
            var nr = new RectangleF(px0 + 34 * k, py - 2 * k, Right * k - 44 * k, 20 * k);
            g.DrawString(NK.S(l?["n"]) + (cur ? "  (current)" : ""), cur ? fb : fs, on ? ink : ink2, nr.X, py);
            Hit(nr, () => M.Layer("cur", id), "Make it the current layer");
            py += 24 * k;
        }
        Btn(g, "New layer", px0 + 10 * k, py, 24 * k, false, () => M.Keyword("layer"));
        py += 40 * k;
        if (st.Props is JsonObject props)
        {
            g.DrawString("Properties", fb, ink, px0 + 10 * k, py); py += 24 * k;
            foreach (var kv in props)
            {
                g.DrawString(kv.Key, fs, ink2, px0 + 10 * k, py);
                g.DrawString(Cad1745State.Fmt(kv.Value), fs, ink, px0 + 90 * k, py);
                py += 20 * k;
            }
        }

        // ---- the command line and the status ----
        float by = H - Bottom * k;
        using (var b = new SolidBrush(T.Color("--surfacePressed"))) g.FillRectangle(b, 0, by, px0, Bottom * k);
        g.DrawLine(line, 0, by, px0, by);
        var hist = st.Hist;
        float hy = by + 4 * k;
        foreach (var s in hist.Skip(Math.Max(0, hist.Count - 2))) { g.DrawString(s, fs, ink2, 10 * k, hy); hy += 17 * k; }
        g.DrawString(st.Prompt + " " + M.Typed + "_", F(13, 600), ink, 10 * k, by + 40 * k);
        float kx = 10 * k;
        foreach (var (kk, kl) in st.Kws) { var key = kk; kx = Btn(g, kl, kx, by + 64 * k, 24 * k, false, () => M.Keyword(key)); }
        g.DrawString(st.Xy, fs, ink2, px0 - 330 * k, by + 68 * k);
        float tx = px0 - 200 * k;
        foreach (var (tk, tl) in new[] { ("snap", "SNAP"), ("ortho", "ORTHO"), ("grid", "GRID") })
        { var key = tk; tx = Btn(g, tl, tx, by + 64 * k, 24 * k, st.Tg(tk), () => M.Toggle(key)); }
    }
}
