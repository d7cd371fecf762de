/*
 * The tray app's main window: Home and Settings tabs over the dictation settings view model, and a
 * footer with the app's identity and storage (SettingsViewModel, set on the Info panel).
 */
using Avalonia.Controls;

namespace IxleZo.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
