/*
 * Returns the peak magnitude, from 0 to 1, of one raw WASAPI buffer. The decoder is chosen from
 * the format: IEEE float, 16-bit, 32-bit integer PCM, then any other 32-bit format read as float,
 * and 0 otherwise. Only the first bytesRecorded bytes are examined.
 */
using Dictation.Core.Audio;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Dictation.Audio.Windows.Internal;

/// <summary>Peak magnitude (0..1) for a captured WASAPI buffer.</summary>
internal static class WaveBufferPeak
{
    public static float FromBuffer(WaveFormat format, byte[] buffer, int bytesRecorded)
    {
        if (bytesRecorded <= 0 || format.Channels <= 0)
            return 0f;

        // Float is tested first because 32-bit float formats also report BitsPerSample 32.
        if (format.Encoding == WaveFormatEncoding.IeeeFloat)
            return PeakIeeeFloat(buffer, bytesRecorded);

        // Any 16-bit format lands here whatever its encoding tag.
        if (format.BitsPerSample == 16)
            return PeakPcm16(buffer, bytesRecorded);

        if (format.BitsPerSample == 32 && format.Encoding == WaveFormatEncoding.Pcm)
            return PeakPcm32(buffer, bytesRecorded);

        // Unknown format: treat 32-bit as float
        if (format.BitsPerSample == 32 && bytesRecorded % 4 == 0)
            return PeakIeeeFloat(buffer, bytesRecorded);

        return 0f;
    }

    private static float PeakIeeeFloat(byte[] buffer, int bytesRecorded)
    {
        var peak = 0f;
        // A trailing partial sample is ignored: 10 bytes give 2 floats.
        var frameCount = bytesRecorded / 4;
        for (var i = 0; i < frameCount * 4; i += 4)
        {
            var sample = Math.Abs(BitConverter.ToSingle(buffer, i));
            if (sample > peak)
                peak = sample;
        }

        // Float samples can exceed full scale, so the result is clamped to 1.
        return Math.Clamp(peak, 0f, 1f);
    }

    private static float PeakPcm16(byte[] buffer, int bytesRecorded)
    {
        var peak = 0;
        // The bound stops before an odd trailing byte, so buffer[i + 1] stays in range.
        for (var i = 0; i < bytesRecorded - 1; i += 2)
        {
            var sample = (short)(buffer[i] | (buffer[i + 1] << 8));
            // Math.Abs(short.MinValue) throws OverflowException, so -32768 is counted as 32767.
            var magnitude = sample == short.MinValue ? short.MaxValue : Math.Abs(sample);
            if (magnitude > peak)
                peak = magnitude;
        }

        // Dividing by 32768 maps the largest magnitude, 32767, to about 0.99997.
        return peak / 32768f;
    }

    private static float PeakPcm32(byte[] buffer, int bytesRecorded)
    {
        var peak = 0;
        for (var i = 0; i < bytesRecorded - 3; i += 4)
        {
            var sample = BitConverter.ToInt32(buffer, i);
            // int.MinValue is mapped to int.MaxValue for the same overflow reason, so dividing by
            // int.MaxValue yields at most 1.
            var magnitude = sample == int.MinValue ? int.MaxValue : Math.Abs(sample);
            if (magnitude > peak)
                peak = magnitude;
        }

        return peak / (float)int.MaxValue;
    }
}
