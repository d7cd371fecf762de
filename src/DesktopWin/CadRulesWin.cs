/*
 * The CAD rules (DrivenCAD) in an embedded V8, reached through the DrivenCAD global of the app's
 * rules file (dt-rules.js). Commands go in with Do, queries come back as JSON through Call and
 * Json; every argument crosses as one JSON array, so strings, numbers, flags, objects and nulls
 * arrive as they were given. Settle runs the rules' pending work (tick) until they are idle.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace DesktopWin;

internal sealed class CadRulesWin : IDisposable
{
    public readonly DTJs J;
    public List<string> Errors => J.Errors;
    /// <summary>The tool catalogue, read once per engine (Cad1745Model fills it).</summary>
    public JsonObject ToolsCache;
    public double LoadMs { get; }

    CadRulesWin(DTJs j, long t0) { J = j; LoadMs = DTJs.Ms(t0); }

    /// <summary>The rules file run after the optional prelude pre; null when the file is missing or
    /// holds no DrivenCAD.</summary>
    public static CadRulesWin FromFile(string path, string pre)
    {
        var t0 = Stopwatch.GetTimestamp();
        if (!File.Exists(path)) return null;
        var j = new DTJs("drivencad");
        if (!string.IsNullOrEmpty(pre)) j.Run(pre, "drivencad://pre");
        j.Run(File.ReadAllText(path, System.Text.Encoding.UTF8), "drivencad://rules");
        if (!j.Has("DrivenCAD")) { j.Dispose(); return null; }
        return new CadRulesWin(j, t0);
    }

    /// <summary>Brings the engine up: one cheap call compiles the gate.</summary>
    public void Warm() => J.CallS("DrivenCAD", "json", "prefs");

    static string Args(object[] a)
    {
        var arr = new JsonArray();
        foreach (var x in a ?? new object[] { null })
            arr.Add(x switch
            {
                null => null,
                JsonNode n => n.DeepClone(),
                string s => JsonValue.Create(s),
                bool b => JsonValue.Create(b),
                IConvertible c when x is not char => JsonValue.Create(Convert.ToDouble(c, System.Globalization.CultureInfo.InvariantCulture)),
                _ => JsonValue.Create(x.ToString()),
            });
        return arr.ToJsonString();
    }

    public void Open(string json, string opts, double w, double h) => J.CallS("DrivenCAD", "open", json ?? "{}", opts ?? "{}", w, h);
    public void Do(string m, params object[] a) => J.CallS("DrivenCAD", "do", m, Args(a));

    /// <summary>A query's answer (null when the rules have none or it doesn't parse).</summary>
    public JsonNode Call(string fn, params object[] a)
    {
        var s = J.CallS("DrivenCAD", "call", fn, Args(a));
        try { return s == null ? null : JsonNode.Parse(s); } catch { return null; }
    }

    /// <summary>The file ("d") or the preferences ("prefs") as JSON text; null when there is none.</summary>
    public string Json(string k) => J.CallS("DrivenCAD", "json", k);

    public int Settle()
    {
        int n = 0; while (n < 50 && J.CallN("DrivenCAD", "tick", 20) > 0) n++;
        return n;
    }

    public void Dispose() => J.Dispose();
}
