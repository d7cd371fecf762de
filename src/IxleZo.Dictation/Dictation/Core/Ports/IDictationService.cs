using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dictation.Core.Ports;

/// <summary>Application-layer dictation entrypoint.</summary>
public interface IDictationService
{
    /// <summary>Raised when the in-progress session text changes.</summary>
    event Action<string> PartialTranscriptChanged;

    /// <summary>Raised with the session input peak level in the range [0, 1] while audio is captured.</summary>
    event Action<float> InputLevelChanged;

    bool IsReady { get; }
    Task EnsureReadyAsync(CancellationToken ct = default, IProgress<double>? progress = null);
    bool IsListening { get; }
    string LastTranscript { get; }

    /// <summary>Current utterance transcript; empty string when none.</summary>
    string PartialTranscript { get; }

    /// <summary>Last recorded error message or empty string.</summary>
    string LastError { get; }

    Task HandlePushToTalkAsync(bool keyDown, CancellationToken ct = default);
}
