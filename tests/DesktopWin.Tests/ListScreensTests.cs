// The lists, CRM, production, report, worklist, job page and ads jobs of DesktopWin, each run from
// the program's start under Mono and Xvfb: the page's messages go in through the WebView2
// stand-in's page folder, the user's clicks through xdotool, and what the program tells the page
// is read back from the page log.
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace DesktopWin.Tests;

public class ListScreensTests
{
    const string Win = "Driven Takeoff";
    static readonly object Rect = new { x = 0, y = 0, w = 1000, h = 600, vw = 1000, vh = 600 };

    static void Click(Shell s, int x, int y, int times = 1) =>
        s.X("mousemove", "--window", s.Window(Win), x.ToString(), y.ToString(), "click", "--repeat", times.ToString(), "--delay", "120", "1");

    static void Wait(Shell s, string what) => Shell.Until(() => s.Log.Contains(what), what);

    [Theory]
    [InlineData("dtNativeJobs", "DT_NATJOBS")]
    [InlineData("dtNativeInv", "DT_NATINV")]
    [InlineData("dtNativePur", "DT_NATPUR")]
    [InlineData("dtNativeHire", "DT_NATHIRE")]
    public void A_list_shows_the_pages_rows_sorts_them_and_opens_the_one_picked(string key, string bridge)
    {
        using var s = new Shell();
        s.Open();
        object M(object o, string rq) => new Dictionary<string, object> { [key] = o, ["rq"] = rq };
        s.Post(M(new { op = "list", seq = 1, title = "Records", cols = new object[] { new { label = "No." }, new { label = "Client" }, new { label = "Value", num = true } } }, "a"));
        s.Post(M(new { op = "rows", seq = 1, rows = new object[] {
            new { id = "R1", h = "r1 acme", cells = new object[] { new { t = "R-001" }, new { t = "Acme" }, new { t = "$1,200", v = 1200 } } },
            new { id = "R2", h = "r2 bolt", cells = new object[] { new { t = "R-002" }, new { t = "Bolt" }, new { t = "$9,000", v = 9000 } } },
            new { id = "R3", h = "r3 cobalt", cells = new object[] { new { t = "R-003" }, new { t = "Cobalt" }, new { t = "$450", v = 450 } } } } }, "b"));
        s.Post(M(new { op = "commit", seq = 1 }, "c"));
        s.Post(M(new { op = "place", on = true, rect = Rect }, "d"));
        Wait(s, $"{{\"{key}Back\":\"d\",\"result\":{{\"ok\":true,\"shown\":true}}}}");
        Thread.Sleep(800);
        Click(s, 1098, 163);             // the Value header: largest first
        Click(s, 248, 197);              // the first row now
        Wait(s, bridge + ".fromNative({\"op\":\"open\",\"row\":\"R2\"})");
    }

