/*
 * Checks a configured feed for a signed release list, downloads and verifies the installer for
 * this machine, and hands it on through the static Pending fields and a marker file. On start,
 * CheckLastUpdate must run first. It sets DataDir, reads the edition switches and the test hook,
 * and uses the marker to decide whether the last install failed. After that, an instance built
 * from edition.json runs Check from a timer or from the menu, and an interlocked flag stops two
 * checks from running at once. Everything the user sees goes through Invoke onto the form's
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace DesktopWin;

/// <summary>
/// Checks the update address named in edition.json for a newer version and installs it. The
/// site publishes latest.json, which says what is new, and one installer per Windows. The list is
/// signed; the public key ("updateKey") comes from edition.json, and without it checking is off.
/// </summary>
public sealed class Updater {
    /// <summary>
    /// One client serves every request; the ten-minute timeout leaves room for the installer
    /// download, which is read whole into memory.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Always ends in '/' so relative names resolve beneath it; null when edition.json gives no
    /// "updates" value.
    /// </summary>
    private readonly Uri? feed;
    private readonly string? keyPem;
    private readonly string current;
    private readonly string name;
    private readonly Form ui;
    /// <summary>
    /// Kept in a field so the timer stays reachable and keeps firing.
    /// </summary>
    private System.Threading.Timer? timer;
    /// <summary>
    /// 0 when idle and 1 while a check runs; it is swapped with Interlocked because timer callbacks
    /// and the menu arrive on different threads.
    /// </summary>
    private int busy;

    /// <summary>Where the downloaded installer is waiting to be run.</summary>
    public static string? Pending;
    /// <summary>
    /// Version of the installer in Pending, always set together with it.
    /// </summary>
    public static string? PendingVersion;

    /// <summary>Where this build keeps its working files — the marker and the install log live there.</summary>
    public static string? DataDir;

    /// <summary>
    /// Set from edition.json (winupdOld): run the installer silently straight away and exit,
    /// without writing the marker.
    /// </summary>
    private static bool OldWay;

    /// <summary>
    /// Set from edition.json (winupd1745Off): the installer is not told to wait for this process,
    /// and a running installer does not make this copy close.
    /// </summary>
    public static bool Off1745;

    /// <summary>
    /// Test log. Set only when DT_WINUPD1745_TEST names a file AND edition.json's "updates" address
    /// is a loopback address; then every step writes a line to it and questions are answered
    /// without prompting. DT_WINUPD1745_SLOWQUIT_MS is read into TestSlowQuitMs.
    /// </summary>
    public static string? TestLog;
    /// <summary>
    /// Stays 0 when the variable is missing or not a number.
    /// </summary>
    public static int TestSlowQuitMs;

    public Updater(string appDir, string version, string name, Form ui) {
        current = version;
        this.name = name;
        this.ui = ui;
        try {
            // Any failure here lands in the catch and leaves feed or keyPem null, which turns On
            // off. That covers a missing file, bad JSON, or an "updates" value that is not a valid
            // address.
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(appDir, "edition.json")));
            var updates = doc.RootElement.TryGetProperty("updates", out var u) ? u.GetString() ?? "" : "";
            // The trailing slash matters: resolved against an address ending in /app,
            // "latest.json" would replace app instead of going beneath it.
            if (updates.Length > 0) feed = new(updates.EndsWith('/') ? updates : updates + "/");
            keyPem = doc.RootElement.TryGetProperty("updateKey", out var k) ? k.GetString() : null;
        } catch { /* no edition file — checking stays off */ }
    }

    /// On only when there is somewhere to ask and a key to check the answer with.
    public bool On => feed != null && !string.IsNullOrWhiteSpace(keyPem);

    /// <summary>
    /// Falls back to the temp folder until CheckLastUpdate has set DataDir, so that call must come
    /// first for every run to find the marker in the same place.
    /// </summary>
    private static string Marker => Path.Combine(DataDir ?? Path.GetTempPath(), "update-pending.json");

    private static string Log => Path.Combine(DataDir ?? Path.GetTempPath(), "update-install.log");

    private static void TestInit(string appDir) {
        try {
            var log = Environment.GetEnvironmentVariable("DT_WINUPD1745_TEST");
            if (string.IsNullOrEmpty(log)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(appDir, "edition.json")));
            var updates = doc.RootElement.TryGetProperty("updates", out var u) ? u.GetString() ?? "" : "";
            // The hook switches on only against a loopback feed; with any other address TestLog
            // stays null even when the variable is set.
            if (!Uri.TryCreate(updates, UriKind.Absolute, out var address) || !address.IsLoopback) return;
            TestLog = log;
            int.TryParse(Environment.GetEnvironmentVariable("DT_WINUPD1745_SLOWQUIT_MS"), out TestSlowQuitMs);
        } catch { }
    }

    /// <summary>One line into the test log, retried a few times if the file is busy.</summary>
    public static void T(string m) {
        if (TestLog == null) return;
        // The process id tells apart lines from the old and new copies when both append to the
        // same log.
        var line = $"{DateTime.Now:HH:mm:ss.fff} pid {Environment.ProcessId} {m}{Environment.NewLine}";
        // Up to 20 attempts 25 ms apart, about half a second, before the line is dropped.
        for (var i = 0; i < 20; i++) {
            try { File.AppendAllText(TestLog, line); break; }
            catch { Thread.Sleep(25); }
        }
    }

    /// <summary>A question to the user; while testing, it is logged and answered with <paramref name="test"/>.</summary>
    private static DialogResult Ask(IWin32Window? owner, string text, string title, MessageBoxButtons b, MessageBoxIcon icon, DialogResult test) {
        if (TestLog != null) {
            // Line breaks are flattened so each prompt stays on one log line.
            T($"PROMPT \"{title}\" [{b}] {text.Replace("\r", " ").Replace("\n", " ")} -> answered {test}");
            return test;
        }
        if (owner == null) return MessageBox.Show(text, title, b, icon);
        return MessageBox.Show(owner, text, title, b, icon);
    }

    /// <summary>Writes the marker: the version fetched, the installer's path and how many times this was tried.</summary>
    private static void Remember(string v, string path, int tries) {
        try {
            // Errors are swallowed; with no marker, the next start has nothing to report.
            File.WriteAllText(Marker, JsonSerializer.Serialize(new Dictionary<string, object> { ["version"] = v, ["path"] = path, ["tries"] = tries }));
        } catch { }
    }

    /// <summary>Starts the waiting installer, telling it to wait for this process unless that is switched off.</summary>
    public static void RunPendingInstall(bool quiet = true) {
        // Does nothing unless a check or a retry has set Pending and the file still exists.
        if (Pending == null || !File.Exists(Pending)) return;
        T("starting the installer: " + Pending);
        var watch = Stopwatch.StartNew();
        // With process id 4321, wait becomes " /WAITPID=4321"; Off1745 leaves it empty.
        var wait = Off1745 ? "" : $" /WAITPID={Environment.ProcessId}";
        try {
            // Either way the installer gets /NORESTART and /CLOSEAPPLICATIONS, and its log goes to
            // the file CheckLastUpdate later searches for errors.
            Process.Start(new ProcessStartInfo(Pending, (quiet ? "/VERYSILENT /SUPPRESSMSGBOXES" : "/SILENT") + " /NORESTART /CLOSEAPPLICATIONS /LOG=\"" + Log + "\"" + wait) { UseShellExecute = true });
        } catch (Exception e) {
            T("the installer didn't start: " + e.Message);
        }
        T($"installer started (Windows took {watch.ElapsedMilliseconds} ms to start it)");
    }

    /// <summary>
    /// Read on start: a marker still in place for a newer version means the last update didn't
    /// finish. Returns true when this copy should close — an installer is running, or the user
    /// chose to try again (then Pending is set).
    /// </summary>
    public static bool CheckLastUpdate(string dataDir, string current, string name, string appDir) {
        // Must be set before Marker or Log is read below.
        DataDir = dataDir;
        TestInit(appDir);
        T("start " + current + " " + Environment.ProcessPath);
        try {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(appDir, "edition.json")));
            // Only a JSON true counts; a string "true" or the number 1 leaves the switch off.
            OldWay = doc.RootElement.TryGetProperty("winupdOld", out var old) && old.ValueKind == JsonValueKind.True;
            Off1745 = doc.RootElement.TryGetProperty("winupd1745Off", out var off) && off.ValueKind == JsonValueKind.True;
        } catch { }
        // The old way never writes a marker, so there is nothing to report.
        if (OldWay || !File.Exists(Marker)) return false;
        string? version = null;
        string? path = null;
        var tries = 1;
        try {
            using var doc = JsonDocument.Parse(File.ReadAllText(Marker));
            var r = doc.RootElement;
            version = r.GetProperty("version").GetString();
            path = r.GetProperty("path").GetString();
            // A marker without tries counts as the first attempt; an unreadable marker leaves
            // version null, and the marker is deleted below.
            tries = r.TryGetProperty("tries", out var t) ? t.GetInt32() : 1;
        } catch { }
        // A marker whose version is not newer than this build means nothing failed: a marker for
        // 5.12 while 5.12 is running is removed silently.
        if (version == null || !Newer(version, current)) {
            try { File.Delete(Marker); } catch { }
            return false;
        }
        // An installer still running under the downloaded file's name means this start came early;
        // closing lets the installer replace this copy.
        if (!Off1745 && path != null && Installing(path)) {
            T("an update is being installed: this copy closes (the installer opens the new version)");
            return true;
        }
        var details = "";
        try {
            // Keeps the last two log lines that mention Error, failed or in use, each cut to 160
            // characters; a missing log leaves details empty.
            var lines = File.ReadAllLines(Log)
                .Where(l => l.Contains("Error", StringComparison.OrdinalIgnoreCase) || l.Contains("failed", StringComparison.OrdinalIgnoreCase) || l.Contains("in use", StringComparison.OrdinalIgnoreCase))
                .TakeLast(2);
            details = string.Join("\n", lines.Select(l => l.Length > 160 ? l.Substring(0, 160) : l));
        } catch { }
        var text = $"The update to {name} {version} didn't finish, so this is still {current}." + (details.Length > 0 ? "\n\n" + details : "");
        // Trace: an accepted update writes tries 1. A failure offers a retry, which writes tries
        // 2. A second failure lands here, drops the marker and leaves the timer to download again.
        if (tries >= 2 || path == null || !File.Exists(path)) {
            try { File.Delete(Marker); } catch { }
            Ask(null, text + "\n\nIt will download again and ask in a few minutes. If it still won't install, download the installer from the website and run it.", name + " update", MessageBoxButtons.OK, MessageBoxIcon.Warning, DialogResult.OK);
            return false;
        }
        // The test answer is No, so the retry path is never taken under the hook.
        if (Ask(null, text + "\n\nTry again now? You'll see the installer this time.", name + " update", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, DialogResult.No) != DialogResult.Yes) {
            try { File.Delete(Marker); } catch { }
            return false;
        }
        // Pending is what RunPendingInstall reads; tries goes up by one so that a further failure
        // gives up.
        Pending = path;
        PendingVersion = version;
        Remember(version, path, tries + 1);
        return true;
    }

