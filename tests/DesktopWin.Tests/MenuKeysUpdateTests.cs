// Menus under Mono: a plain letter that is a menu's mnemonic reaches the focused screen, and
// File › Check for Updates, answered by hand, asks once and then ends and starts the installer.
using Xunit;

namespace DesktopWin.Tests;

public class MenuKeysUpdateTests
{
    [Fact]
    public void Plain_letters_that_name_menus_reach_the_focused_table()
    {
        using var s = new Shell();
        s.Open();
        s.Post(new { dtNativeCrm = new { op = "list", seq = 1, pg = "orgs", st = "orgs", cols = new object[] { new { label = "Organisation" } } }, rq = "l1" });
        s.Post(new { dtNativeCrm = new { op = "rows", seq = 1, rows = new[] { new { id = "O1", h = "fivex", cells = new object[] { new { t = "Fivex" } } } } }, rq = "r1" });
        s.Post(new { dtNativeCrm = new { op = "commit", seq = 1 }, rq = "c1" });
        s.Post(new { dtNativeCrm = new { op = "place", on = true, rect = new { x = 0, y = 0, w = 1000, h = 600, vw = 1000, vh = 600 } }, rq = "p1" });
        Shell.Until(() => s.Log.Contains("{\"dtNativeCrmBack\":\"p1\",\"result\":{\"ok\":true,\"shown\":true}}"), "the table");
        Thread.Sleep(800);
        s.X("mousemove", "--window", s.Window("Driven Takeoff"), "500", "400", "click", "1");
        s.X("key", "--clearmodifiers", "f", "v", "x");                  // File's, View's and Exit's letters
        Shell.Until(() => s.Log.Contains("DT_NATCRM.fromNative({\"op\":\"search\",\"q\":\"fvx\"})"), "the letters typed into the table's filter");
    }

    [Fact]
    public void Check_for_updates_from_the_menu_asks_once_then_ends_and_installs()
    {
        var (shell, listener, asked, ran) = UpdateTests.Feed();
        using var s = shell;
        using var http = listener;
        // Its own temp folder, where the installer is downloaded.
        var p = s.Start(Array.Empty<string>(), new() { ["TMPDIR"] = s.Root });
        Shell.Until(() => s.Log.Contains("resp 200 https://takeoff.desktop/"), "the page to load");
        var shown = DateTime.UtcNow;
        s.FileMenu("Driven Takeoff", "u");
        s.Keys("Driven Takeoff updates", "Return");                    // "Version 2.0.0 is downloading..."
        s.Window("is ready");
        // The timer's first check, 20 seconds after the window shows, finds the question still open.
        Thread.Sleep(Math.Max(0, (int)(shown.AddSeconds(25) - DateTime.UtcNow).TotalMilliseconds));
        lock (asked) Assert.Equal(1, asked.Count(a => a == "/latest.json"));
        s.Keys("is ready", "Return");                                  // "Restart now to use it": yes
        Shell.Until(() => File.Exists(ran), "the installer to run");
        Assert.True(p.WaitForExit(20000));
        lock (asked) Assert.Equal(1, asked.Count(a => a == "/setup.exe"));
    }
}
