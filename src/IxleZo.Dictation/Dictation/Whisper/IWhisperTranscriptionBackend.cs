/*
 * Declares one asynchronous, cancellable call that turns raw audio bytes, their sample rate and a
 * language hint into transcribed text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dictation.Whisper
{
    public interface IWhisperTranscriptionBackend
    {
        Task<string> TranscribeAsync(
            ReadOnlyMemory<byte> pcm16Le,
            int sampleRate,
            string languageHint,
            CancellationToken ct
        );
    }
}
