/*
 * Builds a user-facing conflict message when two of the dictation push-to-talk, Rewind
 * send-problem and Screenshoter capture chords parse to the same combination, and returns null
 * otherwise. Pairs are checked in a fixed order: dictation with Rewind, then dictation with
 * Screenshoter, then Rewind with Screenshoter. The first match wins.
 */
namespace LorveTor.Core.Hotkeys;

/// <summary>
/// Detects the same global chord bound by media-integration features (dictation, Rewind, Screenshoter).
/// </summary>
public static class MediaHotkeyConflict
{
    public const string AlreadyInUseMessage = "Already in use";

    public const string DictationFeatureName = "Dictation";
    public const string RewindFeatureName = "Rewind";
    public const string ScreenshoterFeatureName = "Screenshoter";

    public static string? GetConflictMessage(
        string? proposedChord,
        string? otherChord,
        string? otherFeatureName)
    {
        // Equivalence ignores modifier order and case, and a null or blank chord never matches.
        if (!HotkeyChord.AreEquivalent(proposedChord, otherChord))
            return null;

        // The message names the feature that already holds the chord: a dictation chord equal to
        // the Rewind chord yields "…used by Rewind."
        var feature = string.IsNullOrWhiteSpace(otherFeatureName)
            ? "another feature"
            : otherFeatureName.Trim();

        return $"Already in use — that shortcut is used by {feature}.";
    }

    /// <summary>
    /// Leaves Screenshoter out by passing null, which cannot match any chord.
    /// </summary>
    public static string? GetDictationRewindConflictMessage(string? dictationPtt, string? rewindSendProblem) =>
        GetMediaHotkeyConflictMessage(dictationPtt, rewindSendProblem, screenshoterCapture: null);

    public static string? GetMediaHotkeyConflictMessage(
        string? dictationPtt,
        string? rewindSendProblem,
        string? screenshoterCapture)
    {
        var rewindMessage =
            GetConflictMessage(dictationPtt, rewindSendProblem, RewindFeatureName)
            ?? GetConflictMessage(rewindSendProblem, dictationPtt, DictationFeatureName);
        if (rewindMessage is not null)
            return rewindMessage;

        var screenshoterFromDictation =
            GetConflictMessage(dictationPtt, screenshoterCapture, ScreenshoterFeatureName)
            ?? GetConflictMessage(screenshoterCapture, dictationPtt, DictationFeatureName);
        if (screenshoterFromDictation is not null)
            return screenshoterFromDictation;

        return GetConflictMessage(rewindSendProblem, screenshoterCapture, ScreenshoterFeatureName)
            ?? GetConflictMessage(screenshoterCapture, rewindSendProblem, RewindFeatureName);
    }
}
