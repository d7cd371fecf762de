/*
 * The actions the modelling screen's top bar and navigation bar call, and
 * the properties panel's building blocks (headings, inputs, buttons, pickers, chips and the
 * sheet-metal and placing editors). Inputs bind to the picked part's body through PartField;
 * commands go to the rules as one "cmd" call (Send) or the whole body (Push), and the page hears
 * of everything it owns (file, download, help, takeoff, library, dock) through OnPage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin;

public sealed partial class D3ScreenWin : NKScreen
{
    /// <summary>The graphics of the properties pass, set by Props, for the helpers that draw without one.</summary>
    Graphics pg;
    /// <summary>Where the next row of the properties panel starts: just under the last input.</summary>
    float nextY;

    // ---- the top bar ----

    void Finish() => OnPage?.Invoke("done", NK.S(V["name"]));
    string ProjectName() => NK.S(V["name"]);
    void Rename(string s)
    {
        s = (s ?? "").Trim();
        if (s.Length == 0 || s == NK.S(V["name"])) return;
        R.Call("rename", s);
        Reload(scene: false);
        Changed();
    }
    void SetMode(string key)
    {
        R.Call("mode", key);
        Reload(scene: false);
        Invalidate();
    }
    void Undo() => Op("undo");
    void Redo() => Op("redo");
    void OpenReference() => OnPage?.Invoke("reference", "");
    void FileMenu() => NK.Pop(this, new (string, bool, Action?)[]
    {
        ("New design", false, () => OnPage?.Invoke("file", "new")),
        ("Open…", false, () => OnPage?.Invoke("file", "open")),
        ("Save", false, () => OnPage?.Invoke("file", "save")),
        ("Rename", false, () => { if (fields.TryGetValue("@name", out var t)) t.Focus(); }),
    });
    void ToggleChat() => OnPage?.Invoke("chat", "");
    void ToggleTheme() { Dark = !Dark; Look(); }
    void TogglePop() => OnPop?.Invoke(!Popped);
    void DownloadMenu() => NK.Pop(this, new (string, bool, Action?)[]
    {
        ("STEP model", false, () => OnPage?.Invoke("download", "step")),
        ("STL mesh", false, () => OnPage?.Invoke("download", "stl")),
        ("Cut list (CSV)", false, () => OnPage?.Invoke("download", "csv")),
    });
    void AddToTakeoff() => OnPage?.Invoke("takeoff", R.Design());
    void SaveToLibrary() => OnPage?.Invoke("library", R.Design());
    void OpenHelp() => OnPage?.Invoke("help", "");
    void OpenApps() => OnPage?.Invoke("apps", "");
    void DockAway() => OnPage?.Invoke("dock", "");

    // ---- the navigation bar over the view (its widths are NavW's) ----

    void DrawNav(D3Over o, Graphics g)
    {
        DTStyle ns = St("nav"), nb = St("navBtn"), bs = St("btn");
        NK.Box(g, new RectangleF(0, 0, o.Width - 1, o.Height - 1), ns, Px);
        float bw = (nb.W > 0 ? nb.W : 36) * Px, x = ns.PadX * Px, h = o.Height;
        foreach (var (k, t) in new[] { ("select", "↖"), ("orbit", "⟳"), ("pan", "✥"), ("zoom", "⌕") })
        {
            var r = new RectangleF(x, (h - bw) / 2, bw, bw);
            bool on = Nav == k;
            NK.Box(g, r, nb, Px, on ? Color.FromArgb(36, Green(Dark)) : null, on ? Green(Dark) : null);
            NK.T(g, t, nb, Px, r.X + (bw - NK.W(g, t, nb, Px)) / 2, r.Y + (bw - NK.LineH(nb, Px)) / 2, bw, on ? Green(Dark) : null);
            o.Hit(r, () => { Nav = k; nav.Invalidate(); }, k);
            x += bw;
        }
        x += 40 * Px;
        foreach (var (k, t) in new[] { ("fit", "Fit"), ("iso", "Iso"), ("top", "Top") })
        {
            var r = new RectangleF(x, (h - 30 * Px) / 2, 68 * Px, 30 * Px);
            NK.Box(g, r, bs, Px);
            NK.T(g, t, bs, Px, r.X + (r.Width - NK.W(g, t, bs, Px)) / 2, r.Y + (r.Height - NK.LineH(bs, Px)) / 2, r.Width);
            o.Hit(r, () => { if (k == "fit") N3.Fit(); else N3.TurnTo(N3Math.Views[k].Item1, N3Math.Views[k].Item2); });
            x += 72 * Px;
        }
        x += 28 * Px;
        var er = new RectangleF(x, (h - 30 * Px) / 2, 32 * Px, 30 * Px);
        NK.Box(g, er, bs, Px, Edges ? Color.FromArgb(36, Green(Dark)) : null, null);
        NK.T(g, "▢", bs, Px, er.X + (er.Width - NK.W(g, "▢", bs, Px)) / 2, er.Y + (er.Height - NK.LineH(bs, Px)) / 2, er.Width);
        o.Hit(er, () => { Edges = !Edges; N3.Edges = Edges; N3.Invalidate(); nav.Invalidate(); }, "Edges");
        x += 36 * Px;
        var gr = new RectangleF(x, (h - 30 * Px) / 2, 86 * Px, 30 * Px);
        NK.Box(g, gr, bs, Px, Grid ? Color.FromArgb(36, Green(Dark)) : null, null);
        NK.T(g, "Grid", bs, Px, gr.X + (gr.Width - NK.W(g, "Grid", bs, Px)) / 2, gr.Y + (gr.Height - NK.LineH(bs, Px)) / 2, gr.Width);
        o.Hit(gr, () => { Grid = !Grid; R.Call("opts", new JsonObject { ["grid"] = Grid }); Reload(scene: true); nav.Invalidate(); }, "Grid");
    }

    // ---- the properties panel's pieces ----

    void Box(Graphics g, RectangleF r, DTStyle s, float px, Color? bg = null, Color? border = null) => NK.Box(g, r, s, px, bg, border);

    /// <summary>A small grey heading; returns where the row under it starts.</summary>
    float Heading(string text, float y, float? x = null)
    {
        var L = St("label");
        NK.T(pg, text, L, Px, x ?? propsR.X + 16 * Px, y, propsR.Width - 32 * Px);
        return y + NK.LineH(L, Px) + 4 * Px;
    }

    /// <summary>A labelled box bound to the picked part's body at path; returns the bottom of the box.</summary>
    float Input(string label, string path, float y, float x, float w, bool num = false, string unit = "", string hint = "")
    {
        if (Picked is not { } p) return y;
        if (label.Length > 0) y = Heading(label + (unit.Length > 0 ? " (" + unit + ")" : ""), y, x);
        float ih = H("select", 34);
        PartField(pg, NK.S(p["id"]), path, new RectangleF(x, y, w, ih), num, hint);
        nextY = y + ih + 10 * Px;
        return y + ih;
    }

    /// <summary>A plate's width or length, from the panel's rect, under the last row.</summary>
    float RectInput(string k, string label, float x)
    {
        // The box at the panel's left edge starts the row; the one beside it shares its top.
        if (x <= propsR.X + 17 * Px) rowY = nextY;
        return Input(label, k, rowY, x, (propsR.Width - 32 * Px - 8 * Px) / 2, true, "mm");
    }
    float rowY;

    /// <summary>A 32 px button; returns its width.</summary>
    float ActionButton(string text, float x, float y, Action go, Color? fg = null)
    {
        var s = St("btn");
        float w = NK.W(pg, text, s, Px) + 2 * Math.Max(s.PadX, 12) * Px;
        var r = new RectangleF(x, y, w, 32 * Px);
        NK.Box(pg, r, s, Px, null, fg);
        NK.T(pg, text, s, Px, r.X + (w - NK.W(pg, text, s, Px)) / 2, r.Y + (r.Height - NK.LineH(s, Px)) / 2, w, fg);
        Hit(r, go);
        return w;
    }

    /// <summary>A read-only box (a picker's face when drop is set).</summary>
    void BoxText(Graphics g, string text, RectangleF r, bool drop)
    {
        var s = St("select");
        NK.Box(g, r, s, Px);
        float pad = Math.Max(s.PadX, 8f) * Px;
        NK.T(g, text ?? "", s, Px, r.X + pad, r.Y + (r.Height - NK.LineH(s, Px)) / 2, r.Width - 2 * pad - (drop ? 14 * Px : 0));
        if (drop) NK.Chevron(g, r.Right - pad - 4 * Px, r.Y + r.Height / 2, 4 * Px, s.FgC);
    }

    /// <summary>A menu of choices under r; the current one is checked.</summary>
    void Picker(string title, List<(string L, object V)> opts, string current, Action<object> pick, RectangleF r) =>
        NK.Pop(this, opts.Select(o => (o.L, Equals(o.V?.ToString(), current), (Action?)(() => pick(o.V)))).ToList(),
            PointToScreen(new Point((int)r.X, (int)r.Bottom)));

    /// <summary>Chips under a label, one per value; returns the bottom of the last row.</summary>
    float Chips(Graphics g, string label, List<string> values, float x, float y, float w, Action<string> go)
    {
        var L = St("label"); var c = St("chip");
        NK.T(g, label, L, Px, x, y, w);
        y += NK.LineH(L, Px) + 4 * Px;
        float cx = x, ch = 26 * Px;
        foreach (var v in values)
        {
            float cw = NK.W(g, v, c, Px) + 20 * Px;
            if (cx + cw > x + w && cx > x) { cx = x; y += ch + 4 * Px; }
            var r = new RectangleF(cx, y, cw, ch);
            NK.Box(g, r, c, Px);
            NK.T(g, v, c, Px, r.X + 10 * Px, r.Y + (ch - NK.LineH(c, Px)) / 2, cw);
            var s = v; Hit(r, () => go(s));
            cx += cw + 4 * Px;
        }
        return y + ch;
    }

    /// <summary>A command to the rules; the ones about the page's own views go to the page.</summary>
    void Send(object cmd)
    {
        var o = JsonSerializer.SerializeToNode(cmd) as JsonObject ?? new JsonObject();
        var k = NK.S(o["k"]);
        if (k is "view" or "entity") { OnPage?.Invoke(k, NK.S(o["v"])); return; }
        if (k == "pick") { Pick(NK.A(o["v"]).Select(NK.S).ToList()); return; }
        o["sel"] = new JsonArray(Sel.Select(s => (JsonNode)s).ToArray());
        var id = NK.S((R.Call("cmd", o) as JsonObject)?["id"]);
        if (!string.IsNullOrEmpty(id)) { Sel = new List<string> { id }; R.Call("pick", Sel); }
        Reload(scene: true);
        Changed();
    }

    /// <summary>The picked part's body, changed in place by the panel, back to the rules.</summary>
    void Push()
    {
        if (Picked is not { } p) return;
        var id = NK.S(p["id"]);
        R.Call("body", id, Body(id));
        Reload(scene: true);
        Changed();
    }

    void Roll(string id) => Send(new { k = "roll", v = id });

    /// <summary>A plate's sheet-metal figures and its unfold.</summary>
    float SheetMetal(Graphics g, string id, JsonObject sm, float x, float y, float w, float ih, float gap, DTStyle pb)
    {
        y = Heading("Sheet metal", y, x);
        var L = St("label");
        foreach (var kv in sm.Where(kv => kv.Key != "card"))
        {
            NK.T(g, kv.Key + ": " + NK.S(kv.Value), L, Px, x, y, w);
            y += NK.LineH(L, Px);
        }
        y += 4 * Px;
        ActionButton("Unfold it", x, y, () => Op("sm", id));
        return y + 32 * Px + gap;
    }

    /// <summary>Where a placed part sits: X, Y, Z, and a quarter turn.</summary>
    float Placing(Graphics g, string id, JsonObject place, float x, float y, float w, float ih, float gap, DTStyle pb)
    {
        y = Heading("Where it sits (mm)", y, x);
        float cw = (w - 16 * Px) / 3, ey = y;
        for (int n = 0; n < 3; n++) ey = Math.Max(ey, Input(new[] { "X", "Y", "Z" }[n], "pos." + n, y, x + n * (cw + 8 * Px), cw, true));
        y = ey + gap;
        ActionButton("Turn " + turnDeg + "°", x, y, () => Send(new { k = "turn", v = id, deg = turnDeg }));
        return y + 32 * Px + gap;
    }
}
