/*
 * Builds, in code, the Avalonia controls for two kinds of editor rows: a single-choice row and a
 * multi-choice row. Both rows share the same grid and title built by the helpers. Each row's data
 * context must supply Title, Items and Value, and each item must supply Title, plus Id for
 * single-choice items. Templates use CreateTemplateContent, so every use of a template builds a
 * fresh control from its factory.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using IxleZo.Controls.Combobox;
using IxleZo.Controls.MultiSelectCombobox;
using IxleZo.Services.WindowOwner;

namespace IxleZo.LayersDataEdit.Views
{
    public partial class LayerItemEditV : Window, IWindowOwner, IDisposable
    {
        /// <summary>
        /// The service provider argument is ignored. Each call of the returned function runs build
        /// again and pairs the result with a new NameScope, so template instances never share a
        /// control or its names.
        /// </summary>
        private static Func<IServiceProvider, object> CreateTemplateContent(Func<Control> build)
        {
            return _ => new TemplateResult<Control>(build(), new NameScope());
        }

        private static TextBlock CreateRowTitle()
        {
            var title = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(title, 0);
            // OneWay because the title is only shown, never edited.
            title.Bind(TextBlock.TextProperty, new Binding("Title") { Mode = BindingMode.OneWay });
            return title;
        }

        private static Grid CreateRowGrid()
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The fixed 150-pixel first column keeps titles aligned across rows, and the star
            // column gives the chooser all remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return grid;
        }

        private static Control BuildSingleChoiceRow()
        {
            var grid = CreateRowGrid();
            grid.Children.Add(CreateRowTitle());

            var combobox = new Combobox();
            grid.Children.Add(combobox);
            Grid.SetColumn(combobox, 1);
            combobox.Margin = new Thickness(0, 0, 5, 0);
            combobox.Padding = new Thickness(5, -2, 0, 0);
            combobox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            // TwoWay so picking an item writes it to the row's Value, and a changed Value moves
            // the selection.
            combobox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            combobox.ItemTemplate = new DataTemplate { Content = CreateTemplateContent(BuildChoiceItem) };

            return grid;
        }

        private static Control BuildChoiceItem()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };

            var id = new TextBlock();
            // For example, Id 7 shows as "[7]", followed by the item title 2 pixels to the right.
            id.Bind(TextBlock.TextProperty, new Binding("Id") { StringFormat = "[{0}]" });
            panel.Children.Add(id);

            var title = new TextBlock
            {
                Margin = new Thickness(2, 0, 0, 0)
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            return panel;
        }

        private static Control BuildMultiChoiceRow()
        {
            var grid = CreateRowGrid();
            grid.Children.Add(CreateRowTitle());

            var combobox = new MultiSelectCombobox();
            grid.Children.Add(combobox);
            Grid.SetColumn(combobox, 1);
            combobox.Margin = new Thickness(0, 0, 5, 0);
            // Height stays between 30 and 65 pixels, and horizontal scrolling is turned off, so
            // the selected-items area cannot widen the row.
            combobox.MaxHeight = 65;
            combobox.MinHeight = 30;
            ScrollViewer.SetHorizontalScrollBarVisibility(combobox, ScrollBarVisibility.Disabled);
            combobox.Bind(MultiSelectCombobox.ItemsSourceProperty, new Binding("Items"));
            // Value is bound TwoWay to the whole selected-items collection, not to a single item.
            combobox.Bind(MultiSelectCombobox.SelectedItemsProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            combobox.DropdownVerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            combobox.SelectedItemsTemplate = new DataTemplate { Content = CreateTemplateContent(BuildSelectedItem) };
            // Dropdown entries are stacked vertically in a plain StackPanel, and a new panel is
            // built for each use.
            combobox.DropdownItemPanelTemplate = new ItemsPanelTemplate { Content = CreateTemplateContent(() => new StackPanel()) };

            return grid;
        }

        private static Control BuildSelectedItem()
        {
            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Together with NoWrap, this keeps each selected title on one line and ends a long
            // title with an ellipsis.
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.FontSize = 13;
            title.Padding = new Thickness(2, 0, 2, 0);
            title.TextWrapping = TextWrapping.NoWrap;
            title.VerticalAlignment = VerticalAlignment.Center;
            return title;
        }
    }
}
