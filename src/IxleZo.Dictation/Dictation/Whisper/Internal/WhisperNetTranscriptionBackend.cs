/*
 * Transcribes 16 kHz PCM16LE audio with Whisper.net, loading the model from disk on every call and
 * concatenating the text of each returned segment. A static semaphore lets only one transcription
 * run at a time across all instances.
 */
using System.Text;
using Dictation.Whisper;
using Dictation.Whisper.Audio;
using Dictation.Whisper.Internal;

namespace Dictation.Whisper.Internal;

internal sealed class WhisperNetTranscriptionBackend : IWhisperTranscriptionBackend
{
    /// <summary>
    /// Static, so the gate is shared by every instance in the process.
    /// </summary>
    private static readonly SemaphoreSlim TranscribeGate = new(1, 1);
    private readonly string _modelPath;

    public WhisperNetTranscriptionBackend(string modelPath)
    {
        _modelPath = modelPath;
    }

    public async Task<string> TranscribeAsync(
        ReadOnlyMemory<byte> pcm16Le,
        int sampleRate,
        string languageHint,
        CancellationToken ct)
    {
        // The rate and model path are checked before waiting on the gate, so bad input fails
        // without queueing.
        if (sampleRate != Pcm16LeAudio.WhisperSampleRate)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sampleRate),
                sampleRate,
                $"Whisper expects {Pcm16LeAudio.WhisperSampleRate} Hz PCM.");
        }

        if (string.IsNullOrWhiteSpace(_modelPath) || !File.Exists(_modelPath))
        {
            throw new FileNotFoundException(
                $"Whisper model not found at '{_modelPath}'.",
                _modelPath);
        }

        // If cancellation fires while waiting, WaitAsync throws before the try block, so Release
        // is never called for a slot that was not taken.
        await TranscribeGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            WhisperNativeLibrary.EnsureLoaded();

            // The factory is created and disposed per call. The processor is declared later, so it
            // is disposed first.
            using var factory = global::Whisper.net.WhisperFactory.FromPath(_modelPath);
            var builder = factory.CreateBuilder();
            // A null, empty or whitespace hint selects automatic language detection.
            if (string.IsNullOrWhiteSpace(languageHint))
            {
                builder.WithLanguage("auto");
            }
            else
            {
                builder.WithLanguage(languageHint);
            }

            var processor = builder.Build();
            await using var processorDisposable = processor.ConfigureAwait(false);

            var samples = Pcm16LeAudio.ToFloatSamples(pcm16Le);

            var transcript = new StringBuilder();
            await foreach (var segment in processor.ProcessAsync(samples, ct).ConfigureAwait(false))
            {
                // Segment texts are appended with no separator added between them.
                transcript.Append(segment.Text);
            }

            return transcript.ToString();
        }
        finally
        {
            TranscribeGate.Release();
        }
    }
}
