/*
 * Loads the tube rules the same way as the fold gate, with the same page ranges taken from
 * FoldRulesWin.PageText, but checks for TUBEHL. TextR can read a second function again after
 * ticking has done work. Op, View, Figures and Changes call the engine directly, so they do not
 * update Prof. Op and Changes return null when a result does not parse.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace DesktopWin;

// The JavaScript gate for the folded and formed tube: tubehl1743.js is split at
// its rules marker into head and tail, and the page's rules core and rules app
// ranges (FoldRulesWin.PageText) are run between them.
public sealed class TubeRulesWin : IDisposable {
    public readonly DTJs J;
    public TubeRulesWin(string appDir, string pre = "") {
        long t0 = Stopwatch.GetTimestamp();
        string rules = File.ReadAllText(Path.Combine(appDir, "tubehl1743.js"), Encoding.UTF8);
        var (core, app) = FoldRulesWin.PageText(appDir);
        string[] parts = rules.Split("/*@@RULES@@*/");
        if (parts.Length != 2) throw new InvalidDataException("tubehl1743.js has no rules marker");
        J = new DTJs("tubehl1743");
        J.E.AddHostObject("__hl_log", new Action<string>(_ => { }));
        J.Run(parts[0], "tubehl1743://head");
        if (!string.IsNullOrEmpty(pre)) J.Run(pre, "tubehl1743://pre");
        J.RunCached(core, "tubehl1743://core", "tubehl1743-core");
        J.RunCached(app, "tubehl1743://app", "tubehl1743-app");
        J.Run(parts[1], "tubehl1743://tail");
        if (!J.Has("TUBEHL")) {
            J.Dispose(); throw new InvalidDataException("the rules did not load: " + string.Join(" | ", J.Errors.Take(3)));
        }
        LoadMs = DTJs.Ms(t0);
    }

    // Keeps ticking while the rules report more work, at most 50 times.
    private int Tick() {
        int n = 0;
        while (n < 50 && J.CallN("TUBEHL", "tick", 20) > 0) n++;
        return n;
    }
    public (double, int) Prof; public double LoadMs { get; }
    public System.Collections.Generic.List<string> Errors => J.Errors;

    /// <summary>
    /// By default the view is read again whenever ticking did work.
    /// </summary>
    public string Text(string fn, params object[] args) => TextR(fn, "view", args);
    // fn's result is read before ticking; `reread` is read again once ticking did
    // work, null for functions that don't repaint.
    public string TextR(string fn, string? reread, params object[] args) {
        long t0 = Stopwatch.GetTimestamp();
        string s = J.CallS("TUBEHL", fn, args) ?? "";
        // If the reread returns null, fn's own result is kept.
        if (Tick() > 0 && reread != null) s = J.CallS("TUBEHL", reread) ?? s;
        Prof = (DTJs.Ms(t0), Encoding.UTF8.GetByteCount(s));
        return s;
    }
    public string Open(string state, string flags) => Text("open", state, flags ?? "{}");
    /// <summary>
    /// View reads the current view without ticking.
    /// </summary>
    public string View() => J.CallS("TUBEHL", "view") ?? "";
    public JsonObject? Op(string opJson) {
        J.CallS("TUBEHL", "op", opJson);
        Tick();
        JsonObject? r = null;
        try { r = JsonNode.Parse(J.CallS("TUBEHL", "opResult") ?? "null") as JsonObject; } catch { }
        // Reads opResult again up to 40 more times until it has a did field, evaluating an empty
        // script before each read; if did never appears, the method returns null.
        for (int k = 0; k < 40 && r?["did"] is null; k++) { J.Eval("void 0"); try { r = JsonNode.Parse(J.CallS("TUBEHL", "opResult") ?? "null") as JsonObject; } catch { } }
        return r?["did"] as JsonObject;
    }
    /// <summary>
    /// Returns the string "null" when the rules give no figures.
    /// </summary>
    public string Figures() => J.CallS("TUBEHL", "figures") ?? "null";
    public JsonObject? Changes() {
        JsonObject? o = null; try { o = JsonNode.Parse(J.CallS("TUBEHL", "changes") ?? "null") as JsonObject; } catch { }
        return o is not null && ((double?)o["n"] ?? 0) > 0 ? o : null;
    }
    public void Dispose() => J.Dispose();
}
