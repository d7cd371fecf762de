// The embed host: a native window docked into the page's slot, popped out and put back.
using System.Text.Json;
using Xunit;

namespace DesktopWin.Tests;

public class EmbedTests
{
    [Fact]
    public void A_native_window_docks_pops_out_and_goes_back()
    {
        using var s = new Shell();
        s.Open();
        s.Post(new { dtNativeEmbed = new { op = "want", mods = new { nest = new { embed = true } } }, rq = "w1" });
        s.Post(new { dtNativeNest = new { op = "begin", id = "n1", name = "Roof nest" }, rq = "n1" });
        s.Post(new { dtNativeNest = new { op = "sheet", id = "n1", w = 2400, l = 1200, parts = new[] { new { mark = "A", id = "p1", w = 300, l = 200, x = 20, y = 20 } } }, rq = "n2" });
        s.Post(new { dtNativeNest = new { op = "show", id = "n1" }, rq = "n3" });
        Shell.Until(() => s.Log.Contains("{\"op\":\"opened\",\"mod\":\"nest\",\"pop\":false}"), "the window docked");
        s.Post(new { dtNativeEmbed = new { op = "place", mod = "nest", on = true, rect = new { x = 100, y = 80, w = 700, h = 500, vw = 1200, vh = 700 } }, rq = "e1" });
        Assert.True(Reply(s, "e1").GetProperty("shown").GetBoolean());
        s.Post(new { dtNativeEmbed = new { op = "pop", mod = "nest" }, rq = "e2" });
        Assert.True(Reply(s, "e2").GetProperty("popped").GetBoolean());
        s.Window("Roof nest");
        s.Post(new { dtNativeEmbed = new { op = "back", mod = "nest" }, rq = "e3" });
        Assert.False(Reply(s, "e3").GetProperty("popped").GetBoolean());
        s.Post(new { dtNativeEmbed = new { op = "state" }, rq = "e4" });
        var st = Reply(s, "e4").GetProperty("nest");
        Assert.True(st.GetProperty("shown").GetBoolean());
        Assert.True(st.GetProperty("w").GetInt32() > 100);
    }

    /// <summary>The result of the embed host's reply to request rq.</summary>
    static JsonElement Reply(Shell s, string rq)
    {
        JsonElement r = default;
        Shell.Until(() =>
        {
            foreach (var l in s.Log.Split('\n'))
                if (l.StartsWith("post ") && l.Contains($"\"dtNativeEmbedBack\":\"{rq}\""))
                { r = JsonDocument.Parse(l[5..]).RootElement.GetProperty("result").Clone(); return true; }
            return false;
        }, "the reply to " + rq);
        return r;
    }
}
