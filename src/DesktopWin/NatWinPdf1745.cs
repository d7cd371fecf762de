using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin {
// Driven's native PDF editor, mounted where its web screen was. The web
// screen stays hidden while the editor is up; edits are batched and handed
// back to the web page, which banks them.
//
// The rules (dt-rules.js) are loaded here once and answer the tools, the
// measurement text and the cloud paths.
internal sealed class NatWinPdf1745 {
    private static Pdf1745Rules shared;   // the rules file, read once
    private readonly MainForm f;
    private Pdf1745Screen screen;
    private Pdf1745Model model;
    private NativePdfDoc doc;
    private Form popWin;
    private bool up;
    private string docKey = "";
    private string author = "";
    private readonly System.Windows.Forms.Timer sendT = new() { Interval = 350 };   // batch edits to a shell that isn't told of every stroke

    public NatWinPdf1745(MainForm f) {
        this.f = f;
        sendT.Tick += (_, _) => { sendT.Stop(); SendEdits(); };
    }

    // Tell the web page something happened (it's still in the tree).
    void Page(string js) =>
        f.NatWinJs("window.DT_NATPDFWIN1745&&window.DT_NATPDFWIN1745.fromNative(" + js + ")");

    // The page's steps. back(result, err) answers when we're done: result{} or null+err.
    public void Handle(JsonObject o, Action<JsonNode, string> back) {
        switch (NK.S(o["op"])) {
        case "open": {
            long sw = Stopwatch.GetTimestamp();
            if (shared == null) shared = Pdf1745Rules.FromFile(System.IO.Path.Combine(f.NatWinAppDir, "dt-rules.js"));
            if (shared == null) { back(null, "the rules file is missing from this program"); return; }
            JsonObject set = o["set"] as JsonObject;
            if (set == null) { back(null, "no set"); return; }
            JsonObject sheet = (o["sheet"] as JsonObject) ?? new JsonObject();
            string key = NK.S(sheet["key"]);
            if (doc == null || key != docKey || key.Length == 0) {
                byte[] bytes = null;
                try { bytes = Convert.FromBase64String(NK.S(sheet["pdf"])); } catch { }
                if (bytes == null || bytes.Length == 0) { back(null, "no PDF"); return; }
                NativePdfDoc d;
                try { d = new NativePdfDoc(bytes); } catch { back(null, "This PDF couldn't be opened here."); break; }
                screen?.SetPage(null);
                doc?.Dispose();                      // the screen's page renderer is rebuilt below
                doc = d; docKey = key;
            }
            author = NK.S(sheet["author"]);
            if (model == null) {
                model = new Pdf1745Model(shared) {
                    OnAct = (op, arg) => Page(new JsonObject { ["op"] = "act", ["a"] = new JsonObject { ["op"] = op, ["arg"] = arg } }.ToJsonString())
                };
            }
            model.Open(set);
            if (screen == null) {
                screen = new Pdf1745Screen(model) { OnPop = Pop };
                Pdf1745Screen mine = screen;
                screen.Failed += ex => f.BeginInvoke(new Action(() => {
                    if (screen == mine) Fallback(ex.Message, true);
                }));
            }
            int pg = Math.Max(1, Math.Min(doc.Pages.Count, (int)Math.Max(1, NK.N(sheet["page"]))));
            int rot = sheet["rot"] == null ? -1 : (int)NK.N(sheet["rot"]);
            NativePdfCanvas page = new NativePdfCanvas(doc, pg - 1, rot) { Author = author, FitPad = 24f * (screen?.Px ?? 1) };
            JsonObject load = (o["req"] as JsonObject) ?? new JsonObject();
            load.Remove("overlay");
            try {
                page.Load(load);
                Pdf1745View.Load(page, doc, load, shared);
                Wire(page);
                screen.SetPage(page);
                Tool(model.Tool);
                Mount();
                screen.Changed();
                screen.Zoomed();
            } catch (Exception ex) {
                Fallback(ex.Message, false);             // don't leave the web screen closed
                back(null, "the native screen couldn't open: " + ex.Message);
                break;
            }
            back(new JsonObject {
                ["ok"] = true,
                ["ms"] = DTJs.Ms(sw),                   // everything: what the user waited out
                ["rulesMs"] = model.OpenMs,             // this sheet — the rules, talking it over
                ["loadMs"] = shared.LoadMs              // the rules file, once
            }, null);
            break;
        }
        case "sheet": {
            // The user moved to another sheet of the same set: swap the PAGE in the
            // live screen — no tear-down, no remount (which is what reset the
            // toolbars and the measure type every single time).
            if (screen?.Page == null || model == null || shared == null || NK.S(o["key"]) != docKey || docKey.Length == 0) {
                back(new JsonObject { ["ok"] = false }, null); break;
            }
            JsonNode pane = shared.Pick(NK.S(o["id"]));
            if (pane == null) { back(new JsonObject { ["ok"] = false, ["why"] = "no such sheet" }, null); break; }
            model.V = pane;
            NativePdfCanvas c = screen.Page;
            JsonObject ld = (o["req"] as JsonObject) ?? new JsonObject();
            ld.Remove("overlay");
            c.Sheet1745((int)Math.Max(1, NK.N(o["page"])) - 1, o["rot"] == null ? -1 : (int)NK.N(o["rot"]));
            c.Load(ld);
            Pdf1745View.Load(c, doc, ld, shared);
            Tool(model.Tool);                            // re-answers the picker
            screen.Changed();
            screen.Zoomed();
            back(new JsonObject { ["ok"] = true, ["sheet"] = NK.S(o["id"]) }, null);
            break;
        }
        case "set":
            if (screen == null || model == null) { back(null, "not open"); return; }
            JsonObject set2 = o["set"] as JsonObject;
            if (set2 == null) { back(null, "not open"); return; }
            model.Open(set2);
            JsonObject rq = o["req"] as JsonObject;
            if (rq != null && screen.Page != null) {
                NativePdfCanvas c = screen.Page;
                c.Marks.Clear(); c.Orig.Clear(); c.Sels.Clear();
                rq.Remove("overlay");
                c.Load(rq);
                Pdf1745View.Load(c, doc, rq, shared);
            }
            Tool(model.Tool);
            screen.Changed();
            back(new JsonObject { ["ok"] = true }, null);
            break;
        case "find": {
            // The Find-all that HIGHLIGHTS: the canvas draws the spots the page
            // found, marks the current one, and centres the given box.
            NativePdfCanvas c = screen?.Page;
            if (c == null) { back(null, "not open"); return; }
            List<double[]> hits = NK.A(o["hits"]).Select(H).Where(b => b != null).ToList();
            double[] cur = H(o["cur"]);
            c.Hits = hits;
            c.Hit = cur == null ? -1 : hits.FindIndex(b => b.SequenceEqual(cur));
            double[] box = H(o["box"]);
            if (box != null) c.ShowBox(box, 40);
            c.Invalidate();
            screen.Zoomed();
            back(new JsonObject { ["ok"] = true }, null);
            break;
        }
        case "aside":
            if (screen != null && popWin == null) {
                screen.Visible = false;
                f.NatWinWeb.Visible = true; up = false;
            }
            back(new JsonObject { ["ok"] = true }, null);
            break;
        case "back":
            if (screen != null) { if (popWin == null) Mount(); screen.Changed(); }
            back(new JsonObject { ["ok"] = true, ["shown"] = screen != null }, null);
            break;
        case "flush":
            back(Edits(true) ?? new JsonObject(), null);
            break;
        case "close":
            Close();
            back(new JsonObject { ["ok"] = true }, null);
            break;
        case "state":
            back(new JsonObject {
                ["open"] = screen != null, ["up"] = up, ["popped"] = popWin != null,
                ["tool"] = screen?.Page?.Tool ?? "", ["marks"] = screen?.Page?.Marks.Count ?? 0
            }, null);
            break;
        default:
            back(null, "unknown step"); break;
        }
    }

    // [x0,y0,x1,y1] from a step's box/hit arg, or null.
    static double[] H(JsonNode n) {
        if (n is not JsonArray a || a.Count != 4) return null;
        return a.Select(t => NK.N(t)).ToArray();
    }

    // The rules' tool word → the canvas's tool word.
    static string ToCanvas(string k) => k switch { "pan" => "hand", "callout" => "callbox", _ => k };
    static readonly string[] Native = { "select", "lasso", "pan", "pen", "hl", "line", "arrow", "text", "callout", "rect", "ellipse", "cloud", "polyline", "polygon", "stamp", "arc", "dim", "cal", "len", "poly", "area", "count", "ang", "diam", "perim", "vol" };
    void Tool(string k) => ToolOn(screen?.Page, k);

    // The shared tool-answer.
    internal static void ToolOn(NativePdfCanvas c, string k) {
        if (c == null || string.IsNullOrEmpty(k)) return;
        string want = Native.Contains(k) ? ToCanvas(k) : "hand";
        if (c.Tool != want) c.SetTool(want);
    }

    // Measurement text comes from the rules; edits, page turns and zooms refresh the screen.
    void Wire(NativePdfCanvas c) {
        c.RulesText = (m, calib) => shared?.Text(m.K, m.Pts, false, calib) ?? "";
        c.Changed += () => { sendT.Stop(); sendT.Start(); screen?.Invalidate(); };
        c.Say += _ => { };
        c.PageChanged += () => screen?.Zoomed();
        c.MouseWheel += (_, _) => screen?.Zoomed();   // wheel = zoom -> transform changed
        c.Resize += (_, _) => screen?.Zoomed();       // a popped-out window drags the canvas wider
    }

    // Batch the edits (skip while a measure is mid-finger).
    JsonObject Edits(bool force = false) {
        NativePdfCanvas c = screen?.Page;
        if (c == null || c.Locked4) return null;
        if (c.Busy1745 && !force) { sendT.Stop(); sendT.Start(); return null; }
        c.FinishEdit(true);
        JsonArray marks = new JsonArray(), changed = new JsonArray(), deleted = new JsonArray();
        foreach (NativePdfMark m in c.Marks) {
            if (m.Id == null) { marks.Add(m.Json(author)); continue; }
            if (c.Orig.TryGetValue(m.Id, out NativePdfMark org)) { JsonObject d = m.Diff(org); if (d != null) changed.Add(d); }
        }
        foreach (string id in c.Orig.Keys) if (!c.Marks.Any(m => m.Id == id)) deleted.Add(id);
        JsonObject r = new JsonObject { ["marks"] = marks, ["changed"] = changed, ["deleted"] = deleted };
        bool cal = (c.Cal != c.Cal0 || c.CalBy != c.CalBy0) && c.Cal > 0;
        if (cal) { r["cal"] = c.Cal; r["calBy"] = c.CalBy; }
        if (marks.Count == 0 && changed.Count == 0 && deleted.Count == 0 && !cal) return null;
        foreach (NativePdfMark m in c.Marks.ToList()) if (m.Id == null) c.Marks.Remove(m);
        foreach (JsonNode d in deleted) c.Orig.Remove(NK.S(d));
        foreach (NativePdfMark m in c.Marks) if (m.Id != null) c.Orig[m.Id] = m.Clone();
        c.Cal0 = c.Cal; c.CalBy0 = c.CalBy;
        return r;
    }
    void SendEdits() {
        JsonObject r = Edits();
        if (r != null) Page(new JsonObject { ["op"] = "edit", ["r"] = r }.ToJsonString());
    }

    void Mount() {
        if (screen == null || popWin != null) return;
        Microsoft.Web.WebView2.WinForms.WebView2 w = f.NatWinWeb;
        screen.Bounds = w.Bounds;
        screen.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
        screen.Px = w.ScreenDpi() / 96f;            // the toolbars size in real pixels
        if (screen.Parent != f) f.Controls.Add(screen);
        screen.Visible = true; screen.BringToFront();
        w.Visible = false;
        up = true;
        screen.Focus();
    }

    // The pop-out toggle always goes through HERE: pop out, or back in.
    public void PopToggle() => Pop();
    void Pop() {
        if (screen == null) return;
        if (popWin != null) { popWin.Close(); return; }   // back in (the close path restores)
        // OUT: same screen, its own window (the canvas scales with the window;
        // the toolbars stay pixel-sized).
        f.Controls.Remove(screen);
        f.NatWinWeb.Visible = true; up = false;
        Form win = new Form {
            Text = "Driven PDF", Width = 1440, Height = 900,
            StartPosition = FormStartPosition.CenterScreen, Icon = f.Icon
        };
        screen.Dock = DockStyle.Fill;
        win.Controls.Add(screen);
        screen.Popped = true;
        popWin = win;
        win.FormClosing += (_, _) => {
            if (popWin != win) return;
            popWin = null;
            win.Controls.Remove(screen);
            if (screen != null) { screen.Dock = DockStyle.None; screen.Popped = false; Mount(); }
        };
        win.Show(f);
        Page("{op:'popped',on:true}");
    }

    // The native screen couldn't do this sheet — hand back to the web screen, then
    // (if asked) tell the page it failed.
    void Fallback(string why, bool tell) {
        try { Close(); } catch { try { f.NatWinWeb.Visible = true; up = false; } catch { } }
        if (tell) Page(new JsonObject { ["op"] = "failed", ["why"] = why ?? "" }.ToJsonString());
    }

    void Close() {
        sendT.Stop();
        JsonObject r = Edits(true);
        if (r != null) Page(new JsonObject { ["op"] = "edit", ["r"] = r }.ToJsonString());   // the page banks its own copy
        Pdf1745Screen s = screen;
        screen = null; model = null;                 // everything that HAS this doc's renderer goes while it's still open
        if (popWin != null) { Form p = popWin; popWin = null; p.Controls.Remove(s); p.Close(); }
        if (s != null) { f.Controls.Remove(s); s.SetPage(null); s.Dispose(); }
        doc?.Dispose(); doc = null; docKey = "";
        f.NatWinWeb.Visible = true; up = false;
        try { f.NatWinWeb.Focus(); } catch { }
    }
}

// Offscreen screenshots of the native screen: build the real editor with this
// sheet's rules and this page's document, let it render, and hand back the
// screen's own drawing (toolbars, canvas — all of it, one code path).
public static class Pdf1745Shots {
    public static Bitmap Draw(Pdf1745Rules r, JsonObject set, JsonObject req, byte[] pdf, bool dark, int w, int h, float px = 1) {
        Pdf1745Model model = new Pdf1745Model(r);
        model.Open(set);
        model.Dark = dark;
        NativePdfDoc d = new NativePdfDoc(pdf);
        Pdf1745Screen s = new Pdf1745Screen(model) { Px = px, Size = new Size(w, h) };
        int pg = Math.Max(1, Math.Min(d.Pages.Count, (int)Math.Max(1, NK.N(set["page"]))));
        NativePdfCanvas page = new NativePdfCanvas(d, pg - 1, -1) { Author = "Jordan", FitPad = 24f * px };
        page.RulesText = (m, calib) => r.Text(m.K, m.Pts, false, calib);
        JsonObject rq = (req?.DeepClone() as JsonObject) ?? new JsonObject();
        rq.Remove("overlay");
        page.Load(rq);
        Pdf1745View.Load(page, d, rq, r);
        bool first = false;
        page.FirstPicture += () => first = true;
        s.SetPage(page);
        s.Changed();
        s.Shot(w, h).Dispose();                 // the first render starts on the worker
        DateTime until = DateTime.UtcNow.AddSeconds(10);
        while (!first && DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        for (int i = 0; i < 40; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(25); }
        s.Zoomed();
        Bitmap b = s.Shot(w, h);
        s.Overlays(b);
        s.SetPage(null);
        s.Dispose();
        d.Dispose();
        return b;
    }
}
}
