using Avalonia.Headless.XUnit;
using Dictation.Core.Ports;
using Dictation.Core.Services;
using Dictation.Whisper;
using DictationUiLib.Services;
using IxleZo.Dictation;
using LorveTor.Core.Repositories;
using LorveTor.Core.Settings;
using Xunit;

namespace Dictation.Tests;

[Collection("desktop")]
public class PushToTalkTests
{
    private sealed class RecordingInjector : ITextInjector
    {
        public readonly List<string> Texts = [];
        public Task InjectAsync(string text, CancellationToken ct = default) { Texts.Add(text); return Task.CompletedTask; }
    }

    private sealed class FixedBackend : IWhisperTranscriptionBackend
    {
        public string Text = "words";
        public Task<string> TranscribeAsync(ReadOnlyMemory<byte> pcm16Le, int sampleRate, string languageHint, CancellationToken ct) =>
            Task.FromResult(Text);
    }

    /// <summary>A microphone that records one second of silence, whatever the hold time.</summary>
    private sealed class SilentCapture : IAudioCapture
    {
        public string CaptureId => "silent";
        public int SampleRate => 16000;
        public event Action<float>? InputLevelChanged;
        public Task StartAsync(CancellationToken ct = default) => Task.CompletedTask;
        public Task<byte[]> GetAccumulatedPcm16LeSnapshotAsync(CancellationToken ct = default) => Task.FromResult(new byte[32000]);
        public Task<byte[]> StopAndGetPcm16LeAsync(CancellationToken ct = default) => Task.FromResult(new byte[32000]);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private static (DictationProductionCoordinator Coordinator, List<string> Status, List<bool> Listening) Watch(DictationProductionCoordinator coordinator)
    {
        var status = new List<string>();
        var listening = new List<bool>();
        coordinator.StatusChanged += s => { lock (status) status.Add(s); };
        coordinator.ListeningChanged += l => { lock (listening) listening.Add(l); };
        return (coordinator, status, listening);
    }

    [AvaloniaFact]
    public async Task Key_down_records_and_key_up_transcribes_and_injects_into_the_focused_app()
    {
        DictationRuntime.ConfigurePaths(TestSupport.NewTempDirectory());
        var settings = new DictationSettings { Enabled = true, BaseLanguage = "en", WhisperModelTier = "tiny", MicrophoneDeviceId = "virtmic" };
        WhisperModelCatalog.SyncResolvedModel(settings);
        Directory.CreateDirectory(WhisperGgmlModelRepository.DefaultCacheRoot);
        File.Copy(TestSupport.TinyModelPath, WhisperGgmlModelRepository.CreateDefault().ResolveModelPath(settings.WhisperModel));
        await using var backend = DictationRuntime.CreateBackend(settings);
        var injector = new RecordingInjector();
        var (coordinator, status, listening) = Watch(DictationRuntime.CreateCoordinator(() => backend.Service, () => injector));

        await coordinator.OnPushToTalkAsync(true);
        Assert.True(backend.Service.IsListening, string.Join(" | ", status));
        await TestSupport.SpeakIntoMicrophoneAsync("hello world");
        await coordinator.OnPushToTalkAsync(false);

        Assert.False(backend.Service.IsListening);
        Assert.Equal([backend.Service.LastTranscript], injector.Texts);
        Assert.NotEmpty(injector.Texts[0]);
        Assert.Equal([true, false], listening);
        Assert.Contains($"Injected {injector.Texts[0].Length} characters into the focused application.", status);
        await coordinator.DisposeAsync();
    }

    [AvaloniaFact]
    public async Task Short_hold_pastes_nothing_and_a_quiet_mic_without_speech_warns()
    {
        var injector = new RecordingInjector();
        var backend = new FixedBackend();
        var service = new DictationService(new DictationServiceOptions
        {
            Capture = new SilentCapture(),
            SpeechToText = new WhisperSpeechToText(new WhisperSpeechToTextOptions { ModelPath = "unused", Backend = backend }),
        });
        var (coordinator, status, listening) = Watch(DictationRuntime.CreateCoordinator(() => service, () => injector));

        await coordinator.OnPushToTalkAsync(true);
        await Task.Delay(DictationTranscriptQuality.MinHoldBeforeAcceptRelease / 3);
        await coordinator.OnPushToTalkAsync(false);
        Assert.False(service.IsListening);
        Assert.Equal("words", service.LastTranscript);
        Assert.Empty(injector.Texts);
        Assert.Empty(status);

        backend.Text = string.Empty;
        await coordinator.OnPushToTalkAsync(true);
        await Task.Delay(DictationTranscriptQuality.MinCaptureForLowMicWarning + TimeSpan.FromMilliseconds(300));
        await coordinator.OnPushToTalkAsync(false);

        Assert.Empty(injector.Texts);
        Assert.Equal([true, false, true, false], listening);
        Assert.Equal(["No clear speech and mic level stayed low — check the selected microphone."], status);
        await coordinator.DisposeAsync();
    }
}
