using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Controls.FoundLayerObjectsMap.Views
{
    public partial class FoundObjectsOnMapV : Window
    {
        public FoundObjectsOnMapV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
