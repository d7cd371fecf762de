using System.Diagnostics;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using IxleZo.Dictation;
using IxleZo.Services;
using LorveTor.Core.Repositories;
using LorveTor.Core.Settings;
using Xunit;

namespace IxleZo.Tray.Tests;

/// <summary>
/// Needs what a user's desktop has: an X display (DISPLAY, for the global hotkey and xdotool) and a
/// PulseAudio server with a "virtmic" source recording the "spk" sink, as .ci/run sets up.
/// </summary>
public class PushToTalkTests
{
    private static void Run(string file, string args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false })!;
        Assert.True(process.WaitForExit(60_000) && process.ExitCode == 0, $"{file} {args} failed");
    }

    [AvaloniaFact]
    public async Task The_hotkey_dictates_through_the_controller_but_not_while_Settings_has_focus()
    {
        var dir = TestShell.TempDirectory();
        DictationRuntime.ConfigurePaths(dir);
        var settings = new DictationSettings { Enabled = true, PushToTalkMode = "hold", WhisperModelTier = "tiny", MicrophoneDeviceId = "virtmic" };
        WhisperModelCatalog.SyncResolvedModel(settings);
        var model = WhisperGgmlModelRepository.CreateDefault().ResolveModelPath(settings.WhisperModel);
        Directory.CreateDirectory(Path.GetDirectoryName(model)!);
        Run("python3", $"\"{Path.Combine(AppContext.BaseDirectory, "make_tiny_whisper_model.py")}\" \"{model}\"");
        File.WriteAllText(Path.Combine(dir, DictationController.SettingsFileName), JsonSerializer.Serialize(settings));

        var dictation = new DictationController(dir);
        var listening = new List<bool>();
        dictation.ListeningChanged += (_, _) => listening.Add(dictation.IsListening);
        var settingsBroughtForward = 0;
        dictation.FocusSettings = () => settingsBroughtForward++;
        await dictation.StartAsync();
        Assert.StartsWith("Dictation is on", dictation.StatusMessage);

        dictation.SetSettingsFocus(visible: true, focused: true);
        Run("xdotool", "keydown ctrl+shift+F8");
        Run("xdotool", "keyup ctrl+shift+F8");
        await TestShell.WaitUntil(() => settingsBroughtForward > 0);
        await Task.Delay(500);
        Assert.Equal(1, settingsBroughtForward);
        Assert.DoesNotContain(true, listening);
        listening.Clear();

        dictation.SetSettingsFocus(visible: false, focused: false);
        Run("xdotool", "keydown ctrl+shift+F8");
        await TestShell.WaitUntil(() => dictation.IsListening);
        Run("sh", "-c \"espeak-ng --stdout 'hello world' | paplay -d spk\"");
        Run("xdotool", "keyup ctrl+shift+F8");
        // The coordinator reports the injection before it takes the listening indicator down.
        await TestShell.WaitUntil(() => dictation.StatusMessage?.StartsWith("Injected") == true && listening.LastOrDefault(true) == false, seconds: 120);

        // Under load the stop may be reported twice; what counts is on, then off, and never on again.
        Assert.Equal(new[] { true, false }, listening.Where((on, i) => i == 0 || on != listening[i - 1]));
        Assert.Matches("^Injected [1-9][0-9]* characters into the focused application.$", dictation.StatusMessage);
        await dictation.ApplyAsync(new DictationSettings());
    }
}
