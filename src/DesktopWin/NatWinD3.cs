/*
 * Answers the page's 3D requests by op name: open builds a screen from parsed rules and lays it
 * over the web view, rect moves it, close tears it down, warm parses ahead and timings reports.
 * Parsed rules pass through one slot, spare, which Warm fills before an open and Gone refills with
 * a closed screen's engine, so Rules hands it over instead of parsing again while the file's write
 * time is unchanged. The screen moves between the shell form and a pop-out window through Pop and
 * PutBack, with hidWeb recording whether the web view is hidden. Close keeps the old screen in
 * leaving until Gone disposes it, either after a timer or at once.
 */
using System.Text.Json.Nodes;
namespace DesktopWin;

/// <summary>
/// Driven3D NATIVE: a D3ScreenWin child screen of the shell form over its WEBVIEW,
/// which is then HIDDEN for as long as the 3D screen is showing, so the native drawing is the
/// only thing on screen, like the mac app (its WKWebView is `isHidden = true` while the
/// screen is open).
///
/// Pops the 3D screen out into its own window (and back), hides the web view while the 3D screen
/// owns the area, carries `settings` + `dark` onto the screen, and announces an engine that could
/// not start so the page can fall back to its own view.
/// </summary>
internal sealed class NatWinD3_1745
{
    /// <summary>
    /// The shell form: every page message goes through its NatWinJs, and the screen is added to its
    /// controls when it is not popped out.
    /// </summary>
    private readonly MainForm f;
    /// <summary>
    /// The open screen, or null; the callbacks compare against it by reference so that work for a
    /// screen that has since closed is dropped.
    /// </summary>
    private D3ScreenWin? screen;
    private Form? popWin;     // the pop-out window, while the 3D screen is in it
    /// <summary>
    /// Set only after Cover has hidden the web view; every path that shows the web view again
    /// clears it, so Place never hides twice.
    /// </summary>
    private bool hidWeb;      // the webview is hidden under the 3D screen

    public NatWinD3_1745(MainForm f) => this.f = f;

    private string RulesPath => Path.Combine(f.NatWinAppDir, "d3-rules.js");

    /// <summary>
    /// The text of the rules file and its write time, shared by all instances; the file is read
    /// again only when its last-write time differs from rulesAt.
    /// </summary>
    static string? rulesSrc; static DateTime rulesAt;
    /// <summary>
    /// At most one parsed rules engine; spareAt is the file write time it was parsed from, so an
    /// edit to the rules makes it stale.
    /// </summary>
    Task<D3RulesWin?>? spare; DateTime spareAt;        // parsed off the UI thread ahead of the next open
    /// <summary>
    /// Shared for the whole process: null until WarmOcc runs, and its result is null when the
    /// kernel could not be made or warmed.
    /// </summary>
    static Task<D3OccWin?>? occ;

    /// <summary>
    /// Takes the spare only when it was parsed from the same file write time, removing it from the
    /// slot so that it is used once; a stale spare is cleared and its engine disposed when its task
    /// ends. Otherwise it parses the cached source on a worker thread, and ConfigureAwait(true)
    /// brings each continuation back to the UI thread, where spare and the cache are touched.
    /// </summary>
    async Task<D3RulesWin?> Rules()
    {
        var at = File.GetLastWriteTimeUtc(RulesPath);
        if (spare is not null && spareAt == at)
        {
            var g = spare; spare = null;
            var w = await g.ConfigureAwait(true);
            // A spare whose build returned null falls through to a fresh parse below.
            if (w != null) return w;            // built while the window was still opening
        }
        else if (spare is not null)
        {
            var g = spare; spare = null;
            g.ContinueWith(x => x.Result?.Dispose());
        }
        if (rulesSrc == null || at != rulesAt) { rulesSrc = await File.ReadAllTextAsync(RulesPath).ConfigureAwait(true); rulesAt = at; }
        var src = rulesSrc;
        // src is a local copy, so the worker parses the text as read now even if rulesSrc is
        // replaced before it runs.
        return await Task.Run(() => D3RulesWin.Make(src, null)).ConfigureAwait(true);
    }

