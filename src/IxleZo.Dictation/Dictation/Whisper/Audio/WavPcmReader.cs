/*
 * Returns the raw bytes of a WAV file's data chunk, accepting only 16-bit PCM mono at 16 kHz. It
 * walks the chunk list, keeps the fields from the fmt chunk, and validates them the moment it
 * reaches data.
 */
using System.Text;
using Dictation.Whisper;

namespace Dictation.Whisper.Audio;

internal static class WavPcmReader
{
    public static byte[] ReadPcm16Le(string wavPath)
    {
        using var fs = File.OpenRead(wavPath);
        return ReadPcm16Le(fs);
    }

    public static byte[] ReadPcm16Le(Stream stream)
    {
        // leaveOpen keeps the caller's stream open. The stream must support Position and Length,
        // and only the path overload disposes its file.
        using var br = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);
        var riff = br.ReadUInt32();
        if (riff != ChunkId("RIFF"))
        {
            throw new InvalidDataException("Not a RIFF file.");
        }

        // The RIFF size is ignored; the loop stops at the stream length instead.
        _ = br.ReadUInt32();
        var wave = br.ReadUInt32();
        if (wave != ChunkId("WAVE"))
        {
            throw new InvalidDataException("Not a WAVE file.");
        }

        ushort audioFormat = 0;
        ushort channels = 0;
        uint sampleRate = 0;
        ushort bitsPerSample = 0;
        byte[]? pcm = null;

        // The data case returns at once, so a fmt chunk placed after data leaves the format fields
        // at zero and validation throws NotSupportedException. Chunks with other tags are skipped.
        while (stream.Position < stream.Length)
        {
            var chunkId = br.ReadUInt32();
            var chunkSize = br.ReadInt32();
            var chunkStart = stream.Position;

            switch (chunkId)
            {
                case var id when id == ChunkId("fmt "):
                    audioFormat = br.ReadUInt16();
                    channels = br.ReadUInt16();
                    sampleRate = br.ReadUInt32();
                    // Byte rate and block align are skipped. Any extra bytes in a longer fmt chunk
                    // are skipped by the position reset below.
                    _ = br.ReadUInt32();
                    _ = br.ReadUInt16();
                    bitsPerSample = br.ReadUInt16();
                    break;
                case var id when id == ChunkId("data"):
                    pcm = br.ReadBytes(chunkSize);
                    stream.Position = chunkStart + chunkSize + chunkSize % 2;
                    return ValidateAndReturn(pcm, audioFormat, channels, sampleRate, bitsPerSample);
            }

            // Chunk bodies are padded to an even length. A chunk of size 3 whose body starts at
            // offset 20 is followed by the next chunk at 24.
            stream.Position = chunkStart + chunkSize + chunkSize % 2;
        }

        if (pcm is null)
        {
            throw new InvalidDataException("WAVE file is missing a data chunk.");
        }

        return ValidateAndReturn(pcm, audioFormat, channels, sampleRate, bitsPerSample);
    }

    /// <summary>
    /// Packs the four ASCII characters with the first one in the lowest byte, which matches
    /// ReadUInt32 reading the tag bytes little-endian.
    /// </summary>
    private static uint ChunkId(string id) =>
        (uint)(id[0] | id[1] << 8 | id[2] << 16 | id[3] << 24);

    private static byte[] ValidateAndReturn(
        byte[] pcm,
        ushort audioFormat,
        ushort channels,
        uint sampleRate,
        ushort bitsPerSample)
    {
        if (audioFormat != 1 || bitsPerSample != 16)
        {
            throw new NotSupportedException("Only 16-bit PCM WAVE fixtures are supported.");
        }

        if (channels != 1)
        {
            throw new NotSupportedException("Only mono WAVE fixtures are supported.");
        }

        if (sampleRate != Pcm16LeAudio.WhisperSampleRate)
        {
            throw new NotSupportedException(
                $"Fixture sample rate must be {Pcm16LeAudio.WhisperSampleRate} Hz.");
        }

        return pcm;
    }
}
