using LorveTor.Core.Hotkeys;

namespace LorveTor.Core.Abstractions;

/// <summary>Global hotkeys: push-to-talk (toggle or hold), send-problem and capture.</summary>
public interface IHotkeyService : IDisposable
{
    bool IsPushToTalkRegistered { get; }
    string? RegisteredPushToTalkChord { get; }

    Task RegisterSendProblemHotkeyAsync(string chord, Func<CancellationToken, Task> handler, CancellationToken ct = default);
    Task RegisterPushToTalkHotkeyAsync(string chord, Func<bool, CancellationToken, Task> handler, PushToTalkHotkeyOptions? options = null, CancellationToken ct = default);
    Task UnregisterPushToTalkHotkeyAsync(CancellationToken ct = default);

    /// <summary>Ends an active push-to-talk session as if the key had been released.</summary>
    Task RequestStopPushToTalk();

    Task UnregisterSendProblemHotkeyAsync(CancellationToken ct = default);
    Task RegisterCaptureHotkeyAsync(string chord, Func<CancellationToken, Task> handler, CancellationToken ct = default);
    Task UnregisterCaptureHotkeyAsync(CancellationToken ct = default);
    Task UnregisterAllAsync(CancellationToken ct = default);

    /// <summary>Services that hold no OS resources have nothing to release.</summary>
    void IDisposable.Dispose()
    {
    }
}
