/*
 * Builds a JavaScript engine for the folded sketch by running scripts in a fixed order, then gives
 * the FOLDHL object's functions to callers as strings. The constructor runs the head of
 * foldhl1743.js, an optional pre script, the core and app ranges cut from index.html by PageText,
 * and then the tail. Only after all of these have run does it check that FOLDHL exists. Every
 * later call goes through Text, which also runs any pending ticks and records the time taken and
 * the result's size in Prof.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace DesktopWin;

// The JavaScript gate for the folded sketch: foldhl1743.js is split at its rules
// marker into head and tail, and the page's rules core and rules app ranges are
// run between them.
//   The ranges are read from nesthl1742.json's `core` and `app` fields.
public sealed class FoldRulesWin : IDisposable {
    public readonly DTJs J;
    public FoldRulesWin(string appDir, string pre = "") {
        long t0 = Stopwatch.GetTimestamp();
        string rules = File.ReadAllText(Path.Combine(appDir, "foldhl1743.js"), Encoding.UTF8);
        var (core, app) = PageText(appDir);
        // The file must hold exactly one marker; with none, or with more than one, the Split does
        // not give two parts and the constructor throws.
        string[] parts = rules.Split("/*@@RULES@@*/");
        if (parts.Length != 2) throw new InvalidDataException("foldhl1743.js has no rules marker");
        J = new DTJs("foldhl1743");
        try {
        // The host logger takes every message and does nothing with it, so logging from the
        // scripts produces no output.
        J.E.AddHostObject("__hl_log", new Action<string>(_ => { }));
        J.Run(parts[0], "foldhl1743://head");
        // The pre script runs after the head and before the core, so it can use what the head
        // defined and the core can use what it defines.
        if (!string.IsNullOrEmpty(pre)) J.Run(pre, "foldhl1743://pre");
        J.RunCached(core, "foldhl1743://core", "foldhl1743-core");
        J.RunCached(app, "foldhl1743://app", "foldhl1743-app");
        J.Run(parts[1], "foldhl1743://tail");
        // The check comes after the tail has run, and the exception quotes at most the first three
        // errors the engine collected.
        if (!J.Has("FOLDHL"))
            throw new InvalidDataException("the rules did not load: " + string.Join(" | ", J.Errors.Take(3)));
        } catch { J.Dispose(); throw; }
        LoadMs = DTJs.Ms(t0);
    }
    // The `core` and `app` ranges of index.html (line endings as LF), as given by
    // nesthl1742.json.
    public static (string Core, string App) PageText(string appDir) {
        var m = JsonNode.Parse(File.ReadAllText(Path.Combine(appDir, "nesthl1742.json")));
        // Each offset is read as a double and truncated to an int; a missing field gives null and
        // is rejected below.
        int[]? c = m?["core"]?.AsArray().Select(x => (int)x!.GetValue<double>()).ToArray();
        int[]? a = m?["app"]?.AsArray().Select(x => (int)x!.GetValue<double>()).ToArray();
        if (c is null || a is null || c.Length != 2 || a.Length != 2)
            throw new InvalidDataException("nesthl1742.json is not readable");
        var page = File.ReadAllBytes(Path.Combine(appDir, "index.html"));
        // Only a CR directly followed by an LF is dropped, and a lone CR is kept; the offsets
        // count bytes of this LF-only page, so for "a\r\nb" the offset of b is 2, not 3.
        if (Array.IndexOf(page, (byte)13) >= 0) {
            var l = new System.Collections.Generic.List<byte>(page.Length);
            for (int i = 0; i < page.Length; i++)
                if (page[i] != 13 || i + 1 >= page.Length || page[i + 1] != 10) l.Add(page[i]);
            page = l.ToArray();
        }
        // Each range is a half-open byte range: it must not be empty and it must lie within the
        // page.
        if (c[0] < 0 || c[1] > page.Length || a[0] < 0 || a[1] > page.Length || c[0] >= c[1] || a[0] >= a[1])
            throw new InvalidDataException("the page and nesthl1742.json don't match");
        return (Encoding.UTF8.GetString(page, c[0], c[1] - c[0]), Encoding.UTF8.GetString(page, a[0], a[1] - a[0]));
    }
    /// <summary>
    /// Prof holds the last call's elapsed milliseconds and the UTF-8 byte count of its result.
    /// </summary>
    public (double, int) Prof; public double LoadMs { get; }
    public System.Collections.Generic.List<string> Errors => J.Errors;

    public string Text(string fn, params object[] args) {
        long t0 = Stopwatch.GetTimestamp();
        string s = J.CallS("FOLDHL", fn, args) ?? "";
        // The result s is read before ticking, so it does not reflect work done by these ticks;
        // ticking stops when tick returns zero or less, or after 50 rounds.
        for (int g = 0; g < 50 && J.CallN("FOLDHL", "tick", 20) > 0; g++) { }
        Prof = (DTJs.Ms(t0), Encoding.UTF8.GetByteCount(s));
        return s;
    }
    /// <summary>
    /// A null flags argument becomes "{}" and a null ff argument becomes the string "null".
    /// </summary>
    public string Open(string state, string flags, string ff) => Text("open", state, flags ?? "{}", ff ?? "null");
    public (JsonObject? Result, string View) Op(string opJson) {
        long t0 = Stopwatch.GetTimestamp();
        string res = Text("op", opJson);
        string view = Text("view");
        // This overwrites the Prof values the two Text calls set, so it covers both calls and
        // records the view's size.
        Prof = (DTJs.Ms(t0), Encoding.UTF8.GetByteCount(view));
        JsonObject? r = null;
        // When the op result does not parse, or is not an object, Result is null but the view is
        // still returned.
        try { r = JsonNode.Parse(res) as JsonObject; } catch { }
        return (r, view);
    }
    public string View() => Text("view");
    public string Figures() => Text("figures");
    // Only returned when it has something to refresh.
    public JsonObject? Changes() {
        JsonObject? o = null; try { o = JsonNode.Parse(Text("changes")) as JsonObject; } catch { }
        // Returns null when n is missing, zero or negative.
        return o is not null && ((double?)o["n"] ?? 0) > 0 ? o : null;
    }
    public string FF() => Text("ff");
    public void Dispose() => J.Dispose();
}
