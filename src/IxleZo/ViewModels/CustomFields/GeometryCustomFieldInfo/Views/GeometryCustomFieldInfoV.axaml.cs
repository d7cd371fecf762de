using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.Views
{
    public partial class GeometryCustomFieldInfoV : Window
    {
        public GeometryCustomFieldInfoV()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void CloseClick(object? sender, RoutedEventArgs e) => Close(false);
    }
}
