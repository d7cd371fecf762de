// The shell jobs of DesktopWin, each run through the program's own start under Mono and Xvfb.
using System.Text;
using System.Text.Json;
using Xunit;

namespace DesktopWin.Tests;

public class ShellTests
{
    [Theory]
    [InlineData("{\"kind\":\"takeoff\"}", "Driven Takeoff", "https://takeoff.desktop/")]
    [InlineData("{\"kind\":\"sims\"}", "SIMS Studio", "https://sims.desktop/m/studio/")]
    public void Edition_names_the_window_the_data_folder_and_the_home_page(string edition, string name, string home)
    {
        using var s = new Shell(edition);
        s.Start();
        Shell.Until(() => s.Log.Contains("resp 200 " + home), "the edition's home page");
        s.Window(name);
        Assert.True(File.Exists(Path.Combine(s.Data(name), "records.db")));
    }

    [Fact]
    public void A_second_launch_hands_its_file_to_the_open_window()
    {
        using var s = new Shell();
        s.Open();
        var file = Path.Combine(s.Home, "drawing.pdf");
        File.WriteAllText(file, "%PDF-1.4 x");
        var second = s.Start(file);
        Assert.True(second.WaitForExit(30000));
        Assert.Equal(0, second.ExitCode);
        Shell.Until(() => s.Log.Split('\n').Count(l => l.Contains("DT_DESKTOP.opened()")) >= 2, "the page to be told");
        var (status, body) = s.Fetch("https://takeoff.desktop/__n/opened");
        Assert.Equal(200, status);
        var list = JsonDocument.Parse(body).RootElement;
        Assert.Equal(file, list[0].GetProperty("path").GetString());
        // Each file is handed to the page once.
        Assert.Equal(0, JsonDocument.Parse(s.Fetch("https://takeoff.desktop/__n/opened").Body).RootElement.GetArrayLength());
    }

    [Fact]
    public void The_offline_app_is_answered_by_the_native_core()
    {
        using var s = new Shell();
        s.Open();
        var (st, info) = s.Fetch("https://takeoff.desktop/__n/info");
        Assert.Equal(200, st);
        var i = JsonDocument.Parse(info).RootElement;
        Assert.Equal("Driven Takeoff", i.GetProperty("name").GetString());
        Assert.Equal("1.0.0", i.GetProperty("version").GetString());
        Assert.Contains("DT_DESKTOP", Encoding.UTF8.GetString(s.Fetch("https://takeoff.desktop/jobs/12").Body));
        Assert.Equal(404, s.Fetch("https://takeoff.desktop/nothing.js").Status);
        Assert.Equal(404, s.Fetch("https://takeoff.desktop/../../etc/passwd.txt").Status);
        // No STEP reader ships with the app: the call says so instead of failing.
        Assert.Equal(501, s.Fetch("https://takeoff.desktop/api/step12/read", "POST", "x").Status);
        var (pst, meta) = s.Fetch("https://takeoff.desktop/api/pdf12/open", "POST", Pdf.Make("Hello takeoff"));
        Assert.Equal(200, pst);
        var id = JsonDocument.Parse(meta).RootElement.GetProperty("id").GetString();
        Assert.Contains("Hello takeoff", Encoding.UTF8.GetString(s.Fetch($"https://takeoff.desktop/api/pdf12/{id}/text/1").Body));
        // A character past 0xFFFF, which pdfium gives as two halves.
        var smile = JsonDocument.Parse(s.Fetch("https://takeoff.desktop/api/pdf12/open", "POST", Pdf.Make("Smile A", "<41> <D83DDE00>")).Body).RootElement.GetProperty("id").GetString();
        Assert.Contains(@"Smile \uD83D\uDE00", Encoding.UTF8.GetString(s.Fetch($"https://takeoff.desktop/api/pdf12/{smile}/text/1").Body));
        // A page past the last one is missing, as a missing file is.
        foreach (var call in new[] { "text", "thumb", "ops" }) Assert.Equal(404, s.Fetch($"https://takeoff.desktop/api/pdf12/{id}/{call}/2").Status);
    }

