using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using IxleZo.Controls.LayerObjectSearch.ViewModels;

namespace IxleZo.Controls.LayerObjectSearch.Views
{
    public partial class LayerObjectSearchV : UserControl
    {
        public LayerObjectSearchV()
        {
            AvaloniaXamlLoader.Load(this);
            // The view model fills its results after a delayed search; the list drops down when they come.
            // Posted: closing clears the results, which may not happen inside their own change event.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is LayerObjectSearchVM vm)
                {
                    vm.LayerObjectSearches.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(() =>
                    {
                        var open = vm.LayerObjectSearches.Count > 0;
                        if (vm.IsOpen != open)
                            vm.IsOpen = open;
                    });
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
