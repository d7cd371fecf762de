/*
 * Creates the dictation backend bundle from settings through PlatformDictationBackend, substituting a
 * DefaultDictationExperimentHost when the caller passes no host.
 */
using Dictation.Core.Ports;
using DictationUiLib.Hosting;
using LorveTor.Core.Settings;

namespace DictationUiLib.Services;

/// <summary>
/// Default app wiring for the dictation module (wires <see cref="PlatformDictationBackend"/>).
/// </summary>
public static class DictationBackendFactory
{
    public static DictationBackendBundle Create(
        DictationSettings settings,
        IDictationExperimentHost? host = null)
        => PlatformDictationBackend.Create(settings, host ?? new DefaultDictationExperimentHost());
}
