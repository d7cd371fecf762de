/*
 * Sends the site's heavy API requests to an in-process native handler and answers page messages
 * for the native 3D, CAD and CRM views. InstallBridge registers request filters and injects a
 * bridge script. OnSiteRequest then catches matching requests, runs the handler on a worker thread
 * and completes the request back on the UI thread. Each message handler parses a JSON envelope,
 * checks the sender's origin, switches on an "op" field and replies through a local Back that tags
 * the answer with the caller's id. CAD drawings and CRM lists are built up across several messages
 * before they are shown, and the 3D and CAD windows are placed through the shared embed host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DesktopWin;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Registers the request filters for the site host and replaces the injected bridge script with
    /// a fresh copy that carries the host name and the native info reply.
    /// </summary>
    async Task InstallBridge()
    {
        // Nothing is installed until both the WebView core and the site address exist.
        if (web.CoreWebView2 is not { } cw || SiteUri is not { } site) return;
        // Each API is listed with and without the "/app" prefix, and the trailing "*" lets the
        // filter match any query string.
        foreach (string api in new[] {
            "/api/pdf12*", "/api/step12/read*", "/api/occt/read*", "/api/sysinfo*",
            "/api/app/pdf12*", "/api/app/step12/read*", "/api/app/occt/read*", "/api/app/sysinfo*" }) {
            string uri = "https://" + site.Host + api;
            // A URI is registered only when filters.Add reports it as new, so calling this again
            // doesn't register the same filter twice.
            if (filters.Add(uri)) cw.AddWebResourceRequestedFilter(uri, CoreWebView2WebResourceContext.All);
        }
        try {
            // Any failure from here on, such as a missing script file, is swallowed and leaves the
            // earlier bridge script in place.
            string src = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "app", "__shell", "bridge.js"));
            // The info is fetched synchronously from the native handler, and its body text is
            // spliced into the script as it is.
            string info = Encoding.UTF8.GetString(native.Handle(new Request("GET", "/__n/info",
                new(), new(), Array.Empty<byte>())).Body);
            src = src.Replace("__DT_HOST__", site.Host.ToLowerInvariant()).Replace("__DT_INFO__", info);
            bridgeJs = src;
            // The previous copy is removed first, so a new document runs only one bridge script.
            if (bridgeScriptId != null) cw.RemoveScriptToExecuteOnDocumentCreated(bridgeScriptId);
            bridgeScriptId = await cw.AddScriptToExecuteOnDocumentCreatedAsync(src);
        } catch { }
    }

    /// <summary>
    /// Handles a filtered request. Returning without setting e.Response lets the request go on to
    /// the network, so every early return below is a fallback to the site.
    /// </summary>
    void OnSiteRequest(CoreWebView2WebResourceRequestedEventArgs e)
    {
        CoreWebView2WebResourceRequest r = e.Request;
        Uri uri = new(r.Uri);
        string path = Uri.UnescapeDataString(uri.AbsolutePath);
        // Only online, same-site paths that match Heavy are taken over.
        if (!Online || !IsSite(uri) || !Heavy.IsMatch(path)) return;
        // Both prefix forms map to the same API name for the checks below, but the handler still
        // receives the original path.
        string api = Regex.Replace(path, "^/api/app/", "/api/");
        var q = Request.ParseQuery(uri.Query);
        // An open that names an asset is left to the network.
        if (api == "/api/pdf12/open" && q.ContainsKey("asset")) return;
        // Model reads go to the network when the reader executable isn't beside the app.
        if (api == "/api/occt/read" &&
            !File.Exists(Path.Combine(AppContext.BaseDirectory, "occt-read.exe"))) return;
        // Document requests are taken over only for ids that a native open returned earlier
        // (recorded below); any other id goes to the site.
        Match pm = PdfId.Match(path);
        if (pm.Success) {
            lock (nativeIds) { if (!nativeIds.Contains(pm.Groups[2].Value)) return; }
        }
        byte[] body = Array.Empty<byte>();
        try {
            // A body that can't be read is treated as empty.
            if (r.Content != null) using (var ms = new MemoryStream()) { r.Content.CopyTo(ms); body = ms.ToArray(); }
        } catch { }
        // A POST that ends up with no body and no asset goes to the network rather than to the
        // handler with nothing to work on.
        if (r.Method.Equals("POST", StringComparison.OrdinalIgnoreCase) && body.Length == 0 &&
            !q.ContainsKey("asset")) return;
        var hdr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in r.Headers) hdr[kv.Key] = kv.Value;
        hdr["x-dt-site"] = "1";
        Request req = new(r.Method.ToUpperInvariant(),
            api == "/api/pdf12/__opened" ? "/__n/opened" : path, q, hdr, body);
        // The deferral keeps the request open after this method returns. The finally block below
        // always completes it, so a failed response can't leave the page waiting.
        CoreWebView2Deferral def = e.GetDeferral();
        // The environment is read here on the UI thread, before the work moves to a worker thread.
        CoreWebView2Environment env = web.CoreWebView2.Environment;
        Task.Run(() => {
            Response res;
            // A handler exception becomes a 500 response, so the page always gets an answer.
            try { res = native.Handle(req); }
            catch (Exception ex) { res = Response.Error(ex.Message, 500, "error"); }
            // A successful open records the returned id, which lets later requests for that
            // document pass the id check above.
            if (api == "/api/pdf12/open" && res.Status == 200) {
                try {
                    using var doc = JsonDocument.Parse(res.Body);
                    if (doc.RootElement.TryGetProperty("id", out var id))
                        lock (nativeIds) nativeIds.Add(id.ToString());
                } catch { }
            }
            // The response is built on the UI thread, because WebView2 objects belong to that
            // thread.
            BeginInvoke(new Action(() => {
                try {
                    var hb = new StringBuilder();
                    // Headers are joined as CRLF-ended "name: value" lines, which is the single
                    // string CreateWebResourceResponse takes.
                    foreach (var kv in res.Headers) hb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(res.Body), res.Status,
                        Response.Reason(res.Status), hb.ToString());
                } catch { } finally { def.Complete(); }
            }));
        });
    }

    /// <summary>
    /// Adds the 3D shim to every new document; a failure only means the page gets no shim.
    /// </summary>
    internal async Task InstallNative3D(CoreWebView2 cw)
    {
        try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(Native3dShim); } catch { }
    }

    /// <summary>
    /// Handles one 3D message. Every message that passes the origin check gets exactly one reply
    /// through Back.
    /// </summary>
    internal void OnNative3dMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json;
        try { json = e.TryGetWebMessageAsString(); } catch { return; }
        // A cheap prefix test skips unrelated messages without parsing them, and those get no
        // reply.
        if (json == null || !json.StartsWith("{\"dtNative3d\":", StringComparison.Ordinal)) return;
        JsonNode req;
        try { req = JsonNode.Parse(json)?["dtNative3d"]; } catch { return; }
        if (req == null) return;
        // The request id is echoed in every reply, and a missing id becomes empty.
        string id = N3J.Str(req["id"]) ?? "";
        // A reply carries either an error or a result, never both.
        void Back(JsonObject result, string err)
        {
            var o = new JsonObject { ["dtNative3dBack"] = id };
            if (err != null) o["error"] = err; else o["result"] = result;
            try { from.PostWebMessageAsJson(o.ToJsonString()); } catch { }
        }
        try {
            // Only pages from the editor host or the site are answered.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var from_)
                || (!string.Equals(from_.Host, ed.Host, StringComparison.OrdinalIgnoreCase) && !IsSite(from_)))
                { Back(null, "not this page"); return; }
            // The current window counts only while it is open and was opened by this same WebView,
            // so another page's messages can't close or change it.
            Native3DWindow curWin = native3dWin != null && !native3dWin.IsDisposed && native3dWin.WebView == from
                ? native3dWin : null;
            // A message without an op is treated as an open.
            string op = N3J.Str(req["op"]) ?? "open";
            // Close reports success even when there was no window to close.
            if (op == "close") {
                curWin?.CloseFromPage();
                Back(new JsonObject { ["ok"] = true }, null);
                return;
            }
            if (op == "state") {
                // The reply's ok tells the page whether a window took the state.
                curWin?.ApplyState(req);
                Back(new JsonObject { ["ok"] = curWin != null }, null);
                return;
            }
            if (op == "parts") {
                // A streamed chunk landing while the window is still there is
                // added to it. If the user closed it mid-stream the chunk is dropped.
                if (curWin == null) { Back(new JsonObject { ["ok"] = false }, null); return; }
                try {
                    // The chunk is built against the scene already on screen and then added to the
                    // window.
                    var add = new N3Scene(curWin.View.Scene, req);
                    curWin.LoadParts(add, req);
                    Back(new JsonObject { ["ok"] = true }, null);
                } catch (Exception ex) {
                    Back(new JsonObject { ["ok"] = false, ["why"] = ex.Message }, null);
                }
                return;
            }
            if (op == "scene") {
                // The first chunk of a streamed open. It replaces the scene of the
                // window that is open; the parts that follow are added to it.
                if (curWin == null) { Back(new JsonObject { ["ok"] = false }, null); return; }
                try {
                    N3Scene s0 = new N3Scene(req);
                    // The window keeps running, and only its scene is replaced.
                    curWin.LoadScene(s0, req["cam"], req["view"]);
                    Back(new JsonObject { ["ok"] = true }, null);
                } catch (Exception ex) {
                    Back(null, "The 3D model couldn't be read: " + ex.Message);
                }
                return;
            }
            // Memory and time are sampled before the scene is parsed, so the window can report
            // what the whole open cost.
            int memBefore = NativeMemMB();
            long opened0 = Stopwatch.GetTimestamp();
            N3Scene s;
            try { s = new N3Scene(req); }
            catch (Exception ex) { Back(null, "The 3D model couldn't be read: " + ex.Message); return; }
            // Closed before it's shown – a new model replaces the one on screen.
            if (native3dWin != null && !native3dWin.IsDisposed) native3dWin.CloseFromPage();
            Native3DWindow w;
            try { w = new Native3DWindow(s, req["cam"], req["view"], ed.IsSims ? "SIMS 3D" : "Driven3D", opened0, NativeMemMB) { MemBefore = memBefore, WebView = from }; }
            catch (Exception ex) { Back(null, "The native 3D view couldn't start: " + ex.Message); return; }
            native3dWin = w;
            // The open's reply is sent through the window's OnDone, so the page's open request is
            // answered only when the window reports back.
            w.OnDone = o => Back(o, null);
            w.FormClosed += (_, _) => { };
            // The 3D model takes the app's place, with the 3D's own pop on
            // top, instead of opening a window over it.
            Embed.Hook("d3", up =>
            {
                IntPtr h = w.Handle;
                if (!up) return;
                if (!OcctRender.AlreadyFront(h)) OcctRender.BelowPop(h);
            }, o =>
            {
                // Bring the 3D model back if the app covered it, then the pop over it.
                w.RestoreIfCovered();
                w.SyncOverlay(o);
                // A "ui" key in the overlay update forces a repaint.
                if (o != null && o.ContainsKey("ui"))
                    w.Refresh();
            }, popRight: 140, under: w.UnderPop);
            // Camera changes are pushed to the page as unsolicited dtNative3d messages, which
            // carry no reply id.
            w.View.OnCam = o => from.PostWebMessageAsJson(new JsonObject
                { ["dtNative3d"] = new JsonObject { ["cam"] = o } }.ToJsonString());
            Embed.Show("d3", w);
        } catch (Exception ex) { Back(null, ex.Message); }
    }

    // ===== The native 2D CAD viewer ==========================================
    //
    // Same shape as the 3D connector: the page sends a drawing in chunks under
    // an id, then asks for it to be shown or swapped into an open window.

    internal async Task InstallNativeCad(CoreWebView2 cw)
    {
        // Adds the CAD shim to every new document; failures are ignored.
        try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeCadShim); } catch { }
    }

    /// <summary>
    /// Handles one CAD message. Drawings are built in nativeCadPending under their id until "show"
    /// or "swap" takes them out.
    /// </summary>
    internal void OnNativeCadMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json;
        try { json = e.TryGetWebMessageAsString(); } catch { return; }
        // Unlike the 3D check, the key may appear anywhere in the text, and parsing then confirms
        // it.
        if (json == null || json.IndexOf("\"dtNativeCad\"", StringComparison.Ordinal) < 0) return;
        JsonNode root;
        try { root = JsonNode.Parse(json); } catch { return; }
        JsonNode req = root?["dtNativeCad"];
        if (req == null) return;
        // echoed so the page keeps the reply against its own request
        string callerRq = root["rq"]?.ToString() ?? "";
        void Back(JsonNode result, string error)
        {
            var o = new JsonObject { ["dtNativeCadBack"] = callerRq };
            if (error != null) o["error"] = error; else o["result"] = result;
            try { from.PostWebMessageAsJson(o.ToJsonString()); } catch { }
        }
        try {
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var from_)
                || (!string.Equals(from_.Host, ed.Host, StringComparison.OrdinalIgnoreCase)
                    && !IsSite(from_))) { Back(null, "not this page"); return; }
            string op = req["op"]?.ToString() ?? "";
            string id = req["id"]?.ToString() ?? "";
            // Every op needs an id, including "did" and "pvw", which fall back to it as the window
            // name.
            if (id.Length == 0) { Back(null, "no drawing"); return; }
            switch (op) {
            case "begin": {
                // A fresh open replaces whatever was being built under this id.
                if (nativeCadPending.Count > 4) nativeCadPending.Clear();
                // A begin records the memory in use at the start, while an update records 0.
                nativeCadPending[id] = new NativeCadDrawing(req, NativeMemMB());
                Back(new JsonObject { ["ok"] = true }, null);
                break;
            }
            case "chunk": {
                if (!nativeCadPending.TryGetValue(id, out var dg)) { Back(null, "no drawing begun"); return; }
                dg.AddChunk(req);
                // The reply returns the running item count so the page can follow progress.
                Back(new JsonObject { ["ok"] = true, ["items"] = dg.ItemCount }, null);
                break;
            }
            case "show": {
                // Remove takes the drawing out, so a second show for the same id fails.
                if (!nativeCadPending.Remove(id, out var dg)) { Back(null, "no drawing begun"); return; }
                dg.Finish();
                var win = new NativeCadWindow(dg, ed.IsSims ? "SIMS CAD" : "DrivenCAD", NativeMemMB);
                // The window is kept so that later swap, did and pvw messages can find it by Name.
                nativeCadWins.Add(win);
                win.OnDone = o => Back(o, null);
                win.Page = from;
                // Embedded like the 3D model, with the CAD's own pop on top.
                Embed.Hook("cad", up => { }, o =>
                {
                    win.SyncSize();
                    win.SyncOverlay(o);
                    if (o != null && o.ContainsKey("ui")) win.Refresh();
                }, popRight: 10, under: () => win.UnderPop());
                // View changes in the window go back to the page.
                win.Canvas.OnView = o => from.PostWebMessageAsJson(new JsonObject
                    { ["dtNativeCad"] = new JsonObject { ["view"] = o } }.ToJsonString());
                Embed.Show("cad", win);
                break;
            }
            case "update": {
                // A live drawing being written. Build the new version off to
                // the side; the window is switched over only when it's complete.
                if (nativeCadPending.Count > 4) nativeCadPending.Clear();
                nativeCadPending[id] = new NativeCadDrawing(req, 0);
                Back(new JsonObject { ["ok"] = true }, null);
                break;
            }
            case "swap": {
                if (!nativeCadPending.Remove(id, out var dg)) { Back(null, "no drawing begun"); return; }
                string win = req["win"]?.ToString() ?? "";
                // The target window is found by its Name, not by the drawing id.
                var cur = nativeCadWins.FirstOrDefault(w => w.DrawingId == win);
                if (cur == null) { Back(null, "no window"); return; }
                // a delta builds on whatever the window is showing NOW, which can be a
                // full send that landed while the delta was downloading
                if (dg.IsDelta) {
                    var merged = NativeCadDrawing.Merge(cur.Current, dg);
                    // When the delta can't be merged, the reply asks for a full send. The pending
                    // delta has already been removed, so the page must begin again.
                    if (merged == null) { Back(new JsonObject { ["ok"] = false, ["full"] = true }, null); break; }
                    cur.Update(merged);
                } else { dg.Finish(); cur.Update(dg); }
                Back(new JsonObject { ["ok"] = true }, null);
                break;
            }
            case "did": {
                // A drawing step, replayed live. "ok" is false for a window
                // that's gone – the page drops back to a whole send.
                string win = req["win"]?.ToString() ?? id;
                var doc = nativeCadWins.FirstOrDefault(w => w.DrawingId == win);
                doc?.Did(req);
                Back(new JsonObject { ["ok"] = doc != null }, null);
                break;
            }
            case "pvw": {
                string win = req["win"]?.ToString() ?? id;
                var doc = nativeCadWins.FirstOrDefault(w => w.DrawingId == win);
                // Like "did", ok false tells the page that no window took the preview.
                doc?.Preview(req);
                Back(new JsonObject { ["ok"] = doc != null }, null);
                break;
            }
            default:
                Back(null, "unknown step");
                break;
            }
        } catch (Exception ex) { Back(null, ex.Message); }
    }


    // ===== The native CRM list ===============================================
    //
    // Same shape as the CAD connector: a list is begun, filled with chunks of
    // rows under a sequence number, then committed to the native view.

    internal async Task InstallNativeCrm(CoreWebView2 cw)
    {
        // Adds the CRM shim to every new document; failures are ignored.
        try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeCrmShim); } catch { }
    }

    /// <summary>
    /// Handles one CRM message. A list is begun, filled and committed under one sequence number,
    /// and only one list is pending at a time.
    /// </summary>
    internal void OnNativeCrmMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string json;
        try { json = e.TryGetWebMessageAsString(); } catch { return; }
        if (json == null || json.IndexOf("\"dtNativeCrm\"", StringComparison.Ordinal) < 0) return;
        JsonNode root;
        try { root = JsonNode.Parse(json); } catch { return; }
        JsonNode req = root?["dtNativeCrm"];
        if (req == null) return;
        string rq = root["rq"]?.ToString() ?? "";
        void Back(JsonNode result, string error)
        {
            var o = new JsonObject { ["dtNativeCrmBack"] = rq };
            if (error != null) o["error"] = error; else o["result"] = result;
            try { from.PostWebMessageAsJson(o.ToJsonString()); } catch { }
        }
        try {
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var from_)
                || (!string.Equals(from_.Host, ed.Host, StringComparison.OrdinalIgnoreCase)
                    && !IsSite(from_))) { Back(null, "not this page"); return; }
            // Only the main WebView may drive the CRM view.
            if (!ReferenceEquals(from, web.CoreWebView2)) { Back(null, "not the main window"); return; }
            string op = req["op"]?.ToString() ?? "";
            switch (op) {
            case "list":
                // A new list replaces any list still pending, so chunks for the older one are then
                // rejected.
                nativeCrmPending = new NativeCrmList(req);
                Back(new JsonObject { ["ok"] = true }, null);
                break;
            case "rows": {
                // The sequence arrives as a JSON number and is cast to int, and a missing sequence
                // compares as -1.
                if (nativeCrmPending == null || ((int?)req["seq"]?.GetValue<double>() ?? -1) != nativeCrmPending.Seq)
                    { Back(null, "no list begun"); break; }
                nativeCrmPending.AddChunk(req);
                Back(new JsonObject { ["ok"] = true }, null);
                break;
            }
            case "commit": {
                var list = nativeCrmPending;
                if (list == null || ((int?)req["seq"]?.GetValue<double>() ?? -1) != list.Seq)
                    { Back(null, "no list begun"); break; }
                // The pending list is cleared before it is handed over, so a second commit with
                // the same sequence fails.
                nativeCrmPending = null;
                var v = NativeCrmEnsure(from);
                v.Take(list);
                // A board reports its card count, and a plain list reports its row count.
                Back(new JsonObject { ["ok"] = true, ["rows"] = list.IsBoard ? list.Cards.Count : list.Rows.Count }, null);
                break;
            }
            case "place": {
                var v = nativeCrm;
                if (v == null) { Back(null, "no list"); break; }
                bool on = req["on"]?.GetValue<bool>() ?? false;
                var rect = req["rect"] as JsonObject;
                if (on && rect != null) {
                    NativeCrmPlace(v, rect);
                    // Stats runs only when the view goes from hidden to shown, not on every move.
                    if (!v.Visible) { v.Visible = true; v.BringToFront(); v.Stats(); }
                } else {
                    v.Visible = false;
                }
                Back(new JsonObject { ["ok"] = true, ["shown"] = v.Visible }, null);
                break;
            }
            case "hide": {
                if (nativeCrm != null) {
                    nativeCrm.Visible = false;
                    var v = nativeCrm; nativeCrm = null;
                    // Hide disposes the view, and the next commit builds a new one through
                    // NativeCrmEnsure.
                    Controls.Remove(v); v.Dispose();
                }
                Back(new JsonObject { ["ok"] = true }, null);
                break;
            }
            case "menu": {
                var v = nativeCrm;
                if (v != null) v.ShowMenu(req);
                // ok reflects whether a view existed to show the menu.
                Back(new JsonObject { ["ok"] = nativeCrm != null }, null);
                break;
            }
            default:
                Back(null, "unknown step");
                break;
            }
        } catch (Exception ex) { Back(null, ex.Message); }
    }

    /// <summary>
    /// Returns the existing CRM view or creates it hidden inside the form, so a later "place"
    /// decides when it appears.
    /// </summary>
    NativeCrmView NativeCrmEnsure(CoreWebView2 page)
    {
        if (nativeCrm != null) return nativeCrm;
        var v = new NativeCrmView { Visible = false, MemMB = NativeMemMB };
        v.Mem0 = NativeMemMB();
        // Messages from the view go to the page's script.
        v.Send = m =>
        {
            // The script calls fromNative only if the page has defined DT_NATCRM, so sends before
            // that are silently lost.
            string js = "window.DT_NATCRM&&window.DT_NATCRM.fromNative(" + m.ToJsonString() + ")";
            try { page?.ExecuteScriptAsync(js); } catch { }
        };
        Controls.Add(v);
        v.BringToFront();
        nativeCrm = v;
        // The view announces its capabilities to the page as soon as it exists.
        v.Send(new JsonObject { ["op"] = "hello",
            ["can"] = new JsonArray { "sort", "filter", "menu", "drag", "tick" } });
        return v;
    }

    /// <summary>
    /// Moves the view over the page rectangle given in CSS pixels.
    /// </summary>
    void NativeCrmPlace(NativeCrmView v, JsonObject r)
    {
        // A missing or non-numeric field reads as 0.
        double D(string k) { try { return r[k]?.GetValue<double>() ?? 0; } catch { return 0; } }
        // The page's CSS pixels against the window's client pixels.
        double vw = Math.Max(1, D("vw")), vh = Math.Max(1, D("vh"));
        // Zero sizes are raised to 1 above, which avoids dividing by zero. For example, a
        // 1600-pixel-wide WebView with vw 800 gives sx 2, so x 100 lands at web.Left plus 200.
        double sx = web.Width / vw, sy = web.Height / vh;
        var b = new Rectangle(web.Left + (int)Math.Round(D("x") * sx), web.Top + (int)Math.Round(D("y") * sy),
            (int)Math.Round(D("w") * sx), (int)Math.Round(D("h") * sy));
        // Bounds are set only when they change, which avoids needless layout on repeated places.
        if (v.Bounds != b) v.Bounds = b;
    }

    /// <summary>
    /// The embed host is created on first use and shared by the 3D and CAD views.
    /// </summary>
    internal NativeEmbedHost Embed => embedHost ??= new NativeEmbedHost(this);

    internal async Task InstallNativeEmbed(CoreWebView2 cw)
    {
        // Runs once, and only for the main WebView.
        if (embedInstalled || cw == null || cw != web.CoreWebView2) return;
        embedInstalled = true;
        try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeEmbedShim); } catch { }
        // Every message from the main WebView is also passed to the embed host, which picks out
        // its own messages.
        cw.WebMessageReceived += (s, e) => Embed.Handle(cw, e);
    }

    // True when the form is the active one, or is embedded and holds the focus.
    internal static bool EmbedActive(Form f) =>
        Form.ActiveForm == f || (!f.TopLevel && f.ContainsFocus);


    internal async Task InstallNativeFold(CoreWebView2 cw)
    {
        // Once per page, like the other shims.
        try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeFoldShim); } catch { }
    }
}
