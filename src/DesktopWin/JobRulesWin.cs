/*
 * Loads jobrules1742.js alone into its own engine and prices jobs by passing JSON text to
 * DTJobRules.price and turning its answer back into JSON text. The constructor is private. Make
 * and FromFile return null instead of a half-loaded object, and they dispose the engine when the
 * script reported an error or did not define DTJobRules.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace DesktopWin;

// The .dtjob rules DTJobRules: only jobrules1742.js is loaded, not the whole page.
public sealed class JobRulesWin : IDisposable {
    public readonly DTJs J;
    private JobRulesWin(string source, string? pre = null) {
        long t0 = Stopwatch.GetTimestamp();
        J = new DTJs("jobrules1742");
        if (!string.IsNullOrEmpty(pre)) J.Run(pre, "jobrules1742://pre");
        // A non-null Error is treated as a load failure by Make.
        Error = J.RunCached(source, "jobrules1742.js", "jobrules1742");
        LoadMs = DTJs.Ms(t0);
    }
    public static JobRulesWin? Make(string source, string? pre = null) {
        var o = new JobRulesWin(source, pre);
        if (o.Error != null || !o.J.Has("DTJobRules")) { o.Dispose(); return null; }
        return o;
    }
    public static JobRulesWin? FromFile(string path, string? pre = null) {
        // Any exception, whether from reading the file or from loading the script, gives null.
        try { return Make(File.ReadAllText(path, Encoding.UTF8), pre); } catch { return null; }
    }
    public double LoadMs { get; }
    public string? Error { get; }
    public string PriceJson(string inputJson) {
        // The input goes in through the single global __nj1743, so the lock stops a concurrent
        // call from overwriting it before Eval reads it.
        lock (J) {
            J.E.Global.SetProperty("__nj1743", inputJson);
            return J.Eval("JSON.stringify(DTJobRules.price(JSON.parse(__nj1743)))") as string
                ?? "{\"ok\":false,\"why\":\"the rules gave no answer\"}";
        }
    }
    public JsonObject? Price(JsonObject input) {
        // Text that does not parse becomes an ok:false answer, while valid JSON that is not an
        // object gives null.
        try { return JsonNode.Parse(PriceJson(input.ToJsonString())) as JsonObject; }
        catch { return new JsonObject { ["ok"] = false, ["why"] = "the rules gave no answer" }; }
    }
    public void Dispose() => J.Dispose();
}
