/*
 * Window code-behind whose constructor only builds the window from its markup layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using IxleZo.Interfaces;
using IxleZo.Services.WindowOwner;
using PluginBase;

namespace IxleZo.Views;

public partial class MainWindow : Window, IWindowOwner, IWinCloseable, IWindow
{
    public MainWindow()
    {
        // Without this call the window opens empty.
        InitializeComponent();
    }
}
