using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Controls.FileInfoWindow.Views
{
    public partial class FileInfoV : Window
    {
        public FileInfoV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
