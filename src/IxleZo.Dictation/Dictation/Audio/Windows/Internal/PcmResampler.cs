/*
 * Converts a whole raw WASAPI capture in its native format to mono 16 kHz Int16 LE by chaining
 * NAudio providers: raw stream, float samples, mono, WDL resampler, 16-bit provider, and then
 * reading everything out.
 */
using Dictation.Core.Audio;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Dictation.Audio.Windows.Internal;

/// <summary>Converts captured WASAPI PCM to mono 16 kHz Int16 LE (model format).</summary>
internal static class PcmResampler
{
    public const int TargetSampleRate = 16_000;

    public static byte[] ToMonoPcm16Le(WaveFormat sourceFormat, byte[] capturedPcm)
    {
        using var sourceStream = new MemoryStream(capturedPcm, writable: false);
        using var raw = new RawSourceWaveStream(sourceStream, sourceFormat);
        // ToSampleProvider decodes the native encoding into float samples, which the mono and
        // resampler stages operate on.
        var sampleProvider = ToMono(raw.ToSampleProvider());
        var resampler = new WdlResamplingSampleProvider(sampleProvider, TargetSampleRate);
        var out16 = resampler.ToWaveProvider16();
        using var output = new MemoryStream();
        // 32,000 bytes is one second of 16 kHz 16-bit mono output per read.
        var buffer = new byte[32_000];
        int read;
        // The loop ends when Read returns 0, once the read-only source stream is exhausted.
        while ((read = out16.Read(buffer, 0, buffer.Length)) > 0)
            output.Write(buffer, 0, read);

        return output.ToArray();
    }

    private static ISampleProvider ToMono(ISampleProvider sampleProvider)
    {
        // Mono passes through and stereo is mixed into one channel; any other channel count throws
        // AudioCaptureException.
        return sampleProvider.WaveFormat.Channels switch
        {
            1 => sampleProvider,
            2 => new StereoToMonoSampleProvider(sampleProvider),
            _ => throw new AudioCaptureException($"Unsupported microphone channel count ({sampleProvider.WaveFormat.Channels}).")
        };
    }
}
