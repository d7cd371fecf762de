/*
 * Code-behind for the layer editor user control, which only loads its markup through
 * InitializeComponent in the constructor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using IxleZo.ViewModels;
using Mapsui.UI.Avalonia;
using Mapsui.Providers;
using Map = Mapsui.Map;
using Mapsui;
using Mapsui.Utilities;

namespace IxleZo.Views
{
    public partial class LayerEditorControlV : UserControl
    {
        public LayerEditorControlV()
        {
            InitializeComponent();
        }
    }
}
