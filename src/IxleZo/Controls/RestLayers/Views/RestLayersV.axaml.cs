using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Controls.RestLayers.Views
{
    public partial class RestLayersV : Window
    {
        public RestLayersV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
