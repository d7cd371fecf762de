/*
 * Carries the dictation service and text injector together with an optional capture resource.
 * Disposing the bundle disposes only that capture resource, not the service or the injector.
 */
using Dictation.Core.Ports;

namespace DictationUiLib.Services;

public sealed class DictationBackendBundle : IAsyncDisposable
{
    public required IDictationService Service { get; init; }
    public required ITextInjector FocusInjector { get; init; }
    public IAsyncDisposable? CaptureDisposable { get; init; }

    public async ValueTask DisposeAsync()
    {
        if (CaptureDisposable is not null)
        {
            await CaptureDisposable.DisposeAsync().ConfigureAwait(false);
        }
    }
}
