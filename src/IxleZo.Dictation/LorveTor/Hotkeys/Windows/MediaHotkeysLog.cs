/*
 * Forwards info, warning and debug messages unchanged to DictationFileLog, giving the Windows
 * hotkey code its own logging entry point.
 */
using IxleZo.Dictation.Diagnostics;

namespace LorveTor.Hotkeys.Windows;

internal static class MediaHotkeysLog
{
    public static void Info(string format, params object[] args) =>
        DictationFileLog.Info(format, args);

    public static void Warning(string format, params object[] args) =>
        DictationFileLog.Warning(format, args);

    public static void Debug(string format, params object[] args) =>
        DictationFileLog.Debug(format, args);
}