    /// <summary>Parse the rules and start the engine while the window is still opening.</summary>
    async void Warm(string? settings)
    {
        // Both flags are posted on every warm, even when a spare or a screen already exists and
        // nothing else is done.
        if (occ is { IsCompletedSuccessfully: true, Result: not null }) f.NatWinJs("window.DT_NAT3D1744_ENGINE=1");
        if (D3ScreenWin.Shapes) f.NatWinJs("window.DT_NAT3D1744_SHAPES=1");
        // Only one spare is built, and none while a screen is open; that screen's engine becomes
        // the spare when it closes.
        if (spare != null || screen != null) return;
        try
        {
            var at = File.GetLastWriteTimeUtc(RulesPath);
            if (rulesSrc == null || at != rulesAt) { rulesSrc = await File.ReadAllTextAsync(RulesPath).ConfigureAwait(true); rulesAt = at; }
            var src = rulesSrc; spareAt = at;
            spare = Task.Run(() =>
            {
                var r = D3RulesWin.Make(src, null);          // its own engine — used at most once, disposed if unused
                r?.Warm(settings);
                return r;
            });
            // The kernel starts after the rules parse ends, not alongside it, and it starts
            // whether or not the parse succeeded.
            spare.ContinueWith(_ => f.BeginInvoke(() => WarmOcc()));
        }
        catch { spare = null; }
    }

    /// <summary>Start the OCC CAD kernel process so its engine scripts are warm.</summary>
    void WarmOcc()
    {
        // Runs at most once per process because occ is static; setting DT_NAT3D1744_OCC_OFF to 1
        // prevents it, and Engine then detaches every screen's rules.
        if (occ != null || Environment.GetEnvironmentVariable("DT_NAT3D1744_OCC_OFF") == "1") return;
        var dir = Path.Combine(f.NatWinAppDir, "engines", "occ");
        var host = Path.Combine(f.NatWinAppDir, "occ-host.js");
        occ = Task.Run(() =>
        {
            var o = D3OccWin.Make(dir, host);
            // A kernel that is made but fails to warm is disposed and stored as null, so occ is
            // never retried later in the process.
            if (o != null && !o.Warm()) { o.Dispose(); o = null; }
            return o;
        });
        // BeginInvoke is needed because this continuation runs on a worker thread, not the UI
        // thread.
        occ.ContinueWith(t => { if (t.Result != null) f.BeginInvoke(() => f.NatWinJs("window.DT_NAT3D1744_ENGINE=1")); });
    }

    /// <summary>
    /// Links the screen's rules to the kernel only when the kernel task has already finished with a
    /// result; a kernel that is still booting is not waited for, so this screen's rules are
    /// detached. Each job runs on a worker, and its answer comes back on the UI thread.
    /// </summary>
    void Engine(D3ScreenWin s)
    {
        var warm = occ;
        var rules = s.R;
        if (warm is not { IsCompletedSuccessfully: true, Result: not null }) { D3OccWin.Detach(rules); return; }
        var o = warm.Result;
        D3OccWin.Attach(rules, job => Task.Run(() => o.Job(job)).ContinueWith(a => f.BeginInvoke(() =>
        {
            if (!ReferenceEquals(screen, s) || s.IsDisposed) return;       // the screen closed first
            s.Answer(a.Result);
        })));
    }

