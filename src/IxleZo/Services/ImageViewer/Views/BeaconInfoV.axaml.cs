using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Services.ImageViewer.Views
{
    public partial class BeaconInfoV : UserControl
    {
        public BeaconInfoV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
