using System.Threading;
using System.Threading.Tasks;

namespace Dictation.Core.Ports;

/// <summary>Called when a finalized transcript is ready.</summary>
public interface IDictationExperimentHost
{
    Task OnTranscriptReadyAsync(string text, CancellationToken ct = default);
}