/// <summary>Check from the menu: the outcome is reported either way.</summary>
public void CheckNow() {
            // A manual check reports every outcome through Say; timer checks stay silent until an
            // update is ready.
            if (On) Check(manual: true);
            else MessageBox.Show("Updates aren't switched on in this copy yet.", "Updates");
        }

/// <summary>Start the checking: soon after opening, then every so often.</summary>
public void Start() {
            if (!On) return;
            // First check 20 seconds after start, then every 30 minutes; the callbacks run on pool
            // threads.
            timer = new(_ => Check(), null, TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(30));
        }

/// <summary>True when a process named after the installer (or its .tmp companion) is running right now.</summary>
private static bool Installing(string path) {
            try {
                // For My-App-update-5.12.exe, the names looked for are My-App-update-5.12 and
                // My-App-update-5.12.tmp.
                var baseName = Path.GetFileNameWithoutExtension(path);
                foreach (var n in new[] { baseName, baseName + ".tmp" }) {
                    var procs = Process.GetProcessesByName(n);
                    var any = procs.Length > 0;
                    // Each Process handle is released before returning.
                    foreach (var p in procs) p.Dispose();
                    if (any) return true;
                }
            } catch { }
            return false;
        }

/// <summary>Is version a later than version b? Versions are dot-separated numbers "5.12".</summary>
public static bool Newer(string a, string b) {
            // Parts that aren't numbers count as 0, so "5.x" equals "5.0".
            static int[] P(string s) => s.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
            var x = P(a);
            var y = P(b);
            // Missing trailing parts count as 0. Newer("5.12", "5.9") sees 5 equal 5, then 12 beat
            // 9, and returns true; Newer("5.1", "5.1.0") finds no difference and returns false.
            for (var i = 0; i < Math.Max(x.Length, y.Length); i++) {
                var p = i < x.Length ? x[i] : 0;
                var q = i < y.Length ? y[i] : 0;
                if (p != q) {
                    return p > q;
                }
            }
            return false;
        }

