using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using IxleZo.Services.MapSurfer.Models;
using static IxleZo.LayersDataEdit.Views.LayersViewTools;

namespace IxleZo.LayersDataEdit.Views
{
    /// <summary>
    /// Picks one layer (SelectLayerDialogVM): the layers by group, a text filter and the
    /// "service objects only" switch. Closes with true when a layer is selected.
    /// </summary>
    public class SelectLayerDialogV : Window
    {
        public SelectLayerDialogV()
        {
            Width = 420;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Bind(TitleProperty, Localized(this, "Layers"));

            var root = new DockPanel { Margin = new Thickness(8) };

            var filter = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var clear = new Button { Content = "x", [!Button.CommandProperty] = new Binding("FilterClearCmd") };
            DockPanel.SetDock(clear, Dock.Right);
            filter.Children.Add(clear);
            filter.Children.Add(new TextBox { [!TextBox.TextProperty] = new Binding("Filter") { Mode = BindingMode.TwoWay } });
            DockPanel.SetDock(filter, Dock.Top);
            root.Children.Add(filter);

            var onlyService = new CheckBox { [!ToggleButton.IsCheckedProperty] = new Binding("OnlyServiceLayers") { Mode = BindingMode.TwoWay } };
            onlyService.Bind(ContentControl.ContentProperty, Localized(this, "ServiceObjects"));
            DockPanel.SetDock(onlyService, Dock.Top);
            root.Children.Add(onlyService);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 5, 0, 0) };
            buttons.Children.Add(CommandButton(this, "Select", "SelectLayerCmd", this));
            buttons.Children.Add(CommandButton(this, "Cancel", "CancelCmd", this));
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);

            var groups = new ItemsControl { [!ItemsControl.ItemsSourceProperty] = new Binding("LayerByGroupsView") };
            groups.ItemTemplate = new FuncDataTemplate<LayerGroup>((_, _) =>
            {
                var panel = new StackPanel { Margin = new Thickness(0, 3) };
                panel.Children.Add(new TextBlock { FontWeight = Avalonia.Media.FontWeight.Bold, [!TextBlock.TextProperty] = new Binding("Name") });
                panel.Children.Add(new ItemsControl
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    [!ItemsControl.ItemsSourceProperty] = new Binding("LayersView"),
                    ItemTemplate = new FuncDataTemplate<RestLayer>((_, _) => new RadioButton
                    {
                        GroupName = "layers",
                        [!ContentControl.ContentProperty] = new Binding("Name"),
                        [!ToggleButton.IsCheckedProperty] = new Binding("IsSelected") { Mode = BindingMode.TwoWay }
                    })
                });
                return panel;
            });
            root.Children.Add(new ScrollViewer { Content = groups });
            Content = root;
        }
    }
}
