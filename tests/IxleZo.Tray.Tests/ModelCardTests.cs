using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using IxleZo.Dictation;
using IxleZo.Services;
using IxleZo.ViewModels;
using IxleZo.Views;
using LorveTor.Core.Settings;
using Xunit;

namespace IxleZo.Tray.Tests;

public class ModelCardTests
{
    [AvaloniaFact]
    public async Task A_failed_download_leaves_the_model_card_once_the_model_is_on_disk()
    {
        var dir = TestShell.TempDirectory();
        DictationRuntime.ConfigurePaths(dir);
        // A file where the model folder goes makes the download fail.
        File.WriteAllText(Path.Combine(dir, "whisper"), "");
        var dictation = new DictationController(dir);
        var vm = new DictationSettingsViewModel(AppIdentity.Current, dictation, new AppUpdateCoordinator(dir, null));
        var window = new Window { Content = new SettingsView(), DataContext = vm, Width = 800, Height = 900 };
        window.Show();
        window.GetVisualDescendants().OfType<ToggleSwitch>().Single().IsChecked = true;
        await TestShell.WaitUntil(() => vm.ModelEnsureMessage.StartsWith("Model download failed"));
        Assert.StartsWith("Model download failed", vm.ModelEnsureMessage);

        File.Delete(Path.Combine(dir, "whisper"));
        Directory.CreateDirectory(Path.GetDirectoryName(vm.ResolvedModelPath)!);
        File.WriteAllText(vm.ResolvedModelPath, "model");
        window.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = 1;
        await TestShell.WaitUntil(() => dictation.Settings.PushToTalkMode == "hold" && vm.ModelEnsureMessage.EndsWith("ready"));

        Assert.Equal("Downloaded 100% — model ready", vm.ModelEnsureMessage);
        await dictation.ApplyAsync(new DictationSettings());
    }
}
