/*
 * Relays JSON web messages from the hosted page to native views and helper handlers, and answers
 * each one on the WebView that sent it. Each handler first screens the raw string for its own key
 * and then parses it. It checks the source host, switches on an op or channel, and posts a reply
 * that echoes the request's rq with either a result or an error. The report view is built through
 * a list, rows and commit sequence kept in nativeRepPending, and placed by scaling the page's
 * rectangle to the web control's pixels. The rest keeps online state in online.json and sends the
 * home page to the signed-in site, a sign-in form, or the offline host.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
namespace DesktopWin;

public sealed partial class MainForm
{
  /// <summary>
  /// Messages that can't be read as strings, lack the key or fail to parse are dropped with no
  /// reply; once the dtNativeRep node is found, every path answers through Back.
  /// </summary>
  internal void OnNativeRepMessage(CoreWebView2 from,
    CoreWebView2WebMessageReceivedEventArgs e)
  {
    string json;
    try { json = e.TryGetWebMessageAsString(); }
    catch { return; }
    // The substring test skips parsing entirely for messages that carry no dtNativeRep key.
    if (json == null || json.IndexOf("\"dtNativeRep\"", StringComparison.Ordinal) < 0)
      return;
    JsonNode root;
    try { root = JsonNode.Parse(json); }
    catch { return; }
    var msg = root?["dtNativeRep"];
    if (msg == null) return;
    // rq is echoed back as dtNativeRepBack so the page can match reply to request; a missing rq
    // becomes the empty string.
    var rq = root["rq"]?.ToString() ?? "";
    // Back posts exactly one of error or result, and swallows post failures so a gone page can't
    // throw here.
    void Back(JsonNode result, string error)
    {
      var back = new JsonObject { ["dtNativeRepBack"] = rq };
      if (error != null) back["error"] = error;
      else back["result"] = result;
      try { from.PostWebMessageAsJson(back.ToJsonString()); } catch { }
    }
    try
    {
      // Only pages whose host equals ed.Host or the configured site host may drive the view; a
      // relative or missing source fails TryCreate and is refused.
      if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src) ||
        !(string.Equals(src.Host, ed.Host, StringComparison.OrdinalIgnoreCase) || IsSite(src)))
      { Back(null, "not this page"); return; }
      if (from != web.CoreWebView2) { Back(null, "not the main window"); return; }
      switch (msg["op"]?.ToString() ?? "")
      {
        case "list":
          // A new list replaces any half-built one, so later rows and commit calls must carry the
          // new document's Seq.
          nativeRepPending = new NativeRepDoc(msg);
          Back(new JsonObject { ["ok"] = true }, null);
          break;
        case "rows":
          // seq arrives as a JSON number and is cast to int, so 3.0 matches Seq 3; an absent seq
          // becomes -1.
          if (nativeRepPending == null ||
            (int)(msg["seq"]?.GetValue<double>() ?? -1) != nativeRepPending.Seq)
          { Back(null, "no list begun"); return; }
          nativeRepPending.AddChunk(msg);
          Back(new JsonObject { ["ok"] = true, ["rows"] = nativeRepPending.RowCount }, null);
          break;
        case "commit":
          {
            // Pending is cleared before the view takes the document, so a repeated commit with the
            // same seq gets "no list begun".
            var doc = nativeRepPending;
            if (doc == null || (int)(msg["seq"]?.GetValue<double>() ?? -1) != doc.Seq)
            { Back(null, "no list begun"); return; }
            nativeRepPending = null;
            // The view is created on the first commit; later commits hand their document to the
            // same view.
            NativeRepEnsure(from).Take(doc);
            Back(new JsonObject { ["ok"] = true, ["rows"] = doc.RowCount }, null);
            break;
          }
        case "place":
          {
            var view = nativeRep;
            if (view == null) { Back(null, "no view"); return; }
            // A non-boolean on makes GetValue throw, which the outer catch turns into an error
            // reply.
            bool on = msg["on"]?.GetValue<bool>() ?? false;
            var rect = msg["rect"] as JsonObject;
            // With on false or no rect, the view is only hidden and kept; hide is what disposes
            // it.
            if (on && rect != null)
            {
              NativeRepPlace(view, rect);
              // Only the change from hidden to shown raises the view and calls Stats; repeated
              // place calls just move it.
              if (!view.Visible)
              {
                view.Visible = true;
                view.BringToFront();
                view.Stats();
              }
            }
            else view.Visible = false;
            Back(new JsonObject { ["ok"] = true, ["shown"] = view.Visible }, null);
            break;
          }
        case "hide":
          // The field is cleared before removal and disposal, so later messages see no view and
          // the next commit builds a fresh one.
          if (nativeRep != null)
          {
            nativeRep.Visible = false;
            var old = nativeRep;
            nativeRep = null;
            Controls.Remove(old);
            old.Dispose();
          }
          Back(new JsonObject { ["ok"] = true }, null);
          break;
        default:
          Back(null, "unknown step");
          break;
      }
    }
    catch (Exception ex) { Back(null, ex.Message); }
  }

  /// <summary>
  /// Returns the existing view or builds one hidden, adds it above the page and greets the page
  /// with the ops it offers.
  /// </summary>
  private NativeRepView NativeRepEnsure(CoreWebView2 page)
  {
    if (nativeRep != null) return nativeRep;
    var view = new NativeRepView { Visible = false, MemMB = NativeMemMB };
    // Mem0 keeps the memory reading taken when the view is created.
    view.Mem0 = NativeMemMB();
    view.Send = o =>
    {
      // The guard in the script makes this a no-op when the page has no DT_NATREP object; the
      // script task isn't awaited, so its errors never reach here.
      var js = "window.DT_NATREP&&window.DT_NATREP.fromNative(" + o.ToJsonString() + ")";
      try { page?.ExecuteScriptAsync(js); } catch { }
    };
    Controls.Add(view);
    view.BringToFront();
    nativeRep = view;
    // The hello message is sent only after nativeRep is set.
    view.Send(new JsonObject
    {
      ["op"] = "hello",
      ["can"] = new JsonArray("open", "act", "search"),
    });
    return view;
  }

  /// <summary>
  /// The page rectangle comes in page units with viewport size vw and vh; with vw 1000 and
  /// web.Width 1500, sx is 1.5, so x 200 lands at web.Left + 300 and w 400 becomes 600.
  /// </summary>
  private void NativeRepPlace(NativeRepView v, JsonObject r)
  {
    double D(string k)
    {
      // Missing or non-numeric keys read as 0, and the Max(1, …) below keeps a zero viewport from
      // dividing by zero.
      try { return r[k]?.GetValue<double>() ?? 0; }
      catch { return 0; }
    }
    double vw = Math.Max(1, D("vw")), vh = Math.Max(1, D("vh"));
    double sx = web.Width / vw, sy = web.Height / vh;
    var rect = new Rectangle(web.Left + (int)Math.Round(D("x") * sx),
      web.Top + (int)Math.Round(D("y") * sy),
      (int)Math.Round(D("w") * sx), (int)Math.Round(D("h") * sy));
    // Bounds is only assigned when it differs from the current rectangle.
    if (v.Bounds != rect) v.Bounds = rect;
  }

  /// <summary>
  /// The shim runs in every new document before the page's own scripts; a failure is ignored and
  /// the page loads without it.
  /// </summary>
  internal async Task InstallNativeScaff(CoreWebView2 cw)
  {
    try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeScaffShim); }
    catch { }
  }

  internal void OnNativeScaffMessage(CoreWebView2 from,
    CoreWebView2WebMessageReceivedEventArgs e)
  {
    string json;
    try { json = e.TryGetWebMessageAsString(); }
    catch { return; }
    if (json == null || json.IndexOf("\"dtNativeScaff\"", StringComparison.Ordinal) < 0)
      return;
    JsonNode root;
    try { root = JsonNode.Parse(json); }
    catch { return; }
    // Dropping the string lets it be collected while only the parsed tree is used.
    json = null;
    var msg = root?["dtNativeScaff"];
    if (msg == null) return;
    var rq = root["rq"]?.ToString() ?? "";
    void Back(JsonNode result, string error)
    {
      var back = new JsonObject { ["dtNativeScaffBack"] = rq };
      if (error != null) back["error"] = error;
      else back["result"] = result;
      try { from.PostWebMessageAsJson(back.ToJsonString()); } catch { }
    }
    try
    {
      if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src) ||
        !(string.Equals(src.Host, ed.Host, StringComparison.OrdinalIgnoreCase) || IsSite(src)))
      { Back(null, "not this page"); return; }
      // A disposed window counts as none, so its methods are never called.
      var win = nativeScaffWin != null && !nativeScaffWin.IsDisposed ? nativeScaffWin : null;
      // A missing op falls to "unknown step" here, unlike the tube handler.
      switch (N3J.Str(msg["op"]) ?? "")
      {
        case "close":
          win?.CloseFromPage();
          Back(new JsonObject { ["ok"] = true }, null);
          return;
        case "update":
          // With no window, update answers ok false rather than an error.
          if (win == null) { Back(new JsonObject { ["ok"] = false }, null); return; }
          try
          {
            win.LoadScaff(msg);
            Back(new JsonObject { ["ok"] = true }, null);
          }
          catch (Exception ex) { Back(null, "The scaffold couldn't be read: " + ex.Message); }
          return;
        case "parts":
          if (win == null) { Back(new JsonObject { ["ok"] = false }, null); return; }
          try
          {
            win.LoadParts(msg);
            Back(new JsonObject { ["ok"] = true }, null);
          }
          catch (Exception ex) { Back(null, "The changes couldn't be read: " + ex.Message); }
          return;
        case "did":
          win?.Did(msg);
          Back(new JsonObject { ["ok"] = win != null }, null);
          return;
        case "open":
          {
            int mem = NativeMemMB();
            long t0 = Stopwatch.GetTimestamp();
            // Any open scaffold window closes before the new one is built; if construction fails,
            // no window remains.
            win?.CloseFromPage();
            NativeScaffWindow w;
            try
            {
              w = new NativeScaffWindow(msg, t0, NativeMemMB) { MemBefore = mem, WebView = from };
            }
            catch (Exception ex) { Back(null, "The scaffold couldn't be read: " + ex.Message); return; }
            nativeScaffWin = w;
            // The open request is answered only when the window calls OnDone, with the same rq.
            w.OnDone = o => Back(o, null);
            // The field is cleared only while it still points at this window, so an old window
            // closing after a newer open doesn't drop the newer one.
            w.FormClosed += (_, _) => { if (nativeScaffWin == w) nativeScaffWin = null; };
            Embed.Show("scaff", w);
            return;
          }
        default:
          Back(null, "unknown step");
          return;
      }
    }
    catch (Exception ex) { Back(null, ex.Message); }
  }

  internal async Task InstallNativeTube(CoreWebView2 cw)
  {
    try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NativeTubeShim); }
    catch { }
  }

  internal void OnNativeTubeMessage(CoreWebView2 from,
    CoreWebView2WebMessageReceivedEventArgs e)
  {
    string json;
    try { json = e.TryGetWebMessageAsString(); }
    catch { return; }
    // Here the key must be the message's first property, a stricter test than the other handlers'
    // substring search.
    if (json == null || !json.StartsWith("{\"dtNativeTube\":", StringComparison.Ordinal))
      return;
    JsonNode root;
    try { root = JsonNode.Parse(json); }
    catch { return; }
    json = null;
    var msg = root?["dtNativeTube"];
    if (msg == null) return;
    var rq = N3J.Str(root["rq"]) ?? "";
    void Back(JsonNode result, string error)
    {
      var back = new JsonObject { ["dtNativeTubeBack"] = rq };
      if (error != null) back["error"] = error;
      else back["result"] = result;
      try { from.PostWebMessageAsJson(back.ToJsonString()); } catch { }
    }
    try
    {
      if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src) ||
        !(string.Equals(src.Host, ed.Host, StringComparison.OrdinalIgnoreCase) || IsSite(src)))
      { Back(null, "not this page"); return; }
      // A window only counts for the WebView that opened it; from any other WebView these ops act
      // as if no window exists.
      var win = nativeTubeWin != null && !nativeTubeWin.IsDisposed && nativeTubeWin.WebView == from
        ? nativeTubeWin : null;
      // A message with no op is treated as open and handled by the default branch.
      switch (N3J.Str(msg["op"]) ?? "open")
      {
        case "close":
          win?.CloseFromPage();
          Back(new JsonObject { ["ok"] = true }, null);
          return;
        case "select":
          win?.SelectFromPage(N3J.Str(msg["pick"]));
          Back(new JsonObject { ["ok"] = win != null }, null);
          return;
        case "part":
          // Parse and load errors are swallowed; ok only reports whether a window exists.
          try { win?.LoadWords(NTPart.Parse(msg)); }
          catch { }
          Back(new JsonObject { ["ok"] = win != null }, null);
          return;
        case "did":
          win?.Did(msg);
          Back(new JsonObject { ["ok"] = win != null }, null);
          return;
        case "scene":
          if (win == null) { Back(new JsonObject { ["ok"] = false }, null); return; }
          try
          {
            var scene = new N3Scene(msg);
            win.LoadPart(NTPart.Parse(msg), scene, msg["cam"], msg["view"], false);
            Back(new JsonObject { ["ok"] = true }, null);
          }
          catch (Exception ex) { Back(null, "The part couldn't be read: " + ex.Message); }
          return;
        default:
          {
            int mem = NativeMemMB();
            long t0 = Stopwatch.GetTimestamp();
            N3Scene scene;
            NTPart part;
            try
            {
              scene = new N3Scene(msg);
              part = NTPart.Parse(msg);
            }
            catch (Exception ex) { Back(null, "The part couldn't be read: " + ex.Message); return; }
            // This checks the field rather than win, so a window opened by another WebView is
            // closed too.
            if (nativeTubeWin != null && !nativeTubeWin.IsDisposed)
              nativeTubeWin.CloseFromPage();
            NativeTubeWindow w;
            try
            {
              w = new NativeTubeWindow(scene, part, msg["cam"], msg["view"],
                ed.IsSims ? "SYMETRO Tube" : "ValvoLin", t0, NativeMemMB)
              { MemBefore = mem, WebView = from };
            }
            catch (Exception ex) { Back(null, "The native tube view couldn't start: " + ex.Message); return; }
            nativeTubeWin = w;
            w.OnDone = o => Back(o, null);
            w.FormClosed += (_, _) => { if (nativeTubeWin == w) nativeTubeWin = null; };
            Embed.Show("tube", w);
            return;
          }
      }
    }
    catch (Exception ex) { Back(null, ex.Message); }
  }

  internal async Task InstallNatWin1743(CoreWebView2 cw)
  {
    try { await cw.AddScriptToExecuteOnDocumentCreatedAsync(NatWin1743Shim); }
    catch { }
  }

  internal void OnNatWin1743Message(CoreWebView2 from,
    CoreWebView2WebMessageReceivedEventArgs e)
  {
    string json;
    try { json = e.TryGetWebMessageAsString(); }
    catch { return; }
    // The substring has no closing quote, so it matches both dtNatWin1743 calls and
    // dtNatWin1743Got download answers.
    if (json == null || json.IndexOf("\"dtNatWin1743", StringComparison.Ordinal) < 0)
      return;
    JsonNode root;
    try { root = JsonNode.Parse(json); }
    catch { return; }
    // Our own page only, and the main window.
    if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var src) ||
      !(string.Equals(src.Host, ed.Host, StringComparison.OrdinalIgnoreCase) || IsSite(src)))
      return;
    // From the wrong host or WebView these messages are ignored with no reply, unlike the other
    // handlers.
    if (from != web.CoreWebView2) return;
    // A download the page's own script asked for, in answer to a fetch.
    if (root?["dtNatWin1743Got"] is JsonObject got)
    {
      var id = NK.S(got["id"]);
      // Unknown or already answered ids are dropped; removing the entry means each callback runs
      // at most once.
      if (!natGets.Remove(id, out var g)) return;
      // The callback gets the text with a null error, or null text with err, falling back to
      // "network" when err is missing or empty.
      g(got["text"]?.GetValue<string>(), got["text"] == null ? (NK.S(got["err"]) is { Length: > 0 } em ? em : "network") : null);
      return;
    }
    var call = root?["dtNatWin1743"];
    if (call == null) return;
    var rq = root["rq"]?.ToString() ?? "";
    void Back(JsonNode result, string error)
    {
      var back = new JsonObject { ["dtNatWin1743Back"] = rq };
      if (error != null) back["error"] = error;
      else back["result"] = result;
      try { from.PostWebMessageAsJson(back.ToJsonString()); } catch { }
    }
    // ch picks the handler; each is created on first use and kept, so later calls on that channel
    // reuse the same object.
    string ch = NK.S(call["ch"]);
    var o = call["o"] as JsonObject;
    // Without an o object there is nothing to hand on, so the call is refused.
    if (o == null) { Back(null, "no step"); return; }
    try
    {
      switch (ch)
      {
        case "headless": (natHL ??= new NatWinHL1743(this)).Handle(o, Back); break;
        case "nest": (natNest ??= new NatWinNest1743(this)).Handle(o, Back); break;
        case "fold": (natFold ??= new NatWinFold1745(this)).Handle(o, Back); break;
        case "tube": (natTube ??= new NatWinTube1745(this)).Handle(o, Back); break;
        case "job": (natJob ??= new NatWinJob1743(this)).Handle(o, Back); break;
        case "cad": (natCad ??= new NatWinCad1745(this)).Handle(o, Back); break;
        case "d3": (natD3 ??= new NatWinD3_1745(this)).Handle(o, Back); break;
        case "pdf": (natPdf ??= new NatWinPdf1745(this)).Handle(o, Back); break;
        default: Back(null, "unknown channel"); break;
      }
    }
    catch (Exception ex) { Back(null, ex.Message); }
  }

  /// <summary>
  /// Asks the page's script to fetch path; done runs later when the matching dtNatWin1743Got
  /// message arrives, and calls from other threads are first moved to the UI thread.
  /// </summary>
  internal void NatWinGet(string path, Action<string, string> done)
  {
    if (InvokeRequired) { BeginInvoke(() => NatWinGet(path, done)); return; }
    // Ids run g1, g2 and so on, one per request.
    var id = "g" + ++natGetN;
    natGets[id] = done;
    try
    {
      // Both arguments are JSON-encoded into the script, and void 0 gives the script no result; if
      // the call throws, the entry is removed and done gets the error at once.
      web.CoreWebView2.ExecuteScriptAsync(
        "window.dtNatWin1743&&window.dtNatWin1743.fetch("
        + System.Text.Json.JsonSerializer.Serialize(id) + ","
        + System.Text.Json.JsonSerializer.Serialize(path) + ");void 0");
    }
    catch (Exception ex) { natGets.Remove(id); done(null, ex.Message); }
  }

  /// <summary>
  /// void 0 discards the script's result; a null CoreWebView2 and thrown errors are ignored.
  /// </summary>
  internal void NatWinJs(string js)
  {
    try { web.CoreWebView2?.ExecuteScriptAsync(js + ";void 0"); } catch { }
  }

  /// <summary>
  /// Without native, the app folder is "app" under the program's base directory.
  /// </summary>
  internal string NatWinAppDir => native?.AppDir ?? Path.Combine(AppContext.BaseDirectory, "app");

  internal Microsoft.Web.WebView2.WinForms.WebView2 NatWinWeb => web;

  /// <summary>
  /// Same scaling as NativeRepPlace but read through NK.N, and it also returns the horizontal
  /// scale, such as 1.5 for a 1500-pixel control over vw 1000.
  /// </summary>
  internal (Rectangle rect, float scale) NatWinPlace(JsonObject r)
  {
    double D(string k) => NK.N(r?[k]);
    double vw = Math.Max(1, D("vw")), vh = Math.Max(1, D("vh"));
    double sx = web.Width / vw, sy = web.Height / vh;
    return (new Rectangle(web.Left + (int)Math.Round(D("x") * sx),
      web.Top + (int)Math.Round(D("y") * sy),
      (int)Math.Round(D("w") * sx), (int)Math.Round(D("h") * sy)), (float)sx);
  }

  /// <summary>
  /// Turns a string into a JSON string literal for use inside scripts; null becomes an empty
  /// literal.
  /// </summary>
  internal static string Js(string s) => System.Text.Json.JsonSerializer.Serialize(s ?? "");

  /// <summary>
  /// Loads once and caches; a missing or unreadable file gives a default state, which is then kept.
  /// </summary>
  private OnlineState St
  {
    get
    {
      if (st != null) return st;
      try
      {
        st = JsonSerializer.Deserialize<OnlineState>(
          File.ReadAllText(Path.Combine(data, "online.json")));
      }
      catch { }
      return st ??= new OnlineState();
    }
  }

  /// <summary>
  /// Write errors are ignored, and the state stays in memory.
  /// </summary>
  private void SaveSt()
  {
    try { File.WriteAllText(Path.Combine(data, "online.json"), JsonSerializer.Serialize(St)); }
    catch { }
  }

  /// <summary>
  /// Online needs a non-empty ed.Site and the user not having chosen offline.
  /// </summary>
  private bool Online => ed.Site.Length > 0 && !St.Offline;

  /// <summary>
  /// When ed.Site is "ask", the address comes from saved state; anything that isn't an absolute
  /// https address gives null.
  /// </summary>
  private Uri SiteUri
  {
    get
    {
      if (!Uri.TryCreate(ed.Site == "ask" ? St.SiteUrl : ed.Site, UriKind.Absolute, out var site) ||
        site.Scheme != "https")
        return null;
      return site;
    }
  }

  /// <summary>
  /// Only hosts are compared, so any port or path on the site's host passes.
  /// </summary>
  private bool IsSite(Uri u)
  {
    var site = SiteUri;
    return site != null && string.Equals(u.Host, site.Host, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Online with a valid site, the bridge is installed and then the site opened; online without
  /// one, the sign-in form is shown; offline goes to ed.Host plus ed.Home.
  /// </summary>
  private void OpenHome()
  {
    var cw = web.CoreWebView2;
    if (cw == null) return;
    if (Online)
    {
      var u = SiteUri;
      if (u != null)
      {
        // The continuation runs whether or not InstallBridge succeeded, on a pool thread, so
        // navigation is marshalled back with BeginInvoke.
        InstallBridge().ContinueWith(_ => BeginInvoke(() => cw.Navigate(u.ToString())));
        return;
      }
      cw.NavigateToString(ConnectPage(""));
      return;
    }
    cw.Navigate("https://" + ed.Host + ed.Home);
  }

  /// <summary>
  /// The form sends a GET to /__connect on ed.Host, which ConnectAsked intercepts; every inserted
  /// value is HTML-encoded, and a non-empty note shows under the button.
  /// </summary>
  private string ConnectPage(string note)
  {
    string esc(string t) => System.Net.WebUtility.HtmlEncode(t);
    const string style =
      "body{margin:0;min-height:100vh;display:grid;place-items:center;background:#0A1B2E;color:#F2F4F7;font:16px/1.45 'Segoe UI',system-ui,sans-serif}"
      + "form{background:#fff;color:#1B1F2A;border-radius:16px;padding:28px;width:min(440px,90vw);box-shadow:0 20px 60px rgba(0,0,0,.35)}"
      + "h1{margin:0 0 6px;font-size:22px}p{margin:0 0 14px;color:#5B6470}"
      + "input{width:100%;box-sizing:border-box;font:inherit;padding:12px;border:1px solid #CBD3DC;border-radius:10px}"
      + "button{margin-top:14px;width:100%;font:600 16px 'Segoe UI',system-ui;padding:12px;border:0;border-radius:10px;background:#00ADEE;color:#fff;cursor:pointer}"
      + ".n{color:#B3261E;margin-top:10px}"
      + ".o{display:block;margin-top:12px;text-align:center;color:#0068B8;font-size:14px}";
    return "<!doctype html><html><head><meta charset=\"utf-8\"><title>" + esc(ed.Name) + "</title>"
      + "<style>" + style + "</style></head><body>"
      + $"<form action=\"https://{ed.Host}/__connect\" method=\"get\"><h1>Sign in to {esc(ed.Name)}</h1>"
      + $"<p>Your company's {esc(ed.Name)} address, the one you sign in at in a browser.</p>"
      + "<input name=\"u\" required autofocus placeholder=\"https://yourcompany.minelia.com.au\" value=\""
      + esc(St.SiteUrl) + "\"><button type=\"submit\">Continue</button>"
      + (note.Length > 0 ? "<div class=\"n\">" + esc(note) + "</div>" : "")
      + "<a class=\"o\" href=\"https://" + ed.Host + "/__offline\">Work offline on this computer instead</a>"
      + "</form></body></html>";
  }

  /// <summary>
  /// Returns true when the address was /__offline or /__connect on ed.Host and has been acted on;
  /// any other address returns false.
  /// </summary>
  private bool ConnectAsked(Uri u)
  {
    if (!string.Equals(u.Host, ed.Host, StringComparison.OrdinalIgnoreCase)) return false;
    if (u.AbsolutePath == "/__offline")
    {
      BeginInvoke(() => SetOffline(true));
      return true;
    }
    if (u.AbsolutePath != "/__connect") return false;
    var typed = (System.Web.HttpUtility.ParseQueryString(u.Query)["u"] ?? "").Trim();
    if (typed.Length > 0 && !typed.StartsWith("http", StringComparison.OrdinalIgnoreCase))
      typed = "https://" + typed;
    if (typed.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
      typed = "https://" + typed.Substring(7);
    // An address that won't parse or whose host has no dot brings back the form with a note.
    if (!Uri.TryCreate(typed, UriKind.Absolute, out var site) || !site.Host.Contains('.'))
    {
      BeginInvoke(() => web.CoreWebView2?.NavigateToString(ConnectPage("That doesn't look like a web address.")));
      return true;
    }
    St.SiteUrl = "https://" + site.Authority + "/";
    St.Offline = false;
    SaveSt();
    // OpenHome is queued on the UI message loop rather than run inline.
    BeginInvoke(new Action(OpenHome));
    return true;
  }

  /// <summary>
  /// Saves the choice before reloading home, so Online reflects it on the next read.
  /// </summary>
  private void SetOffline(bool on)
  {
    St.Offline = on;
    SaveSt();
    OpenHome();
  }
}
