/*
 * Hosts four native surfaces that the embedded page drives through Handle calls. Each call takes a
 * JSON step and a back callback. The worklist and job page sit over a rect the page gives, placed
 * through the form's NatWinPlace. The scheduler and drawing tool take the web view's whole bounds,
 * hide the view while docked, and can move into a pop-out Form and back. The scheduler, job and
 * drawing rules live in static fields, so every instance shares one load; the worklist rules
 * belong to one instance and are rebooted. Every surface reports to the page by running script
 * through NatWinJs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace DesktopWin;

// Native Windows surfaces the browser page drives over the host bridge:
// the worklist, the scheduler, the job page and the drawing tool. Each one
// docks over the page's web view and reports back to the page's own script.

// ---------------------------------------------------------------------
// The worklist.
// ---------------------------------------------------------------------

internal sealed class NatWinHL1743
{
    /// <summary>
    /// The host form; all placement, script calls, file paths and HTTP fetches go through its
    /// NatWin members.
    /// </summary>
    private readonly MainForm f;

    // Kept between shows; rebuilt when ws changes or after 30 seconds.
    private HLRulesWin rules;
    /// <summary>
    /// Ensure creates model on the first show and hide sets it back to null; the boot callbacks
    /// test it for null to learn that the worklist was hidden while they were pending.
    /// </summary>
    private HLModelWin model;
    private HLPageWin view;
    /// <summary>
    /// Together with rules, these decide in Handle whether a show can reuse the booted rules.
    /// </summary>
    private string bootedWs = "";
    private DateTime bootedAt = DateTime.MinValue;
    private int bootGen;

    public NatWinHL1743(MainForm f) { this.f = f; }

    // DT_NATHL.native(o, back): one step the browser makes (op: show /
    // hide). Unknown ops fall back.
    public void Handle(JsonObject o, Action<JsonNode, string> back)
    {
        string op = NK.S(o["op"]);
        // Hide tears everything down, rules included, so the next show builds a new page and boots
        // again.
        if (op == "hide")
        {
            if (view != null) { f.Controls.Remove(view); view.Dispose(); }
            view = null; model = null; rules?.Dispose(); rules = null; bootedWs = "";
            back(new JsonObject { ["ok"] = true }, null);
            return;
        }
        if (op != "show") { back(null, "unknown step"); return; }
        // Without a rect the panel has nowhere to go, so the page gets an error.
        if (o["rect"] is not JsonObject rect) { back(null, "no place"); return; }

        string ws = NK.S(o["ws"]);
        if (ws.Length == 0) ws = "de";

        // Ensure must run before model is touched, since it creates model on the first show.
        var page = Ensure();
        var (rcl, pxr) = f.NatWinPlace(rect);
        page.Bounds = rcl;
        page.Px = pxr;
        // An empty or missing page becomes "draft", and the sort key is cleared on every show.
        model.Page = NK.S(o["page"]) is string pg && pg.Length > 0 ? pg : "draft";
        model.SortK = ""; model.Dark = NK.B(o["dark"]); model.Debug = NK.B(o["debug"]);

        // Show straight away, before the rules boot and the rows load.
        if (!page.Visible)
        {
            page.Visible = true;
            page.BringToFront();
        }
        // A reboot happens when there are no rules, when ws changed, or when the last boot is over
        // 30 seconds old. For example, a show 45 seconds after a boot on the same ws reboots,
        // while one 10 seconds after only refreshes the rows. The answer below goes out before any
        // boot finishes, so boot errors appear only in model.Err.
        if (rules == null || ws != bootedWs || (DateTime.UtcNow - bootedAt).TotalSeconds > 30) Start(ws);
        else { model.Refresh(); page.Changed(); }

        back(new JsonObject { ["ok"] = true }, null);
    }

    // One-time creation of the page and its model.
    private HLPageWin Ensure()
    {
        if (view != null) return view;
        // Each callback passes every argument through MainForm.Js, and the leading existence check
        // makes the script do nothing when the page's object is absent.
        model = new HLModelWin
        {
            // Each action on the native surface is reported back to the page's DT_HL1742.
            OnOpen = (k, id) => f.NatWinJs("window.DT_HL1742&&DT_HL1742.open(" + MainForm.Js(k) + "," + MainForm.Js(id) + ")"),
            OnAct = (id, st, l) => f.NatWinJs("window.DT_HL1742&&DT_HL1742.act(" + MainForm.Js(id) + "," + MainForm.Js(st) + "," + MainForm.Js(l) + ")"),
            OnExport = (fm, q) => f.NatWinJs("window.DT_HL1742&&DT_HL1742.exp(" + MainForm.Js(fm) + "," + MainForm.Js(q) + ")"),
            OnBtn = (id, k) => f.NatWinJs("window.DT_HL1742&&DT_HL1742.btn(" + MainForm.Js(id) + "," + MainForm.Js(k) + ")"),
            OnGo = k => f.NatWinJs("window.DT_HL1742&&DT_HL1742.go(" + MainForm.Js(k) + ")"),
            OnTab = k => f.NatWinJs("window.DT_HL1742&&DT_HL1742.tab(" + MainForm.Js(k) + ")")
        };
        // The page starts hidden; Handle makes it visible once it has bounds.
        view = new HLPageWin(model) { Visible = false };
        f.Controls.Add(view);
        view.BringToFront();
        return view;
    }

    // Boot (or re-boot, on a different ws).
    private void Start(string ws)
    {
        // The old rules are dropped before the new boot, so until it finishes the model has no
        // rules.
        rules?.Dispose();
        rules = null;
        model.Rules = null;
        int gen = ++bootGen;

        // The rules file sits next to the program.
        string src; try { src = File.ReadAllText(Path.Combine(f.NatWinAppDir, "dt-rules.js")); }
        catch (Exception e) { model.Err = "The rules file couldn't be read: " + e.Message; view?.Changed(); return; }

        // The dispatch delegate runs the rules' callbacks on the UI thread, using BeginInvoke when
        // called from another thread. A null from Make means the source gave no engine.
        var R = HLRulesWin.Make(src, (path, done) => f.NatWinGet(path, done),
            /*dispatch*/ a => { if (f.InvokeRequired) f.BeginInvoke(a); else a(); }, null);
        if (R == null) { model.Err = "The rules file couldn't be read."; view?.Changed(); return; }

        // The signed-in profile is fetched first, because Boot needs it along with ws.
        f.NatWinGet("/api/auth/me", (me, err) =>
        {
            JsonObject profile = null;
            // A null response parses as an empty object, and a parse failure leaves profile null;
            // both are reported as not signed in.
            try { profile = JsonNode.Parse(me ?? "{}")?["profile"] as JsonObject; } catch { }
            if (model == null || gen != bootGen) { R.Dispose(); return; }   // closed before it booted
            if (profile == null || profile.Count == 0)
            {
                model.Err = "Not signed in: " + (err ?? "?");
                view?.Changed(); R.Dispose(); return;
            }
            model.Who = NK.S(profile["id"]);
            // Only a successful boot stores R in rules and stamps bootedWs and bootedAt. A failed
            // boot leaves rules null, so the next show tries again.
            R.Boot(profile, ws, null, e =>
            {
                if (model == null || gen != bootGen) { R.Dispose(); return; }
                if (e != null) { model.Err = e; view?.Changed(); R.Dispose(); return; }
                rules = R; bootedWs = ws; bootedAt = DateTime.UtcNow;
                model.Rules = R;
                model.Refresh();
                view?.Changed();
            });
        });
    }
}

