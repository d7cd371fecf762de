// Runs a copy of DesktopWin under Mono on its own Xvfb display, with its own home (so its own data
// folder) and its own page folder for the WebView2 stand-in, and drives it as its user and its
// page would: keys through xdotool, page messages and fetches through the page folder.
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace DesktopWin.Tests;

sealed class Shell : IDisposable
{
    public readonly string Root, Bin, Home, Page;
    readonly Process xvfb;
    public readonly string Display;
    readonly List<Process> runs = new();
    int n;

    public Shell(string? edition = null)
    {
        Root = Path.Combine(Path.GetTempPath(), "dwt-" + Guid.NewGuid().ToString("N")[..8]);
        Bin = Path.Combine(Root, "bin"); Home = Path.Combine(Root, "home"); Page = Path.Combine(Root, "page");
        Copy(Path.Combine(AppContext.BaseDirectory, "desktopwin"), Bin);
        Directory.CreateDirectory(Home); Directory.CreateDirectory(Path.Combine(Page, "in"));
        if (edition != null) File.WriteAllText(Path.Combine(Bin, "app", "edition.json"), edition);
        xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x800x24 -nolisten tcp") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        Display = ":" + xvfb.StandardOutput.ReadLine()!.Trim();
    }

    public static void Copy(string from, string to)
    {
        foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(d.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(f, f.Replace(from, to));
    }

    /// <summary>The per-user data folder: Mono's LocalApplicationData under this home.</summary>
    public string Data(string name = "Driven Takeoff") => Path.Combine(Home, ".local", "share", name);

    ProcessStartInfo Info(string file, params string[] args)
    {
        var si = new ProcessStartInfo(file) { UseShellExecute = false, WorkingDirectory = Bin, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) si.ArgumentList.Add(a);
        si.Environment["HOME"] = Home;
        si.Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        si.Environment["DISPLAY"] = Display;
        si.Environment["WEBVIEW2_PAGE_DIR"] = Page;
        return si;
    }

    /// <summary>Starts "mono DesktopWin.exe args" with the extra environment given.</summary>
    public Process Start(string[] args, Dictionary<string, string>? env = null, bool drain = true)
    {
        var si = Info("mono", new[] { Path.Combine(Bin, "DesktopWin.exe") }.Concat(args).ToArray());
        foreach (var kv in env ?? new()) si.Environment[kv.Key] = kv.Value;
        var p = Process.Start(si)!;
        if (drain) p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        runs.Add(p);
        return p;
    }
    public Process Start(params string[] args) => Start(args, null);

    /// <summary>Everything the program sent to its page so far.</summary>
    public string Log => File.Exists(Path.Combine(Page, "page.log")) ? File.ReadAllText(Path.Combine(Page, "page.log")) : "";

    public static void Until(Func<bool> ok, string what, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
            Thread.Sleep(150);
        }
    }

    /// <summary>Starts the program and waits for its page to be loaded.</summary>
    public Process Open(params string[] args)
    {
        var p = Start(args);
        Until(() => Log.Contains("resp 200 https://"), "the page to load");
        return p;
    }

    /// <summary>The page posts a message (a JSON string, as the page's bridges do).</summary>
    public void Post(object message) =>
        Drop(new { post = JsonSerializer.Serialize(message) });

    string Drop(object action)
    {
        var name = $"{++n:D4}.json";
        File.WriteAllText(Path.Combine(Page, name + ".tmp"), JsonSerializer.Serialize(action));
        File.Move(Path.Combine(Page, name + ".tmp"), Path.Combine(Page, "in", name));
        return name;
    }

    /// <summary>The page fetches a URL; the answer's status and body.</summary>
    public (int Status, byte[] Body) Fetch(string url, string method = "GET", string? body = null)
    {
        var name = Drop(new { fetch = url, method, body });
        var outFile = Path.Combine(Page, "out", name);
        Until(() => File.Exists(outFile), "the answer to " + url);
        var all = File.ReadAllBytes(outFile);
        var head = Encoding.UTF8.GetString(all, 0, Math.Min(all.Length, 4096));
        int status = int.Parse(head[..head.IndexOf('\r')]);
        int at = head.IndexOf("\r\n\r\n", StringComparison.Ordinal) + 4;
        return (status, all[at..]);
    }

    public void Navigate(string url) => Drop(new { navigate = url });

    /// <summary>xdotool on this display; its output.</summary>
    public string X(params string[] args)
    {
        var p = Process.Start(Info("xdotool", args))!;
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o.Trim();
    }

    /// <summary>Waits for a window whose title contains name; its id (the newest such window).</summary>
    public string Window(string name)
    {
        string id = "";
        Until(() => (id = X("search", "--onlyvisible", "--name", name).Split('\n')[^1]).Length > 0, "a window named " + name);
        return id;
    }

    /// <summary>Keys to the window named, after making it the active one.</summary>
    public void Keys(string window, params string[] keys)
    {
        X("windowfocus", "--sync", Window(window));
        foreach (var k in keys) { X("key", "--clearmodifiers", k); Thread.Sleep(400); }
    }

    /// <summary>Opens the File menu with the mouse and picks the item by its underlined letter.</summary>
    public void FileMenu(string window, string letter)
    {
        X("mousemove", "--window", Window(window), "30", "13", "click", "1");
        Thread.Sleep(600);
        X("key", "--clearmodifiers", letter);
    }

    public void Dispose()
    {
        foreach (var p in runs) { try { if (!p.HasExited) p.Kill(true); } catch { } }
        try { xvfb.Kill(true); } catch { }
        try { Directory.Delete(Root, true); } catch { }
    }
}
