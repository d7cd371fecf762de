/*
 * Prints PDFs in parallel by starting copies of the current executable with "--pdf-worker" and the
 * cache path, and handing each job line to an idle helper over stdin, where a reply line of "ok"
 * means success. A semaphore caps concurrent Run calls at Size, and a lock guards the helper list
 * and Busy flags. Pdf1745Rules loads a script into a DTJs engine and requires a DTPDF global. Each
 * query is evaluated wrapped in JSON.stringify and parsed back into a JsonNode. Cloud and Text
 * keep their string results in bounded dictionaries.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DesktopWin;

// PdfPool - pool of pdf helper processes for parallel printing.
// Size: DT_PDF_HELPERS (1-12; "cpu" = logical CPUs-1, at most 6), otherwise capped by RAM from GC.TotalAvailableMemoryBytes
// (about (GB-4)/2, min 1).
public sealed class PdfPool
{
    private sealed class Helper { public Process P; public bool Busy; }
    private readonly string cache;
    private readonly SemaphoreSlim free;
    public readonly int Size;
    private readonly object l = new();
    private readonly List<Helper> all = []; // same list for slots and cleanup
    public PdfPool(string cache)
    {
        this.cache = cache;
        Size = Helpers();
        free = new(Size, Size);
    }
    private static int Helpers()
    {
        // With 8 logical CPUs this gives min(6, 7) = 6; with 1 CPU it gives max(1, 0) = 1.
        int cpu = Math.Max(1, Math.Min(6, Environment.ProcessorCount - 1));
        string env = Environment.GetEnvironmentVariable("DT_PDF_HELPERS");
        if (env == "cpu") return cpu;
        // A forced value of 20 becomes 12; zero, negative or non-numeric values fall through to
        // the RAM estimate.
        if (int.TryParse(env, out int forced) && forced >= 1) return Math.Min(forced, 12);
        long gb = 0;
        try { gb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824L; } catch { }
        if (gb <= 0) return cpu;
        // 16 GB gives (16 - 4) / 2 = 6, and 5 GB gives 0, which is raised to 1.
        int ram = (int)Math.Max(1, (gb - 4) / 2);
        return Math.Max(1, Math.Min(cpu, ram));
    }
    private Helper Start()
    {
        string exe = Environment.ProcessPath;
        // With no known process path, Run returns false for the job.
        if (exe == null) return null;
        ProcessStartInfo si = new(exe) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, CreateNoWindow = true };
        si.ArgumentList.Add("--pdf-worker"); si.ArgumentList.Add(cache);
        SelfStart.Fix(si, SelfStart.Exe);
        try { Process p = Process.Start(si); return p == null ? null : new() { P = p }; }
        catch { return null; }
    }
    public bool Run(string line)
    {
        // Blocks until one of the Size slots is free, so at most Size helpers are busy at once.
        free.Wait();
        Helper h = null;
        try
        {
            lock (l)
            {
                // An idle live helper is reused; exited helpers are pruned and a new one started
                // only when none is found.
                h = all.FirstOrDefault(x => !x.Busy && !x.P.HasExited);
                if (h == null)
                {
                    all.RemoveAll(x => { if (x.Busy || !x.P.HasExited) return false; x.P.Dispose(); return true; });
                    h = Start();
                    if (h != null) all.Add(h);
                }
                if (h != null) h.Busy = true;
            }
            if (h == null) return false;
            h.P.StandardInput.WriteLine(line);
            h.P.StandardInput.Flush();
            // One line in, one line out: any reply other than "ok", including null at end of
            // stream, counts as failure.
            return h.P.StandardOutput.ReadLine() == "ok";
        }
        catch
        {
            // A helper that fails mid-exchange is killed so it is never reused; once exited it is
            // pruned on a later start.
            try { h?.P.Kill(); } catch { }
            return false;
        }
        finally
        {
            // Runs on every path, including the early false return, so the Busy flag and the
            // semaphore slot are always given back.
            if (h != null) lock (l) h.Busy = false;
            free.Release();
        }
    }
    public void Stop()
    {
        lock (l)
        {
            foreach (Helper h in all)
                try { h.P.StandardInput.Close(); if (!h.P.WaitForExit(500)) h.P.Kill(); } catch { }
        }
    }
}


public sealed class Pdf1745Rules : IDisposable
{
    public readonly DTJs J;
    public double LoadMs { get; }
    readonly Dictionary<string, string> textCache = [], cloudCache = [];
    Pdf1745Rules(string source)
    {
        long t = Stopwatch.GetTimestamp();
        J = new("dt-rules-pdf");
        try { J.RunCached(source, "dt-rules.js", "dtrules-pdf1745"); } catch { J.Dispose(); throw; }
        LoadMs = DTJs.Ms(t);
    }
    public static Pdf1745Rules Make(string source)
    {
        Pdf1745Rules r = new(source);
        // A script that defines no DTPDF yields null, and its engine is disposed.
        if (!r.J.Has("DTPDF")) { r.Dispose(); return null; }
        return r;
    }
    public static Pdf1745Rules FromFile(string path)
    {
        try { return File.Exists(path) ? Make(File.ReadAllText(path)) : null; }
        catch { return null; }
    }
    JsonNode Ask(string expr)
    {
        // A result that stringifies to undefined, or fails to parse, becomes an empty object
        // rather than null.
        string s = J.Eval("JSON.stringify(" + expr + ")") as string;
        try { return s == null ? new JsonObject() : JsonNode.Parse(s) ?? new JsonObject(); } catch { return new JsonObject(); }
    }
    public JsonNode Load(JsonNode o) => Ask("DTPDF.load(" + (o?.ToJsonString() ?? "{}") + ")");
    public JsonNode View() => Ask("DTPDF.view()");
    public JsonNode Chrome() => Ask("DTPDF.chrome()");
    /// <summary>
    /// A null ids concatenates as an empty string, so the call becomes DTPDF.meas().
    /// </summary>
    public JsonNode Meas(JsonNode ids = null) => Ask("DTPDF.meas(" + ids?.ToJsonString() + ")");
    public JsonNode Scale(JsonNode a) => Ask("DTPDF.scale(" + (a?.ToJsonString() ?? "null") + ")");
    public JsonNode Pick(string id)
    {
        // The id is JSON-encoded into a quoted, escaped script literal; a JSON null result returns
        // C# null.
        string s = J.Eval("JSON.stringify(DTPDF.pick(" + JsonValue.Create(id).ToJsonString() + "))") as string;
        return string.IsNullOrEmpty(s) || s == "null" ? null : JsonNode.Parse(s);
    }
    public JsonNode Find(string q, JsonNode texts, int at)
    {
        string s = J.Eval($"JSON.stringify(DTPDF.find({JsonValue.Create(q ?? "").ToJsonString()}, {(texts ?? new JsonObject()).ToJsonString()}, {at}))") as string;
        return string.IsNullOrEmpty(s) ? null : JsonNode.Parse(s);
    }
    // null (not {}) on errors
    public JsonNode Keys()
    {
        try { return JsonNode.Parse(J.Eval("JSON.stringify(DTPDF.keys ? DTPDF.keys() : {})") as string ?? "{}"); } catch { return null; }
    }
    // Cloud path for pts; "" when there is none or on errors.
    public string Cloud(IEnumerable<double[]> pts, bool closed, bool box)
    {
        JsonArray a = new(); foreach (double[] p in pts) a.Add(new JsonArray(p[0], p[1])); // keep order; no sort
        // Point order and both flags form the key, e.g. [[0,0],[1,2]]|True|False.
        string s = a.ToJsonString() + "|" + closed + "|" + box;
        if (cloudCache.TryGetValue(s, out string hit)) return hit;
        try
        {
            hit = J.Eval("String(DTPDF.cloud ? DTPDF.cloud(" + a.ToJsonString() + ", " + (closed ? "true" : "false")
                + ", " + (box ? "true" : "false") + ") || '' : '')") as string ?? "";
        }
        catch { hit = ""; }
        // Past 2000 entries the whole cache is dropped rather than evicting single entries.
        if (cloudCache.Count > 2000) cloudCache.Clear();
        cloudCache[s] = hit;
        return hit;
    }

    // Text cache: key = k, pts, cut and cal.
    public string Text(string k, IEnumerable<double[]> pts, bool cut, double cal)
    {
        JsonArray a = new(); foreach (double[] p in pts) a.Add(new JsonArray(p[0], p[1]));
        JsonObject o = new() { ["k"] = k, ["pts"] = a, ["cut"] = cut };
        // Round-trip invariant formatting keeps cal exact and free of culture decimal commas, both
        // in the key and in the script literal.
        string key = o.ToJsonString() + "|" + cal.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        if (textCache.TryGetValue(key, out string hit)) return hit;
        // Unlike Cloud, engine errors propagate here and nothing is cached for that key.
        hit = J.Eval("String(DTPDF.text(" + o.ToJsonString() + ", " + cal.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ") || '')") as string ?? "";
        if (textCache.Count > 4000) textCache.Clear();
        textCache[key] = hit;
        return hit;
    }
    /// <summary>
    /// Only the engine is released; the caches are left as they are.
    /// </summary>
    public void Dispose() => J.Dispose();
}
