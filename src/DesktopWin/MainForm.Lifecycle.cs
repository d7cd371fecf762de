/*
 * Hosts the web application in a WebView2 control and connects it to native code. Start builds the
 * browser environment, attaches one WebMessageReceived listener per native tool module before
 * awaiting that module's installer, sends requests for ed.Host through OnRequest to the native
 * core, and hands outside links to the system shell. A cover hides the window until the page looks
 * ready or a timer fires; Reveal then copies the page background colour to the form. Closing is
 * held back so the page can run its quit hook, and text files arriving in the inbox are read as
 * paths to open. NativeEmbedHost docks tool forms inside the main window or pops them out, keeping
 * one entry per module.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;
namespace DesktopWin;
public sealed partial class MainForm : Form
{
    static readonly Random Rnd = new();
    static readonly Regex Heavy = new(@"^/api/(app/)?(pdf12(/|$)|step12/read$|occt/read$|sysinfo(/bench)?$)", RegexOptions.Compiled);
    static readonly Regex PdfId = new(@"^/api/(app/)?pdf12/([0-9a-f]{16,})/", RegexOptions.Compiled);
    private async Task Start()
    {
        // WebView2 user data lives under data\WebView2, so browser profile state is kept in the
        // app's own data folder.
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "WebView2"), new CoreWebView2EnvironmentOptions());
        await web.EnsureCoreWebView2Async(env);
        var c = web.CoreWebView2;
        // The browser's own user agent is kept, and a suffix chosen by ed.IsSims plus
        // native.Version is added to it.
        c.Settings.UserAgent = c.Settings.UserAgent + (ed.IsSims ? " SIMSStudioDesktop/" : " DrivenTakeoffDesktop/") + native.Version;
        c.Settings.AreDevToolsEnabled = !ed.IsSims;
        c.Settings.IsStatusBarEnabled = false;
        // Wrapped so a failure setting these two options does not stop startup.
        try { c.Settings.IsGeneralAutofillEnabled = false; c.Settings.IsPasswordAutosaveEnabled = false; } catch { }
        c.AddWebResourceRequestedFilter("https://" + ed.Host + "/*", CoreWebView2WebResourceContext.All);
        c.WebResourceRequested += this.OnRequest;
        c.NewWindowRequested += this.OnNewWindow;
        // Every module listener sees every web message on the same event; each is attached before
        // its matching Install call is awaited.
        c.WebMessageReceived += (s, e) => this.OnAdsMessage(c, e);
        c.WebMessageReceived += (s, e) => this.OnNativePdfMessage(c, e);
        await this.InstallNativePdf(c);
        c.WebMessageReceived += (s, e) => this.OnNative3dMessage(c, e);
        await this.InstallNative3D(c);
        c.WebMessageReceived += (s, e) => this.OnNativeCadMessage(c, e);
        await this.InstallNativeCad(c);
        c.WebMessageReceived += (s, e) => this.OnNativeFoldMessage(c, e);
        await this.InstallNativeFold(c);
        c.WebMessageReceived += (s, e) => this.OnNativeNestMessage(c, e);
        await this.InstallNativeNest(c);
        c.WebMessageReceived += (s, e) => this.OnNativeScaffMessage(c, e);
        await this.InstallNativeScaff(c);
        c.WebMessageReceived += (s, e) => this.OnNativeTubeMessage(c, e);
        await this.InstallNativeTube(c);
        c.WebMessageReceived += (s, e) => this.OnNativeJobsMessage(c, e);
        await this.InstallNativeJobs(c);
        c.WebMessageReceived += (s, e) => this.OnNativeInvMessage(c, e);
        await this.InstallNativeInv(c);
        c.WebMessageReceived += (s, e) => this.OnNativePurMessage(c, e);
        await this.InstallNativePur(c);
        c.WebMessageReceived += (s, e) => this.OnNativeCrmMessage(c, e);
        await this.InstallNativeCrm(c);
        c.WebMessageReceived += (s, e) => this.OnNativeProdMessage(c, e);
        await this.InstallNativeProd(c);
        c.WebMessageReceived += (s, e) => this.OnNativeRepMessage(c, e);
        await this.InstallNativeRep(c);
        c.WebMessageReceived += (s, e) => this.OnNativeHireMessage(c, e);
        await this.InstallNativeHire(c);
        c.WebMessageReceived += (s, e) => this.OnNatWin1743Message(c, e);
        await this.InstallNatWin1743(c);
        // A URI claimed by ConnectAsked is cancelled outright; otherwise http, https, mailto and
        // tel links whose host is neither ed.Host nor accepted by IsSite open in the system shell,
        // and everything else navigates normally.
        c.NavigationStarting += (s, e) =>
        {
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) && this.ConnectAsked(u))
            {
                e.Cancel = true;
                return;
            }
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.Host != this.ed.Host && !this.IsSite(u) && (u.Scheme == "http" || u.Scheme == "https" || u.Scheme == "mailto" || u.Scheme == "tel"))
            {
                e.Cancel = true;
                OpenOutside(e.Uri);
            }
        };
        c.ProcessFailed += (s, e) => { try { c.Reload(); } catch { } };
        c.ContainsFullScreenElementChanged += (s, e) => { try { this.SetFull(c.ContainsFullScreenElement, true); } catch { } };
        c.PermissionRequested += (s, e) =>
        {
            // Only camera and clipboard-read requests are granted; every other kind keeps its
            // default state.
            if (e.PermissionKind == CoreWebView2PermissionKind.Camera || e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                e.State = CoreWebView2PermissionState.Allow;
        };
        // Home navigation starts only after every handler is attached, so the first load already
        // goes through OnRequest.
        this.OpenHome();
        // Runs on every completed navigation, not just the first: the page is told about opened
        // files again and polling restarts, but Reveal acts only once.
        c.NavigationCompleted += (s, e) =>
        {
            this.Opened();
            this.ShowWhenReady();
            if (!e.IsSuccess)
                this.SiteFailed(e.WebErrorStatus);
        };
        // Nothing may ever leave the window covered.
        _ = Task.Delay(6000).ContinueWith(_ => { try { this.BeginInvoke(new Action(() => this.Reveal())); } catch { } });
        // Created fires on a pool thread, so the work is posted to the UI thread; the short sleep
        // gives the writer time to finish the file.
        this.watch = new FileSystemWatcher(this.inbox, "*.txt") { EnableRaisingEvents = true };
        this.watch.Created += (s, e) => this.BeginInvoke(new Action(() => { Thread.Sleep(150); this.PickUpInbox(); }));
        // Files dropped before the watcher existed are collected here.
        this.PickUpInbox();
    }
    private void Reveal()
    {
        // The revealed flag lets only the first caller, ShowWhenReady or the six-second fallback,
        // remove the cover and start the colour sync.
        if (this.revealed)
            return;
        this.revealed = true;
        try { this.Controls.Remove(this.cover); this.cover!.Dispose(); } catch { }
        _ = this.BgSync();
    }
    private async Task BgSync()
    {
        try
        {
            if (this.web.CoreWebView2 == null)
                return;
            // Reads the body background and falls back to the root element when the body's is
            // transparent or has zero alpha; the result arrives JSON-encoded, hence the
            // deserialize.
            var raw = await this.web.CoreWebView2.ExecuteScriptAsync("(function(){try{var c=getComputedStyle(document.body).backgroundColor;if(!c||/rgba\\([^)]*,\\s*0\\)|transparent/.test(c))c=getComputedStyle(document.documentElement).backgroundColor;return c||''}catch(e){return ''}})()");
            var s = JsonSerializer.Deserialize<string>(raw) ?? "";
            // Takes every number in the colour string: rgb(30, 30, 30) gives three values and is
            // used; rgba(0, 0, 0, 0.2) gives four with alpha below 0.5 and is skipped.
            var n = Regex.Matches(s, @"[0-9.]+").Cast<Match>().Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
            if (n.Length < 3 || n.Length >= 4 && n[3] < 0.5)
                return;
            // Alpha is forced to 255 and each channel is clamped to 0..255, so 300 becomes 255.
            var color = System.Drawing.Color.FromArgb(255, (int)Math.Clamp(n[0], 0, 255), (int)Math.Clamp(n[1], 0, 255), (int)Math.Clamp(n[2], 0, 255));
            this.BackColor = color;
            this.web.DefaultBackgroundColor = color;
        }
        catch { }
    }
    private async Task ShowWhenReady()
    {
        // Up to 40 polls about 100 ms apart look for the ready class or any app or sign-in
        // element; script errors count as a miss.
        for (var i = 0; i < 40 && !this.revealed; i++)
        {
            try
            {
                var v = await this.web.CoreWebView2.ExecuteScriptAsync("document.documentElement.classList.contains('dt-ready') || !!document.querySelector('#root .side, #sbx, nav, form[action$=__connect], input[type=password]')");
                if (v == "true")
                    break;
            }
            catch { }
            await Task.Delay(100);
        }
        await Task.Delay(50);   // let paint happen
        // Reveals even when polling ran out without a match.
        this.Reveal();
    }
    /// <summary>
    /// Can be called from any thread: the dialog runs synchronously on the UI thread through Invoke
    /// and the chosen path comes back, or null on cancel.
    /// </summary>
    public string? AskSave(string name)
    {
        string? path = null;
        this.Invoke(new Action(() =>
        {
            using var d = new SaveFileDialog { FileName = name, InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads", OverwritePrompt = true, AddExtension = true };
            var ext = Path.GetExtension(name);
            // report.pdf gives the filter "PDF file|*.pdf|All files|*.*"; a name with no extension
            // sets no filter.
            if (!string.IsNullOrEmpty(ext))
                d.Filter = ext.TrimStart('.').ToUpperInvariant() + " file|*" + ext + "|All files|*.*";
            if (d.ShowDialog(this) == DialogResult.OK)
                path = d.FileName;
        }));
        return path;
    }
    /// <summary>
    /// The first close is cancelled and replayed: the window hides, popups close, the page's quit
    /// hook gets its time, then Close runs again and the closing flag lets it through.
    /// </summary>
    private async void OnClosing(object? sender, FormClosingEventArgs e)
    {
        CoreWebView2? c = null;
        try { c = this.web.CoreWebView2; } catch { }
        // With no browser and no test delay, the close goes ahead at once.
        if (this.closing || (c == null && Updater.TestSlowQuitMs == 0))
            return;
        e.Cancel = true;
        this.closing = true;
        try { this.Hide(); } catch { }
        await this.ClosePopups();
        try
        {
            // The script resets __dtQuit, starts beforeQuit without waiting and returns at once;
            // the flag becomes 1 once the hook finishes or throws.
            await this.web.CoreWebView2!.ExecuteScriptAsync("window.__dtQuit = 0; (async () => { try { if (window.DT_DESKTOP && window.DT_DESKTOP.beforeQuit) await window.DT_DESKTOP.beforeQuit(); } catch (e) { } window.__dtQuit = 1; })(); 0");
            // 25 polls at 100 ms give the page about 2.5 seconds before the window closes anyway.
            for (var i = 0; i < 25; i++)
            {
                await Task.Delay(100);
                var done = await this.web.CoreWebView2.ExecuteScriptAsync("window.__dtQuit");
                if (done == "1")
                    break;
            }
        }
        catch { }
        if (Updater.TestSlowQuitMs > 0)
        {
            Updater.T($"closing: a slow save ({Updater.TestSlowQuitMs} ms, test)");
            await Task.Delay(Updater.TestSlowQuitMs);
        }
        this.Close();
    }
    private void PickUpInbox()
    {
        var got = false;
        // Each file is deleted after reading, whatever it holds; only existing paths reach
        // AddOpened, and a read or delete failure skips that file.
        foreach (var f in Directory.GetFiles(this.inbox, "*.txt"))
        {
            try
            {
                var t = File.ReadAllText(f).Trim();
                File.Delete(f);
                if (File.Exists(t))
                {
                    this.native.AddOpened(t);
                    got = true;
                }
            }
            catch { }
        }
        // The page is told and the window restored and activated only when at least one path was
        // accepted.
        if (got)
        {
            this.Opened();
            if (this.WindowState == FormWindowState.Minimized)
                this.WindowState = FormWindowState.Normal;
            this.Activate();
        }
    }
    private void Opened()
    {
        try
        {
            // Fire-and-forget: the page's opened hook runs if present and nothing is awaited.
            _ = this.web.CoreWebView2?.ExecuteScriptAsync("window.DT_DESKTOP && window.DT_DESKTOP.opened && window.DT_DESKTOP.opened()");
        }
        catch { }
    }
    private static void OpenOutside(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
    /// <summary>
    /// Requests for ed.Host are answered natively: body and headers are copied here, native.Handle
    /// runs on a pool thread, and the response is built back on the UI thread.
    /// </summary>
    private void OnRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var q = e.Request;
        var uri = new Uri(q.Uri);
        if (!string.Equals(uri.Host, this.ed.Host, StringComparison.OrdinalIgnoreCase))
        {
            this.OnSiteRequest(e);
            return;
        }
        // The request stays pending until d.Complete in the finally below, which runs even when
        // building the response fails.
        var d = e.GetDeferral();
        var body = Array.Empty<byte>();
        try
        {
            if (q.Content != null)
            {
                using var ms = new MemoryStream();
                q.Content.CopyTo(ms);
                body = ms.ToArray();
            }
        }
        catch { }
        var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Header keys ignore case; a repeated header keeps its last value.
        foreach (var kv in q.Headers)
            h[kv.Key] = kv.Value;
        h.Remove("x-dt-site");   // no page may talk to the native core on the site's behalf
        // The path is unescaped, so /api/a%20b reaches the core as /api/a b.
        var req = new Request(q.Method.ToUpperInvariant(), Uri.UnescapeDataString(uri.AbsolutePath), Request.ParseQuery(uri.Query), h, body);
        var env = this.web.CoreWebView2!.Environment;
        _ = Task.Run(() =>
        {
            Response r;
            try { r = this.native.Handle(req); }
            catch (Exception ex) { r = Response.Error(ex.Message, 500); }
            this.BeginInvoke(new Action(() =>
            {
                try
                {
                    var sb = new System.Text.StringBuilder();
                    // Headers are joined as "Name: value" lines separated by CRLF, the form
                    // CreateWebResourceResponse takes.
                    foreach (var kv in r.Headers)
                        sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(r.Body), r.Status, Response.Reason(r.Status), sb.ToString());
                }
                catch { }
                finally { d.Complete(); }
            }));
        });
    }
    internal sealed partial class NativeEmbedHost(MainForm form) : IMessageFilter
    {
        private readonly MainForm f = form;
        private bool watching;
        /// <summary>
        /// These maps are keyed by module name; entries holds at most one docked or popped window
        /// per module.
        /// </summary>
        private readonly Dictionary<string, Want> wants = [];
        private readonly Dictionary<string, Entry> entries = [];
        private readonly Dictionary<string, Hooks> hooks = [];
        /// <summary>
        /// viewOut holds only the newest view per module and viewT at most one pending timer;
        /// together they merge bursts of view changes.
        /// </summary>
        private readonly Dictionary<string, JsonObject?> viewOut = [];
        private readonly Dictionary<string, Timer> viewT = [];

        /// <summary>
        /// A later call for the same module replaces its earlier hooks.
        /// </summary>
        internal void Hook(string mod, Action<bool> bare, Action<JsonObject> follow, int popRight = 10, Func<System.Drawing.Color>? under = null) =>
            this.hooks[mod] = new Hooks { Bare = bare, Follow = follow, PopRight = popRight, Under = under };

        internal bool InMain(string mod) =>
            this.entries.TryGetValue(mod, out var e) && e.Pop == null;

        /// <summary>
        /// The first change starts a 33 ms one-shot timer and later changes only overwrite the
        /// pending value, so three changes within 33 ms send one "view" message carrying the third;
        /// null views and modules with no entry are dropped.
        /// </summary>
        internal void ViewChanged(string mod, JsonObject? v)
        {
            if (v == null || !this.entries.ContainsKey(mod))
                return;
            this.viewOut[mod] = v;
            if (this.viewT.ContainsKey(mod))
                return;
            var t = new Timer { Interval = 33 };
            this.viewT[mod] = t;
            t.Tick += (_, _) =>
            {
                t.Stop(); t.Dispose(); this.viewT.Remove(mod);
                if (this.viewOut.Remove(mod, out var saved) && this.entries.ContainsKey(mod))
                    Tell(new JsonObject { ["op"] = "view", ["mod"] = mod, ["v"] = saved });
            };
            t.Start();
        }

        private void Bare(Entry e, bool on)
        {
            // Acts only for bare boxes whose module registered hooks; hook exceptions are
            // swallowed.
            if (!e.Box.Bare || !this.hooks.TryGetValue(e.Mod, out var h)) return;
            try { h.Bare?.Invoke(on); } catch { }
        }

        private void KeysToWeb()
        {
            try
            {
                // Posted, so focus moves after the current message is handled; Focus is skipped
                // when the browser already has it.
                this.f.BeginInvoke(new Action(() =>
                {
                    try { if (!this.f.web.ContainsFocus) this.f.web.Focus(); } catch { }
                }));
            }
            catch { }
        }

        private void WatchClicks()
        {
            // The watching flag keeps the filter from being added twice.
            if (this.watching) return;
            this.watching = true;
            Application.AddMessageFilter(this);
        }

        public bool PreFilterMessage(ref Message m)
        {
            // Only three message ids get past this test.
            if (m.Msg != 0x0202 && m.Msg != 0x0205 && m.Msg != 0x0208)
                return false;
            try
            {
                var ctrl = Control.FromChildHandle(m.HWnd);
                if (ctrl == null)
                    return false;
                // A click on a docked, bare, visible box or one of its children sends keyboard
                // focus back to the browser; false is returned every time, so the message is still
                // delivered.
                foreach (var e in this.entries.Values)
                    if (e.Pop == null && e.Box.Bare && e.Box.Visible &&
                        (ctrl == e.Box || e.Box.Contains(ctrl)))
                    { this.KeysToWeb(); break; }
            }
            catch { }
            return false;
        }

        internal void Show(string mod, Form w)
        {
            // Falls back to a normal top-level window when no embed was asked for, the browser is
            // not ready, or the form is disposed.
            if (!this.wants.TryGetValue(mod, out var want) || !want.Embed || this.f.web.CoreWebView2 == null || this.f.IsDisposed)
            {
                w.Show(); w.Activate(); return;
            }
            if (this.entries.TryGetValue(mod, out var old))
                Release(old);
            // Size0 keeps the window's size before docking changes it.
            var a = new Entry { Mod = mod, Win = w, Size0 = w.Size };
            w.TopLevel = false; w.FormBorderStyle = FormBorderStyle.None; w.MinimumSize = System.Drawing.Size.Empty; w.Dock = DockStyle.Fill;
            this.hooks.TryGetValue(mod, out var hk);
            var box = new NativeEmbedBox(w.Text, hk != null) { Visible = false };
            a.Box = box;
            this.entries[mod] = a;
            if (hk != null) { box.PopRight = hk.PopRight; box.Under = hk.Under; }
            box.PopOut = () => PopOut(a, true);
            this.f.Controls.Add(box);
            box.BringToFront();
            box.Body.Controls.Add(w);
            // Reading Handle forces both native windows to exist before showing and layout.
            _ = box.Handle; _ = w.Handle;
            // Bare is signalled only when the window stays docked.
            if (!want.Pop) this.Bare(a, true);
            w.Show();
            w.FormClosed += (_, _) => Release(a);
            if (want.Pop) PopOut(a, false);
            else if (box.Bare) { box.Lay(); this.WatchClicks(); this.KeysToWeb(); }
            // pop reports where the window ended up, after any PopOut.
            Tell(new JsonObject { ["op"] = "opened", ["mod"] = mod, ["pop"] = a.Pop != null });
        }
    }
}
