using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace IxleZo.ViewModels.CustomFields.Views
{
    public partial class GeometryCustomFieldsV : UserControl
    {
        public GeometryCustomFieldsV()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
