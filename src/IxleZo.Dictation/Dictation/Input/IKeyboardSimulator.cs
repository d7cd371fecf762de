/*
 * Declares cancellable keyboard input: typing text directly, or sending a paste chord.
 */
namespace Dictation.Input {
    public interface IKeyboardSimulator {
        Task TypeUnicodeAsync(string text, CancellationToken ct);
        Task SendPasteChordAsync(CancellationToken ct);
    }
}
