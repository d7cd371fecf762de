namespace Dictation.Core.Audio;

/// <summary>Peak level helpers for UI meters. Call on non-UI threads.</summary>
public static class PcmInputLevel
{
    /// <summary>Exponential decay between meter updates (0–1 per tick).</summary>
    public const float DefaultDecay = 0.85f;

    /// <summary>Peak magnitude in 0..1 from mono 16 kHz Int16 LE PCM.</summary>
    public static float PeakFromPcm16Le(ReadOnlySpan<byte> pcm)
    {
        if (pcm.Length < 2)
            return 0f;

        var peak = 0;
        var end = pcm.Length - (pcm.Length % 2);
        for (var i = 0; i < end; i += 2)
        {
            var sample = (short)(pcm[i] | (pcm[i + 1] << 8));
            var magnitude = sample == short.MinValue ? short.MaxValue : (int)Math.Abs(sample);
            if (magnitude > peak)
                peak = magnitude;
        }

        return peak / 32768f;
    }

    /// <summary>Applies exponential decay; rises immediately to higher peaks.</summary>
    public static float Smooth(float peak, float previous, float decay = DefaultDecay)
    {
        peak = Math.Clamp(peak, 0f, 1f);
        previous = Math.Clamp(previous, 0f, 1f);
        decay = Math.Clamp(decay, 0f, 1f);
        return peak >= previous ? peak : (previous * decay) + (peak * (1f - decay));
    }
}
