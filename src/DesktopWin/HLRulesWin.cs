/*
 * Wraps the rules bundle in a DTJs V8 context and exposes its DTH global to C#. The constructor
 * installs HL_FETCH, a promise bridge that asks the host's Getter for a file and settles the
 * promise on the UI side through onUi. It then runs the optional preferences script and finally
 * the bundle. Make returns null if that leaves no DTH object. Boot runs the asynchronous DTH.boot
 * and reports through a callback, while Call, Head and Can are synchronous calls whose results
 * come back as JSON or text with empty fallbacks.
 */
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Security.Cryptography;
using System;
namespace DesktopWin;
// ---------------------------------------------------------------------------
//  The page's rules bundle (dt-rules.js) in an embedded V8, reached through
//  its DTH global. Loaded once; its fetches go through the host's Getter.
// ---------------------------------------------------------------------------
public sealed class HLRulesWin : IDisposable
{
    public readonly DTJs J;
    /// <summary>Fetches a file for the rules' HL_FETCH; done gets the body, or null and a reason.</summary>
    public delegate void Getter(string path, Action<string, string> done);

    readonly Getter get;
    readonly Action<Action> onUi;

    /// <summary>JS bundle + preferences-page load, ms.</summary>
    public double LoadMs { get; }
    /// <summary>boot() exchange, ms.</summary>
    public double BootMs { get; private set; }

    HLRulesWin(string source, Getter get, Action<Action> onUi, string pre)
    {
        var sw = Stopwatch.GetTimestamp();
        J = new DTJs("dt-rules");
        this.get = get;
        // Without a UI dispatcher, the fetch answer is handed back inline on whatever thread the
        // getter calls done from.
        this.onUi = onUi ?? (a => a());

        // HL_FETCH resolves through the host's getter, its answer handed back on the UI side;
        // the preferences run before the bundle.
        J.E.AddHostObject("__hlGet", new Action<string, ScriptObject, ScriptObject>((path, ok, bad) =>
            this.get(path, (body, err) => this.onUi(() =>
            {
                // The false argument means the callback is not invoked as a constructor. A throw
                // from the script callbacks is kept in J.Errors rather than reaching the getter.
                try { if (body != null) ok.Invoke(false, body); else bad.Invoke(false, err ?? "network"); }
                catch (Exception e) { J.Errors.Add(e.Message); }
            }))));
        // A body that isn't valid JSON rejects the promise. A reason of not_found also sets e.code
        // on the error, and a null reason arrives as network.
        J.Run("globalThis.HL_FETCH = p => new Promise((res, rej) => __hlGet(p, s => { try { res(JSON.parse(s)); } catch (e) { rej(e); } }, m => { const e = new Error(m); if (m === 'not_found') e.code = 'not_found'; rej(e); }));", "dt1743://fetch");
        if (!string.IsNullOrEmpty(pre)) J.Run(pre, "dt1743://pre");
        J.Run(source, "dt-rules.js");
        LoadMs = DTJs.Ms(sw);
    }

    /// <summary>Returns null when this rule set isn't there.</summary>
    public static HLRulesWin Make(string source, Getter get, Action<Action> onUi = null, string pre = null)
    {
        var t = new HLRulesWin(source, get, onUi, pre);
        // Make disposes the engine itself when DTH is absent, so callers only ever own a non-null
        // result.
        if (!t.J.Has("DTH")) { t.Dispose(); return null; }
        return t;
    }

    /// <summary>DTH.boot({profile, ws, pref}) (asynchronous): done gets null when it resolves, the error
    /// text otherwise; <see cref="BootMs"/> records how long it took.</summary>
    public void Boot(JsonObject profile, string ws, JsonObject pref, Action<string> done)
    {
        var sw = Stopwatch.GetTimestamp();
        // DeepClone is needed because a JsonNode can have only one parent, and it leaves the
        // caller's objects untouched; a null pref becomes an empty object.
        var host = new JsonObject { ["profile"] = profile?.DeepClone(), ["ws"] = ws, ["pref"] = pref?.DeepClone() ?? new JsonObject() };
        J.E.AddHostObject("__hlBootOk", (Action<object>)(_ => { BootMs = DTJs.Ms(sw); done(null); }));
        J.E.AddHostObject("__hlBootBad", (Action<object>)(e => done(Convert.ToString(e) ?? "boot")));
        // e0 is non-null only when the boot call fails synchronously, for example when DTH.boot is
        // missing; done then gets that error text. BootMs is set only on success.
        var e0 = J.Run("DTH.boot(" + host.ToJsonString() + ").then(function (b) { __hlBootOk(''); }, function (e) { __hlBootBad(String(e && e.message || e)); });", "dt1743://boot");
        if (e0 != null) done(e0);
    }

    /// <summary>DTH.m(arg) — a JSON arg in, a JSON value out (an empty object when the call failed
    /// or the result wasn't JSON).</summary>
    public JsonNode Call(string m, JsonNode arg = null)
    {
        // arg is inlined as a JSON literal, and || {} turns a falsy result into an empty object; a
        // script error makes Eval return null, which also yields an empty object.
        var s = J.Eval("JSON.stringify(DTH." + m + "(" + (arg == null ? "" : arg.ToJsonString()) + ") || {})") as string;
        try { return s == null ? new JsonObject() : JsonNode.Parse(s); } catch { return new JsonObject(); }
    }

    /// <summary>DTH.head(page, query) — an empty object on failure.</summary>
    public JsonNode Head(string page, string q)
        => ParseOr(J.Eval("JSON.stringify(DTH.head(" + JsonSerializer.Serialize(page) + ", " + JsonSerializer.Serialize(q ?? "") + ") || {})") as string);

    /// <summary>DTH.can(page) as a string, empty when there is none.</summary>
    public string Can(string page) => J.Eval("String(DTH.can(" + JsonSerializer.Serialize(page) + ") || '')") as string ?? "";

    static JsonNode ParseOr(string s) { try { return s == null ? new JsonObject() : JsonNode.Parse(s); } catch { return new JsonObject(); } }
    public void Dispose() => J.Dispose();
}
