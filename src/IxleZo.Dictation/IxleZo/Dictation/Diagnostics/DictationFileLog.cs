using System.IO;
using System.Text;

namespace IxleZo.Dictation.Diagnostics;

/// <summary>
/// Durable client log file. Nothing is written until <see cref="Directory"/> is set.
/// </summary>
public static class DictationFileLog
{
    private static readonly object Gate = new();

    /// <summary>Directory for the log; set once at startup, empty disables writing.</summary>
    public static string? Directory { get; set; }

    public static void Info(string format, params object[] args) => Write("INFO", format, args);
    public static void Warning(string format, params object[] args) => Write("WARN", format, args);
    public static void Debug(string format, params object[] args) => Write("DEBUG", format, args);

    private static void Write(string level, string format, object[] args)
    {
        string message;
        try
        {
            message = args.Length == 0 ? format : string.Format(format, args);
        }
        catch (FormatException)
        {
            message = format;
        }

        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
        var directory = Directory;
        if (string.IsNullOrWhiteSpace(directory))
            return;

        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "dictation.log"), line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never be the reason the app stops working.
        }
    }
}