    [Fact]
    public void Full_screen_with_F11_and_exit_from_the_menu()
    {
        using var s = new Shell();
        var p = s.Open();
        s.Keys("Driven Takeoff", "F11");
        Shell.Until(() => s.X("getwindowgeometry", s.Window("Driven Takeoff")).Contains("1280x800"), "full screen");
        s.Keys("Driven Takeoff", "F11", "alt+f", "x");
        Assert.True(p.WaitForExit(20000));
        Assert.Contains("DT_DESKTOP.beforeQuit", s.Log);
    }

    [Fact]
    public void The_connect_page_keeps_the_address_and_an_unreachable_site_offers_offline()
    {
        using var s = new Shell("{\"kind\":\"takeoff\",\"site\":\"ask\"}");
        s.Start();
        Shell.Until(() => s.Log.Contains("html <!doctype html>"), "the connect page");
        s.Navigate("https://takeoff.desktop/__connect?u=takeoff.example.com");
        var online = Path.Combine(s.Data(), "online.json");
        Shell.Until(() => File.Exists(online) && File.ReadAllText(online).Contains("https://takeoff.example.com/"), "online.json");
        Shell.Until(() => s.Log.Contains("nav-fail https://takeoff.example.com/"), "the site to fail");
        // The question "work offline?" is answered yes.
        s.Keys("Driven Takeoff", "Return");
        Shell.Until(() => s.Log.Contains("resp 200 https://takeoff.desktop/"), "the offline app");
        Assert.Contains("\"Offline\":true", File.ReadAllText(online));
        // File > Change address brings the connect page back and leaves offline.
        s.FileMenu("Driven Takeoff", "c");
        Shell.Until(() => s.Log.Split('\n').Count(l => l.StartsWith("html <!doctype html>")) == 2, "the connect page again");
        Assert.Contains("\"Offline\":false", File.ReadAllText(online));
    }

    [Fact]
    public void The_page_saves_a_file_where_the_user_picks()
    {
        using var s = new Shell();
        s.Open();
        var target = Path.Combine(s.Home, "saved-report.txt");
        var answer = Task.Run(() => s.Fetch("https://takeoff.desktop/__n/save?name=report.txt", "POST", "the report"));
        s.Window("Save");
        s.X("key", "--clearmodifiers", "ctrl+a");
        s.X("type", target);
        s.X("key", "Return");
        Assert.Equal(200, answer.Result.Status);
        Assert.Equal("the report", File.ReadAllText(target));
    }

    [Fact]
    public void The_pdf_worker_answers_each_job_on_one_line()
    {
        using var s = new Shell();
        var pdf = Path.Combine(s.Home, "t.pdf");
        File.WriteAllText(pdf, Pdf.Make("Worker text"), Encoding.Latin1);
        var w = s.Start(new[] { "--pdf-worker", Path.Combine(s.Root, "cache") }, drain: false);
        w.StandardInput.WriteLine("open " + pdf);
        var idLine = w.StandardOutput.ReadLine()!;
        Assert.StartsWith("id ", idLine);
        Assert.EndsWith(" 1", idLine);
        var id = idLine.Split(' ')[1];
        Assert.Equal("ok", w.StandardOutput.ReadLine());
        // "open" warms the first sheet and thumbnail up in the background (the app's pool never sends
        // it: its own process opens); the jobs wait for that, so that two writers of one cache file
        // don't meet.
        Shell.Until(() => Directory.GetFiles(Path.Combine(s.Root, "cache"), "thumbhd-1.jpg", SearchOption.AllDirectories).Length == 1, "the warm-up");
        foreach (var job in new[] { $"sheet {id} 1 0", $"thumb {id} 1", $"text {id} 1", $"ops {id} 1" })
        {
            w.StandardInput.WriteLine(job);
            Assert.Equal("ok", w.StandardOutput.ReadLine());
        }
        w.StandardInput.WriteLine("sheet");
        Assert.StartsWith("err ", w.StandardOutput.ReadLine());
        w.StandardInput.Close();
        Assert.True(w.WaitForExit(10000));
        Assert.Contains("Worker text", File.ReadAllText(Directory.GetFiles(Path.Combine(s.Root, "cache"), "text2-1.json", SearchOption.AllDirectories).Single()));
    }
}
