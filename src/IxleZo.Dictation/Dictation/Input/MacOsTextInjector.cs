using System.Threading;
using System.Threading.Tasks;
using Dictation.Core.Ports;

namespace Dictation.Input;

/// <summary>Copies text through NSPasteboard and pastes it with a synthesized Command+V.</summary>
public sealed class MacOsTextInjector : ITextInjector
{
    public async Task InjectAsync(string text, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        if (!OperatingSystem.IsMacOS())
        {
            throw new TextInjectionException("macOS paste is only available on macOS.");
        }

        MacObjC.SetPasteboardText(text);

        // Give the pasteboard a moment to land before the keystroke.
        await Task.Delay(50, ct).ConfigureAwait(false);

        MacObjC.SendCommandV();
    }
}
