/*
 * Push-to-talk settings, defaulting to toggle mode and systemGlobalHotkey capture.
 */
namespace LorveTor.Core.Hotkeys;

public sealed class PushToTalkHotkeyOptions
{
    public string Mode { get; init; } = "toggle";

    public string CaptureMethod { get; init; } = "systemGlobalHotkey";
}