// ---------------------------------------------------------------------
// The scheduler.
// ---------------------------------------------------------------------

internal sealed class NatWinNest1743
{
    private readonly MainForm f;
    private NestScreenWin screen;
    /// <summary>
    /// The page's callback for the open step, held until Close answers it; the browser waits for
    /// the whole session.
    /// </summary>
    private Action<JsonNode, string> reply;
    // The host window while the screen is popped out.
    private Form popWin;

    // One NestRulesWin shared for the life of the process.
    private static NestRulesWin shared;
    // Loaded off the UI thread, at most once unless it fails.
    private static System.Threading.Tasks.Task<NestRulesWin> loading;

    public NatWinNest1743(MainForm f) { this.f = f; }

    /// <summary>
    /// Returns the shared rules at once when loaded, otherwise the single load task. Handle clears
    /// loading after a failed await, so the next call starts a new load.
    /// </summary>
    private System.Threading.Tasks.Task<NestRulesWin> Rules()
    {
        if (shared != null) return System.Threading.Tasks.Task.FromResult(shared);
        return loading ??= System.Threading.Tasks.Task.Run(() =>
            shared = new NestRulesWin(f.NatWinAppDir, ""));
    }

    // DT_NATNEST.native(o, back): warm (start loading the rules) and open
    // (state, flags and selection for this run).
    public async void Handle(JsonObject o, Action<JsonNode, string> back)
    {
        string op = NK.S(o["op"]);
        // warm starts the load and answers at once without waiting for it.
        if (op == "warm") { Rules(); back(new JsonObject { ["ok"] = true }, null); return; }
        if (op != "open" || o["state"] == null) { back(null, "no job"); return; }
        // Only one screen at a time: a second OPEN while one is up replaces
        // nothing and is declined, so the browser falls back rather than
        // having two surfaces of its screen alive at once.
        if (screen != null) { back(null, "already open"); return; }

        NestRulesWin rules;
        // The await keeps the UI thread running while the rules load. Because Handle is async
        // void, the answer travels only through back.
        try { rules = await Rules(); }
        catch (Exception e) { loading = null; back(null, "the rules did not load: " + e.Message); return; }
        if (screen != null) { back(null, "already open"); return; }

        var s = new NestScreenWin(rules, NK.S(o["name"]))
            { Light = NK.B(o["light"]), Dark = !NK.B(o["light"]) };
        // Each edit the screen makes goes straight to the browser.
        s.OnChange = (ch, sel) => f.NatWinJs("window.DT_NATNEST1742&&window.DT_NATNEST1742.fromNative("
            + new JsonObject { ["op"] = "save", ["changes"] = ch.DeepClone(), ["sel"] = sel }.ToJsonString() + ")");
        // The screen never closes itself - it asks, and the close answers the page.
        s.OnDone = () => Close(null);
        s.OnAct = act => Close(act);
        s.OnPop = () => Pop();
        // The theme toggle updates the screen and tells the page, but it does not end the session.
        s.OnTheme = day => { s.Dark = !day; f.NatWinJs("window.DT_NATNEST1742&&window.DT_NATNEST1742.fromNative({op:'theme',light:" + (day ? "true" : "false") + "})"); };

        // screen must be set before Mount and Open, because Mount reads it.
        screen = s; reply = back;
        Mount();
        string flags = NK.S(o["flags"]);
        // Empty flags become "{}", and sel is cast from a JSON number to int.
        s.Open(NK.S(o["state"]), flags != null && flags.Length > 0 ? flags : "{}", (int)NK.N(o["sel"]));
    }

