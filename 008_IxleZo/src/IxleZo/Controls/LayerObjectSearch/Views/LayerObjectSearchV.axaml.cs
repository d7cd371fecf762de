using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using IxleZo.Controls.LayerObjectSearch.ViewModels;

namespace IxleZo.Controls.LayerObjectSearch.Views
{
    public partial class LayerObjectSearchV : UserControl
    {
        public LayerObjectSearchV()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void FindTextGotFocus(object? sender, FocusChangedEventArgs e)
        {
            if (DataContext is LayerObjectSearchVM vm && vm.LayerObjectSearches.Count > 0)
            {
                vm.IsOpen = true;
            }
        }
    }
}
