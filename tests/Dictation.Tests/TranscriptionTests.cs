using Dictation.Whisper;
using Xunit;

namespace Dictation.Tests;

public class TranscriptionTests
{
    [Fact]
    public async Task Whisper_loads_the_model_and_transcribes_pcm()
    {
        var speech = new WhisperSpeechToText(new WhisperSpeechToTextOptions { ModelPath = TestSupport.TinyModelPath, LanguageHint = "en" });
        var pcm = new byte[16000 * 2];
        for (var i = 0; i < pcm.Length / 2; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 16000)));

        var text = await speech.TranscribeAsync(pcm, 16000, TestContext.Current.CancellationToken);

        Assert.NotEmpty(text);
        var missing = new WhisperSpeechToText(new WhisperSpeechToTextOptions { ModelPath = TestSupport.TinyModelPath + ".missing" });
        await Assert.ThrowsAsync<FileNotFoundException>(() => missing.TranscribeAsync(pcm, 16000));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => speech.TranscribeAsync(pcm, 44100));
    }
}
