using System;
using System.Data;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using IxleZo.LayersDataEdit.Converters;
using IxleZo.LayersDataEdit.Models;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.Services.WindowOwner;

namespace IxleZo.LayersDataEdit.Views
{
    /// <summary>
    /// The text editors, converters, error template and child-table tab that the window layout
    /// (LayerItemEditV.xaml.cs) names.
    /// </summary>
    public partial class LayerItemEditV : Window, IWindowOwner, IDisposable
    {
        /// <summary>The related-object title is a link only while the row holds a value.</summary>
        private static IMultiValueConverter CreateHyperLinkVisibleConverter() =>
            new FuncMultiValueConverter<object, bool>(values => values.Skip(1).FirstOrDefault() is { } value && !string.IsNullOrWhiteSpace(value.ToString()));

        private static IMultiValueConverter CreateArrayMultiValueConverter() => new ArrayMultiValueConverter();

        private static IValueConverter CreateBoolInverterConverter() => new FuncValueConverter<bool, bool>(value => !value);

        private static IValueConverter CreateMapCursorIsCheckedConverter() => new MapCursorIsCheckedConverter();

        private IDataTemplate CreateBaseLayerItemTemplate() => CreateTextLayerItemTemplate(null);

        private IDataTemplate CreateStringLayerItemTemplate() => CreateTextLayerItemTemplate(null);

        private IDataTemplate CreateIntLayerItemTemplate() => CreateTextLayerItemTemplate(150);

        private IDataTemplate CreateTextLayerItemTemplate(double? maxWidth)
        {
            return new FuncDataTemplate<LayerItemAttributesValueM>((_, _) =>
            {
                var textBox = new TextBox { Margin = new Thickness(0, 0, 5, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
                if (maxWidth.HasValue)
                {
                    textBox.MaxWidth = maxWidth.Value;
                    textBox.HorizontalAlignment = HorizontalAlignment.Left;
                }
                Grid.SetColumn(textBox, 1);
                textBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
                textBox.Bind(IsEnabledProperty, new Binding("IsReadOnly") { Converter = CreateBoolInverterConverter() });
                return BuildTitledRow(textBox);
            });
        }

        /// <summary>The edited control with the attribute's error text under it.</summary>
        private static Control CreateValidationErrorsContent()
        {
            var panel = new StackPanel();
            var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            panel.Children.Add(presenter);
            var error = new TextBlock { Foreground = Brushes.Red, FontSize = 11, TextWrapping = TextWrapping.Wrap };
            error.Bind(TextBlock.TextProperty, new Binding("Error"));
            error.Bind(IsVisibleProperty, new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty });
            panel.Children.Add(error);
            return panel;
        }

        /// <summary>A child table tab: its filter and its rows (paged) with create, open, delete.</summary>
        private static Control CreateLayerChildItemsContent()
        {
            var root = new DockPanel { Margin = new Thickness(5) };

            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Margin = new Thickness(0, 0, 0, 5) };
            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);
            foreach (var (command, text) in new[] { ("CreateCmd", "+"), ("OpenCmd", "..."), ("DeleteRowCmd", "x") })
            {
                var button = new Button { Content = text, MinWidth = 30 };
                button.Bind(Button.CommandProperty, new Binding(command));
                toolbar.Children.Add(button);
            }
            foreach (var page in new[] { "back", "forward" })
            {
                var button = new Button { Content = page, CommandParameter = page };
                button.Bind(Button.CommandProperty, new Binding("MovePageCmd"));
                toolbar.Children.Add(button);
            }
            var pageText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            pageText.Bind(TextBlock.TextProperty, new MultiBinding
            {
                StringFormat = "{0} / {1} ({2})",
                Bindings = { new Binding("PageNumber"), new Binding("Pages"), new Binding("ObjectsCount") }
            });
            toolbar.Children.Add(pageText);

            var filter = new LayerItemsFilterV();
            DockPanel.SetDock(filter, Dock.Top);
            root.Children.Add(filter);

            var grid = new DataGrid { IsReadOnly = true, SelectionMode = DataGridSelectionMode.Extended, CanUserSortColumns = false };
            root.Children.Add(grid);
            grid.Bind(DataGrid.ItemsSourceProperty, new Binding("Items.DefaultView"));
            grid.SelectionChanged += (_, e) =>
            {
                if (grid.DataContext is not LayerChildItemsVM vm) return;
                foreach (var item in e.RemovedItems) vm.SelectedItems.Remove(item);
                foreach (var item in e.AddedItems.Cast<object>().Where(w => !vm.SelectedItems.Contains(w))) vm.SelectedItems.Add(item);
            };
            void FillColumns()
            {
                grid.Columns.Clear();
                if (grid.DataContext is not LayerChildItemsVM { Items: DataTable table }) return;
                for (int i = 0; i < table.Columns.Count; i++)
                    grid.Columns.Add(new DataGridTextColumn { Header = table.Columns[i].Caption, MaxWidth = 200, Binding = new Binding($"Row.ItemArray[{i}]") });
            }
            grid.DataContextChanged += (_, _) =>
            {
                FillColumns();
                if (grid.DataContext is LayerChildItemsVM vm)
                    vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(LayerChildItemsVM.Items)) FillColumns(); };
            };
            return root;
        }
    }
}