    // Dock the screen over the page and hide the page beneath it.
    private void Mount()
    {
        // The anchors make the screen follow the form's resizes. Px is the DPI ratio; for example,
        // 144 DPI gives 1.5.
        screen.Bounds = f.NatWinWeb.Bounds;
        screen.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        screen.Px = f.NatWinWeb.ScreenDpi() / 96f;
        f.Controls.Add(screen);
        screen.BringToFront();
        f.NatWinWeb.Visible = false;   // no worklist compositing under it
        screen.Focus();
    }

    // Pop the scheduler out into its own titled window, or dock it back
    // on the worklist area when it is already out.
    private void Pop()
    {
        if (screen == null) return;
        // Pop toggles: closing the pop-out runs its FormClosing handler, which docks the screen
        // back.
        if (popWin != null) { popWin.Close(); return; }   // already out: bring it back

        f.Controls.Remove(screen);
        f.NatWinWeb.Visible = true;       // the worklist is back where it was
        // Fill makes the screen follow the pop-out's size; FormClosing sets Dock back to None
        // before Mount gives it bounds again.
        screen.Dock = DockStyle.Fill;

        var win = new Form
        {
            Text = "DrivenNest",
            Width = 1400, Height = 860,
            StartPosition = FormStartPosition.CenterScreen,
            Icon = f.Icon
        };
        win.Controls.Add(screen);
        screen.Popped = true;
        popWin = win;

        // Closing the window docks the screen back on the worklist area;
        // it does not end the session.
        win.FormClosing += (_, _) =>
        {
            if (!ReferenceEquals(popWin, win)) return;   // already docked back
            popWin = null;
            // The screen is removed before the window finishes closing, so disposing the modeless
            // window does not dispose the screen with it.
            win.Controls.Remove(screen);
            if (screen != null)
            {
                screen.Dock = DockStyle.None;
                screen.Popped = false;
                Mount();
            }
        };
        // Showing with the main form as owner keeps the pop-out above it without blocking, so Pop
        // returns at once.
        win.Show(f);
    }

