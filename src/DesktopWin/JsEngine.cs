/*
 * Hosts V8 for the rule scripts. DTJs owns one V8ScriptEngine with a print function routed to Log.
 * It runs or evaluates scripts and calls methods on global objects, turning script failures into
 * returned text, null or 0 while appending the details to Errors; RunCached also keeps compiled
 * code bytes on disk. NestRulesWin builds its context from nesthl1742.js split at a marker,
 * running two byte ranges cut from index.html in between. It then drives the NESTHL global: each
 * Call drains pending frames through tick and, when any ran, re-reads the result through view. Op
 * sends one edit and polls opResult until it holds did.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Reflection;
using System.Drawing.Drawing2D;
using Microsoft.Web.WebView2.Core;
using System.Text.Json.Nodes;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
namespace DesktopWin;
// ---------------------------------------------------------------------------
//  V8 embedded through ClearScript, for the rule scripts the page also runs.
// ---------------------------------------------------------------------------

/// <summary>A V8 context with a `print` wired to <see cref="Log"/>. The script errors are kept, too,
/// for a status line.</summary>
public sealed class DTJs : IDisposable
{
    /// <summary>Where compiled V8 script bytes are cached (see RunCached), by tag and a hash of the
    /// source and the engine's version.</summary>
    public static string CacheDir = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrivenTakeoff", "v8cache");

    /// <summary>How the last <see cref="RunCached"/> used the code cache.</summary>
    public string CacheNote = "no code cache";

    /// <summary>Compiles <paramref name="src"/> (cached under <see cref="CacheDir"/> by
    /// <paramref name="tag"/> and a hash of the source and the engine's version) and runs it — the same
    /// effect as <see cref="Run"/>. The cache file is written back only when the engine updated the cache
    /// bytes (<c>V8CacheResult.Updated</c>).</summary>
    public string RunCached(string src, string name, string tag)
    {
        string path = null; byte[] data = null;
        try
        {
            if (!string.IsNullOrEmpty(CacheDir))
            {
                // Hashing the source together with the ClearScript assembly version means a
                // changed script or engine picks a new file name. The name is the tag, a dash and
                // the first 24 hex characters of the hash, such as nm-core-<24 hex>.bin.
                var h = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(src + "|" + typeof(V8ScriptEngine).Assembly.GetName().Version)));
                System.IO.Directory.CreateDirectory(CacheDir);
                path = System.IO.Path.Combine(CacheDir, tag + "-" + h[..24] + ".bin");
                if (System.IO.File.Exists(path)) data = System.IO.File.ReadAllBytes(path);
            }
        }
        catch { path = null; data = null; }          // a corrupt file is a cache miss, not a failure

        var how = default(V8CacheResult);
        V8Script s;
        try
        {
            // data carries the stored bytes in and may come back replaced; how reports what the
            // engine did with them.
            s = E.Compile(name, src, V8CacheKind.Code, ref data, out how);
            CacheNote = "code cache " + how.ToString().ToLowerInvariant();
            // Only an Updated result with non-empty bytes is written. A failed write is ignored,
            // because the script still runs.
            if (path != null && how == V8CacheResult.Updated && data != null && data.Length > 0)
                try { System.IO.File.WriteAllBytes(path, data); } catch { }
        }
        catch (ScriptEngineException ex) { var d = ex.ErrorDetails ?? ex.Message; Errors.Add(d); return d; }
        catch (Exception) { CacheNote = "no code cache"; return Run(src, name); }     // plain run without the cache
        // A compile error is returned as text without a retry, while any other compile failure has
        // already fallen back to a plain Run; from here s is disposed after it executes.
        using (s)
        {
            // Returns null on success, matching Run.
            try { E.Execute(s); return null; }
            catch (ScriptEngineException ex) { var d = ex.ErrorDetails ?? ex.Message; Errors.Add(d); return d; }
            catch (ScriptInterruptedException ex) { Errors.Add(ex.Message); return ex.Message; }
        }
    }

    /// <summary>
    /// Errors only grows: every failure handled here appends to it, and nothing in this class
    /// clears it.
    /// </summary>
    public readonly List<string> Errors = new();
    public Action<string> Log = _ => { };
    public readonly V8ScriptEngine E;

    public DTJs(string name = "dtrules")
    {
        E = new V8ScriptEngine(name, V8ScriptEngineFlags.DisableGlobalMembers);
        E.AddHostObject("__dt_print", new Action<string>(s => Log(s)));
        // print turns every argument into a string and joins them with spaces, so print("a", 1)
        // logs "a 1".
        E.Execute("dt1743://host", "globalThis.print = function () { __dt_print([].slice.call(arguments).map(String).join(' ')); };");
    }

    /// <summary>The JS prelude that points the Date clock at the host's epoch.
    /// <paramref name="nowMs"/> is Unix epoch milliseconds.</summary>
    public static string Clock(double nowMs)
        => "(function (N) { var D = Date; function F() { var a = [].slice.call(arguments); if (!new.target) return new D(N).toString(); return a.length ? new (Function.prototype.bind.apply(D, [null].concat(a)))() : new D(N); } F.prototype = D.prototype; Object.setPrototypeOf(F, D); F.now = function () { return N; }; F.UTC = D.UTC; F.parse = D.parse; D.prototype.constructor = F; globalThis.Date = F; })("
        + nowMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + ");";

    /// <summary>Executes a JS source; returns the exception text on a script error (nothing on success).</summary>
    public string Run(string src, string name = "dt1743://script")
    {
        // name labels the script in error details. Script errors and interruptions both come back
        // as text and go into Errors, while other exceptions pass to the caller.
        try { E.Execute(name, src); return null; }
        catch (ScriptEngineException ex) { var d = ex.ErrorDetails ?? ex.Message; Errors.Add(d); return d; }
        catch (ScriptInterruptedException ex) { Errors.Add(ex.Message); return ex.Message; }
    }
    /// <summary>Evaluates an expression (null on a script error).</summary>
    public object Eval(string expr)
    {
        // Only script errors are caught here; an interrupted script's exception passes to the
        // caller.
        try { return E.Evaluate(expr); }
        catch (ScriptEngineException ex) { Errors.Add(ex.ErrorDetails ?? ex.Message); return null; }
    }
    /// <summary>
    /// Calls obj.fn(args…) and returns its result as a string (or null when the member is missing,
    /// the call throws, or the result is undefined). Other results go through
    /// Convert.ToString — <paramref name="args"/> must already be converted to what
    /// InvokeMethod accepts (string/double/bool).
    /// </summary>
    public string CallS(string obj, string fn, params object[] args)
    {
        try
        {
            // A missing or non-object global gives null without touching Errors.
            if (E.Global.GetProperty(obj) is not ScriptObject o) return null;
            var r = o.InvokeMethod(fn, args);
            // Numbers and other values are formatted with the invariant culture, so 2.5 comes back
            // as "2.5" under any locale.
            return r switch { string s => s, null or Undefined => null, _ => Convert.ToString(r, System.Globalization.CultureInfo.InvariantCulture) };
        }
        catch (ScriptEngineException ex)
        {
            Errors.Add(ex.ErrorDetails ?? ex.Message);
            return null;
        }
    }
    /// <summary>Like <see cref="CallS"/> but the result is a number (0 when the member is missing or a call throws).</summary>
    public double CallN(string obj, string fn, params object[] args)
    {
        try
        {
            if (E.Global.GetProperty(obj) is not ScriptObject o) return 0;
            var r = o.InvokeMethod(fn, args);
            // Only int, double, long and bool results count, with true as 1. A string such as "3",
            // or any other value, gives 0, the same as a failure.
            return r switch { int i => i, double d2 => d2, long l => l, bool b => b ? 1 : 0, _ => 0d };
        }
        catch (ScriptEngineException ex)
        {
            Errors.Add(ex.ErrorDetails ?? ex.Message);
            return 0;
        }
    }
    public bool Has(string name)
    {
        // True only when the global holds an object; a number or string under that name gives
        // false.
        try { return E.Global.GetProperty(name) is ScriptObject; }
        catch { return false; }
    }

    public double HeapMB
    {
        // Used heap bytes are divided by 1048576, so 3145728 bytes reads as 3 MB; any failure
        // reads as 0.
        get { try { return E.GetRuntimeHeapInfo().UsedHeapSize / 1048576.0; } catch { return 0; } }
    }
    public void Dispose() { try { E.Dispose(); } catch { } }
    /// <summary>
    /// Converts the Stopwatch ticks since t0 to milliseconds using Stopwatch.Frequency.
    /// </summary>
    public static double Ms(long t0) => (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
}
// ---------------------------------------------------------------------------
//  The nest rules (nesthl1742.js around two script parts cut from the page)
//  in an embedded V8, reached through its NESTHL global.
// ---------------------------------------------------------------------------
public sealed class NestRulesWin : IDisposable
{
    public readonly DTJs J;
    /// <summary>JS + preferences-page load, ms.</summary>
    public double LoadMs { get; }
    /// <summary>
    /// From the last <see cref="Call"/>: ms in the call itself, ms settling the frames after it,
    /// ms re-reading the result through <c>view()</c> when frames ran, and the UTF-8 size of the result.
    /// </summary>
    public (double call, double settle, double view, int bytes) Prof;
    public List<string> Errors => J.Errors;

    public NestRulesWin(string appDir, string pre = "")
    {
        var sw = Stopwatch.GetTimestamp();
        var js = File.ReadAllText(Path.Combine(appDir, "nesthl1742.js"), System.Text.Encoding.UTF8);
        // The JSON names two byte ranges of index.html: "core" and "app", the two script parts.
        // A page that doesn't match them fails here rather than running the wrong range.
        using var que = JsonDocument.Parse(File.ReadAllText(Path.Combine(appDir, "nesthl1742.json")));
        // Each range must be exactly two integers, start and end, with the end exclusive.
        var core = que.RootElement.TryGetProperty("core", out var cq) ? cq.EnumerateArray().Select(x => x.GetInt32()).ToArray() : null;
        var app = que.RootElement.TryGetProperty("app", out var aq) ? aq.EnumerateArray().Select(x => x.GetInt32()).ToArray() : null;
        if (core == null || app == null || core.Length != 2 || app.Length != 2)
            throw new InvalidDataException("nesthl1742.json is not readable");
        var page = File.ReadAllBytes(Path.Combine(appDir, "index.html"));
        // The page may carry CRLF on Windows; indices were taken against LF, so normalise before cutting.
        if (System.Array.IndexOf(page, (byte)13) >= 0)
        {
            // Only a CR directly followed by LF is dropped, so "a\r\nb" becomes "a\nb" while a
            // lone CR stays.
            var lf = new System.Collections.Generic.List<byte>(page.Length);
            for (int i = 0; i < page.Length; i++)
                if (page[i] != 13 || i + 1 >= page.Length || page[i + 1] != 10) lf.Add(page[i]);
            page = lf.ToArray();
        }
        // Both ranges must lie inside the normalised page and be non-empty; for example [10, 10]
        // fails.
        if (core[0] < 0 || core[1] > page.Length || app[0] < 0 || app[1] > page.Length || core[0] >= core[1] || app[0] >= app[1])
            throw new InvalidDataException("the page and nesthl1742.json don't match");
        var coreJs = System.Text.Encoding.UTF8.GetString(page, core[0], core[1] - core[0]);
        var appJs  = System.Text.Encoding.UTF8.GetString(page, app[0],  app[1]  - app[0]);
        // nesthl1742.js splits at /*@@RULES@@*/ into a head and a tail; the two parts cut
        // from index.html run between them.
        var parts = js.Split("/*@@RULES@@*/");
        // Exactly one marker is required; none, or more than one, fails here.
        if (parts.Length != 2) throw new InvalidDataException("nesthl1742.js has no rules marker");
        J = new DTJs("nesthl1742");
        J.E.AddHostObject("__hl_log", new Action<string>(_ => { }));   // the timing line — not shown.
        // The run order is head, preferences, core, app, tail. A failure in any of them is only
        // recorded in Errors; the NESTHL check below is what decides whether loading succeeded.
        J.Run(parts[0], "nesthl1742://head");
        if (!string.IsNullOrEmpty(pre)) J.Run(pre, "nesthl1742://pre");
        // The two parts from the page go through the code cache.
        J.RunCached(coreJs, "nesthl1742://core", "nm-core"); J.RunCached(appJs, "nesthl1742://app", "nm-app");
        J.Run(parts[1], "nesthl1742://tail");
        // Up to three recorded errors go into the message.
        if (!J.Has("NESTHL")) { J.Dispose(); throw new InvalidDataException("the rules did not load: " + string.Join(" | ", J.Errors.Take(3))); }
        LoadMs = DTJs.Ms(sw);
    }
    int Settle()
    {
        // A desktop's frame isn't driven off paint (no RAF in the context) — drain until idle.
        int n = 0; while (n < 50 && J.CallN("NESTHL", "tick", 20) > 0) n++;
        // Each tick is called with 20. The loop stops at the first result that isn't above 0,
        // including a failed call, or after 50 ticks, and returns how many ticks reported work.
        return n;
    }
    /// <summary>Calls a NESTHL method with string/double/bool args and returns the result text.</summary>
    public string Call(string fn, params object[] args)
    {
        // The call, the settling and the view re-read are timed separately for Prof.
        var sw = Stopwatch.GetTimestamp(); var r = J.CallS("NESTHL", fn, args); double call = DTJs.Ms(sw); var sw2 = Stopwatch.GetTimestamp();
        int did = Settle(); double settle = DTJs.Ms(sw2); var sw3 = Stopwatch.GetTimestamp();
        // When frames ran, the result is re-read through view().
        if (did > 0) r = J.CallS("NESTHL", "view") ?? r;
        double view = DTJs.Ms(sw3);
        // A null result records 0 bytes.
        Prof = (call, settle, view, r == null ? 0 : System.Text.Encoding.UTF8.GetByteCount(r));
        return r;
    }
    public JsonNode Json(string fn, params object[] args)
    {
        var s = J.CallS("NESTHL", fn, args);
        // Null for a missing method, a null or undefined result, or text that isn't JSON.
        try { return s == null ? null : JsonNode.Parse(s); } catch { return null; }
    }
    /// <summary>changes() — null when there is no object or its <c>n</c> isn't above 0.</summary>
    public JsonObject Changes()
    {
        var o = Json("changes") as JsonObject;
        // A missing n counts as 0, so the object is returned only when n is above 0.
        return o is { } && (o["n"]?.GetValue<double>() ?? 0) > 0 ? o : null;
    }
    /// <summary>sheets(cut, sel) — null when the result isn't an object. A null
    /// <paramref name="cut"/>/<paramref name="sel"/> passes null.</summary>
    public JsonObject Sheets(bool? cut = null, int? sel = null)
        => Json("sheets", cut is { } a ? (object)a : null, sel is { } b ? (object)b : null) as JsonObject;
    /// <summary>
    /// op(o) — one program edit: this settles the frames, then reads opResult (up to 40 more times)
    /// until it holds <c>did</c>. Returns its did and sheets — null when missing.
    /// </summary>
    public (JsonObject did, JsonObject sheets) Op(JsonObject o)
    {
        // The edit goes in as a JSON string, not as an object, and the frames are drained once
        // before polling starts.
        J.CallS("NESTHL", "op", o.ToJsonString()); Settle();
        var r = Json("opResult") as JsonObject;
        // Each retry runs a trivial Eval before re-reading. After 40 tries without did, the latest
        // result is used as it is, and its missing parts come back as null.
        for (int w = 0; w < 40 && r?["did"] == null; w++) { J.Eval("void 0"); r = Json("opResult") as JsonObject; }
        return (r?["did"] as JsonObject, r?["sheets"] as JsonObject);
    }
    public string Plates() => J.CallS("NESTHL", "plates");
    public void Dispose() => J.Dispose();
}
