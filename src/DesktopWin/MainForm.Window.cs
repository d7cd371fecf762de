/*
 * Hosts the web app in a WebView2 inside a Windows Forms window, with a File/View menu, an offer
 * to go offline when the site fails, separate app windows for pop-ups, and full-screen viewing. A
 * page's request for a new window goes through OnNewWindow to NewPopup. NewPopup builds a form
 * with its own WebView2 on the main view's environment, wires it like the main view and records it
 * in popups. Closing an app window, alone or through ClosePopups at quit, hides it, gives its page
 * up to about 2.5 s through SaveBeforeClose, and then closes it. popupsClosing marks the forms
 * that are already past that step. Full screen stores the border, state and bounds in the fs
 * fields and restores them on exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DesktopWin;

public sealed partial class MainForm : Form
{
    // The site failed to load: ask before going offline.
    private void SiteFailed(CoreWebView2WebErrorStatus why)
    {
        // Returns early when already offline, when no site is set, while a prompt is already open,
        // or when the navigation was only cancelled rather than failed.
        if (!Online || SiteUri == null || askedFail || why == CoreWebView2WebErrorStatus.OperationCanceled) return;
        // Only a current Source that parses and passes IsSite can prompt, so a failure on a
        // foreign page never offers offline mode.
        if (!Uri.TryCreate(web.CoreWebView2?.Source ?? "", UriKind.Absolute, out var u) || !IsSite(u)) return;
        // The flag stays set while the modal box is open, so a second failure in that time does
        // not stack another prompt; clearing it afterwards lets a later failure ask again.
        askedFail = true;
        Reveal();   // the page is hidden while loading — show it, or the question is invisible
        var ans = MessageBox.Show(this,
            "Can't reach " + SiteUri.Host + " (" + why + ").\n\nWork offline on this computer for now? " +
            "Work done offline is kept on this computer.",
            ed.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        askedFail = false;
        // Yes switches to offline; No sends the view back through OpenHome.
        if (ans == DialogResult.Yes) SetOffline(true);
        else OpenHome();
    }

    // Menu with "Work Online" / "Work Offline", reload, updates, exit and full screen.
    private void BuildMenu()
    {
        var strip = new MenuStrip { Dock = DockStyle.Top };
        var mFile = new ToolStripMenuItem("&File");
        // The online/offline items appear only when the edition has a site; with an empty ed.Site
        // the menu holds just reload, updates and exit.
        if (ed.Site.Length > 0)
        {
            mFile.DropDownItems.Add("Work &Online (Sign In)", null, (_, _) => SetOffline(false));
            mFile.DropDownItems.Add("Work O&ffline (This Computer)", null, (_, _) => SetOffline(true));
            // With the "ask" value, this item clears St.Offline, saves it and shows ConnectPage
            // with an empty argument.
            if (ed.Site == "ask")
                mFile.DropDownItems.Add("&Change " + ed.Name + " Address…", null, (_, _) =>
                { St.Offline = false; SaveSt(); web.CoreWebView2?.NavigateToString(ConnectPage("")); });
            mFile.DropDownItems.Add(new ToolStripSeparator());
        }
        mFile.DropDownItems.Add("&Reload", null, (_, _) => web.CoreWebView2?.Reload());
        mFile.DropDownItems.Add("Check for &Updates…", null, (_, _) => { try { updater.CheckNow(); } catch { } });
        mFile.DropDownItems.Add(new ToolStripSeparator());
        mFile.DropDownItems.Add("E&xit", null, (_, _) => Close());
        var mView = new ToolStripMenuItem("&View");
        // The shortcut text only labels the item; the key itself is handled in ProcessCmdKey and
        // the view's KeyDown.
        mView.DropDownItems.Add(new ToolStripMenuItem("&Full Screen", null, (_, _) => ToggleFull()) { ShortcutKeyDisplayString = "F11" });
        strip.Items.Add(mFile); strip.Items.Add(mView);
        // SetFull hides and shows the strip through MainMenuStrip, so it must be assigned here.
        MainMenuStrip = strip;
        Controls.Add(strip);
    }

    // A page's request for a new window opens it as an app window.
    private async void OnNewWindow(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Handled is set before the first await, while WebView2 still reads it, so no default
        // browser window opens; because no NewWindow is assigned, the app window loads e.Uri as a
        // fresh navigation.
        e.Handled = true;
        var cw = await NewPopup(e.WindowFeatures);
        var u = e.Uri;
        // A blank or empty URI leaves the new window empty; when no window was created,
        // cw?.Navigate below does nothing.
        if (cw != null && (u == "about:blank" || u == "" || u == null)) return;
        try { cw?.Navigate(u); } catch { }
    }

    // An app window for a requested popup: sharing the main view's environment means it reaches the
    // one download manager, so "Save PDF" shows the desktop Save dialog.
    private async Task<CoreWebView2?> NewPopup(CoreWebView2WindowFeatures? f)
    {
        var main = web.CoreWebView2;
        // No app window can open before the main view is initialised.
        if (main == null) return null;
        var work = Screen.FromControl(this).WorkingArea;
        // The default size is 1200×860, and each requested axis is used only above 300 px; for
        // example, features of 400×200 give 400×860.
        int w = 1200, h = 860;
        try
        {
            if (f != null && f.HasSize)
            { if (f.Width > 300) w = (int)f.Width; if (f.Height > 300) h = (int)f.Height; }
        }
        catch { }
        var form = new Form
        {
            Text = ed.Name, StartPosition = FormStartPosition.Manual,
            MinimumSize = new Size(760, 520),
            BackColor = ed.IsSims ? System.Drawing.Color.FromArgb(10, 27, 46) : System.Drawing.Color.FromArgb(18, 20, 18),
        };
        try { if (Icon != null) form.Icon = Icon; } catch { }
        // The size is clamped to the work area less 40/60 px; on a 1366×728 work area, 1200×860
        // becomes 1200×668.
        form.ClientSize = new Size(Math.Min(w, work.Width - 40), Math.Min(h, work.Height - 60));
        // Each window is shifted 28 px right and down from centre and wraps after six: counts 0–5
        // give 0–140 px, and count 6 starts again at 0.
        var step = 28 * (popups.Count % 6);
        form.Location = new Point(work.Left + Math.Max(0, (work.Width - form.Width) / 2) + step,
                                  work.Top + Math.Max(0, (work.Height - form.Height) / 2) + step);
        var view = new WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        // The form is shown before the awaited setup so it appears at once; if setup throws, the
        // catch closes and disposes it.
        form.Show();
        try
        {
            await view.EnsureCoreWebView2Async(main.Environment);
            var cw = view.CoreWebView2;
            // The user agent is copied from the main view so the site sees the same client in
            // every window.
            cw.Settings.UserAgent = main.Settings.UserAgent;
            cw.Settings.AreDevToolsEnabled = !ed.IsSims;
            cw.Settings.IsStatusBarEnabled = false;
            try { cw.Settings.IsGeneralAutofillEnabled = false; cw.Settings.IsPasswordAutosaveEnabled = false; } catch { }
            cw.AddWebResourceRequestedFilter("https://" + ed.Host + "/*", CoreWebView2WebResourceContext.All);
            // Each extra filter is added on its own, so one rejected pattern does not stop the
            // rest.
            foreach (var f2 in filters) { try { cw.AddWebResourceRequestedFilter(f2, CoreWebView2WebResourceContext.All); } catch { } }
            cw.WebResourceRequested += OnRequest;
            cw.NewWindowRequested += OnNewWindow;
            // Every web message reaches all seven handlers; each handler is attached before its
            // matching Install call is awaited.
            cw.WebMessageReceived += (s, ev) => OnAdsMessage(cw, ev);
            cw.WebMessageReceived += (s, ev) => OnNativePdfMessage(cw, ev);
            await InstallNativePdf(cw);
            cw.WebMessageReceived += (s, ev) => OnNative3dMessage(cw, ev);
            await InstallNative3D(cw);
            cw.WebMessageReceived += (s, ev) => OnNativeCadMessage(cw, ev);
            await InstallNativeCad(cw);
            cw.WebMessageReceived += (s, ev) => OnNativeFoldMessage(cw, ev);
            await InstallNativeFold(cw);
            cw.WebMessageReceived += (s, ev) => OnNativeNestMessage(cw, ev);
            await InstallNativeNest(cw);
            cw.WebMessageReceived += (s, ev) => OnNativeScaffMessage(cw, ev);
            await InstallNativeScaff(cw);
            cw.WebMessageReceived += (s, ev) => OnNativeTubeMessage(cw, ev);
            await InstallNativeTube(cw);
            cw.NavigationStarting += (s, ev) =>
            {
                // Leaving the app's hosts with an http, https, mailto or tel link cancels the
                // navigation and hands it to OpenOutside; other schemes continue in this window.
                if (Uri.TryCreate(ev.Uri, UriKind.Absolute, out var nu) && nu.Host != ed.Host && !IsSite(nu))
                    if (nu.Scheme is "http" or "https" or "mailto" or "tel")
                    { ev.Cancel = true; OpenOutside(ev.Uri); }
            };
            cw.PermissionRequested += (s, ev) =>
            {
                // Only camera and clipboard-read requests from the app's own hosts are allowed
                // here; any other request keeps its state unchanged.
                if (ev.PermissionKind != CoreWebView2PermissionKind.Camera && ev.PermissionKind != CoreWebView2PermissionKind.ClipboardRead) return;
                if (Uri.TryCreate(ev.Uri, UriKind.Absolute, out var pu) && (pu.Host == ed.Host || IsSite(pu)))
                    ev.State = CoreWebView2PermissionState.Allow;
            };
            // Recover the floater if its page loses its render process.
            cw.ProcessFailed += (s, ev) => { try { cw.Reload(); } catch { } };
            // The web app's window.close() in THIS window closes this app window.
            cw.WindowCloseRequested += (s, ev) => { try { form.Close(); } catch { } };
            cw.DocumentTitleChanged += (s, ev) => { try { var t = cw.DocumentTitle; form.Text = string.IsNullOrWhiteSpace(t) || t.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? ed.Name : t; } catch { } };
            // Inject the desktop bridge into this window too.
            if (bridgeJs != null)
            {
                // The bridge script runs on each later document in this window, not on the one
                // already loaded.
                try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(bridgeJs); } catch { }
            }
            // The window joins popups only after setup succeeds, so a failed window never reaches
            // ClosePopups.
            popups[form] = view;
            // An app window's close is delayed until its page has had a bounded chance to save;
            // the window is hidden meanwhile and then closed.
            form.FormClosing += async (s, ev) =>
            {
                // On the second pass the form is already in popupsClosing, so the close goes
                // through; without this check, the Close call below would start the save again
                // without end.
                if (popupsClosing.Contains(form) || view.CoreWebView2 == null) return;
                ev.Cancel = true; popupsClosing.Add(form);
                try { form.Hide(); } catch { }
                await SaveBeforeClose(view.CoreWebView2);
                try { form.Close(); } catch { }
            };
            // FormClosed removes the form from both sets and disposes its view, whichever way the
            // close began.
            form.FormClosed += (s, ev) =>
            { popups.Remove(form); popupsClosing.Remove(form); try { view.Dispose(); } catch { } };
            return cw;
        }
        catch { try { form.Close(); form.Dispose(); } catch { } return null; }
    }

    // Delayed close: sets the flag window.__dtQuit and runs the page's beforeQuit, then polls the
    // flag for up to about two and a half seconds.
    private static async System.Threading.Tasks.Task SaveBeforeClose(CoreWebView2 cw)
    {
        try
        {
            // The script returns 0 at once without awaiting the async body; __dtQuit becomes 1
            // when beforeQuit resolves or throws, or at once when the page has no beforeQuit.
            await cw.ExecuteScriptAsync(
                "window.__dtQuit = 0; (async () => { try { if (window.DT_DESKTOP && window.DT_DESKTOP.beforeQuit) " +
                "await window.DT_DESKTOP.beforeQuit(); } catch (e) { } window.__dtQuit = 1; })(); 0");
            // 25 polls at 100 ms bound the wait to about 2.5 s; on timeout the close goes ahead
            // without the flag.
            for (int i = 0; i < 25; i++)
            {
                await System.Threading.Tasks.Task.Delay(100);
                if ((await cw.ExecuteScriptAsync("window.__dtQuit")) == "1") break;   // script results come back JSON-encoded
            }
        }
        catch { }
    }

    // Close app windows at quit after each page has had its bounded chance to save.
    private async System.Threading.Tasks.Task ClosePopups()
    {
        // A snapshot is taken because FormClosed removes entries from popups during the loop
        // below.
        var all = popups.ToArray();
        if (all.Length == 0) return;
        // Hide each floater before its save, so the desktop never shows a
        // white not-responding window while it closes.
        foreach (var kv in all) { popupsClosing.Add(kv.Key); try { kv.Key.Hide(); } catch { } }
        // The saves run in parallel, so quitting waits about one 2.5 s bound in total rather than
        // one per window; views without a CoreWebView2 are skipped.
        try { await System.Threading.Tasks.Task.WhenAll(all.Where(kv => kv.Value.CoreWebView2 != null).Select(kv => SaveBeforeClose(kv.Value.CoreWebView2))); } catch { }
        // Each form is already in popupsClosing, so FormClosing lets this Close through without a
        // second save.
        foreach (var kv in all) { try { kv.Key.Close(); } catch { } }
    }

    // ---------- native surfaces ----------
    private readonly HashSet<string> nativeIds = new();
    /// <summary>
    /// These are added as request filters on every app window in NewPopup.
    /// </summary>
    private readonly HashSet<string> filters = new();            // extra full URLs the native bridge serves
    // The native CAD editor.
    private readonly Dictionary<string, NativeCadDrawing> nativeCadPending = new(); // drawings awaiting their window (main thread)
    private readonly List<NativeCadWindow> nativeCadWins = new();                   // open CAD windows (main thread)
    // The native nesting view.
    private readonly Dictionary<string, NativeNestData> nativeNestPending = new();  // layouts awaiting their window
    private readonly List<NativeNestWindow> nativeNestWins = new();                 // open nesting windows
    // The native PDF reader: open windows and pending calls.
    private readonly List<NativePdfWindow> nativePdfWins = new();
    private readonly Dictionary<string, Action<JsonNode?>> nativePdfCalls4 = new();
    // The native bridge's pending Get callbacks.
    private readonly Dictionary<string, Action<string, string>> natGets = new();
    // App windows (pop-up pages inside the app) and those currently closing.
    private readonly Dictionary<Form, WebView2> popups = new();
    /// <summary>
    /// Forms in this set close directly in their FormClosing handler; FormClosed removes them.
    /// </summary>
    private readonly HashSet<Form> popupsClosing = new();
    /// <summary>
    /// The main page's view; NewPopup copies its environment and user agent.
    /// </summary>
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };

    public MainForm(Native native, Edition ed, string data, string inbox)
    {
        this.native = native; this.ed = ed; this.data = data; this.inbox = inbox;
        // Native receives this form through its UI property.
        native.UI = this;
        Text = ed.Name;
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1440, 900);
        // The window takes 92% of the work area, capped at 1600×1000; a 1920×1040 area gives
        // 1600×956, and with no primary screen a 1440×900 area is assumed.
        Size = new Size(Math.Min(1600, (int)(work.Width * 0.92)), Math.Min(1000, (int)(work.Height * 0.92)));
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1024, 680);
        FormClosing += OnClosing;
        try { var ip = Path.Combine(AppContext.BaseDirectory, "app.ico"); if (File.Exists(ip)) Icon = new Icon(ip); } catch { }
        Controls.Add(web);
        web.KeyDown += (_, e) => { if (e.KeyCode == Keys.F11) { ToggleFull(); e.Handled = true; } };
        BuildMenu();
        // The cover starts DOCKED OVER the page so the white client area never paints before
        // the page's first frame. BackColor is in step with the page's background.
        cover = new Panel { Dock = DockStyle.Fill, BackColor = ed.IsSims ? System.Drawing.Color.FromArgb(10, 27, 46) : System.Drawing.Color.FromArgb(18, 20, 18) };
        // BringToFront puts the cover above the view so that it hides the view.
        Controls.Add(cover); cover.BringToFront();
        // The form and the view's default background use the same colour as the cover, so resizing
        // shows no white.
        BackColor = cover.BackColor;                            // the form client matches the page during resize too
        try { web.DefaultBackgroundColor = cover.BackColor; } catch { }
        // Sync the page's background when a resize drag begins.
        ResizeBegin += async (_, _) => await BgSync();
        // Start runs on Load, after the controls above have been added.
        Load += async (_, _) => await Start();
        updater = new Updater(Path.Combine(AppContext.BaseDirectory, "app"), native.Version, ed.Name, this);
        // The updater starts once the window is shown.
        Shown += (_, _) => { Updater.T("window shown"); updater.Start(); };
    }

    // ---------- full screen ----------
    internal void SetFull(bool on, bool fromPage)
    {
        // Asking for the current state does nothing, so a repeated request cannot overwrite the
        // saved bounds.
        if (on == fsOn) return;
        if (on)
        {
            fsOn = true; fsPage = fromPage;
            fsBorder = FormBorderStyle;
            fsState = WindowState;
            // When maximised or minimised, RestoreBounds keeps the normal-size rectangle to return
            // to.
            fsBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            SuspendLayout();                                 // no mid-state reflow / cover flash
            if (MainMenuStrip != null) MainMenuStrip.Visible = false;
            // The window must be Normal before removing the border and setting Bounds, because a
            // maximised window ignores Bounds.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = Screen.FromControl(this).Bounds;        // the whole monitor
            ResumeLayout();
            Activate();
        }
        else
        {
            // fp remembers whether the page started full screen before the flag is cleared.
            fsOn = false; var fp = fsPage; fsPage = false;
            SuspendLayout();
            FormBorderStyle = fsBorder;
            if (MainMenuStrip != null) MainMenuStrip.Visible = true;
            WindowState = FormWindowState.Normal;            // drop Maximized so Bounds takes effect
            Bounds = fsBounds;
            // Restoring the saved state after setting Bounds re-maximises a window that was
            // maximised, with the normal rectangle kept for later.
            WindowState = fsState;
            ResumeLayout();
            // When the page entered full screen but the exit came from the app, the page's own
            // fullscreen is also ended so the two stay in step.
            if (fp && !fromPage)
                try { web.CoreWebView2?.ExecuteScriptAsync("try{document.fullscreenElement&&document.exitFullscreen()}catch(e){}"); } catch { }
        }
    }
    internal void ToggleFull() => SetFull(!fsOn, false);
    // F11 toggles full screen; Esc leaves it unless the page asked for it.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F11 always toggles here, and the view's KeyDown handles F11 as well.
        if (keyData == Keys.F11) { ToggleFull(); return true; }
        // Esc leaves full screen only when the app started it; when the page asked for it, the key
        // goes on to the page.
        if (keyData == Keys.Escape && fsOn && !fsPage) { SetFull(false, false); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    // A menu's letter opens it only with Alt (Mono takes it bare); plain letters stay with the focused screen.
    protected override bool ProcessMnemonic(char charCode) => (ModifierKeys & Keys.Alt) != 0 && base.ProcessMnemonic(charCode);
}
