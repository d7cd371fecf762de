/*
 * Turns interleaved 16-bit little-endian PCM into mono 16 kHz by averaging each frame's channels,
 * then resampling with linear interpolation between neighbouring mono samples, and writes the
 * result back out as little-endian bytes.
 */
namespace Dictation.Core.Audio;

/// <summary>Converts shared 16 kHz mono Int16 LE PCM (platform-agnostic).</summary>
public static class Pcm16LeConverter
{
    public const int TargetSampleRate = 16_000;

    /// <summary>Converts interleaved Int16 LE PCM to mono 16 kHz Int16 LE (linear interpolation resample).</summary>
    public static byte[] ToMono16k(ReadOnlySpan<byte> interleavedPcm16Le, int channels, int sourceRate)
    {
        if (channels < 1)
            throw new ArgumentOutOfRangeException(nameof(channels));
        if (sourceRate < 1)
            throw new ArgumentOutOfRangeException(nameof(sourceRate));

        var bytesPerFrame = channels * 2;
        // Input shorter than one frame yields an empty array.
        if (bytesPerFrame == 0 || interleavedPcm16Le.Length < bytesPerFrame)
            return Array.Empty<byte>();

        // A trailing partial frame is dropped.
        var frames = interleavedPcm16Le.Length / bytesPerFrame;
        var mono = new short[frames];
        for (var f = 0; f < frames; f++)
        {
            var sum = 0;
            var fb = f * bytesPerFrame;
            for (var ch = 0; ch < channels; ch++)
                sum += (short)(interleavedPcm16Le[fb + (ch * 2)] | (interleavedPcm16Le[fb + (ch * 2) + 1] << 8));
            // Integer division truncates toward zero: stereo samples 100 and 201 give 150, and 3
            // and -4 give 0.
            mono[f] = (short)(sum / channels);
        }

        // A source already at 16 kHz skips resampling and returns only the downmix.
        if (sourceRate == TargetSampleRate)
            return ShortsToBytes(mono);

        // The long product avoids int overflow; 48,000 frames at 48 kHz give 16,000, and a single
        // frame at 48 kHz rounds to 0, which Max raises to 1.
        var targetLength = Math.Max(1, (int)((long)mono.Length * TargetSampleRate / sourceRate));
        var resampled = new short[targetLength];
        var last = mono.Length - 1;
        for (var i = 0; i < targetLength; i++)
        {
            // For 44.1 kHz each output step advances 2.75625 source samples, so i = 1 reads index
            // 2 with a fraction of 0.75625.
            var srcPos = i * (sourceRate / (double)TargetSampleRate);
            var idx = (int)srcPos;
            // Positions at or past the last sample reuse it, because there is no next sample to
            // interpolate toward.
            if (idx >= last)
            {
                resampled[i] = mono[last];
                continue;
            }

            var frac = srcPos - idx;
            var interp = mono[idx] + ((mono[idx + 1] - mono[idx]) * frac);
            resampled[i] = (short)Math.Clamp((int)Math.Round(interp), short.MinValue, short.MaxValue);
        }

        return ShortsToBytes(resampled);
    }

    private static byte[] ShortsToBytes(short[] samples)
    {
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // The low byte is written first, making the output little-endian.
            pcm[i * 2] = (byte)(samples[i] & 0xFF);
            // The right shift keeps the sign, and the byte cast keeps only the high byte's bits.
            pcm[(i * 2) + 1] = (byte)(samples[i] >> 8);
        }

        return pcm;
    }
}
