/*
 * The native core: answers every request of the offline app (https://<host>/...) and the heavy
 * APIs the shell takes over from the online site. It serves the files of the app folder, the
 * shell's own /__n/* calls (info, the files opened with the program, saving a file through the
 * Save dialog), /api/sysinfo, the PDF API over PdfEngine (/api/pdf12/*), and the
 * model readers (/api/step12/read over StepEngine, /api/occt/read over OcctEngine). Its records (the files opened, not yet taken by
 * the page) live in a SQLite file in the user's data folder.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DesktopWin;

public sealed class Native
{
    public readonly string AppDir;
    readonly string dataDir;
    readonly Edition ed;
    readonly SqliteConnection db;
    readonly PdfEngine pdf;
    readonly StepEngine step;
    readonly OcctEngine occt;
    /// <summary>The app's version from app/VERSION ("" without one).</summary>
    public readonly string Version;
    /// <summary>The main window, once it exists.</summary>
    public MainForm? UI;

    public Native(string appDir, string dataDir, Edition ed)
    {
        AppDir = appDir; this.dataDir = dataDir; this.ed = ed;
        var vf = Path.Combine(appDir, "VERSION");
        Version = File.Exists(vf) ? File.ReadAllText(vf).Trim() : "";
        SQLitePCL.Batteries_V2.Init();
        db = new SqliteConnection("Data Source=" + Path.Combine(dataDir, "records.db"));
        db.Open();
        Exec("CREATE TABLE IF NOT EXISTS opened (id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT NOT NULL, at INTEGER NOT NULL, taken INTEGER NOT NULL DEFAULT 0)");
        var cache = Path.Combine(dataDir, "cache");
        pdf = new PdfEngine(cache);
        step = new StepEngine(appDir, cache, Environment.ProcessorCount > 2);
        occt = new OcctEngine(cache);
    }

    void Exec(string sql, params (string k, object v)[] ps)
    {
        lock (db)
        {
            using var c = db.CreateCommand();
            c.CommandText = sql;
            foreach (var (k, v) in ps) c.Parameters.AddWithValue(k, v);
            c.ExecuteNonQuery();
        }
    }

    /// <summary>Files opened with the program (its arguments, or a later launch's inbox) wait here for the page.</summary>
    public void AddOpened(params string[] paths)
    {
        foreach (var p in paths)
            Exec("INSERT INTO opened (path, at) VALUES ($p, $at)", ("$p", Path.GetFullPath(p)), ("$at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }

    /// <summary>The waiting files, oldest first; each is handed to the page once.</summary>
    List<Dictionary<string, object>> TakeOpened()
    {
        var list = new List<Dictionary<string, object>>();
        lock (db)
        {
            using (var c = db.CreateCommand())
            {
                c.CommandText = "SELECT id, path, at FROM opened WHERE taken = 0 ORDER BY id";
                using var r = c.ExecuteReader();
                while (r.Read())
                {
                    var path = r.GetString(1);
                    list.Add(new() { ["id"] = r.GetInt64(0), ["path"] = path, ["name"] = Path.GetFileName(path), ["size"] = File.Exists(path) ? new FileInfo(path).Length : -1, ["at"] = r.GetInt64(2) });
                }
            }
            using (var c = db.CreateCommand())
            {
                c.CommandText = "UPDATE opened SET taken = 1 WHERE taken = 0";
                c.ExecuteNonQuery();
            }
        }
        return list;
    }

    /// <summary>An opened file's bytes, only for a path that was opened with the program.</summary>
    Response OpenedFile(string? id)
    {
        if (!long.TryParse(id, out var n)) return Response.Error("no such file", 404, "missing");
        string? path;
        lock (db)
        {
            using var c = db.CreateCommand();
            c.CommandText = "SELECT path FROM opened WHERE id = $id";
            c.Parameters.AddWithValue("$id", n);
            path = c.ExecuteScalar() as string;
        }
        if (path == null || !File.Exists(path)) return Response.Error("no such file", 404, "missing");
        return Response.Raw(File.ReadAllBytes(path), Mime(path));
    }

    /// <summary>The page saves a file (the body) where the user picks in the Save dialog; cancelling saves nothing.</summary>
    Response Save(Request r)
    {
        if (UI == null) return Response.Error("no window to ask in", 503, "unavailable");
        var path = UI.AskSave(r.Q("name") is { Length: > 0 } n ? Path.GetFileName(n) : "download");
        if (path == null) return Response.Json(new { ok = false });
        File.WriteAllBytes(path, r.Body);
        return Response.Json(new { ok = true, path });
    }

    public void Stop()
    {
        try { pdf.Stop(); } catch { }
        lock (db) db.Close();
    }

    public Response Handle(Request r)
    {
        var p = r.Path;
        if (p == "/__n/info") return Response.Json(new { name = ed.Name, kind = ed.Kind, host = ed.Host, home = ed.Home, version = Version, platform = "desktop", os = Environment.OSVersion.VersionString, pdf = pdf.Available, step = step.Available, occt = occt.Available });
        if (p == "/__n/opened") return Response.Json(TakeOpened());
        if (p == "/__n/file") return OpenedFile(r.Q("id"));
        if (p == "/__n/save") return Save(r);
        if (p == "/api/sysinfo" || p == "/api/app/sysinfo") return Response.Json(SysInfo());
        if (p.StartsWith("/api/pdf12/") || p.StartsWith("/api/app/pdf12/")) return Pdf(r, p.Substring(p.IndexOf("pdf12/", StringComparison.Ordinal) + 6));
        if (p == "/api/step12/read" || p == "/api/app/step12/read") return Step(r);
        if (p == "/api/occt/read" || p == "/api/app/occt/read") return Occt(r);
        if (p.StartsWith("/api/")) return Response.Error("no such call in the offline app", 404, "missing");
        return AppFile(p);
    }

    static object SysInfo()
    {
        var gb = 0.0;
        try { foreach (var l in File.ReadAllLines("/proc/meminfo")) if (l.StartsWith("MemTotal:")) gb = Math.Round(double.Parse(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1048576, 1); } catch { }
        return new { cores = Environment.ProcessorCount, memGb = gb, os = Environment.OSVersion.VersionString, x64 = Environment.Is64BitProcess, desktop = true };
    }

    /// <summary>
    /// The PDF API: POST open (the PDF as the body) gives the document's meta; then
    /// {id}/meta, {id}/tile/{p}/{z}/{x}/{y}, {id}/thumb/{p}, {id}/text/{p} and {id}/ops/{p}.
    /// </summary>
    Response Pdf(Request r, string rest)
    {
        if (!pdf.Available) return Response.Error("PDF pages can't be drawn on this PC.", 501, "unavailable");
        var s = rest.Split('/');
        try
        {
            if (s[0] == "open")
            {
                if (r.Body.Length == 0) return Response.Error("no PDF was sent", 411, "empty");
                return Response.Json(pdf.Open(r.Body));
            }
            var id = s[0];
            if (!PdfEngine.OkId(id) || s.Length < 2) return Response.Error("no such document", 404, "missing");
            int I(int i) => int.Parse(s[i]);
            switch (s[1])
            {
                case "meta": return pdf.Meta(id) is { } m ? Response.Json(m) : Response.Error("no such document", 404, "missing");
                case "tile": return pdf.Tile(id, I(2), I(3), I(4), I(5)) is { } t ? Response.Raw(t, "image/jpeg") : Response.Error("no such tile", 404, "missing");
                case "thumb": return pdf.Thumb(id, I(2)) is { } b ? Response.Raw(b, "image/jpeg") : Response.Error("no such page", 404, "missing");
                case "text": return pdf.Text(id, I(2)) is { } x ? Response.Raw(x, "application/json; charset=utf-8") : Response.Error("no such page", 404, "missing");
                case "ops": return pdf.Ops(id, I(2)) is { } o ? Response.Raw(o, "application/octet-stream") : Response.Error("no such page", 404, "missing");
                default: return Response.Error("no such call", 404, "missing");
            }
        }
        catch (ArgumentException e) { return Response.Error(e.Message, 422, "bad"); }
        catch (FormatException) { return Response.Error("a page number is missing", 400, "bad"); }
        catch (IndexOutOfRangeException) { return Response.Error("a page number is missing", 400, "bad"); }
    }

    /// <summary>A gzipped STEP file in, the reader's answer out (?draw=1 draws too).</summary>
    Response Step(Request r)
    {
        if (!step.Available) return Response.Error("The STEP reader isn't in this app.", 501, "unavailable");
        try
        {
            var (answer, cached, ms, parts) = step.Read(r.Body, r.Q("draw") == "1");
            var res = Response.Raw(answer, "application/octet-stream");
            res.Headers["X-Cached"] = cached ? "1" : "0"; res.Headers["X-Ms"] = ms.ToString(); res.Headers["X-Parts"] = parts.ToString();
            return res;
        }
        catch (StepEngine.NotStep e) { return Response.Error(e.Message, 422, "notstep"); }
        catch (StepEngine.Empty e) { return Response.Error(e.Message, 422, "empty"); }
    }

    /// <summary>A gzipped STEP or IGES file (?iges=1) in, the native reader's answer out.</summary>
    Response Occt(Request r)
    {
        if (!occt.Available) return Response.Error("The native 3D reader isn't in this app.", 501, "unavailable");
        try
        {
            var (answer, cached, ms) = occt.Read(r.Body, r.Q("iges") == "1");
            var res = Response.Raw(answer, "application/octet-stream");
            res.Headers["X-Cached"] = cached ? "1" : "0"; res.Headers["X-Ms"] = ms.ToString();
            return res;
        }
        catch (OcctEngine.NotModel e) { return Response.Error(e.Message, 422, "notmodel"); }
    }

    /// <summary>A file of the app folder; a path with no file extension is a page of the app and gets index.html.</summary>
    Response AppFile(string path)
    {
        var rel = path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(AppDir, rel));
        var root = Path.GetFullPath(AppDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.Ordinal) && full + Path.DirectorySeparatorChar != root) return Response.Error("not found", 404, "missing");
        if (Directory.Exists(full)) full = Path.Combine(full, "index.html");
        else if (!File.Exists(full) && Path.GetExtension(full).Length == 0) full = Path.Combine(AppDir, "index.html");
        if (!File.Exists(full)) return Response.Error("not found", 404, "missing");
        return Response.Raw(File.ReadAllBytes(full), Mime(full));
    }

    static string Mime(string f) => Path.GetExtension(f).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".wasm" => "application/wasm",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream",
    };
}
