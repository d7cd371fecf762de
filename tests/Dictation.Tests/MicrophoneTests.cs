using Dictation.Audio.Linux;
using DictationUiLib.Services;
using Xunit;

namespace Dictation.Tests;

[Collection("desktop")]
public class MicrophoneTests
{
    [Fact]
    public async Task Lists_the_pulse_microphone_and_records_speech_played_into_it()
    {
        var choices = MicrophoneDeviceChoices.ListDevices();
        Assert.Equal(string.Empty, choices[0].Id);
        Assert.Contains(choices, c => c.Id == "virtmic");
        Assert.DoesNotContain(choices, c => c.Id.EndsWith(".monitor"));

        await using var capture = new PulseAudioCapture("virtmic");
        var levels = new List<float>();
        capture.InputLevelChanged += level => { lock (levels) levels.Add(level); };
        await capture.StartAsync(TestContext.Current.CancellationToken);
        await TestSupport.SpeakIntoMicrophoneAsync("testing the microphone");
        var snapshot = await capture.GetAccumulatedPcm16LeSnapshotAsync(TestContext.Current.CancellationToken);
        var pcm = await capture.StopAndGetPcm16LeAsync(TestContext.Current.CancellationToken);

        Assert.True(pcm.Length >= snapshot.Length && pcm.Length > 16000, $"recorded {pcm.Length} bytes");
        Assert.True(Dictation.Core.Audio.PcmInputLevel.PeakFromPcm16Le(pcm) > 0.1f, "speech should reach the microphone");
        lock (levels)
            Assert.Contains(levels, level => level > 0.1f);
    }
}
