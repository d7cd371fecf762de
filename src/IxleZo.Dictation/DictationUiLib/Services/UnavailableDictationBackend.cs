using Dictation.Core.Ports;
using Dictation.Core.Services;

namespace DictationUiLib.Services;

/// <summary>Backend for an OS without dictation support: every push-to-talk fails with a clear message.</summary>
internal static class UnavailableDictationBackend
{
    private const string Message = "Dictation is not available on this operating system.";

    public static DictationBackendBundle Create() => new()
    {
        Service = new UnavailableService(),
        FocusInjector = new NoOpTextInjector()
    };

    private sealed class UnavailableService : IDictationService
    {
        public event Action<string>? PartialTranscriptChanged;
        public event Action<float>? InputLevelChanged;

        public bool IsReady => false;
        public bool IsListening => false;
        public string LastTranscript => string.Empty;
        public string PartialTranscript => string.Empty;
        public string LastError => Message;

        public Task EnsureReadyAsync(CancellationToken ct = default, IProgress<double>? progress = null) =>
            Task.FromException(new PlatformNotSupportedException(Message));

        public Task HandlePushToTalkAsync(bool keyDown, CancellationToken ct = default) =>
            keyDown ? Task.FromException(new PlatformNotSupportedException(Message)) : Task.CompletedTask;
    }
}