    // End the native session and answer the waiting browser with the
    // changes and the selection.
    private void Close(string act)
    {
        // Changes and Sel are read before the screen is disposed.
        var s = screen;
        if (s == null) return;
        JsonNode changes = s.Rules.Changes();
        int sel = s.Sel;
        // Clearing screen first makes a repeated Close a no-op and lets a new open start.
        screen = null;
        if (popWin != null)
        {
            var w = popWin; popWin = null;
            w.Controls.Remove(s);   // FormClosing finds popWin == null
            w.Close();
        }
        f.Controls.Remove(s);
        s.Dispose();
        // The worklist comes back first, so the page's answer lands on
        // a live surface.
        f.NatWinWeb.Visible = true;
        f.NatWinWeb.Focus();
        // changes/sel ride every answer.
        var r = new JsonObject { ["changes"] = changes?.DeepClone() ?? new JsonObject(), ["sel"] = sel };
        if (act != null) r["act"] = act;
        // reply is cleared after use, so the open step is answered at most once.
        reply?.Invoke(r, null); reply = null;
    }
}

// ---------------------------------------------------------------------
// The job page.
// ---------------------------------------------------------------------

internal sealed class NatWinJob1743
{
    private readonly MainForm f;
    private JobPageWin view;
    // Shared by every job page; loaded once, off the UI thread.
    private static JobRulesWin shared;
    /// <summary>
    /// Load clears loading when the result is null, so a replaced file can be read again.
    /// </summary>
    private static System.Threading.Tasks.Task<JobRulesWin> loading;
    private JobRulesWin Load()
    {
        if (shared != null) return shared;
        string dir = f.NatWinAppDir;
        // GetResult blocks until the task finishes, so a show with no earlier warm waits here for
        // the file to be read.
        var jr = (loading ??= System.Threading.Tasks.Task.Run(() =>
            shared ?? (shared = JobRulesWin.FromFile(Path.Combine(dir, "jobrules1742.js"), null))))
            .GetAwaiter().GetResult();
        if (jr == null) loading = null;   // a bad file may be replaced and is retried
        return jr;
    }

    public NatWinJob1743(MainForm f)
    {
        this.f = f;
        // Every message the model sends reaches the page's script as one JSON argument.
        model.Send = o => f.NatWinJs("window.DT_NATJOB&&window.DT_NATJOB.fromNative(" + o.ToJsonString() + ")");
    }

    /// <summary>
    /// The model lives as long as this object; only the view is created and disposed.
    /// </summary>
    private readonly JobModelWin model = new JobModelWin();

    public void Handle(JsonObject o, Action<JsonNode, string> back)
    {
        string op = NK.S(o["op"]);
        if (op == "hide") { Hide(); back(new JsonObject { ["ok"] = true }, null); return; }
        if (op == "place")
        {
            // place only moves or hides an existing page and never creates one; the answer says
            // whether the page is showing.
            if (view == null) back(null, "no page");
            else { Place(view, o); back(new JsonObject { ["ok"] = true, ["shown"] = view.Visible }, null); }
            return;
        }
        if (op == "warm")
        {
            // Price the page's records in the background, so the first show finds the rules hot.
            var recs = (o["recs"] as JsonArray)?.Select(x => x?.ToJsonString()).Where(x => x != null).ToList()
                ?? new List<string>();
            string dir = f.NatWinAppDir;
            // warm shares Load's task, so both wait on one read of the file.
            var task = loading ??= System.Threading.Tasks.Task.Run(() =>
                shared ?? (shared = JobRulesWin.FromFile(Path.Combine(dir, "jobrules1742.js"), null)));
            // Pricing runs on a pool thread with its errors swallowed, and the answer below does
            // not wait for it.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    var jr = await task;
                    if (jr != null) foreach (var rec in recs) jr.PriceJson(rec);
                }
                catch { }
            });
            back(new JsonObject { ["ok"] = true }, null);
            return;
        }
        if (op != "show") { back(null, "unknown step"); return; }

        // The rules are loaded once per model; a null result stays null, so the next show tries
        // again.
        if (model.Rules == null) model.Rules = Load();
        if (model.Rules == null)
        {
            Hide();
            back(new JsonObject { ["ok"] = true, ["priced"] = false, ["shown"] = false,
                ["why"] = "the rules file is missing from this program" }, null);
            return;
        }
        // Take receives a clone, so the model shares no nodes with the message. Ok and Why then
        // report whether pricing worked.
        var view2 = model.Take(o["data"]?.DeepClone() as JsonObject);
        // A failed pricing is still answered as ok, with priced and shown false and the reason.
        if (!model.Ok)
        {
            Hide();
            back(new JsonObject { ["ok"] = true, ["priced"] = false, ["shown"] = false,
                ["why"] = model.Why }, null);
            return;
        }

        // The page is created on the first priced show; it stays hidden unless the step's on flag
        // and rect allow it.
        var v = Ensure();
        Place(v, o);
        v.Invalidate();
        back(new JsonObject { ["ok"] = true, ["priced"] = true, ["shown"] = v.Visible,
            ["ms"] = model.PriceMs, ["can"] = NK.B(view2["can"]) }, null);
    }

    // Place the page over the given rect while the page says it is on;
    // hide it otherwise.
    private void Place(JobPageWin v, JsonObject o)
    {
        // Showing needs both on and a rect. Otherwise the page is hidden but kept, so a later
        // place can bring it back.
        if (NK.B(o["on"]) && o["rect"] is JsonObject rect)
        {
            var (rcl, pxr) = f.NatWinPlace(rect);
            v.Bounds = rcl; v.Px = pxr; v.Dark = model.Dark;
            if (!v.Visible)
            {
                v.Visible = true;
                v.BringToFront();
            }
            return;
        }
        v.Visible = false;
    }

    private JobPageWin Ensure()
    {
        if (view != null) return view;
        // The page is added hidden and not brought to front; Place does that the first time it
        // shows.
        view = new JobPageWin(model) { Visible = false };
        f.Controls.Add(view);
        return view;
    }

    /// <summary>
    /// Hide disposes only the page, keeping the model and its rules for the next show.
    /// </summary>
    private void Hide()
    {
        if (view == null) return;
        f.Controls.Remove(view);
        view.Dispose();
        view = null;
    }
}

