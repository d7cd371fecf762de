namespace DictationUiLib.Services
{
    /// <summary>
    /// Minimal "listening" indicator overlay shown while dictating.
    /// </summary>
    public interface IListeningIndicator : IDisposable
    {
        /// <summary>
        /// Shows the listening overlay.
        /// When <paramref name="stopHint"/> is set, displays that text in the stop-hint area.
        /// </summary>
        Task ShowAsync(string? stopHint = null);

        /// <summary>
        /// Updates the transcript preview line; empty hides that line.
        /// </summary>
        Task UpdatePartialTranscriptAsync(string? partialText);

        /// <summary>
        /// Updates the audio level meter.
        /// </summary>
        Task UpdateInputLevelAsync(float level01);

        /// <summary>
        /// Sets a status text and optional 0..1 progress value.
        /// </summary>
        Task UpdateStatusAsync(string title, double? progress01 = null);

        /// <summary>
        /// Shows the stopping state.
        /// </summary>
        Task ShowStoppingAsync();

        /// <summary>
        /// Hides the overlay.
        /// </summary>
        Task HideAsync();

        /// <summary>
        /// Shows a short warning for <paramref name="duration"/>.
        /// </summary>
        Task ShowWarningAsync(string message, TimeSpan duration);
    }
}