    [Fact]
    public void The_crm_table_takes_a_new_commit_and_a_tick_and_a_deal_is_dragged_across_the_board()
    {
        using var s = new Shell();
        s.Open();
        object Row(string id, string name, int tk) => new { id, h = name.ToLowerInvariant(), tk, cells = new object[] { new { t = name }, new { t = "02 9999 0000" } } };
        object List(int seq) => new { dtNativeCrm = new { op = "list", seq, pg = "orgs", st = "orgs", ticks = true, cols = new object[] { new { label = "Organisation" }, new { label = "Phone" } } }, rq = "l" + seq };
        s.Post(List(1));
        s.Post(new { dtNativeCrm = new { op = "rows", seq = 1, rows = new[] { Row("O1", "Acme Steel", 0) } }, rq = "r1" });
        s.Post(new { dtNativeCrm = new { op = "commit", seq = 1 }, rq = "c1" });
        s.Post(new { dtNativeCrm = new { op = "place", on = true, rect = Rect }, rq = "p1" });
        // The page edits the list and commits it again; the table takes it in place.
        s.Post(List(2));
        s.Post(new { dtNativeCrm = new { op = "rows", seq = 2, rows = new[] { Row("O2", "Bolt Pty", 0), Row("O3", "Cobalt", 1) } }, rq = "r2" });
        s.Post(new { dtNativeCrm = new { op = "commit", seq = 2 }, rq = "c2" });
        Wait(s, "{\"dtNativeCrmBack\":\"c2\",\"result\":{\"ok\":true,\"rows\":2}}");
        Thread.Sleep(800);
        Click(s, 18, 86);                // the first row's tick
        Wait(s, "DT_NATCRM.fromNative({\"op\":\"tick\",\"row\":\"O2\"})");

        s.Post(new { dtNativeCrm = new { op = "list", seq = 3, kind = "board", pg = "deals", st = "deals", boards = new[] { new { h = new[] { "Sales pipeline" }, cols = new object[] {
            new { k = "lead", name = "Lead", sum = "$5,000", n = "1" }, new { k = "quote", name = "Quoted", sum = "$0", n = "0" } } } } }, rq = "l3" });
        s.Post(new { dtNativeCrm = new { op = "rows", seq = 3, rows = new object[] { new { id = "D1", b = 0, c = 0, h = "shed", lines = new object[] { new { t = "Shed for Acme", w = 1 }, new { t = "$5,000" } } } } }, rq = "r3" });
        s.Post(new { dtNativeCrm = new { op = "commit", seq = 3 }, rq = "c3" });
        Wait(s, "\"dtNativeCrmBack\":\"c3\"");
        Thread.Sleep(800);
        var w = s.Window(Win);
        s.X("mousemove", "--window", w, "143", "140", "mousedown", "1");
        s.X("mousemove", "--window", w, "250", "142");
        s.X("mousemove", "--window", w, "418", "140", "mouseup", "1");
        Wait(s, "DT_NATCRM.fromNative({\"op\":\"drop\",\"row\":\"D1\",\"b\":0,\"c\":1,\"k\":\"quote\"})");
    }

    [Fact]
    public void The_production_list_opens_a_row_and_runs_a_rows_own_action()
    {
        using var s = new Shell();
        s.Open();
        s.Post(new { dtNativeProd = new { op = "list", seq = 1, screen = "prod", st = "a", title = "Production", sub = "This week", search = true,
            panels = new[] { new { title = "Needs attention", items = new object[] { new { t = "J-002 waiting on steel", acts = new[] { new { k = "chase", label = "Chase" } } } } } },
            cols = new object[] { new { label = "Job" }, new { label = "Customer" }, new { label = "Items", num = true } } }, rq = "a" });
        s.Post(new { dtNativeProd = new { op = "rows", seq = 1, rows = new object[] {
            new { id = "J1", h = "j-001 acme", bar = 0.5, cells = new object[] { new { t = "J-001", s = "Shed" }, new { t = "Acme" }, new { t = "12" } }, acts = new[] { new { k = "done", label = "Done", c = 2 } } },
            new { id = "J2", h = "j-002 bolt", cells = new object[] { new { t = "J-002" }, new { t = "Bolt" }, new { t = "4" } } } } }, rq = "b" });
        s.Post(new { dtNativeProd = new { op = "commit", seq = 1 }, rq = "c" });
        s.Post(new { dtNativeProd = new { op = "place", on = true, rect = Rect }, rq = "d" });
        Wait(s, "{\"dtNativeProdBack\":\"d\",\"result\":{\"ok\":true,\"shown\":true}}");
        Thread.Sleep(800);
        Click(s, 48, 312);               // the row J-002
        Wait(s, "DT_NATPROD.fromNative({\"op\":\"open\",\"row\":\"J2\"})");
        Click(s, 1120, 262);             // J-001's own Done button
        Wait(s, "DT_NATPROD.fromNative({\"op\":\"act\",\"row\":\"J1\",\"k\":\"done\"})");
    }

