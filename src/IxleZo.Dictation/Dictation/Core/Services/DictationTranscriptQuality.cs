namespace Dictation.Core.Services;

/// <summary>Rules for judging a finished push-to-talk capture.</summary>
public static class DictationTranscriptQuality
{
    /// <summary>A release sooner than this after capture started is taken as an accidental tap: no paste.</summary>
    public static TimeSpan MinHoldBeforeAcceptRelease { get; } = TimeSpan.FromMilliseconds(350);

    /// <summary>Peak level (0..1) below which the microphone counts as too quiet.</summary>
    public const float LowMicPeak = 0.02f;

    /// <summary>Captures shorter than this never show the low-mic warning.</summary>
    public static TimeSpan MinCaptureForLowMicWarning { get; } = TimeSpan.FromSeconds(1);

    /// <summary>No speech came out and the microphone stayed quiet.</summary>
    public static bool ShouldWarnLowMic(float peakLevel01, string? transcript) =>
        peakLevel01 < LowMicPeak && string.IsNullOrWhiteSpace(transcript);

    public static bool ShouldShowLowMicWarning(float peakLevel01, string? transcript, TimeSpan captureDuration) =>
        captureDuration >= MinCaptureForLowMicWarning && ShouldWarnLowMic(peakLevel01, transcript);
}
