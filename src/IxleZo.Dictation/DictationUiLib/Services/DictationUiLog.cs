using IxleZo.Dictation.Diagnostics;

namespace DictationUiLib.Services;

/// <summary>Dictation UI log lines; written to the dictation file log.</summary>
internal static class DictationUiLog
{
    public static void Info(string format, params object[] args) => DictationFileLog.Info(format, args);

    public static void Warning(string format, params object[] args) => DictationFileLog.Warning(format, args);
}