private void Say(string text) {
            // Invoke moves the box onto the form's thread, because Check may resume on a pool
            // thread, and waits for its OK, so that no later box opens over it (a form under an open
            // box can't close); if the form no longer has a handle, the exception is ignored.
            try { ui.Invoke(new Action(() => MessageBox.Show(ui, text, name + " updates", MessageBoxButtons.OK, MessageBoxIcon.Information))); }
            catch { }
        }

private async void Check(bool manual = false) {
            if (!On) return;
            // If a check is already running, the new one returns at once; only a manual one says
            // so.
            if (Interlocked.Exchange(ref busy, 1) == 1) { if (manual) Say("Already checking. If there is a newer version you will be asked to restart when it has downloaded."); return; }
            try {
                byte[] man;
                byte[] sig;
                // The list is kept as the exact downloaded bytes, because the signature covers
                // those bytes, and it is parsed only after it verifies.
                man = await http.GetByteArrayAsync(new Uri(feed!, "latest.json"));
                // The signature file holds base64 text; Trim drops a trailing newline before
                // decoding.
                sig = Convert.FromBase64String((await http.GetStringAsync(new Uri(feed!, "latest.json.sig"))).Trim());
                // ECDSA over SHA-256 with a DER-encoded signature; a key that fails to import
                // throws and ends in the catch below.
                if (!EcP256.Verify(keyPem!, man, sig)) { if (manual) Say("The update list could not be verified, so nothing was installed. This computer has " + current + "."); return; }
                using var doc = JsonDocument.Parse(man);
                var l = doc.RootElement;
                var v = l.GetProperty("version").GetString();
                var arm = false;
                try { arm = RuntimeInformation.OSArchitecture == Architecture.Arm64; } catch { }
                JsonElement p1 = default;
                var platOk = v != null &&
                    ((arm && l.TryGetProperty("windows-arm64", out p1)) || l.TryGetProperty("windows", out p1));
                if (v == null || !Newer(v, current) || !platOk) { if (manual) Say("This computer has " + current + ", and that is the newest version."); return; }
                if (manual) Say("Version " + v + " is downloading (this computer has " + current + "). You will be asked to restart when it is ready.");
                var file = p1.GetProperty("url").GetString()!;
                var want = p1.GetProperty("sha256").GetString()?.ToLowerInvariant();
                // url is resolved against feed, so a relative name comes from the feed folder and
                // an absolute address is used as given.
                var data = await http.GetByteArrayAsync(new Uri(feed!, file));
                // Both sides are compared as lowercase hex, so the list may give the digest in
                // either case.
                if (Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant() != want) { if (manual) Say("The download did not match its checksum, so it was not installed. Try again in a minute."); return; }
                // For name "My App" and version 5.12 this is My-App-update-5.12.exe in the temp
                // folder, the name Installing looks for.
                var path = Path.Combine(Path.GetTempPath(), name.Replace(' ', '-') + "-update-" + v + ".exe");
                await File.WriteAllBytesAsync(path, data);
                Runnable.Mark(path);
                var notes = l.TryGetProperty("notes", out var n) ? n.GetString() ?? "" : "";
                // Everything inside runs on the form's thread, and the check stays busy until it is
                // answered; answering No leaves the file on disk with no marker, so the next check
                // downloads it again.
                ui.Invoke(new Action(() => {
                    if (Ask(ui, (notes.Length > 0 ? notes + "\n\n" : "") + "Restart now to use it. Your work is saved.", name + " " + v + " is ready", MessageBoxButtons.YesNo, MessageBoxIcon.Information, DialogResult.Yes) != DialogResult.Yes) return;
                    if (OldWay) {
                        // The old way starts the installer at once, with no wait for this process
                        // and no marker, and then exits.
                        try { Process.Start(new ProcessStartInfo(path, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true }); Application.Exit(); }
                        catch { }
                        return;
                    }
                    // The marker starts at tries 1, which CheckLastUpdate counts on the next
                    // start.
                    Pending = path; PendingVersion = v; Remember(v!, path, 1);
                    Application.Exit();
                }));
            } catch (Exception e) { if (manual) Say("Could not reach the update address (" + feed + ").\n\n" + e.Message + "\n\nThis computer has " + current + "."); }
            finally { Interlocked.Exchange(ref busy, 0); }
        }
}
