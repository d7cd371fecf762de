namespace LorveTor.Core.Settings;

/// <summary>Default push-to-talk chord for the running OS.</summary>
public static class HotkeyPlatformDefaults
{
    public static string PushToTalkKey => OperatingSystem.IsMacOS() ? "Ctrl+Alt+Space" : "Ctrl+Shift+F8";
}
