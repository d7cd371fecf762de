/*
 * Adapts a Whisper transcription backend to ISpeechToText. The constructor uses the injected
 * Backend or builds a WhisperNetTranscriptionBackend from ModelPath. TranscribeAsync checks the
 * sample rate, forwards the PCM and language hint, and trims the result.
 */
using Dictation.Core.Ports;
using Dictation.Whisper.Audio;
using Dictation.Whisper.Internal;

namespace Dictation.Whisper;

public sealed class WhisperSpeechToText : ISpeechToText
{
    private const int ExpectedSampleRate = Pcm16LeAudio.WhisperSampleRate;

    private readonly string _modelPath;
    private readonly string? _languageHint;
    private readonly IWhisperTranscriptionBackend _backend;

    public WhisperSpeechToText(WhisperSpeechToTextOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // A blank ModelPath is accepted only when a Backend is supplied, and in that case
        // _modelPath keeps the blank value.
        if (string.IsNullOrWhiteSpace(options.ModelPath) && options.Backend is null)
            throw new ArgumentException("ModelPath is required when no test Backend is supplied.", nameof(options));

        _modelPath = options.ModelPath;
        _languageHint = options.LanguageHint;
        _backend = options.Backend ?? new WhisperNetTranscriptionBackend(options.ModelPath);
    }

    public string EngineId => "whisper-net-v1";

    public async Task<string> TranscribeAsync(ReadOnlyMemory<byte> pcm16Le, int sampleRate, CancellationToken ct = default)
    {
        // Any rate other than Pcm16LeAudio.WhisperSampleRate throws before the backend sees the
        // audio, because no resampling happens here.
        if (sampleRate != ExpectedSampleRate)
            throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, $"Dictation v1 expects {ExpectedSampleRate} Hz PCM.");

        var text = await _backend.TranscribeAsync(pcm16Le, sampleRate, _languageHint, ct).ConfigureAwait(false);
        // Strips leading and trailing whitespace from the backend's text.
        return text.Trim();
    }
}

public sealed class WhisperSpeechToTextOptions
{
    public required string ModelPath { get; init; }
    public string? LanguageHint { get; init; }
    public IWhisperTranscriptionBackend? Backend { get; init; }
}
