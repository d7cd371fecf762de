using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using System.Web;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Windows.Forms.Layout;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DesktopWin;

public sealed partial class MainForm : Form
{
    // ---------- ads command — facebook's ad library and google's transparency centre ---
    // the page asks 'dtAds' 'read' with a list of jobs; only whitelisted https urls are kept, each
    // is opened in an offscreen browser and read through the bundled adsread.js, and dtAdsBack
    // streams progress and the results back to the page that asked.
    private bool adsRunning;                                         // one reading at a time
    private Form? adsForm;                                           // the offscreen host keeps the renderer alive
    private WebView2? adsView;                                       // the automated window — real content rendering, its own
    /// <summary>
    /// Created fresh by AdsReadOne before each navigation and completed by the view's
    /// NavigationCompleted handler; because that handler uses TrySetResult, later completions on
    /// the same page are ignored.
    /// </summary>
    private TaskCompletionSource<bool>? adsLoaded;
    private string bridgeScriptId = "";

    // the native 3D channel: injected into top documents only
    internal const string Native3dShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNative3dWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNative3dBack == null) return; const w = waiting.get(d.dtNative3dBack); if (!w) return; waiting.delete(d.dtNative3dBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNative3dWin = { postMessage: o => new Promise((ok, no) => { const id = 'n3' + (++n) + '-' + Date.now(); waiting.set(id, [ok, no]); try { W.postMessage(JSON.stringify({ dtNative3d: Object.assign({}, o, { id }) })); } catch (x) { waiting.delete(id); no(x); } }) };
} catch (e) { } })();";

    private Native3DWindow? native3dWin;

    // the native CAD channel
    internal const string NativeCadShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeCadWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeCadBack == null) return; const w = waiting.get(d.dtNativeCadBack); if (!w) return; waiting.delete(d.dtNativeCadBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeCadWin = { postMessage: o => new Promise((ok, no) => { const rq = 'nc' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeCad: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    // the native CRM channel
    internal const string NativeCrmShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeCrmWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeCrmBack == null) return; const w = waiting.get(d.dtNativeCrmBack); if (!w) return; waiting.delete(d.dtNativeCrmBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeCrmWin = { postMessage: o => new Promise((ok, no) => { const rq = 'nc' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeCrm: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private NativeCrmView? nativeCrm;
    private NativeCrmList? nativeCrmPending;

    // the native embed channel
    internal const string NativeEmbedShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeEmbedWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeEmbedBack == null) return; const w = waiting.get(d.dtNativeEmbedBack); if (!w) return; waiting.delete(d.dtNativeEmbedBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeEmbedWin = { postMessage: o => new Promise((ok, no) => { const rq = 'ne' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeEmbed: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private MainForm.NativeEmbedHost? embedHost;
    private bool embedInstalled;

    // the native FOLD channel
    internal const string NativeFoldShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeFoldWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeFoldBack == null) return; const w = waiting.get(d.dtNativeFoldBack); if (!w) return; waiting.delete(d.dtNativeFoldBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeFoldWin = { postMessage: o => new Promise((ok, no) => { const rq = 'nf' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeFold: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private NativeFoldWindow? nativeFoldWin;

    // the native HIRE window channel
    internal const string NativeHireShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeHireWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeHireBack == null) return; const w = waiting.get(d.dtNativeHireBack); if (!w) return; waiting.delete(d.dtNativeHireBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeHireWin = { postMessage: o => new Promise((ok, no) => { const rq = 'nh' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeHire: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private MainForm.NativeListHost? hireList;

    // the native INVOICE window channel
    internal const string NativeInvShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeInvWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeInvBack == null) return; const w = waiting.get(d.dtNativeInvBack); if (!w) return; waiting.delete(d.dtNativeInvBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeInvWin = { postMessage: o => new Promise((ok, no) => { const rq = 'ni' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeInv: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private MainForm.NativeListHost? invList;

    // the native JOBS window channel
    internal const string NativeJobsShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeJobsWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeJobsBack == null) return; const w = waiting.get(d.dtNativeJobsBack); if (!w) return; waiting.delete(d.dtNativeJobsBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeJobsWin = { postMessage: o => new Promise((ok, no) => { const rq = 'nj' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeJobs: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private MainForm.NativeListHost? jobsList;

    // the native NEST channel
    internal const string NativeNestShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeNestWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeNestBack == null) return; const w = waiting.get(d.dtNativeNestBack); if (!w) return; waiting.delete(d.dtNativeNestBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeNestWin = { postMessage: o => new Promise((ok, no) => { const rq = 'nn' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeNest: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    // the native PO window channel
    internal const string NativePurShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativePurWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativePurBack == null) return; const w = waiting.get(d.dtNativePurBack); if (!w) return; waiting.delete(d.dtNativePurBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativePurWin = { postMessage: o => new Promise((ok, no) => { const rq = 'np' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativePur: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private MainForm.NativeListHost? purList;

    // the native REPORTS window channel
    internal const string NativeRepShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeRepWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeRepBack == null) return; const w = waiting.get(d.dtNativeRepBack); if (!w) return; waiting.delete(d.dtNativeRepBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeRepWin = { postMessage: o => new Promise((ok, no) => { const rq = 'nr' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeRep: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private NativeRepView? nativeRep;
    private NativeRepDoc? nativeRepPending;

    // the native PROD channel
    internal const string NativeProdShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeProdWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeProdBack == null) return; const w = waiting.get(d.dtNativeProdBack); if (!w) return; waiting.delete(d.dtNativeProdBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeProdWin = { postMessage: o => new Promise((ok, no) => { const rq = 'np' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeProd: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private NativeProdView? nativeProd;
    private NativeProdList? nativeProdPending;

    // the native SCAFF window channel
    internal const string NativeScaffShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeScaffWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeScaffBack == null) return; const w = waiting.get(d.dtNativeScaffBack); if (!w) return; waiting.delete(d.dtNativeScaffBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeScaffWin = { postMessage: o => new Promise((ok, no) => { const rq = 'ns' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeScaff: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private NativeScaffWindow? nativeScaffWin;

    // the native TUBE channel
    internal const string NativeTubeShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativeTubeWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativeTubeBack == null) return; const w = waiting.get(d.dtNativeTubeBack); if (!w) return; waiting.delete(d.dtNativeTubeBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativeTubeWin = { postMessage: o => new Promise((ok, no) => { const rq = 'nt' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativeTube: o, rq })); } catch (x) { waiting.delete(rq); no(x); } }) };
} catch (e) { } })();";

    private NativeTubeWindow? nativeTubeWin;

    // one channel object per named sub-channel (headless / nest / job / cad / d3 / pdf / fold / tube),
    // plus same-origin GET reads through the page's own sign-in
    internal const string NatWin1743Shim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNatWin1743) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNatWin1743Back == null) return; const w = waiting.get(d.dtNatWin1743Back); if (!w) return; waiting.delete(d.dtNatWin1743Back); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  const ask = (ch, o) => new Promise((ok, no) => { const rq = 'nw' + (++n) + '-' + Date.now(); waiting.set(rq, [ok, no]); try { W.postMessage(JSON.stringify({ dtNatWin1743: { ch, o }, rq })); } catch (x) { waiting.delete(rq); no(x); } });
  const chans = {};
  window.DT_WIN_NATIVE = true;
  window.dtNatWin1743 = {
    ch: name => ['headless', 'nest', 'job', 'cad', 'd3', 'pdf', 'fold', 'tube'].includes(name) ? (chans[name] = chans[name] || { postMessage: o => ask(name, o) }) : null,
    /* the records the headless rules read, through the page's own sign-in (GET only; the server's X-DT header) */
    fetch: (id, path) => { if (typeof path !== 'string' || path[0] !== '/' || path[1] === '/') return; fetch(path, { credentials: 'same-origin', headers: { 'X-DT': '1' }, cache: 'no-store' })
      .then(r => r.status === 404 ? { id, err: 'not_found' } : r.ok ? r.text().then(t => ({ id, text: t })) : { id, err: 'HTTP ' + r.status }, e => ({ id, err: String(e && e.message || e) }))
      .then(m => { try { W.postMessage(JSON.stringify({ dtNatWin1743Got: m })); } catch (e) { } }); }
  };
} catch (e) { } })();";

    private NatWinHL1743? natHL;

    private NatWinNest1743? natNest;

    private NatWinJob1743? natJob;

    private NatWinCad1745? natCad;

    private NatWinD3_1745? natD3;

    private NatWinPdf1745? natPdf;

    private NatWinFold1745? natFold;

    private NatWinTube1745? natTube;

    private int natGetN;

    private OnlineState? st;

    private bool askedFail;

    private string? bridgeJs;
    private readonly Native native;
    private readonly Edition ed;
    private readonly string data;

    private readonly string inbox;
    private FileSystemWatcher? watch;

    // ---------- auto-update ------------------------------------------------

    private Updater? updater;

    // ---------- fullscreen --------------------------------------------------

    private bool fsOn;
    private bool fsPage;
    private FormBorderStyle fsBorder;
    private FormWindowState fsState;
    private Rectangle fsBounds;

    // ---------- window state --------------------------------------------
    private bool revealed;
    private Panel? cover;
    private bool closing;

    // the native PDF channel
    internal const string NativePdfShim = @"(() => { try {
  if (window !== window.top || !window.chrome || !window.chrome.webview || window.dtNativePdfWin) return;
  const W = window.chrome.webview, waiting = new Map(); let n = 0;
  W.addEventListener('message', e => { const d = e && e.data; if (!d || typeof d !== 'object' || d.dtNativePdfBack == null) return; const w = waiting.get(d.dtNativePdfBack); if (!w) return; waiting.delete(d.dtNativePdfBack); if (d.error) w[1](new Error(String(d.error))); else w[0](d.result); });
  window.DT_WIN_NATIVE = true;
  window.dtNativePdfWin = { postMessage: o => new Promise((ok, no) => { const id = 'np' + (++n) + '-' + Date.now(); waiting.set(id, [ok, no]); try { W.postMessage(JSON.stringify({ dtNativePdf: Object.assign({}, o, { id }) })); } catch (x) { waiting.delete(id); no(x); } }) };
} catch (e) { } })();";

    private int nativePdfCallN4;

    // ---------- ads command ---------------------------------------------

    private void AdsBack(CoreWebView2 to, JsonObject m, string id) {
        // The page tells these replies apart by the dtAds: 'back' and dtAdsBack markers and by the
        // id it sent with its request.
        m["dtAdsBack"] = true;
        m["id"] = id;
        // The JSON is spliced in as an object literal and posted to the page's own window with its
        // own origin as target. For example, a busy reply becomes Object.assign({ dtAds: 'back' },
        // {"step":"busy","dtAdsBack":true,"id":"7"}).
        string js = "window.postMessage(Object.assign({ dtAds: 'back' }, " + m.ToJsonString() + "), location.origin)";
        // ExecuteScriptAsync is marshalled onto the UI thread with BeginInvoke. BeginInvoke throws
        // once the form's handle is gone, for example while closing, and both that failure and a
        // script failure are dropped, so a lost progress message never ends a run.
        try { BeginInvoke(() => { try { _ = to.ExecuteScriptAsync(js); } catch { } }); } catch { }
    }

    /// <summary>
    /// Sends a 'reading' step before each job and then either 'read' with the ads found or
    /// 'blocked', which ends the run at once without a 'done' message. A run that gets through
    /// every job finishes with 'done'. With 3 jobs, n goes 1, 2, 3 and every message carries of =
    /// 3.
    /// </summary>
    private async Task AdsRun(CoreWebView2 to, List<(string url, string comp, string plat)> jobs, string id) {
        int n = 0;
        foreach ((string url, string comp, string plat) in jobs) {
            n++;
            AdsBack(to, new JsonObject { ["step"] = "reading", ["n"] = n, ["of"] = jobs.Count, ["comp"] = comp, ["plat"] = plat }, id);
            JsonObject r;
            // Any failure while reading, such as a missing reader script or a failing script call,
            // becomes an empty result that holds the exception message, so one bad job does not
            // stop the others.
            try { r = await AdsReadOne(url); }
            catch (Exception e) { r = new JsonObject { ["ads"] = new JsonArray(), ["err"] = e.Message }; }
            // A reader result with a blocked field stops all later jobs, and its value is passed
            // on to the page as why.
            JsonNode? blocked = r["blocked"];
            if (blocked != null) {
                AdsBack(to, new JsonObject { ["step"] = "blocked", ["n"] = n, ["of"] = jobs.Count, ["comp"] = comp, ["plat"] = plat, ["why"] = blocked.ToString() }, id);
                return;
            }
            // DeepClone is needed because a JsonNode can belong to only one parent, and these
            // nodes still belong to r. A missing ads array becomes an empty one, while total and
            // err stay null when absent.
            AdsBack(to, new JsonObject { ["step"] = "read", ["n"] = n, ["of"] = jobs.Count, ["comp"] = comp, ["plat"] = plat,
                ["ads"] = r["ads"]?.DeepClone() ?? new JsonArray(), ["total"] = r["total"]?.DeepClone(), ["err"] = r["err"]?.DeepClone() }, id);
            // Pauses 2000 ms plus Rnd.Next(3000) between pages, and also after the last job before
            // 'done' is sent.
            await Task.Delay(2000 + Rnd.Next(3000));
        }
        AdsBack(to, new JsonObject { ["step"] = "done", ["of"] = jobs.Count }, id);
    }

    // only facebook's ad library and google's ads transparency centre, over https
    private static bool AdsAllowed(string? s) {
        return Uri.TryCreate(s, UriKind.Absolute, out Uri? u) && u.Scheme == "https"
            && ((u.Host.Equals("www.facebook.com", StringComparison.OrdinalIgnoreCase) && u.AbsolutePath.StartsWith("/ads/library", StringComparison.OrdinalIgnoreCase))
                || (u.Host.Equals("adstransparency.google.com", StringComparison.OrdinalIgnoreCase)));
    }

    // a concurrent ask is told busy, not dropped
    internal void OnAdsMessage(CoreWebView2 from, CoreWebView2WebMessageReceivedEventArgs e) {
        // Expects {"dtAds":{"cmd":"read","id":...,"jobs":[{"url","comp","plat"}]}}. Any other
        // shape, a parse error or any other exception ends in the empty catch with no reply.
        try {
            // Messages are ignored unless the sender's address parses, the app is Online and
            // IsSite accepts it; nothing is sent back in that case.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? u) || !Online || !IsSite(u)) {
                return;
            }
            string? js;
            // TryGetWebMessageAsString throws when the page posted a non-string value, so such
            // messages are ignored.
            try { js = e.TryGetWebMessageAsString(); } catch { return; }
            // Messages for the 3D channel come through the same handler and are skipped here
            // before any parsing.
            if (js == null || js.StartsWith("{\"dtNative3d\":", StringComparison.Ordinal)) {
                return;
            }
            JsonNode? n = JsonNode.Parse(js)?["dtAds"];
            if (n == null || (string?)n["cmd"] != "read") {
                return;
            }
            // A numeric id such as 7 becomes the string "7", and a missing id becomes an empty
            // string; every reply echoes this value.
            string id = n["id"]?.ToString() ?? "";
            // While a run is in progress the sender gets a 'busy' step, and its jobs are not
            // queued.
            if (adsRunning) {
                AdsBack(from, new JsonObject { ["step"] = "busy" }, id);
                return;
            }
            var group = new List<(string url, string comp, string plat)>();
            var jobArr = n["jobs"] as JsonArray ?? new JsonArray();
            // Disallowed urls are skipped without counting. With 30 jobs of which 5 fail
            // AdsAllowed, the first 24 allowed ones are kept and the rest dropped. An empty or
            // missing jobs array gives an empty group, and the run then only sends 'done' with of
            // = 0.
            foreach (JsonNode? j in jobArr) {
                string url = j?["url"]?.ToString() ?? "";
                if (AdsAllowed(url)) {
                    group.Add((url, j?["comp"]?.ToString() ?? "", j?["plat"]?.ToString() ?? ""));
                    if (group.Count >= 24) {
                        break;
                    }
                }
            }
            // The flag is set before the run starts and cleared only in the continuation, which
            // runs whether AdsRun finishes, returns early on 'blocked' or throws. AdsClose there
            // disposes the hidden browser, so the next run builds a new one.
            adsRunning = true;
            _ = AdsRun(from, group, id)
                .ContinueWith(_ => BeginInvoke((Action)(() => { adsRunning = false; AdsClose(); })));
        } catch {
        }
    }

    private async Task<JsonObject> AdsReadOne(string url) {
        string reader = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "app", "__shell", "adsread.js"));
        WebView2 ar = await AdsViewReady();
        // A new completion source for each navigation, so a NavigationCompleted from the previous
        // page only completes the old one and cannot release this wait.
        adsLoaded = new TaskCompletionSource<bool>();
        ar.CoreWebView2.Navigate(url);
        // Waits for the navigation to complete or for 30 seconds, whichever comes first, and goes
        // on either way; a timeout is not treated as an error.
        _ = await Task.WhenAny(adsLoaded.Task, Task.Delay(30000));
        // Then waits another 8000 ms plus Rnd.Next(7000) before the reader script runs on the
        // loaded page.
        await Task.Delay(8000 + Rnd.Next(7000));

        // the reader's promise stores its JSON result in window.__dtR, which is polled below
        await ar.CoreWebView2.ExecuteScriptAsync(reader
            + "\n;window.__dtR = null; (window.__dtAdsRead ? window.__dtAdsRead() : Promise.resolve({ err: 'not ready' }))"
            + ".then(r => { window.__dtR = JSON.stringify(r); }, e => { window.__dtR = JSON.stringify({ ads: [], err: String(e) }); });");
        // Polls every 500 ms for up to 120 tries, about one minute. ExecuteScriptAsync returns the
        // value JSON-encoded, so a stored string comes back quoted, such as "{\"ads\":[]}", and
        // Deserialize<string> unwraps it to {"ads":[]}. An unset value comes back as null, and
        // polling goes on.
        for (int i = 0; i < 120; i++) {
            await Task.Delay(500);
            string raw = await ar.CoreWebView2.ExecuteScriptAsync("window.__dtR");
            if (!string.IsNullOrEmpty(raw) && raw != "null") {
                string? json = JsonSerializer.Deserialize<string>(raw);
                // A result that decodes to null or to JSON that is not an object ends polling
                // early and falls through to the 'nothing read' result.
                if (json == null) break;
                if (JsonNode.Parse(json) is not JsonObject result) break;
                return result;
            }
        }
        // Reached after the one-minute poll or an unusable result; the empty ads array keeps the
        // reply shape that AdsRun expects.
        return new JsonObject { ["ads"] = new JsonArray(), ["err"] = "nothing read" };
    }

    // the automated window: offscreen, never in the taskbar, sharing the main browser's environment;
    // it may only navigate to the two libraries' own hosts and their content hosts
    private async Task<WebView2> AdsViewReady() {
        // Reuses the hidden view while it is alive; after AdsClose both fields are null, and a new
        // form and view are built.
        if (adsView?.CoreWebView2 != null) {
            return adsView;
        }
        // Placed far off screen at -32000,-32000 with zero opacity and no border, at 1280 by 900,
        // so pages lay out at that size while the window stays unseen.
        AdsClose();
        adsForm = new Form {
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            Size = new Size(1280, 900),
            Opacity = 0
        };
        adsView = new WebView2 { Dock = DockStyle.Fill };
        adsForm.Controls.Add(adsView);
        // The form is shown before EnsureCoreWebView2Async, so the view is hosted by a shown, if
        // off-screen, window when its core is created.
        adsForm.Show();
        // Using the main view's environment means this view shares its profile data, such as
        // cookies, with the main browser.
        await adsView.EnsureCoreWebView2Async(web.CoreWebView2.Environment);
        CoreWebView2 core = adsView.CoreWebView2;
        // The browser's own dialog boxes for alert, confirm and prompt are turned off, so none
        // appear in the invisible window.
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // Runs for every finished navigation of this view; with TrySetResult, only the first
        // completion after AdsReadOne sets up a new source takes effect.
        core.NavigationCompleted += (s, e) => adsLoaded?.TrySetResult(true);
        // Popups are marked handled, so no new window opens for them.
        core.NewWindowRequested += (s, e) => e.Handled = true;
        // Every navigation is checked. A host passes when it equals an allowed domain or ends with
        // a dot followed by that domain, so a.b.fbcdn.net passes while notfacebook.com is
        // cancelled. about: pages such as about:blank always pass, and addresses that do not parse
        // are cancelled.
        core.NavigationStarting += (s, e) => {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? u)) {
                e.Cancel = true;
                return;
            }
            string host = u.Host.ToLowerInvariant();
            bool allowed = new[] { "facebook.com", "google.com", "fbcdn.net", "gstatic.com", "googleusercontent.com" }
                .Any(d => host == d || host.EndsWith("." + d));
            if (!(allowed || u.Scheme == "about")) {
                e.Cancel = true;
            }
        };
        return adsView;
    }

    /// <summary>
    /// Disposes the view before closing its host form and clears both fields, so AdsViewReady
    /// builds new ones next time; errors during teardown are ignored.
    /// </summary>
    private void AdsClose() {
        try { adsView?.Dispose(); } catch { }
        try { adsForm?.Close(); adsForm?.Dispose(); } catch { }
        adsView = null;
        adsForm = null;
    }
}
