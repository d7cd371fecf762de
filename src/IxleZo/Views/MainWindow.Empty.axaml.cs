using Avalonia.Controls;
using IxleZo.Interfaces;
using IxleZo.Services.WindowOwner;
using PluginBase;

namespace IxleZo.Views;

public partial class MainWindow : Window, IWindowOwner, IWinCloseable, IWindow
{
}
