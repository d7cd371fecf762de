/*
 * Starts the ixlezo. When the first two arguments are "--pdf-worker" and a cache folder, it
 * runs only the line-based PDF worker loop, with no window. A normal launch reads the edition,
 * creates the per-user data folder and lets a newer installed copy take over. It then takes a
 * per-user named mutex so only one window runs; a launch that loses the mutex leaves its file
 * paths in the first launch's inbox folder and exits. The winner either runs a pending install at
 * once or opens the main window. After the window closes it stops the shared state and runs any
 * install queued meanwhile, releasing the mutex before or after it depending on Updater.Off1745.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DesktopWin;

// ---------------------------------------------------------------------------
//  The ixlezo's entry point: the edition, the one-window lock, the
//  hand-over to the installed copy, pending updates and the PDF worker mode.
// ---------------------------------------------------------------------------

/// <summary>One app, for two audiences. edition.json in the app folder says which one this is: its kind,
/// name, home page, host name and site.</summary>
public sealed class Edition
{
    public string Kind = "takeoff";
    public string Name = "Driven Takeoff";
    public string Home = "/";
    public string Host = "takeoff.desktop";
    public string Site = "";

    public bool IsSims => Kind == "sims";
    /// <summary>
    /// Kind is read first because the name and home defaults depend on IsSims, and Host is always
    /// derived from Kind, never read from the file. A missing or unreadable file keeps the
    /// defaults; a failure part-way keeps the fields already set. For example {"kind":"sims"} gives
    /// Name "SIMS Studio", Home "/m/studio/" and Host "sims.desktop". A "name" set to JSON null
    /// keeps the current Name.
    /// </summary>
    public static Edition Load(string appDir)
    {
        var e = new Edition();
        try
        {
            using var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(appDir, "edition.json")));
            var r = d.RootElement;
            if (r.TryGetProperty("kind", out var k)) e.Kind = k.GetString() ?? e.Kind;
            e.Name = r.TryGetProperty("name", out var v) ? v.GetString() ?? e.Name : (e.IsSims ? "SIMS Studio" : "Driven Takeoff");
            e.Home = r.TryGetProperty("home", out v) ? v.GetString() ?? "/" : (e.IsSims ? "/m/studio/" : "/");
            e.Host = e.IsSims ? "sims.desktop" : "takeoff.desktop";
            e.Site = r.TryGetProperty("site", out v) ? v.GetString() ?? "" : "";
        }
        catch { }
        return e;
    }
}

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Worker mode is checked before any Windows Forms setup, data folder or mutex, so a worker
        // process never counts as a window; args[1] is the cache folder handed to PdfEngine.
        if (args.Length >= 2 && args[0] == "--pdf-worker") { PdfWorker(args[1]); return; }

        ApplicationConfiguration.Initialize();
        var exeDir = AppContext.BaseDirectory;
        var appDir = Path.Combine(exeDir, "app");
        var ed = Edition.Load(appDir);

        // Per user. The folder name IS the edition's name, so the two editions have different ones.
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ed.Name);
        Directory.CreateDirectory(dataDir);

        // When the installed copy is elsewhere and newer than this one, it takes over this launch.
        if (OpenInstalledCopy(exeDir, appDir, args)) return;

        // One window per user. A second launch hands its files to the first and steps back.
        var only = new Mutex(true, @"Local\" + ed.Name.Replace(" ", "") + "-desktop", out var first);
        if (first && !OneWindow.Take(Path.Combine(dataDir, "desktop.lock"))) first = false;
        // The mutex name drops the spaces from the edition name, so "Driven Takeoff" gives
        // Local\DrivenTakeoff-desktop. first is true only for the launch that created the mutex
        // and so holds it.
        try
        {
            var inbox = Path.Combine(dataDir, "open-inbox");
            Directory.CreateDirectory(inbox);
            if (!first)
            {
                // Each existing file becomes its own uniquely named .txt file holding the full
                // path, so launches at the same moment never overwrite one another; arguments that
                // aren't existing files are dropped.
                foreach (var a in args) if (File.Exists(a))
                        File.WriteAllText(Path.Combine(inbox, Guid.NewGuid().ToString("N") + ".txt"), Path.GetFullPath(a));
                return;
            }
            // A missing VERSION file gives an empty version string.
            var ver = File.Exists(Path.Combine(appDir, "VERSION")) ? File.ReadAllText(Path.Combine(appDir, "VERSION")).Trim() : "";
            // A pending update installs before the window opens.
            if (Updater.CheckLastUpdate(dataDir, ver, ed.Name, appDir))
            {
                try { only.ReleaseMutex(); } catch { }   // hand the one-window lock to the installer
                Updater.RunPendingInstall(quiet: false);
                return;
            }
            Native state;
            // If the records can't be opened, the error is shown and the launch ends without a
            // window; the finally block still disposes the mutex.
            try { state = new Native(appDir, dataDir, ed); }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ed.Name + " could not open its records", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            state.AddOpened(args.Where(File.Exists).ToArray());
            Application.Run(new MainForm(state, ed, dataDir, inbox));
            // This runs only after the main window's message loop has ended.
            state.Stop();
            Updater.T("window closed and saved" + (Updater.Pending != null ? "; letting go of the one-window lock, then the installer" : ""));
            if (Updater.Pending != null)
            {
                // With Off1745 set, the lock is released before the installer starts; otherwise
                // the installer runs first and the lock is released after it returns.
                if (Updater.Off1745) { try { only.ReleaseMutex(); } catch { } Updater.RunPendingInstall(quiet: true); }
                else { Updater.RunPendingInstall(quiet: true); try { only.ReleaseMutex(); } catch { } }
            }
        }
        finally { only.Dispose(); }
    }

    /// <summary>
    /// Hands over to THE installed copy if this isn't one.
    /// Returns false to carry on here when this is the installed copy, when there is no
    /// install record, or when what's installed is no newer than what's here.
    /// </summary>
    static bool OpenInstalledCopy(string exeDir, string appDir, string[] args)
    {
        // Paths are compared fully resolved, without a trailing backslash and case-insensitively,
        // so C:\Apps\X\ and c:\apps\x count as the same folder.
        static string Norm(string p) => Path.GetFullPath(p).TrimEnd('\\').ToLowerInvariant();
        try
        {
            string? bundle;
            using (var d = JsonDocument.Parse(File.ReadAllText(Path.Combine(appDir, "edition.json"))))
                bundle = d.RootElement.TryGetProperty("bundle", out var b) ? b.GetString() : null;
            if (string.IsNullOrEmpty(bundle)) return false;
            // The install location comes from this user's uninstall entry, whose key is the bundle
            // name with "_is1" appended; no bundle, no key or no InstallLocation means carrying on
            // here.
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + bundle + "_is1");
            if (k?.GetValue("InstallLocation") is not string dir || string.IsNullOrEmpty(dir)) return false;
            if (Norm(dir) == Norm(exeDir)) return false;          // this IS the installed one
            // Start the installed exe only when both copies carry a VERSION and the installed one is newer.
            var target = Path.Combine(dir, Path.GetFileName(SelfStart.Exe));
            var inner = Path.Combine(dir, "app", "VERSION");
            var mine = Path.Combine(appDir, "VERSION");
            // All three files must exist: the installed exe under this process's own file name,
            // its app\VERSION, and this copy's VERSION.
            if (!File.Exists(target) || !File.Exists(inner) || !File.Exists(mine)) return false;
            // The installed version is passed first, so only a strictly newer installed copy takes
            // over.
            if (!Updater.Newer(File.ReadAllText(inner).Trim(), File.ReadAllText(mine).Trim())) return false;
            var si = new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = dir };
            // ArgumentList passes each argument unchanged, so a path with spaces arrives as one
            // argument.
            foreach (var a in args) si.ArgumentList.Add(a);
            SelfStart.Fix(si, target);
            Process.Start(si);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// The PDF worker: one job per line on standard input, answered on standard output.
    /// Lines:  "open path" (answers "id ID count" first), "sheet ID a b", "thumb ID a",
    ///         "text ID a", "ops ID a"; each answers "ok" or "err why".
    /// </summary>
    static void PdfWorker(string cache)
    {
        var pdf = new PdfEngine(cache, true);
        string? line;
        // The loop ends when standard input closes. Every job gets exactly one final "ok" or "err"
        // line, and "open" gets its id line before that. Error messages have newlines turned into
        // spaces so each answer stays on one line.
        while ((line = Console.In.ReadLine()) != null)
        {
            var p = line.Split(' ');
            try
            {
                // A short line makes p[1] or int.Parse throw, which is answered as an err line
                // like any other failure; an empty line is an unknown job.
                switch (p[0])
                {
                    case "sheet": pdf.DrawSheet(p[1], int.Parse(p[2]), int.Parse(p[3])); break;
                    case "thumb": pdf.Thumb(p[1], int.Parse(p[2])); break;
                    case "text": pdf.Text(p[1], int.Parse(p[2])); break;
                    case "ops": pdf.Ops(p[1], int.Parse(p[2])); break;
                    case "open":
                        // The path is everything after "open ", so spaces in it survive, unlike
                        // the split fields the other jobs use.
                        var r = pdf.Open(File.ReadAllBytes(line[5..]));
                        Console.Out.WriteLine("id " + r["id"] + " " + r["n"]);   break;
                    default: throw new Exception("unknown job");
                }
                Console.Out.WriteLine("ok");
            }
            catch (Exception e) { Console.Out.WriteLine("err " + e.Message.Replace('\n', ' ')); }
            // Flushing after every reply lets the reading process see each answer as soon as it is
            // written.
            Console.Out.Flush();
        }
    }
}
