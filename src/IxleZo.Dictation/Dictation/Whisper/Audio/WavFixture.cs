/*
 * Reads and writes mono 16-bit 16 kHz WAV files. Reading goes through WavPcmReader, and writing
 * emits a fixed 44-byte header followed by the raw sample bytes.
 */
using System.Text;

namespace Dictation.Whisper.Audio;

public static class WavFixture
{
    public static byte[] ReadPcm16Le(string wavPath) => WavPcmReader.ReadPcm16Le(wavPath);

    public static void WriteMonoPcm16LeWav(string wavPath, ReadOnlySpan<byte> pcm16Le)
    {
        if (pcm16Le.Length % 2 != 0)
        {
            throw new ArgumentException("PCM16LE length must be even.", nameof(pcm16Le));
        }

        // The parent directory is created when the path names one, and File.Create then overwrites
        // any existing file.
        var dir = Path.GetDirectoryName(wavPath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        const int sampleRate = Pcm16LeAudio.WhisperSampleRate;
        const short bitsPerSample = 16;
        const short channels = 1;
        var byteRate = sampleRate * channels * (bitsPerSample / 8);
        var dataSize = pcm16Le.Length;
        // The RIFF size counts everything after its own 8 bytes, which is 36 header bytes plus the
        // data. One second of audio is 32000 bytes, giving a RIFF size of 32036, a byteRate of
        // 32000 and a block align of 2.
        var riffSize = 36 + dataSize;

        using var fs = File.Create(wavPath);
        using var writer = new BinaryWriter(fs);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(riffSize);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        // The fmt chunk has size 16 and format tag 1, which is plain PCM. BinaryWriter writes
        // every field little-endian, as WAV requires.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write(channels);
        writer.Write(sampleRate);
        writer.Write(byteRate);
        writer.Write((short)(channels * (bitsPerSample / 8)));
        writer.Write(bitsPerSample);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);
        writer.Write(pcm16Le);
    }
}
