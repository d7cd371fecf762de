using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Controls.MapSurferReportGenerator.View
{
    public partial class MapSurferReportGenerator : Window
    {
        public MapSurferReportGenerator()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