    [Fact]
    public void A_report_is_laid_out_from_its_blocks_and_its_print_and_rows_reach_the_page()
    {
        using var s = new Shell();
        s.Open();
        s.Post(new { dtNativeRep = new { op = "list", seq = 1, screen = "sales", st = "m", search = true, blocks = new object[] {
            new { kind = "h", t = "Sales this month", lv = 2 },
            new { kind = "ctl", acts = new[] { new { k = "print", label = "Print" } } },
            new { kind = "table", cols = new object[] { new { label = "Job" }, new { label = "Value", num = true } } } } }, rq = "a" });
        // Rows for a block that is not a table are refused.
        s.Post(new { dtNativeRep = new { op = "rows", seq = 1, b = 0, rows = new object[0] }, rq = "x" });
        s.Post(new { dtNativeRep = new { op = "rows", seq = 1, b = 2, rows = new object[] {
            new { id = "J1", open = true, cells = new object[] { new { t = "J-101" }, new { t = "$9,000" } } },
            new { id = "J2", open = true, cells = new object[] { new { t = "J-102" }, new { t = "$3,400" } } } } }, rq = "b" });
        s.Post(new { dtNativeRep = new { op = "commit", seq = 1 }, rq = "c" });
        s.Post(new { dtNativeRep = new { op = "place", on = true, rect = Rect }, rq = "d" });
        Wait(s, "{\"dtNativeRepBack\":\"d\",\"result\":{\"ok\":true,\"shown\":true}}");
        Assert.Contains("{\"dtNativeRepBack\":\"x\",\"error\":\"no such table\"}", s.Log);
        Thread.Sleep(800);
        Click(s, 46, 130);               // Print
        Wait(s, "DT_NATREP.fromNative({\"op\":\"act\",\"k\":\"print\"})");
        Click(s, 43, 232);               // the row J-102
        Wait(s, "DT_NATREP.fromNative({\"op\":\"open\",\"row\":\"J2\"})");
    }

    /// <summary>Answers the page-side fetch the program asked for through dtNatWin1743.fetch.</summary>
    static void Got(Shell s, string path, object body)
    {
        var re = new Regex("dtNatWin1743\\.fetch\\(\"(g\\d+)\",\"" + Regex.Escape(path));
        Shell.Until(() => re.IsMatch(s.Log), "the fetch of " + path);
        s.Post(new { dtNatWin1743Got = new { id = re.Match(s.Log).Groups[1].Value, text = JsonSerializer.Serialize(body) } });
    }

    [Fact]
    public void The_worklist_boots_its_rules_lists_the_jobs_sorts_them_and_opens_one()
    {
        using var s = new Shell();
        s.Open();
        s.Post(new { dtNatWin1743 = new { ch = "headless", o = new { op = "show", ws = "de", page = "draft", rect = Rect } }, rq = "h1" });
        Got(s, "/api/auth/me", new { profile = new { id = "ann", name = "Ann" } });
        Got(s, "/api/hl/records?ws=de", new { jobs = new object[] {
            new { id = "1", no = "J-101", name = "Shed", client = "Acme", st = "draft", value = 1200 },
            new { id = "2", no = "J-102", name = "Barn", client = "Bolt", st = "draft", value = 9000 },
            new { id = "3", no = "J-103", name = "Gate", client = "Cobalt", st = "won", value = 450 } } });
        Thread.Sleep(2500);
        Click(s, 58, 428, 2);            // the first row: J-102, the rules sort by number, newest first
        Wait(s, "DT_HL1742.open(\"job\",\"2\")");
        Click(s, 1114, 341);             // the sort direction: oldest first
        Thread.Sleep(800);
        Click(s, 58, 428, 2);
        Wait(s, "DT_HL1742.open(\"job\",\"1\")");
    }

