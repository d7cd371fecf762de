using Dictation.Core.Ports;
using LorveTor.Core.Abstractions;

namespace Dictation.Core.Services;

public sealed class DictationServiceOptions
{
    public required IAudioCapture Capture { get; init; }
    public required ISpeechToText SpeechToText { get; init; }

    /// <summary>Receives each final transcript; the production wiring pastes through the coordinator instead.</summary>
    public ITextInjector TextInjector { get; init; } = new NoOpTextInjector();

    /// <summary>Where the Whisper model comes from; null means the engine needs no model download.</summary>
    public IModelRepository? ModelRepository { get; init; }
    public string WhisperModelId { get; init; } = string.Empty;
    public IDictationExperimentHost? ExperimentHost { get; init; }
}

/// <summary>Text injector that drops the text (the focus injector pastes it instead).</summary>
public sealed class NoOpTextInjector : ITextInjector
{
    public Task InjectAsync(string text, CancellationToken ct = default) => Task.CompletedTask;
}
