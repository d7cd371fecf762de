using IxleZo.Updates;
using Xunit;

namespace IxleZo.Tray.Tests;

public class UpdateChannelConfigTests
{
    [Fact]
    public void TryRead_reads_channel_and_feed_from_a_json_file()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, """{ "UpdateChannel": "LIVE", "velopackFeedUrl": " /srv/feed " }""");

        var config = UpdateChannelConfig.TryRead(path);

        Assert.Equal("live", config.UpdateChannel);
        Assert.Equal("/srv/feed", config.VelopackFeedUrl);
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("")]
    public void TryRead_falls_back_to_empty_on_bad_input(string text)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);

        Assert.Same(UpdateChannelConfig.Empty, UpdateChannelConfig.TryRead(path));
        Assert.Same(UpdateChannelConfig.Empty, UpdateChannelConfig.TryRead(Path.Combine(path, "missing.json")));
    }
}
