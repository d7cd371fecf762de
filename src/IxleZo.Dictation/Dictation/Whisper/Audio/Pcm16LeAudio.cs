/*
 * Converts 16-bit little-endian PCM bytes to floats for Whisper and holds the 16 kHz rate that the
 * audio code requires.
 */
using System.Buffers.Binary;

namespace Dictation.Whisper.Audio;

internal static class Pcm16LeAudio
{
    public const int WhisperSampleRate = 16000;

    public static float[] ToFloatSamples(ReadOnlyMemory<byte> pcm16Le)
    {
        // Every sample takes two bytes, so an odd length is rejected.
        if (pcm16Le.Length % 2 != 0)
        {
            throw new ArgumentException("PCM16LE buffer length must be even.", nameof(pcm16Le));
        }

        var samples = pcm16Le.Length / 2;
        var floats = new float[samples];
        var span = pcm16Le.Span;
        for (var i = 0; i < samples; i++)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(span.Slice(i * 2, 2));
            // Dividing by 32768 maps -32768..32767 onto -1.0 up to just under 1.0. For example,
            // the bytes 00 40 read as 16384 and become 0.5.
            floats[i] = sample / 32768f;
        }

        return floats;
    }
}
