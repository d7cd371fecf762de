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
            // The view model fills its results after a delayed search; the list drops down when they come.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is LayerObjectSearchVM vm)
                {
                    vm.LayerObjectSearches.CollectionChanged += (_, _) => vm.IsOpen = vm.LayerObjectSearches.Count > 0;
                }
            };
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
