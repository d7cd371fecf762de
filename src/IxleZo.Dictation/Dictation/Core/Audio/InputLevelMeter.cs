namespace Dictation.Core.Audio;

/// <summary>
/// Turns capture-buffer peaks into a smoothed meter level in [0, 1] (<see cref="PcmInputLevel.Smooth"/>)
/// and raises <see cref="LevelChanged"/> when the level moved noticeably.
/// </summary>
public sealed class InputLevelMeter
{
    private const float MinChange = 0.01f;
    private readonly object _gate = new();
    private float _level;
    private float _reported = -1f;

    public event Action<float>? LevelChanged;

    public void ObservePeak(float peak01)
    {
        float level;
        lock (_gate)
        {
            _level = PcmInputLevel.Smooth(peak01, _level);
            if (Math.Abs(_level - _reported) < MinChange)
                return;
            _reported = level = _level;
        }

        LevelChanged?.Invoke(level);
    }

    public void Reset()
    {
        lock (_gate)
        {
            _level = 0f;
            _reported = -1f;
        }
    }
}
