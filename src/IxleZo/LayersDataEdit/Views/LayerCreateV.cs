using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using ActiveMapLayersRestAPI.Models.Rest;
using CerebellumRestLib.Models.JSON.Models;
using static IxleZo.LayersDataEdit.Views.LayersViewTools;

namespace IxleZo.LayersDataEdit.Views
{
    /// <summary>
    /// The new layer's settings (LayerCreateM) in the Excel preview: name, kind, group, cluster,
    /// geometry type, title field and style.
    /// </summary>
    public class LayerCreateV : UserControl
    {
        private static readonly IValueConverter SystemCodeConverter = new FuncValueConverter<object, object>(
            value => value?.ToString(),
            value => Enum.TryParse<SystemCode>(value?.ToString(), out var code) ? code : BindingOperations.DoNothing);

        public LayerCreateV()
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
            Add(grid, 0, 0, "LayerName", new TextBox { [!TextBox.TextProperty] = new Binding("LayerName") { Mode = BindingMode.TwoWay } });
            Add(grid, 0, 2, "Layer", new ComboBox
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("LayerSystemCodes"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("LayerType") { Mode = BindingMode.TwoWay, Converter = SystemCodeConverter }
            });
            Add(grid, 1, 0, "LayerGroup", new ComboBox
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("LayerGroups"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectLayerGroup") { Mode = BindingMode.TwoWay },
                ItemTemplate = new FuncDataTemplate<LayerGroup>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") })
            });
            Add(grid, 1, 2, "Cluster", new ComboBox
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Clusters"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedCluster") { Mode = BindingMode.TwoWay },
                [!IsEnabledProperty] = new Binding("UserInCluster"),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") })
            });
            Add(grid, 2, 0, "GeometryType", new ComboBox
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("GeomTypes"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectGeomType") { Mode = BindingMode.TwoWay },
                [!IsEnabledProperty] = new Binding("IsLayer")
            });
            Add(grid, 2, 2, "TitleField", new ComboBox
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding("Fields"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("TitleField") { Mode = BindingMode.TwoWay }
            });
            var style = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 5, [!DataContextProperty] = new Binding("LayerStyleM"), [!IsVisibleProperty] = new Binding("IsLayer") };
            style.Children.Add(new ComboBox { [!ItemsControl.ItemsSourceProperty] = new Binding("Forms"), [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedForm") { Mode = BindingMode.TwoWay } });
            style.Children.Add(new NumericUpDown { Minimum = 1, Maximum = 50, Width = 110, [!NumericUpDown.ValueProperty] = new Binding("Size") { Mode = BindingMode.TwoWay } });
            style.Children.Add(new NumericUpDown { Minimum = 0, Maximum = 100, Width = 110, [!NumericUpDown.ValueProperty] = new Binding("Opacity") { Mode = BindingMode.TwoWay } });
            Add(grid, 3, 0, "Style", style);
            Grid.SetColumnSpan(style, 3);
            Content = grid;
        }

        private void Add(Grid grid, int row, int column, string key, Control editor)
        {
            var label = Label(this, key);
            Grid.SetRow(label, row);
            Grid.SetColumn(label, column);
            grid.Children.Add(label);
            editor.Margin = new Thickness(0, 2, 8, 2);
            editor.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            Grid.SetRow(editor, row);
            Grid.SetColumn(editor, column + 1);
            grid.Children.Add(editor);
        }
    }
}
