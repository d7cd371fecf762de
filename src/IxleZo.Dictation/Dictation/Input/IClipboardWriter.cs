/*
 * Declares an asynchronous, cancellable operation that puts text on the clipboard.
 */
namespace Dictation.Input {
    public interface IClipboardWriter {
        Task SetTextAsync(string text, CancellationToken ct);
    }
}
