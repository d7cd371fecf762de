using Dictation.Core.Ports;
using IxleZo.Dictation.Diagnostics;

namespace DictationUiLib.Hosting;

/// <summary>Host used when the app supplies none: notes each finished transcript in the log.</summary>
public sealed class DefaultDictationExperimentHost : IDictationExperimentHost
{
    public Task OnTranscriptReadyAsync(string text, CancellationToken ct = default)
    {
        DictationFileLog.Info("Dictation: transcript ready chars={0}", text.Length);
        return Task.CompletedTask;
    }
}
