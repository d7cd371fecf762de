using Avalonia;
using Avalonia.Threading;
using DictationUiLib.Services;
using DictationUiLib.Views;

namespace DictationUiLib.Controls;

/// <summary>Creates the listening overlay: an <see cref="IListeningIndicator"/> over <see cref="ListeningIndicatorWindow"/>.</summary>
public static class ListeningIndicatorFactory
{
    public static IListeningIndicator Create() => new WindowListeningIndicator();

    /// <summary>
    /// Runs every overlay change on the Avalonia UI thread. The window is made on first show and
    /// kept for the next session. Without a running Avalonia application there is no UI thread to
    /// show it on, so the indicator does nothing.
    /// </summary>
    private sealed class WindowListeningIndicator : IListeningIndicator
    {
        private ListeningIndicatorWindow? _window;
        private int _warningVersion;

        public Task ShowAsync(string? stopHint = null) => OnUi(() =>
        {
            _window ??= new ListeningIndicatorWindow();
            _warningVersion++;
            _window.SetStopHint(stopHint ?? string.Empty);
            _window.SetPartialTranscript(string.Empty);
            _window.SetListeningMode();
            _window.Show();
        });

        public Task UpdatePartialTranscriptAsync(string? partialText) =>
            OnUi(() => _window?.SetPartialTranscript(partialText ?? string.Empty));

        public Task UpdateInputLevelAsync(float level01) => OnUi(() => _window?.SetInputLevel(level01));

        public Task UpdateStatusAsync(string title, double? progress01 = null) =>
            OnUi(() => _window?.SetStatus(title, progress01));

        public Task ShowStoppingAsync() => OnUi(() => _window?.SetStopping());

        public Task HideAsync() => OnUi(() =>
        {
            _warningVersion++;
            _window?.Hide();
        });

        public async Task ShowWarningAsync(string message, TimeSpan duration)
        {
            var version = 0;
            await OnUi(() =>
            {
                _window ??= new ListeningIndicatorWindow();
                version = ++_warningVersion;
                _window.SetStopHint(string.Empty);
                _window.SetPartialTranscript(string.Empty);
                _window.ResetInputLevel();
                _window.SetStatus(message);
                _window.Show();
            }).ConfigureAwait(false);
            await Task.Delay(duration).ConfigureAwait(false);
            // A session started meanwhile owns the window now.
            await OnUi(() =>
            {
                if (version == _warningVersion)
                    _window?.Hide();
            }).ConfigureAwait(false);
        }

        public void Dispose()
        {
            var window = _window;
            _window = null;
            if (window is not null && Application.Current is not null)
                Dispatcher.UIThread.Post(window.Close);
        }

        private static Task OnUi(Action action)
        {
            if (Application.Current is null)
                return Task.CompletedTask;
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }

            return Dispatcher.UIThread.InvokeAsync(action).GetTask();
        }
    }
}
