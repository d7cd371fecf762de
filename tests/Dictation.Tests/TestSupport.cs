using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Dictation.Tests.TestApp))]

namespace Dictation.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>Tests that use the X display, the global keyboard or the clipboard run one at a time.</summary>
[CollectionDefinition("desktop", DisableParallelization = true)]
public sealed class DesktopCollection;

internal static class TestSupport
{
    private static readonly Lazy<string> Model = new(() =>
    {
        var path = Path.Combine(Path.GetTempPath(), $"dictation-tests-{Environment.ProcessId}", "ggml-tiny.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        Run("python3", $"\"{Path.Combine(AppContext.BaseDirectory, "make_tiny_whisper_model.py")}\" \"{path}\"");
        return path;
    });

    /// <summary>The tiny random-weight ggml model made by make_tiny_whisper_model.py.</summary>
    public static string TinyModelPath => Model.Value;

    public static string NewTempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), $"dictation-tests-{Environment.ProcessId}", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Runs a tool to the end and returns its standard output; a failure fails the test.</summary>
    public static string Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        })!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(30_000), $"{file} {args} timed out");
        Assert.True(process.ExitCode == 0, $"{file} {args} failed: {stderr.Result}");
        return stdout.Result;
    }

    /// <summary>Plays espeak-ng speech into the PulseAudio null sink that the "virtmic" source records.</summary>
    public static Task SpeakIntoMicrophoneAsync(string words) =>
        Task.Run(() => Run("sh", $"-c \"espeak-ng --stdout '{words}' | paplay -d spk\""));
}
