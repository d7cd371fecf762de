/*
 * Hosts two embedded V8 engines. D3RulesWin loads a rules bundle, optionally after a prelude
 * script, into a DTJs wrapper and exposes the bundle's global D3H object. Arguments are turned
 * into JavaScript literal text and spliced into an evaluated call, whose result comes back through
 * JSON.stringify; bulky inputs and binary mesh data travel as engine globals instead. D3OccWin
 * loads a kernel script, a worker script and wasm bytes into a separate engine, runs a host script
 * over them, and serializes warm-up and jobs on a lock. Attach and Detach route D3H's engine
 * messages to a .NET delegate through a host callback.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.ClearScript.V8;

namespace DesktopWin;

/// <summary>Hosts the d3-rules script bundle (its D3H object) in a DTJs engine: opens designs, picks,
/// reads the view and the scene meshes, and warms the engine up.</summary>
public sealed class D3RulesWin : IDisposable {
    public readonly DTJs J;
    /// <summary>
    /// Read by the __occPost host object at call time, so Attach can change the target without
    /// registering the host object again.
    /// </summary>
    internal Action<string> OccTo;    // where an OCC 3D worker posts its replies
    internal bool OccHooked;
    public double LoadMs { get; }
    public List<string> Errors => J.Errors;
    private D3RulesWin(string source, string pre) {
        var t = Stopwatch.GetTimestamp();
        J = new DTJs("d3-rules");
        // The prelude runs first, so whatever it defines is in place when the bundle executes;
        // LoadMs covers engine creation, prelude and bundle.
        if (!string.IsNullOrEmpty(pre)) J.Run(pre, "d3rules1745://pre");
        RunCached(source);
        LoadMs = DTJs.Ms(t);
    }
    private void RunCached(string source) {
        J.RunCached(source, "d3-rules.js", "d3-rules");
        // CacheNote is static, so it reflects whichever instance loaded last.
        CacheNote = J.CacheNote;
    }
    public static D3RulesWin Make(string source, string pre = null) {
        var h = new D3RulesWin(source, pre);
        // Without a D3H global the load counts as failed: the engine is disposed and the caller
        // gets null.
        if (!h.J.Has("D3H")) { h.Dispose(); return null; }
        return h;
    }
    public static D3RulesWin FromFile(string path, string pre = null) {
        // Any exception while reading or loading, such as a missing file, also yields null.
        try { return Make(File.ReadAllText(path), pre); } catch { return null; }
    }
    /// <summary>
    /// Turns a .NET value into JavaScript source text. Strings go through JSON serialization, so
    /// their quotes and backslashes stay escaped. Doubles use round-trip R with the invariant
    /// culture, so 0.1 prints as 0.1 and never as 0,1. A list of strings becomes a JSON array such
    /// as ["a","b"].
    /// </summary>
    private static string Arg(object a) {
        if (a is null) return "null";
        if (a is string s) return JsonSerializer.Serialize(s);
        if (a is bool b) return b ? "true" : "false";
        if (a is JsonNode n) return n.ToJsonString();
        if (a is double dv) return dv.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        if (a is int iv) return iv.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (a is IEnumerable<string> se) return JsonSerializer.Serialize(se.ToArray());
        return JsonSerializer.Serialize(a);
    }
    public string CallJson(string m, params object[] args) {
        // The || 'null' covers a method that returns undefined, for which JSON.stringify yields
        // undefined; a non-string Eval result also becomes the text null.
        return J.Eval("JSON.stringify(D3H." + m + "(" + string.Join(", ", args.Select(Arg)) + ")) || 'null'") as string
               ?? "null";
    }
    public JsonNode Call(string m, params object[] args) {
        // Unparsable text gives null instead of an exception, and so does a script result of null.
        try { return JsonNode.Parse(CallJson(m, args)); } catch { return null; }
    }
    public string Text(string m, params object[] args) {
        // String() coerces any result to text, so an undefined result arrives as the text
        // undefined.
        return J.Eval("String(D3H." + m + "(" + string.Join(", ", args.Select(Arg)) + "))") as string ?? "";
    }
    /// <summary>D3H.open(design, settings) and then, when ids are given, a pick of them.</summary>
    public JsonObject Open(string designJson, string settingsJson, IEnumerable<string> sel = null) {
        // The design and settings go over as global strings rather than spliced literals, so a
        // large document is never escaped into source text. A null design becomes {}, and null
        // settings become an empty string, which the script's ternary treats as no settings.
        J.E.Global.SetProperty("__d3d", designJson ?? "{}");
        J.E.Global.SetProperty("__d3s", settingsJson ?? "");
        string text = J.Eval("JSON.stringify(D3H.open(__d3d, __d3s ? { S: __d3s } : {}))") as string;
        var pick = (sel ?? new List<string>()).ToList();
        // The pick runs after open, so its ids refer to the freshly opened design; its result is
        // discarded, and open's result is returned.
        if (pick.Count > 0) Call("pick", pick);
        try { return JsonNode.Parse(text ?? "{}") as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }
    public JsonObject View() => Call("view") as JsonObject ?? new JsonObject();
    /// <summary>The scene: JSON metadata plus the binary meshes, copied out of the script's ArrayBuffer.
    /// whole=false: only the delta since the last call.</summary>
    public (JsonObject meta, byte[] bin) Scene(bool whole = false) {
        // The binary part is parked in globalThis.__d3bin, since only the metadata can travel as
        // JSON text; whole chooses between scene and sceneDelta.
        var meta = J.Eval("(function () { var s = D3H." + (whole ? "scene" : "sceneDelta") + "(); globalThis.__d3bin = s.bin; return JSON.stringify(s.meta); })()") as string;
        var bytes = Array.Empty<byte>();
        try {
            // An absent, non-ArrayBuffer or empty bin leaves the empty array; a read failure is
            // recorded in Errors instead of being thrown.
            if (J.E.Global.GetProperty("__d3bin") is IArrayBuffer ab && ab.Size > 0) bytes = ab.GetBytes();
        } catch (Exception e) { J.Errors.Add("the meshes couldn't be read: " + e.Message); }
        J.Run("globalThis.__d3bin = null;", "d3rules1745://free"); // drop our reference right away
        JsonObject o;
        try { o = JsonNode.Parse(meta ?? "{}") as JsonObject ?? new JsonObject(); }
        catch { o = new JsonObject(); }
        return (o, bytes);
    }
    public double WarmMs { get; private set; }
    public static string CacheNote = "no code cache";
    /// <summary>Warm-up: a self-test, then discarded probe opens, picks, views, scenes and an edit/undo,
    /// so the later real passes find their code already compiled.</summary>
    public void Warm(string settings = null) {
        var t = Stopwatch.GetTimestamp();
        J.E.Global.SetProperty("__d3s", settings ?? "");
        // All the probes sit inside one try/catch in the script, so a failure skips the remaining
        // probes and never reaches .NET.
        J.Run("(function () { try { D3H.selfTest(); D3H.sceneDelta(); var o = __d3s ? { S: __d3s } : {}; var B = ['plate', 'section', 'fold', 'revolve', 'sweep', 'plate', 'section', 'fold'].map(function (k) { return dzNewBody(k); }); B[5].grp = 'g1'; B[6].grp = 'g1'; B[7].qty = 2; D3H.open({ id: 'warm1745', name: 'Warm', mode: 'advanced', bodies: B, groups: [{ id: 'g1', name: 'Sub-assembly 1' }] }, o); D3H.pick([String(B[6].id)]); D3H.view(); D3H.sceneDelta(); D3H.panelJson && D3H.panelJson(String(B[6].id)); D3H.open({ id: 'warm1745b', name: 'Warm', mode: 'simple', bodies: B.slice(0, 4) }, o); D3H.scene(); var v = D3H.view(), p = (v.parts || [])[0]; if (p) { D3H.edit(String(p.id), 'qty', '2'); D3H.view(); D3H.sceneDelta(); D3H.undo(); D3H.view(); D3H.sceneDelta(); } } catch (e) { } })();", "d3rules1745://warm");
        WarmMs = DTJs.Ms(t);
    }
    public string Step() => Text("step");
    public string Design() => Text("design");
    public double HeapMB => J.HeapMB;
    public void Dispose() => J.Dispose();
}
/// <summary>The OpenCascade worker run inside its own V8 engine: the kernel script, the worker script and
/// the wasm binary are handed over as globals, then the host script drives them. Calls are serialized.</summary>
public sealed class D3OccWin : IDisposable {
    private readonly V8ScriptEngine E;
    public double WarmMs { get; private set; }
    public bool Ready { get; private set; } = false;
    public string Err = "";
    /// <summary>
    /// Warm and Job both take this lock, so calls from different threads reach E one at a time.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// EnableTaskPromiseConversion makes a promise returned from script surface as a .NET Task,
    /// which Job waits on.
    /// </summary>
    private D3OccWin() { E = new V8ScriptEngine("occ1745", V8ScriptEngineFlags.DisableGlobalMembers | V8ScriptEngineFlags.EnableTaskPromiseConversion); }
    public static D3OccWin Make(string dir, string hostPath) {
        string jsPath = Path.Combine(dir, "opencascade.full.js"), wasmPath = Path.Combine(dir, "opencascade.full.wasm"), workerPath = Path.Combine(dir, "occ1527-worker.js");
        // All four files must exist; otherwise no engine is created and null is returned.
        if (!File.Exists(jsPath) || !File.Exists(wasmPath) || !File.Exists(workerPath) || !File.Exists(hostPath)) return null;
        var e = new D3OccWin();
        try {
            e.E.Global.SetProperty("__occJs", File.ReadAllText(jsPath));
            e.E.Global.SetProperty("__occWorker", File.ReadAllText(workerPath));
            // The wasm binary goes over as an ArrayBuffer: allocated in script at the exact size,
            // then filled with the bytes from .NET.
            var wasmBin = File.ReadAllBytes(wasmPath);
            // The new ArrayBuffer is created zero-filled at the exact byte count; WriteBytes then
            // copies the file's bytes into it from offset 0.
            e.E.Execute("occ1745://buf", "globalThis.__occWasm = new ArrayBuffer(" + wasmBin.Length + ");");
            if ((e.E.Global.GetProperty("__occWasm") as IArrayBuffer) is { } wasmBuf) wasmBuf.WriteBytes(wasmBin, 0, (ulong)wasmBin.Length, 0);
            // The host script runs last, once all three globals are in place.
            e.E.Execute("occ-host.js", File.ReadAllText(hostPath));
        } catch (Exception x) { e.Err = x is ScriptEngineException see ? (see.ErrorDetails ?? see.Message) : x.Message; e.Dispose(); return null; }
        return e;
    }
    public bool Warm() {
        lock (gate) {
            long t = Stopwatch.GetTimestamp();
            // Readiness is a text check on the stringified reply: JSON.stringify emits no spaces,
            // so {"ok":true} matches, and any other reply is kept in Err.
            try { string r = E.Evaluate("JSON.stringify(OCCH.warm())") as string ?? ""; Ready = r.Contains("\"ok\":true"); if (!Ready) Err = r; }
            catch (Exception x) { Err = x is ScriptEngineException see ? (see.ErrorDetails ?? see.Message) : x.Message; Ready = false; }
            WarmMs = DTJs.Ms(t);
            return Ready;
        }
    }
    /// <summary>One job = one scripted message into the worker; returns the reply's JSON text.</summary>
    public string Job(string json) {
        lock (gate) {
            // Any exception, including a rejected promise, comes back as {"ok":false,"err":...}
            // with the message JSON-escaped, so Job doesn't throw.
            try {
                E.Global.SetProperty("__occJob", json);
                object r = E.Evaluate("OCCH.jobP(__occJob)");   // a promise comes back as a Task through the Task↔Promise conversion
                if (r is Task<object> t) {
                    TaskAwaiter<object> awaiter = t.GetAwaiter();
                    // GetResult blocks while holding the lock until the promise settles; a
                    // rejection rethrows into the catch.
                    return awaiter.GetResult() as string ?? "";
                }
                // A non-promise string result is returned as is; otherwise the text of OCCH.last()
                // is returned, or an empty string.
                return r as string ?? E.Evaluate("OCCH.last()") as string ?? "";
            } catch (Exception x) { return "{\"ok\":false,\"err\":" + JsonSerializer.Serialize(x.Message) + "}"; }
        }
    }
    /// <summary>Wires it to a D3RulesWin: the engine's post-backs go to the given callback.</summary>
    public static void Attach(D3RulesWin R, Action<string> post) {
        R.OccTo = post;
        if (!R.OccHooked) {
            R.J.E.AddHostObject("__occPost", new Action<string>(j => R.OccTo?.Invoke(j)));
            R.OccHooked = true;
        }
        // Attach can be repeated: the host object is added only once, OccTo is replaced, and
        // D3H.engine gets a fresh callback.
        R.J.Run("D3H.engine(function (j) { __occPost(String(j)); });", "occ1745://on");
    }
    public static void Detach(D3RulesWin R) {
        R.OccTo = null;
        // OccTo is cleared first, so anything posted before D3H.engine(null) runs is dropped by
        // the null-conditional invoke.
        if (R.OccHooked) R.J.Run("D3H.engine(null);", "occ1745://off");
    }
    /// <summary>
    /// Exceptions from disposing are swallowed, so the failure path in Make can dispose without
    /// masking the error it records.
    /// </summary>
    public void Dispose() { try { E.Dispose(); } catch {} }
}
