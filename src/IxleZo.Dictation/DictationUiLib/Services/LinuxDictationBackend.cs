/*
 * Builds the Linux dictation stack. It creates PulseAudio capture from the configured microphone,
 * a Whisper speech-to-text engine on a model path resolved through the default repository, and a
 * DictationService. These come back in a bundle with a separate LinuxTextInjector as FocusInjector
 * and the capture as CaptureDisposable. The service itself is given a no-op injector, so any text
 * placement has to go through the returned FocusInjector.
 */
using System;
using Dictation.Audio.Linux;
using Dictation.Core.Ports;
using Dictation.Core.Services;
using Dictation.Input;
using Dictation.Whisper;
using LorveTor.Core.Repositories;
using LorveTor.Core.Settings;

namespace DictationUiLib.Services;

internal static class LinuxDictationBackend
{
    public static DictationBackendBundle Create(
        DictationSettings settings,
        IDictationExperimentHost host)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(host);

        // Runs before settings.WhisperModel is read below, so the path lookup and the service both
        // see whatever this call leaves in settings.
        WhisperModelCatalog.SyncResolvedModel(settings);

        IAudioCapture capture = new PulseAudioCapture(settings.MicrophoneDeviceId);

        var repository = WhisperGgmlModelRepository.CreateDefault();
        var modelPath = repository.ResolveModelPath(settings.WhisperModel);
        DictationUiLog.Info($"Dictation UI: Linux backend modelPath={modelPath}");
        ISpeechToText speech = new WhisperSpeechToText(new WhisperSpeechToTextOptions
        {
            ModelPath = modelPath,
            LanguageHint = WhisperModelCatalog.ResolveWhisperLanguageHint(settings.BaseLanguage)
        });

        var service = new DictationService(new DictationServiceOptions
        {
            Capture = capture,
            SpeechToText = speech,
            TextInjector = new NoOpTextInjector(),
            ModelRepository = repository,
            WhisperModelId = settings.WhisperModel,
            ExperimentHost = host
        });

        return new DictationBackendBundle
        {
            Service = service,
            FocusInjector = new LinuxTextInjector(),
            CaptureDisposable = capture
        };
    }
}
