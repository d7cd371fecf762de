using Dictation.Audio.Linux;
using Dictation.Audio.MacOs;
using Dictation.Audio.Windows;
using DictationUiLib.Models;

namespace DictationUiLib.Services;

/// <summary>Microphone choices for settings: the system default, then the OS capture devices.</summary>
public static class MicrophoneDeviceChoices
{
    public static IReadOnlyList<DictationSettingChoice> DefaultChoices { get; } =
        [new DictationSettingChoice(string.Empty, "System default")];

    public static IReadOnlyList<DictationSettingChoice> ListDevices()
    {
        IEnumerable<DictationSettingChoice> devices = [];
        if (OperatingSystem.IsWindows())
            devices = WasapiCaptureDevices.ListActiveCaptureDevices().Select(d => new DictationSettingChoice(d.Id, d.Name));
        else if (OperatingSystem.IsMacOS())
            devices = MacCaptureDevices.ListActiveCaptureDevices().Select(d => new DictationSettingChoice(d.Id, d.Name));
        else if (OperatingSystem.IsLinux())
            devices = PulseCaptureDevices.ListActiveCaptureDevices().Select(d => new DictationSettingChoice(d.Id, d.Name));
        return [.. DefaultChoices, .. devices];
    }
}