    [Fact]
    public void The_job_page_is_priced_by_its_rules_and_an_edited_line_goes_back_to_the_page()
    {
        using var s = new Shell();
        s.Open();
        object Data(string status) => new { S = new { job = new { name = "Farm shed", no = "J-204", client = "Acme", status },
            mlines = new object[] { new { id = "a", desc = "Portal frame", qty = 2, unit = "ea", rate = 1500 }, new { id = "b", desc = "Roofing", qty = 40, unit = "m2", mat = 30, lab = 12 } } },
            lf = new[] { new[] { "rate" }, new[] { "mat", "lab" } }, ed = "lines", ui = new { rows = new[] { new { id = "a", opt = new { t = "Optional", on = false } } } } };
        s.Post(new { dtNatWin1743 = new { ch = "job", o = new { op = "show", on = true, rect = Rect, data = new { ui = new { } } } }, rq = "j0" });
        Wait(s, "{\"dtNatWin1743Back\":\"j0\",\"result\":{\"ok\":true,\"priced\":false,\"shown\":false,\"why\":\"the data holds no job\"}}");
        s.Post(new { dtNatWin1743 = new { ch = "job", o = new { op = "show", on = true, rect = Rect, data = Data("sent") } }, rq = "j1" });
        Shell.Until(() => Regex.IsMatch(s.Log, "\"dtNatWin1743Back\":\"j1\".*\"priced\":true,\"shown\":true.*\"can\":false"), "a sent job, locked");
        s.Post(new { dtNatWin1743 = new { ch = "job", o = new { op = "show", on = true, rect = Rect, data = Data("draft") } }, rq = "j2" });
        Shell.Until(() => Regex.IsMatch(s.Log, "\"dtNatWin1743Back\":\"j2\".*\"priced\":true,\"shown\":true.*\"can\":true"), "a draft job, open");
        Thread.Sleep(1000);
        const string totals = "-crop 390x250+790+190 +repage -format %#";
        var before = PdfScreenTests.Shot(s, totals);
        Click(s, 148, 482);              // the first line's quantity
        s.X("key", "--clearmodifiers", "End", "BackSpace", "BackSpace", "3", "Return");
        Wait(s, "DT_NATJOB.fromNative({\"op\":\"edit\",\"id\":\"a\",\"k\":\"qty\",\"v\":\"3\"})");
        // The repriced totals are on screen at once.
        Thread.Sleep(800);
        Assert.NotEqual(before, PdfScreenTests.Shot(s, totals));
        Click(s, 648, 509);              // its Optional toggle
        Wait(s, "DT_NATJOB.fromNative({\"op\":\"opt\",\"id\":\"a\"})");
    }

    [Fact]
    public void The_ads_reader_reads_allowed_pages_in_its_hidden_view_and_reports_to_the_page()
    {
        using var s = new Shell("{\"kind\":\"takeoff\",\"site\":\"https://app.example.test/\"}");
        s.Start();
        // The site can't be reached here; while the program asks whether to work offline, the
        // site's page (still its source) asks for two pages, one of them not an ad library.
        Wait(s, "nav-fail https://app.example.test/");
        var ad = JsonSerializer.Serialize(JsonSerializer.Serialize(new { total = 1, ads = new[] { new { id = "77", who = "Acme", text = "Sheds built to last" } } }));
        File.WriteAllText(Path.Combine(s.Page, "in", "0000.json"), "{\"answer\":{\"window.__dtR\":" + JsonSerializer.Serialize(ad) + "}}");
        s.Post(new { dtAds = new { cmd = "read", id = 7, jobs = new object[] {
            new { url = "https://evil.example.test/ads/library", comp = "X", plat = "fb" },
            new { url = "https://www.facebook.com/ads/library/?q=acme", comp = "Acme", plat = "fb" } } } });
        Wait(s, "\"step\":\"reading\",\"n\":1,\"of\":1,\"comp\":\"Acme\"");
        s.Post(new { dtAds = new { cmd = "read", id = 8, jobs = new object[0] } });
        Wait(s, "{\"step\":\"busy\",\"dtAdsBack\":true,\"id\":\"8\"}");
        Shell.Until(() => s.Log.Contains("script window.__dtR"), "the reader's result asked for in the hidden view", 60);
        Assert.Contains("nav https://www.facebook.com/ads/library/?q=acme", s.Log);
        Assert.DoesNotContain("evil.example.test", s.Log);
        Shell.Until(() => s.Log.Contains("{\"step\":\"done\",\"of\":1,\"dtAdsBack\":true,\"id\":\"7\"}"), "the run to end", 60);
        Assert.Contains("\"step\":\"read\",\"n\":1,\"of\":1,\"comp\":\"Acme\",\"plat\":\"fb\",\"ads\":[{\"id\":\"77\",\"who\":\"Acme\",\"text\":\"Sheds built to last\"}],\"total\":1", s.Log);
    }
}