// ---------------------------------------------------------------------
// DrivenCAD (1745).
//
// One CadRulesWin per process, kept between drawings and reopens.
// ---------------------------------------------------------------------

internal sealed class NatWinCad1745
{
    private readonly MainForm f;
    private CadScreen1745 screen;
    /// <summary>
    /// model and screen live for one open session, and Close sets both to null.
    /// </summary>
    private Cad1745Model model;
    private Action<JsonNode, string> reply;
    private Form popWin;
    /// <summary>
    /// The newest pending save script; only it is sent when the timer fires.
    /// </summary>
    private string saveJs;
    // The rules are loaded once, off the UI thread.
    private static System.Threading.Tasks.Task<CadRulesWin> sharedT;

    private System.Threading.Tasks.Task<CadRulesWin> Rules()
    {
        // A failed load is retried on the next call rather than remembered.
        return sharedT = sharedT != null && (!sharedT.IsCompleted
                || (sharedT.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && sharedT.Result != null))
            ? sharedT
            : System.Threading.Tasks.Task.Run(() =>
            {
                var r = CadRulesWin.FromFile(Path.Combine(f.NatWinAppDir, "dt-rules.js"), null);
                if (r == null) return null;
                r.Warm();   // engine up, off the click

                // WarmCode runs on the pool thread, and its result goes to WarmView, posted to the
                // UI thread.
                var v = Cad1745Model.WarmCode(r);

                // The view is warmed on the UI thread.
                try { f.BeginInvoke(new Action(() => Cad1745Model.WarmView(v))); }
                catch (Exception) { /* screen gone */ }
                return r;
            });
    }

    // Delays the save after an edit.
    private readonly System.Windows.Forms.Timer saveT =
        new System.Windows.Forms.Timer { Interval = 350 };

    // Every edit is also sent to the browser, after a pause (350ms) that
    // restarts on each edit. Close stops the timer and drops the pending
    // save, since the close carries the drawing itself.
    public NatWinCad1745(MainForm f)
    {
        this.f = f;
        // The timer stops itself, so each burst of edits sends one save.
        saveT.Tick += (_, _) => { saveT.Stop(); var j = saveJs; saveJs = null; if (j != null) f.NatWinJs(j); };
    }

