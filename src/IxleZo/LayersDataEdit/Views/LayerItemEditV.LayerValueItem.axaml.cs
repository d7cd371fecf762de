/*
 * Builds in code the row template that shows one layer value item. The row has a wrapped or
 * link-styled title, a read-only value box with a clear button, and a "..." select button. Most
 * bindings read the row's DataContext (the item): Title, Value, ClearValueCmd, SelectTableItemCmd
 * and SelectTableItemCmdEnable. The title link's command comes from the enclosing window's
 * DataContext instead. Each build makes a new control tree with its own name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using IxleZo.Services.WindowOwner;
using System;

namespace IxleZo.LayersDataEdit.Views
{
    public partial class LayerItemEditV : Avalonia.Controls.Window, IWindowOwner, IDisposable
    {
        /// <summary>
        /// A new template object is created on every read of this property. The build delegate
        /// ignores its item argument, so the item reaches the controls only through the inherited
        /// DataContext.
        /// </summary>
        public IDataTemplate LayerValueItemTemplate => new FuncDataTemplate<object>((_, _) => BuildLayerValueItem());

        private Control BuildLayerValueItem()
        {
            var nameScope = new NameScope();
            var windowNameScope = NameScope.GetNameScope(this);

            var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            // A private name scope per row lets every row register the same
            // "TitleTextBlockDataTable" name without collisions, and it keeps ElementName lookups
            // inside the row.
            NameScope.SetNameScope(grid, nameScope);
            grid.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var titleText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(titleText, 0);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title") { Mode = BindingMode.OneWay });
            grid.Children.Add(titleText);
            // The plain text is visible only while the link button is hidden. The ElementName
            // lookup finds the button registered in this row's scope a few steps below.
            titleText.Bind(Visual.IsVisibleProperty, new Binding("!IsVisible")
            {
                ElementName = "TitleTextBlockDataTable"
            });

            var titleButton = new Button { Name = "TitleTextBlockDataTable" };
            titleButton.Classes.Add("link");
            Grid.SetColumn(titleButton, 0);
            nameScope.Register("TitleTextBlockDataTable", titleButton);
            titleButton.Bind(ContentControl.ContentProperty, new Binding("Title") { Mode = BindingMode.OneWay });
            // The row's DataContext is the item, so the command is looked up on the DataContext of
            // the nearest ancestor Window.
            titleButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenRelatedObjectCmd")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // The tooltip text comes from the "LocalizationService" resource through its indexer
            // with the key OpenRelatedObject.
            titleButton.Bind(ToolTip.TipProperty, new Binding("[OpenRelatedObject]")
            { Mode = BindingMode.OneWay,
                Source = this.FindResource("LocalizationService")
            });
            // Whether the link shows is decided by HyperLinkVisibleConverter from both the whole
            // item and its Value.
            titleButton.Bind(Visual.IsVisibleProperty, new MultiBinding
            {
                Converter = this.FindResource("HyperLinkVisibleConverter") as IMultiValueConverter,
                Bindings =
                {
                    new Binding(),
                    new Binding("Value")
                }
            });
            // The command parameter is produced by ArrayMultiValueConverter from the item and this
            // window instance.
            titleButton.Bind(Button.CommandParameterProperty, new MultiBinding
            {
                Converter = this.FindResource("ArrayMultiValueConverter") as IMultiValueConverter,
                Bindings =
                {
                    new Binding(),
                    new Binding
                    {
                        Source = this
                    }
                }
            });
            grid.Children.Add(titleButton);

            var valueGrid = new Grid { Margin = new Thickness(0, 0, 3, 0) };
            Grid.SetColumn(valueGrid, 1);
            valueGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            valueGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            // The box is disabled and its binding is one-way, so text in it never writes back to
            // Value.
            var valueBox = new TextBox
            {
                IsEnabled = false,
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            Grid.SetColumn(valueBox, 0);
            valueBox.Bind(TextBox.TextProperty, new Binding("Value") { Mode = BindingMode.OneWay });
            valueGrid.Children.Add(valueBox);

            var clearButton = new Button
            {
                Padding = new Thickness(2, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0, 1, 1, 1),
                BorderBrush = new ImmutableSolidColorBrush(0xFFD3D3D3u),
                Content = new Image
                {
                    Height = 15,
                    Source = this.FindResource("close_red") as IImage,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            };
            Grid.SetColumn(clearButton, 1);
            // ClearValueCmd is resolved on the item, not on the window.
            clearButton.Bind(Button.CommandProperty, new Binding("ClearValueCmd"));
            valueGrid.Children.Add(clearButton);

            grid.Children.Add(valueGrid);

            var selectButton = new Button
            {
                Height = 25,
                Margin = new Thickness(0, 0, 5, 0),
                BorderBrush = new ImmutableSolidColorBrush(0xFFD3D3D3u),
                Content = new TextBlock { Text = "..." }
            };
            Grid.SetColumn(selectButton, 2);
            // IsEnabled is bound to its own item property rather than relying only on the command.
            selectButton.Bind(InputElement.IsEnabledProperty, new Binding("SelectTableItemCmdEnable"));
            selectButton.Bind(Button.CommandProperty, new Binding("SelectTableItemCmd"));
            grid.Children.Add(selectButton);

            return grid;
        }
    }
}
