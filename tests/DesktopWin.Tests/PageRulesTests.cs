// The generation-2 screens as the page's rules answer them: the PDF screen's step to another sheet,
// the nest designer's plates too large for the stock, and the tube designer's round sections.
// What the rules answer is read off the screen (the sheet list, the plates' flags, the 3D view).
using System.Text.Json;
using Xunit;

namespace DesktopWin.Tests;

public class PageRulesTests
{
    [Fact]
    public void The_pdf_screen_keeps_its_sheet_list_after_a_step_to_another_sheet()
    {
        using var s = new Shell();
        PdfScreenTests.Screen(s);
        Assert.Equal("s2", PdfScreenTests.Step(s, new { op = "sheet", key = "k1", id = "s2", page = 2, req = new { } }).GetProperty("sheet").GetString());
        Thread.Sleep(800);
        s.X("mousemove", "121", "283", "click", "1");                           // sheet s1 in the sheet list
        Shell.Until(() => s.Log.Contains("fromNative({\"op\":\"act\",\"a\":{\"op\":\"sheet\",\"arg\":\"s1\"}})"), "the sheet picked told to the page");
    }

    [Fact]
    public void The_nest_designer_flags_only_the_plate_larger_than_the_stock()
    {
        using var s = new Shell();
        s.Open();
        var job = JsonSerializer.Serialize(new
        {
            name = "Job 42", stock = new { w = 3000, l = 1500 }, gap = 10, plates = new object[]
            {
                new { mark = "B1", desc = "Base", qty = 2, mat = "mild", grade = "250", thk = 10, w = 800, l = 600 },
                new { mark = "L9", desc = "Strap", qty = 1, mat = "mild", grade = "250", thk = 10, w = 3500, l = 200 },
                new { mark = "G2", desc = "Gusset", qty = 4, mat = "mild", grade = "250", thk = 10, w = 300, l = 300 },
            }
        });
        s.Post(new { dtNatWin1743 = new { ch = "nest", o = new { op = "open", state = job, name = "Job 42 nest", sel = 0 } }, rq = "n1" });
        Thread.Sleep(4000);
        // The parts column: a green tick on each plate that fits, a warning circle on the one that doesn't.
        string Count(string colour) => PdfScreenTests.Shot(s, $"-crop 330x440+52+160 +repage -fuzz 3% -fill white -opaque {colour} -fill black +opaque white -format %[fx:mean*w*h]");
        double ticks = double.Parse(Count("rgb(25,48,35)")), warns = double.Parse(Count("rgb(68,56,49)"));
        Assert.True(warns > 0 && ticks > warns, $"ticks {ticks}, warnings {warns}");
    }

    [Fact]
    public void The_tube_designer_draws_a_round_section_round()
    {
        using var s = new Shell();
        s.Open();
        var job = JsonSerializer.Serialize(new
        {
            name = "Rail posts", stock = 6000, parts = new object[]
            {
                new { id = "t1", mark = "P1", profile = "CHS 60.3x3.6", len = 800, qty = 4, cuts = Array.Empty<object>(), holes = Array.Empty<object>() },
                new { id = "t2", mark = "P2", profile = "SHS 60.3x60.3x3.6", len = 800, qty = 4, cuts = Array.Empty<object>(), holes = Array.Empty<object>() },
            }
        });
        s.Post(new { dtNatWin1743 = new { ch = "tube", o = new { op = "open", state = job, name = "Rail posts", sel = 0 } }, rq = "u1" });
        Thread.Sleep(4000);
        // What the 3D view covers of its background: a round tube less than a square one as wide.
        double Drawn() => double.Parse(PdfScreenTests.Shot(s, "-crop 430x370+395+165 +repage -fuzz 10% -fill black -opaque rgb(21,24,28) -fill white +opaque black -format %[fx:mean*w*h]"));
        var round = Drawn();
        s.X("mousemove", "200", "265", "click", "1");                           // the square part P2
        Thread.Sleep(1500);
        var square = Drawn();
        Assert.True(round < 0.85 * square, $"round {round}, square {square}");
    }
}