    public async void Handle(JsonObject o, Action<JsonNode, string> back)
    {
        string op = NK.S(o["op"]);
        if (op == "close")
        {
            Close(null, null, null, null);
            back(new JsonObject { ["ok"] = true }, null);
            return;
        }
        if (op == "warm") { Rules(); back(new JsonObject { ["ok"] = true }, null); return; }
        if (op != "open" || o["d"] == null) { back(null, "no drawing"); return; }
        // A second OPEN while one is up is replaced, not stacked: two
        // screens would draw under each other.
        if (screen != null) Close(null, null, null, null);

        CadRulesWin rules;
        // A load that throws is treated like one that returns no rules.
        try { rules = await Rules(); }
        catch (Exception) { rules = null; }
        if (rules == null)
        {
            // Decline, so the browser keeps its own drawing.
            back(null, "the rules file has no DrivenCAD");
            return;
        }
        // Another open may have come through while the rules loaded.
        if (screen != null) Close(null, null, null, null);

        model = new Cad1745Model(rules);
        reply = back;
        // OnSave only stores the script and restarts the timer. v is inserted as raw JSON, while
        // the drawing and prefs go through MainForm.Js.
        model.OnSave = (d, v, pr) =>
        {
            // The drawing, the view and the preferences together.
            saveJs = "window.DT_NATCAD1744&&window.DT_NATCAD1744.fromNative({op:'save',d:" + MainForm.Js(d)
                + ",view:" + v + ",prefs:" + MainForm.Js(pr) + "})";
            saveT.Stop(); saveT.Start();   // the pause resets on every edit
        };
        // Posting with BeginInvoke runs Close on the UI thread after the model's own call has
        // returned.
        model.OnClose = (d, v, act, pr) => f.BeginInvoke(new Action(() => Close(d, v, act, pr)));
        model.OnPop = Pop;
        var web = f.NatWinWeb;
        float px = web.ScreenDpi() / 96f;
        // The drawing area is the web view's size in 96-DPI units minus fixed margins, floored at
        // 400 by 300. For example, a 1920 by 1080 view at ratio 1.5 gives 1280 - 350 = 930 wide
        // and 720 - 235 = 485 high.
        float cw = web.Width / px - 94 - 232 - 24;
        float ch = web.Height / px - 94 - 141;
        model.Open(NK.S(o["d"]), NK.S(o["opts"]) is string opts && opts.Length > 0 ? opts : "{}",
            Math.Max(400, cw), Math.Max(300, ch));
        // The model is opened before the screen is built on it.
        screen = new CadScreen1745(model) { Px = px };
        Mount();
    }

    // Dock over the area the page had, and paint the native picture.
    private void Mount()
    {
        var web = f.NatWinWeb;
        screen.Bounds = web.Bounds;
        screen.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        screen.Px = web.ScreenDpi() / 96f;
        f.Controls.Add(screen);
        screen.BringToFront();
        web.Visible = false;
        screen.Focus();
    }

    // Pop the drawing out into its own titled window, or dock it back on
    // the worklist area when it is already out.
    private void Pop()
    {
        if (screen == null) return;
        if (popWin != null) { popWin.Close(); return; }

        f.Controls.Remove(screen);
        f.NatWinWeb.Visible = true;   // the worklist is back where it was
        screen.Dock = DockStyle.Fill;

        var win = new Form
        {
            Text = model?.St.Name is string n && n.Length > 0 ? n : "DrivenCAD",
            Width = 1440, Height = 900,
            StartPosition = FormStartPosition.CenterScreen,
            Icon = f.Icon
        };
        win.Controls.Add(screen);
        model.Popped = true;
        popWin = win;
        screen.Invalidate();

        win.FormClosing += (_, _) =>
        {
            if (!ReferenceEquals(popWin, win)) return;   // already docked back
            popWin = null;
            win.Controls.Remove(screen);
            if (screen != null)
            {
                screen.Dock = DockStyle.None;
                model.Popped = false;
                Mount();
            }
        };
        win.Show(f);
    }

    private void Close(string d, string v, string act, string prefs)
    {
        // Whichever arrives first ends the session; a second close for a
        // session that is already gone is a no-op.
        var s = screen;
        // reply is cleared even when no session exists, so a stale callback is never answered
        // later.
        if (s == null) { reply = null; return; }
        saveT.Stop(); saveJs = null;
        // Detach the view from the model first.
        var m = model; screen = null; model = null;
        if (popWin != null)
        {
            var win = popWin;
            popWin = null;
            win.Controls.Remove(s);   // FormClosing finds popWin == null
            win.Close();
        }
        f.Controls.Remove(s);
        s.Dispose();
        m?.Release();
        f.NatWinWeb.Visible = true;
        f.NatWinWeb.Focus();
        var r = new JsonObject();
        if (d != null) r["d"] = d;
        // A view that doesn't parse is left out of the answer instead of failing the close.
        if (v != null) { try { r["view"] = JsonNode.Parse(v); } catch { } }
        if (prefs != null) r["prefs"] = prefs;
        if (act != null) r["act"] = act;
        // The callback is taken and cleared before it runs, so the answer goes out only once.
        var cb = reply; reply = null;
        if (cb != null) cb(r, null);
    }
}