    /// <summary>
    /// Each op answers through back with either a result or an error text, never both.
    /// </summary>
    public async void Handle(JsonObject o, Action<JsonNode?, string?> back)
    {
        switch (NK.S(o["op"]))
        {
            case "open":
                if (o["design"] is null || o["rect"] is not JsonObject r) { back(null, "no design"); return; }
                // The previous screen closes without web focus and without the repaint delay, so
                // its engine is offered back as the spare before Rules looks for one.
                Close(false);
                D3RulesWin? rules;
                try { rules = await Rules().ConfigureAwait(true); }
                catch (Exception e) { back(null, "the rules file couldn't be read: " + e.Message); return; }
                if (rules is null) { back(null, "the rules did not load"); return; }
                var s = screen = new D3ScreenWin(rules) { Dark = NK.B(o["dark"]) };
                WarmOcc();                              // the kernel boots while the tables uncompress
                Engine(s);
                // Each callback posts a page call that runs only when window.DT_NAT3D1744 is set.
                s.OnChange = json => f.NatWinJs("window.DT_NAT3D1744&&DT_NAT3D1744.change(" + json + ")");
                s.OnSel = ids => f.NatWinJs("window.DT_NAT3D1744&&DT_NAT3D1744.pick(" + System.Text.Json.JsonSerializer.Serialize(ids) + ")");
                s.OnPage = (k, a) => f.NatWinJs($"window.DT_NAT3D1744&&DT_NAT3D1744.page({MainForm.Js(k)},{MainForm.Js(a)})");
                s.OnPop = Pop;                                                // the pop-out button, either way
                screen = s;                              // even if the caller answered while building
                Place(r);
                s.Look();                                // before it is on screen: no boot flash
                // settings is passed as null when it is absent, and sel becomes a list of strings.
                s.Open(NK.S(o["design"]), o["settings"] is null ? null : NK.S(o["settings"]), NK.A(o["sel"]).Select(NK.S).ToList());
                // ms is the recorded open timing, or 0 when none was recorded; driver is empty
                // when no GPU is reported.
                back(new JsonObject { ["ok"] = true, ["ms"] = s.Ms.TryGetValue("open", out var om) ? om : 0,
                    ["load"] = rules.LoadMs, ["driver"] = s.N3.Gpu?.Driver ?? "" }, null);
                // Tell the page how the native surface draws, or why it couldn't start so the page shows its own view.
                if (s.N3.Gpu is { } g) f.NatWinJs("console.info(" + MainForm.Js("Driven3D native: drawn by " + g.Driver + " (Direct3D 11)") + ")");
                else if (s.N3.GpuError is { } ge) f.NatWinJs("window.DT_NAT3D1744&&DT_NAT3D1744.page('view3d','');" +
                    "console.warn(" + MainForm.Js("Driven3D on the web: the native 3D view couldn't start (" + ge + ")") + ")");
                break;
            case "warm":
                Warm(o["settings"] is null ? null : NK.S(o["settings"]));
                back(new JsonObject { ["ok"] = true }, null);
                break;
            case "rect":
                // Only while the screen is NOT popped out: once it owns a window of its own,
                // the web view's size is nothing to do with its rectangle, and putting it back
                // in the area would steal it from that window.
                if (screen is not null && popWin is null && o["rect"] is JsonObject cr) Place(cr);
                back(new JsonObject { ["ok"] = true }, null);
                break;
            case "close":
                Close(true);
                back(new JsonObject { ["ok"] = true }, null);
                break;
            case "timings":
                // Copies every recorded timing by name and then sets frame, heap and driver, which
                // replace any timing with the same name; with no screen open the answer is an
                // empty object.
                back(screen is { } s2 ? new JsonObject(s2.Ms.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value)))) { ["frame"] = s2.FrameMs, ["heap"] = s2.R.HeapMB, ["driver"] = s2.N3.Gpu?.Driver ?? "" } : new JsonObject(), null);
                break;
            default: back(null, "unknown step"); break;
        }
    }

    /// <summary>
    /// Lay the screen over the web view's rectangle and HIDE the web view when the screen covers
    /// (nearly) all of it, as the mac app does while NativeD3 is showing.
    /// </summary>
    void Place(JsonObject r)
    {
        var (rect, px) = f.NatWinPlace(r);                    // the webview's rectangle, in the form's pixels
        var s = screen!;
        // The drawing resolves against the same live px the page measures with, which changes as
        // the window crosses monitors.
        s.Px = px;
        // The screen is added only on the first placement or after it was parented elsewhere;
        // later calls just move it and raise it.
        if (!ReferenceEquals(s.Parent, f)) f.Controls.Add(s);
        s.Bounds = rect;
        s.BringToFront();
        // FULL HIDE, not a cover: when the 3D area is (nearly) the whole web view, hide the WebView2
        // control itself and stretch the screen over its bounds.
        // A partial area keeps the cover: the webview stays visible around the screen.
        var wr = f.NatWinWeb.Bounds;
        // Counts as full at 95% of the web view's area or more: a 1000x760 rect over a 1000x800
        // view gives 760,000 against 0.95 x 800,000 = 760,000, so it is full.
        bool full = rect.Width * rect.Height >= 0.95 * wr.Width * wr.Height;
        if (full && !hidWeb)
        {
            // The screen then takes the web view's exact bounds and is anchored on all sides, so
            // it follows the form's resizes without further rect messages.
            s.Bounds = wr;
            s.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
        }
        if (full && !hidWeb) { Cover(s, f.NatWinWeb); hidWeb = true; }
        else
        {
            if (!full && hidWeb) { f.NatWinWeb.Visible = true; hidWeb = false; s.Anchor = AnchorStyles.Left | AnchorStyles.Top; }
            s.Refresh();
        }
        s.Focus();
    }

    /// <summary>
    /// The pop-out button (the mac's popOut): move the 3D screen into its own window,
    /// or bring it back into the area. The live session is not closed:
    /// the screen is the same control either way.
    /// </summary>
    void Pop(bool outward)
    {
        var s = screen; if (s is null) return;
        // Pops out only when it is not already out; popping in just closes the window, and its
        // FormClosing handler moves the screen back.
        if (outward && popWin is null)
        {
            if (hidWeb) { f.NatWinWeb.Visible = true; hidWeb = false; }   // NEVER hidden behind the pop-out
            f.Controls.Remove(s);
            // The window is at least 1200 by 800 and grows to the screen's current size when that
            // is larger.
            var w = new Form { Text = "Driven3D", Width = Math.Max(1200, s.Width), Height = Math.Max(800, s.Height),
                StartPosition = FormStartPosition.CenterScreen, Icon = f.Icon };
            s.Anchor = AnchorStyles.None;
            s.Dock = DockStyle.Fill;
            w.Controls.Add(s);
            s.Popped = true;
            popWin = w;
            // Close clears popWin before it closes this window, so the handler sees a mismatch and
            // does not put the screen back on the form.
            w.FormClosing += (_, _) =>
            {
                if (!ReferenceEquals(popWin, w)) return;                // a close that already let go
                popWin = null;
                w.Controls.Remove(s);
                // Only the screen that is still current is docked back; a screen that is being
                // closed is left for Gone.
                if (ReferenceEquals(screen, s)) { s.Dock = DockStyle.None; s.Popped = false;
                    // popped back in: let the page measure its area again
                    f.NatWinJs("dispatchEvent(new Event('resize'))");
                    PutBack(); }
            };
            w.Show(f);       // modeless, owned by the shell form
            s.Invalidate();
        }
        else if (!outward) popWin?.Close();
    }

    /// <summary>Put the screen back over the area after its pop-out window was closed.</summary>
    void PutBack()
    {
        // Goes straight to full cover of the web view's bounds rather than the last rect.
        var s = screen; if (s is null) return;
        var w = f.NatWinWeb;
        f.Controls.Add(s);
        s.Bounds = w.Bounds;
        s.Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right | AnchorStyles.Bottom;
        s.BringToFront();
        Cover(s, w);
        hidWeb = true;   // the webview comes back only when the screen closes
    }

    /// <summary>Paint the screen now, then hide the webview under it, so no frame of the
    /// webview shows through in between.</summary>
    internal static void Cover(Control screen, Control web)
    {
        screen.Refresh();                  // the screen, right now
        web.Visible = false;               // hidden only now; the frame is painted
    }

    /// <summary>
    /// How long a closed screen stays in place after the webview is shown again, so the page
    /// has a frame to repaint before the screen goes.
    /// </summary>
    internal const int WebFrameMs = 120;

    /// <summary>A one-shot timer that runs <paramref name="then"/> after <paramref name="ms"/> milliseconds.</summary>
    internal static System.Windows.Forms.Timer After(int ms, Action then)
    {
        // A Windows Forms timer ticks on the UI thread; Tick stops the timer first, so then runs
        // once.
        var t = new System.Windows.Forms.Timer { Interval = ms };
        t.Tick += (_, _) => { t.Stop(); then(); };
        t.Start();                          // Gone stops and disposes the timer it owns
        return t;
    }

    private void Close(bool focusWeb)
    {
        Gone();                                            // any previous close still in flight ends first
        var s = screen; screen = null;
        if (s is null) return;
        // The screen is removed before the window closes, so closing the window does not take the
        // screen with it.
        if (popWin is not null) { var w = popWin; popWin = null; w.Controls.Remove(s); w.Close(); }
        if (hidWeb) { f.NatWinWeb.Visible = true; hidWeb = false; }
        leaving = s;                                 // kept for a beat while the webview repaints
        // The delay applies only when the screen sits on the shell form and the caller asked for
        // web focus; a popped-out screen, or the close that comes before an open, is released at
        // once.
        if (focusWeb && s.Parent == f)
        {
            leaveT = After(WebFrameMs, Gone);
        }
        else Gone();
        if (focusWeb) f.NatWinWeb.Focus();
    }

    /// <summary>
    /// The closing screen, held while the webview repaints behind it:
    /// what <see cref="Gone"/> disposes, and the timer that calls it.
    /// </summary>
    private D3ScreenWin? leaving;
    private System.Windows.Forms.Timer? leaveT;

    /// <summary>End an unfinished (or finished) close NOW — the screen is disposed, its timer
    /// stopped. A second open calls it first.</summary>
    private void Gone()
    {
        // With no pending close, this stops nothing and returns at the null check.
        leaveT?.Stop(); leaveT?.Dispose(); leaveT = null;
        var s = leaving; leaving = null;
        if (s is null) return;
        if (s.Parent != null) s.Parent.Controls.Remove(s);
        var r = s.R;                                        // its own engine (and its tables) — kept as the spare or disposed
        s.Dispose();
        // A closed screen's engine becomes the spare only when the slot is empty and the engine
        // recorded no errors; it is stamped with rulesAt, the write time of the source last read,
        // so Rules discards it if the file changes later.
        if (spare == null && r.Errors.Count == 0)           // already-parsed tables: the next open swaps, not parses
        {
            // A full garbage collection of its script engine runs before reuse; a failure here is
            // ignored, and the engine still becomes the spare.
            try { r.J.E.CollectGarbage(true); }
            catch { }
            spareAt = rulesAt;
            spare = Task.FromResult<D3RulesWin?>(r);
        }
        else r.Dispose();
    }
}
