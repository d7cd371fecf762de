using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using IxleZo.Controls;
using IxleZo.Dictation;
using IxleZo.Services;
using IxleZo.ViewModels;
using IxleZo.Views;
using Xunit;

namespace IxleZo.Tray.Tests;

public class SettingsScreenTests
{
    private static void Click(Window window, string content) =>
        TestShell.Press(window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, content) && b.IsEffectivelyVisible));

    [AvaloniaFact]
    public async Task Each_control_reaches_the_controller_and_the_choices_persist()
    {
        var dir = TestShell.TempDirectory();
        DictationRuntime.ConfigurePaths(dir);
        var dictation = new DictationController(dir);
        var updates = new AppUpdateCoordinator(dir, null);
        var vm = new DictationSettingsViewModel(AppIdentity.Current, dictation, updates);
        var window = new Window { Content = new SettingsView(), DataContext = vm, Width = 800, Height = 900 };
        window.Show();
        var combos = window.GetVisualDescendants().OfType<ComboBox>().ToList();
        Assert.Equal(new[] { vm.PushToTalkModes, vm.CaptureMethods, vm.Microphones, vm.Languages, vm.ModelTiers },
            combos.Select(c => c.ItemsSource));

        combos[0].SelectedIndex = 1;
        Assert.False(combos[1].IsEffectivelyEnabled);
        combos[0].SelectedIndex = 0;
        combos[1].SelectedIndex = 1;
        combos[3].SelectedItem = vm.Languages.First(l => l.Id != "en");
        combos[4].SelectedItem = vm.ModelTiers.Last();
        var hotkey = window.GetVisualDescendants().OfType<HotkeyChordBox>().Single();
        hotkey.Focus();
        window.KeyPress(Key.F9, RawInputModifiers.None, PhysicalKey.F9, null);
        Assert.Equal("Must include Ctrl, Alt or Shift.", hotkey.ValidationMessage);
        window.KeyPress(Key.F9, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.F9, null);
        Assert.Equal("Ctrl+Alt+F9", vm.PushToTalkKey);
        window.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = false;
        await TestShell.WaitUntil(() => dictation.Settings.PushToTalkKey == "Ctrl+Alt+F9");

        var stored = new DictationController(dir).Settings;
        Assert.Equal(("Ctrl+Alt+F9", "toggle", "lowLevel", vm.SelectedLanguage!.Id, vm.ModelTiers.Last().Id),
            (stored.PushToTalkKey, stored.PushToTalkMode, stored.PushToTalkCaptureMethod, stored.BaseLanguage, stored.WhisperModelTier));
        Assert.Equal(stored.WhisperModel, vm.ResolvedModel);
        Assert.False(UpdateCheckPreference.Load(dir));

        // A model on disk, dictation on; then Delete models, first answered No, then Yes.
        Directory.CreateDirectory(Path.GetDirectoryName(vm.ResolvedModelPath)!);
        File.WriteAllText(vm.ResolvedModelPath, "model");
        window.GetVisualDescendants().OfType<ToggleSwitch>().Single().IsChecked = true;
        await TestShell.WaitUntil(() => dictation.IsEnabled);
        Click(window, "Delete models");
        Assert.True(vm.IsDeleteModelsConfirmOpen);
        Click(window, "No");
        Assert.False(vm.IsDeleteModelsConfirmOpen);
        Assert.True(File.Exists(vm.ResolvedModelPath));
        Click(window, "Delete models");
        Click(window, "Yes");
        await TestShell.WaitUntil(() => !File.Exists(vm.ResolvedModelPath) && !vm.IsDeletingModels);
        Assert.False(File.Exists(vm.ResolvedModelPath));
        Assert.False(dictation.IsEnabled);
        Assert.False(vm.DictationEnabled);
        Assert.StartsWith("Deleted 1 cached model file(s)", vm.StatusMessage);
    }
}
