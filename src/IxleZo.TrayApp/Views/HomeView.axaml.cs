/*
 * Code-behind that builds the home screen's controls from its XAML markup.
 */
using Avalonia.Controls;

namespace IxleZo.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
