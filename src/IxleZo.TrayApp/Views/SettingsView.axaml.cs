/*
 * Code-behind for the settings screen, whose markup binds to SettingsViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        // Loads the markup, creating the named HotkeyBox that the error text binds to.
        InitializeComponent();
    }
}
