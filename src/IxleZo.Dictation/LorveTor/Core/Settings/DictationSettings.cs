namespace LorveTor.Core.Settings;

/// <summary>Dictation preferences: push-to-talk hotkey, microphone, language and Whisper model.</summary>
public sealed class DictationSettings
{
    public bool Enabled { get; set; }

    public string PushToTalkKey { get; set; } = HotkeyPlatformDefaults.PushToTalkKey;

    /// <summary>"toggle" or "hold".</summary>
    public string PushToTalkMode { get; set; } = "toggle";

    /// <summary>"systemGlobalHotkey" or "lowLevel".</summary>
    public string PushToTalkCaptureMethod { get; set; } = "systemGlobalHotkey";

    /// <summary>Capture device id; null means the system default microphone.</summary>
    public string? MicrophoneDeviceId { get; set; }

    public string BaseLanguage { get; set; } = "en";

    public string WhisperModelTier { get; set; } = "base";

    /// <summary>Manifest model id resolved from tier and language by <see cref="WhisperModelCatalog.SyncResolvedModel"/>.</summary>
    public string WhisperModel { get; set; } = "base.en";
}
