/*
 * Turns a gzipped STEP file into one packed answer file, or throws NotStep or Empty. Read unpacks
 * and checks the bytes, then looks in a cache folder under a key built from the file, the reader's
 * source and the draw flag; only a miss runs the JavaScript reader, under a lock so one read runs
 * at a time. A miss goes to one of two paths: a single V8 engine reads the whole file, or several
 * engines each load it and share a parse run plus runs of shapes. Both paths end in Assemble,
 * which writes a length-prefixed header followed by 8-aligned buffers.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.ClearScript.V8;

namespace DesktopWin;

/// <summary>
/// Run the STEP reader's JavaScript inside an engine of its own (ClearScript V8). Depending on
/// the app, the whole file is read by one engine, or the file is loaded into several engines and
/// the shapes are split into runs that they read side by side; the pieces then become one file
/// whose header lists each one's place. A finished answer is kept in a cache folder behind a key
/// made out of the file, the reader's source and whether it draws, so one already read opens
/// without V8 coming alive at all, and a change to the reader cannot be answered out of an old
/// copy.
/// </summary>
public sealed class StepEngine
{
    /// <summary>
    /// Thrown when the bytes won't gunzip or the start of the text lacks the ISO-10303-21 mark;
    /// Read throws it before any engine or cache lookup.
    /// </summary>
    public sealed class NotStep : Exception
    {
        public NotStep() : base("That isn't a STEP file.") { }
    }

    /// <summary>
    /// Thrown when the reader gives back no solids, whether from a whole read or from an empty work
    /// plan.
    /// </summary>
    public sealed class Empty : Exception
    {
        public Empty() : base("No solids found.") { }
    }

    private readonly string appDir;
    /// <summary>
    /// A "step12" folder under the cache given to the constructor, so this engine's entries sit
    /// apart from anything else kept there.
    /// </summary>
    private readonly string cacheDir;
    private readonly bool parallel;
    /// <summary>
    /// Held by Read around a fresh read, so at most one read on this instance is making engines at
    /// a time.
    /// </summary>
    private readonly object one = new();

    public StepEngine(string appDir, string cache, bool parallel)
    {
        this.appDir = appDir;
        this.parallel = parallel;
        // The folder is created here, so Read and Sweep can assume it exists.
        cacheDir = Path.Combine(cache, "step12");
        Directory.CreateDirectory(cacheDir);
    }

    // The shim the reader runs on, or null when the app doesn't carry one.
    private string Shim
    {
        // Read from disk each time it is asked for, so every new Machine gets the current file.
        get => File.Exists(Path.Combine(appDir, "__shell", "stepshim.js"))
            ? File.ReadAllText(Path.Combine(appDir, "__shell", "stepshim.js"))
            : null;
    }

    // A whole read uses the one copy of the reader; a parallel read picks one of two copies,
    // depending on whether it draws.
    private string Source(bool draw)
    {
        // The draw flag picks a file only in parallel mode; a whole read loads stepeng.js whether
        // it draws or not.
        string file = Path.Combine(appDir, parallel ? (draw ? "stepeng-1.js" : "stepeng-0.js") : "stepeng.js");
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    /// <summary>
    /// Only the non-drawing source is checked, so in parallel mode this can be true while
    /// stepeng-1.js is absent, and Read then throws its "missing" error.
    /// </summary>
    public bool Available { get => Shim != null && Source(false) != null; }

    /// <summary>
    /// Read an answer: anything in the file that isn't STEP is answered first, before V8 is
    /// touched or the cache is asked. Then the answer for this file and this reader comes out of
    /// the cache folder, and only when that isn't there is the reader run, its answer written on
    /// the way back so the next open isn't the first one. The key carries the file, the reader's
    /// source and whether it draws. An answer that won't write anywhere is still the one made.
    /// Time and parts are zero for an answer out of the cache.
    /// </summary>
    public (byte[] answer, bool cached, int ms, int parts) Read(byte[] gz, bool draw)
    {
        byte[] b;
        try
        {
            // Any failure to gunzip, a truncated or plain file included, becomes NotStep in the
            // catch below.
            using var src = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress);
            using var out2 = new MemoryStream();
            src.CopyTo(out2);
            b = out2.ToArray();
        }
        catch { throw new NotStep(); }
        // Latin1 maps each byte to exactly one char, so this never fails on odd bytes and the
        // reader gets the file byte for byte.
        string text = Encoding.Latin1.GetString(b);
        // Only the first 200 chars are searched; a file shorter than that is searched whole.
        if (!text.Substring(0, Math.Min(200, text.Length)).Contains("ISO-10303-21"))
            throw new NotStep();
        string src2 = Source(draw) ?? throw new Exception("The STEP reader is missing from the app.");
        // The key is 40 hex chars of the file's SHA-1, a dash, the first 12 hex chars of the
        // source's SHA-1, and "-d" or "-n", so a changed reader or flag misses the old entry.
        string key = Convert.ToHexString(SHA1.HashData(b)).ToLowerInvariant() + "-"
            + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(src2))).Substring(0, 12).ToLowerInvariant()
            + (draw ? "-d" : "-n");
        string path = Path.Combine(cacheDir, key + ".bin");
        if (File.Exists(path)) // An answer read out of the cache still counts as use, so sweeping the old ones away never takes the newest first.
        {
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return (File.ReadAllBytes(path), true, 0, 0);
        }
        // Two misses for the same key can both wait here, and then each runs the reader and writes
        // the file in turn.
        lock (one)
        {
            var watch = Stopwatch.StartNew();
            byte[] answer;
            int parts;
            if (!parallel) (answer, parts) = ReadWhole(text, src2);
            else (answer, parts) = ReadParallel(text, src2);
            // A failed write only loses the cache entry; the answer made is still returned.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { File.WriteAllBytes(tmp, answer); File.Move(tmp, path, true); }
            catch { try { File.Delete(tmp); } catch { } }
            // Sweep runs only after a fresh read, never on a cache hit.
            Sweep();
            return (answer, false, (int)watch.ElapsedMilliseconds, parts);
        }
    }

    // One V8 engine holding the shim and the reader; messages go in as JSON and answers are
    // packed into a header and a buffer.
    private sealed class Machine : IDisposable
    {
        public readonly V8ScriptEngine E;

        public Machine(string shim, string src)
        {
            // DisableGlobalMembers keeps the engine's globals to what the scripts themselves
            // define.
            E = new V8ScriptEngine(V8ScriptEngineFlags.DisableGlobalMembers);
            try
            {
                // Declared before the shim runs so the name exists as a global whatever the shim does;
                // it is set after the shim.
                E.Execute("var __callJ = null;");
                E.Execute(shim);
                // The message crosses as a JSON string and is parsed inside V8, so callers pass plain
                // .NET dictionaries.
                E.Execute("__callJ = function (s) { return __call(JSON.parse(s)); };");
                E.Execute(src);
            }
            catch
            {
                E.Dispose();
                throw;
            }
        }

        public object Call(object msg)
        {
            var r = (Microsoft.ClearScript.ScriptObject)E.Invoke("__callJ", JsonSerializer.Serialize(msg))!;
            // Anything but a true "ok" is a failure, and its "e" text goes into the message, or
            // "no answer" when there is none.
            if (r is null || r.GetProperty("ok", Array.Empty<object>()) is not bool ok || !ok)
                throw new Exception("The STEP reader stopped: " + (r?.GetProperty("e", Array.Empty<object>())?.ToString() ?? "no answer"));
            return r.GetProperty("r", Array.Empty<object>());
        }

        public (string head, byte[] buf) Pack(object v)
        {
            var p = (Microsoft.ClearScript.ScriptObject)E.Invoke("__packOne", v)!;
            string head = (string)p.GetProperty("head", Array.Empty<object>())!;
            // A missing "buf", or one that isn't a byte typed array, packs as an empty buffer
            // instead of failing.
            Microsoft.ClearScript.JavaScript.ITypedArray<byte> arr = p.GetProperty("buf", Array.Empty<object>()) is Microsoft.ClearScript.JavaScript.ITypedArray<byte> v2 ? v2 : null;
            return (head, arr is null ? Array.Empty<byte>() : arr.ToArray());
        }

        /// <summary>
        /// The spec is serialized a second time to make a JavaScript string literal, so the text
        /// reaches JSON.parse unchanged.
        /// </summary>
        public string Merge(string specJson) => (string)E.Evaluate("__merge(JSON.parse(" + JsonSerializer.Serialize(specJson) + "))")!;

        public void Dispose() => E.Dispose();
    }

    // One engine reads the whole file; the header's one place points at the answer's own start.
    private (byte[] answer, int parts) ReadWhole(string text, string src)
    {
        using var ng = new Machine(Shim, src);
        var v = ng.Call(new Dictionary<string, object> { ["id"] = 1, ["fn"] = "read", ["text"] = text });
        // A result that isn't an object, or has no "solids" property, counts as no solids.
        if (v is not Microsoft.ClearScript.ScriptObject sv || sv.GetProperty("solids", Array.Empty<object>()) is Microsoft.ClearScript.Undefined)
            throw new Empty();
        var (head, buf) = ng.Pack(v);
        string spec = ng.Merge(JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["whole"] = new Dictionary<string, object> { ["head"] = head, ["base"] = 0 }
        }));
        // A whole read is one piece at offset 0, and the part count is always 1.
        return (Assemble(spec, new List<(int at, byte[] buf)> { (0, buf) }, buf.Length), 1);
    }

    // The pieces go side by side and the answer is made when they're done; a worker holds one
    // engine for its whole walk, and the shapes are split by their own work figures so the heavy
    // ones don't all land in one worker's run.
    private (byte[] answer, int parts) ReadParallel(string text, string src)
    {
        var watch = Stopwatch.StartNew();
        var first = new Machine(Shim, src);
        var others = new List<Machine>();
        try
        {
            // The first engine loads the text and plans before any worker starts; the plan is one
            // work figure per shape.
            first.Call(new Dictionary<string, object> { ["id"] = 1, ["fn"] = "load", ["text"] = text });
            var wv = first.Call(new Dictionary<string, object> { ["id"] = 2, ["fn"] = "plan" });
            var works = new List<double>();
            if (wv is Microsoft.ClearScript.ScriptObject plan)
                for (int i = 0, n = Convert.ToInt32(plan.GetProperty("length", Array.Empty<object>())); i < n; i++)
                    works.Add(Convert.ToDouble(plan.GetProperty(i.ToString(), Array.Empty<object>())));
            if (works.Count == 0) throw new Empty();
            var cores = Math.Min(16, Math.Max(1, Environment.ProcessorCount));
            // One worker beyond the shape count, since the parse is a job too; with 3 shapes and
            // 16 cores that gives 4 workers.
            int shapeWorkers = Math.Max(1, Math.Min(cores, works.Count + 1));
            // Sum is at least 1, so cut stays above zero even when every figure is 0.
            double cut = Math.Max(1, works.Sum()) / shapeWorkers;
            var runs = new List<int[]>();
            int start = 0; double acc = 0;
            // Runs close once their total reaches cut. For works 3,1,4,2 with cut 2: index 0 gives
            // [0,1], 1 and 2 give [1,3], 3 gives [3,4]; the last index always closes a run.
            for (int i = 0; i < works.Count; i++)
            {
                acc += works[i];
                if (acc >= cut || i == works.Count - 1)
                { runs.Add(new[] { start, i + 1 }); start = i + 1; acc = 0; }
            }

            int next = -1; // Run -1 is the parse; run n is runs[n].
            (string head, byte[] buf)? solids = null;
            // Each slot is written by whichever worker took that run; one still null at the end
            // adds no piece.
            var outs = new (string head, byte[] buf)?[runs.Count];
            Exception failure = null;
            object lk = new();
            var threads = new List<Thread>();
            for (int w = 0; w < shapeWorkers; w++)
            {
                int ww = w;
                var t = new Thread(() =>
                {
                    try
                    {
                        // The first worker keeps the engine that already loaded the file; the
                        // others pay for a load apiece on an engine of their own.
                        var ng = ww == 0 ? first : new Machine(Shim, src);
                        if (ww > 0) { lock (lk) others.Add(ng); ng.Call(new Dictionary<string, object> { ["id"] = 1, ["fn"] = "load", ["text"] = text }); }
                        while (true)
                        {
                            int run;
                            // Taking a run and checking for failure share the lock, so no run is
                            // handed out twice and the others stop once one worker fails.
                            lock (lk) { run = next; next++; if (failure != null) return; }
                            if (run >= runs.Count) { return; }
                            if (run < 0)
                            {
                                var sv = ng.Pack(ng.Call(new Dictionary<string, object> { ["id"] = 3, ["fn"] = "parse" }));
                                lock (lk) solids = sv;
                            }
                            else
                            {
                                var ov = ng.Pack(ng.Call(new Dictionary<string, object> { ["id"] = 4 + run, ["fn"] = "shapes", ["only"] = runs[run] }));
                                lock (lk) outs[run] = ov;
                            }
                        }
                    }
                    catch (Exception ex) { lock (lk) failure ??= ex; }
                }, 268435456) { IsBackground = true };
                threads.Add(t);
                t.Start();
            }
            foreach (var t in threads) t.Join();
            // Only the first exception recorded is rethrown; the finally block still disposes
            // every engine.
            if (failure != null) throw failure;

            // Every buffer is laid out in the order of the solids and then the runs, so the
            // assembled file doesn't depend on which workers happened to have finished when.
            int baseAt = 0;
            var pieces = new List<(int at, byte[] buf)>();
            // Gives each present piece the next 8-aligned offset: a 13-byte buffer at 0 moves the
            // next one to 16. A null piece gets no bytes and a null place.
            object Place((string head, byte[] buf)? p)
            {
                if (p is null) return null;
                int at = baseAt;
                baseAt = (baseAt + p.Value.buf.Length + 7) & ~7;
                pieces.Add((at, p.Value.buf));
                return new Dictionary<string, object> { ["head"] = p.Value.head, ["base"] = at };
            }
            var specMap = new Dictionary<string, object>
            {
                ["solids"] = Place(solids),
                ["out"] = runs.Select((_, i) => Place(outs[i])).ToList(),
                ["workers"] = shapeWorkers,
                ["cores"] = cores,
                ["ms"] = (int)watch.ElapsedMilliseconds
            };
            // The merged header carries the place of each piece, with the worker count, cores and
            // elapsed time.
            string spec = first.Merge(JsonSerializer.Serialize(specMap));
            // After every Place call, baseAt is the total length of the data area.
            return (Assemble(spec, pieces, baseAt), shapeWorkers);
        }
        finally
        {
            first.Dispose();
            // Other engines are added to the list under the lock as they are made, so even one
            // whose load failed is disposed here.
            foreach (var m in others) m.Dispose();
        }
    }

    /// <summary>
    /// Lay an answer out as one file: four bytes of length, the merged header padded with spaces
    /// to a multiple of eight, then every place's bytes where its header says to look.
    /// </summary>
    private static byte[] Assemble(string head, List<(int at, byte[] buf)> pieces, int total)
    {
        var hb = Encoding.UTF8.GetBytes(head);
        // Pads the prefix plus header up to a multiple of eight: a 10-byte header gives 14, so the
        // pad is 2 and the data starts at 16.
        int pad = (8 - (4 + hb.Length) % 8) % 8;
        var outb = new byte[4 + hb.Length + pad + total];
        // The stored length includes the padding, so a reader skips 4 plus this value to reach the
        // data.
        BitConverter.TryWriteBytes(outb.AsSpan(0, 4), (uint)(hb.Length + pad));
        hb.CopyTo(outb, 4);
        // Byte 32 is a space, which leaves the padded header as readable text.
        for (int i = 0; i < pad; i++) outb[4 + hb.Length + i] = 32;
        int start = 4 + hb.Length + pad;
        foreach (var (at, buf) in pieces)
            buf.CopyTo(outb, start + at);
        return outb;
    }

    private void Sweep()
    {
        try
        {
            // Age is judged by last write time, which a cache hit refreshes; any error during the
            // sweep is ignored.
            foreach (string f in Directory.GetFiles(cacheDir))
                if ((DateTime.UtcNow - File.GetLastWriteTimeUtc(f)) > TimeSpan.FromDays(30)) File.Delete(f);
        }
        catch { }
    }
}
