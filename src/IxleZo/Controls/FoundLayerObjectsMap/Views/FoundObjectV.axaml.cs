using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.Controls.FoundLayerObjectsMap.Views
{
    public partial class FoundObjectV : UserControl
    {
        public FoundObjectV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
