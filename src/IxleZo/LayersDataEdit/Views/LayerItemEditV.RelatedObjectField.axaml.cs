/*
 * Builds in code the control tree for one related-object field of the layer item edit window. It
 * has a fixed 150-pixel title column and a stretching column for a combobox. The title is shown
 * either as a link button or as plain text, never both. The link button runs the window's open
 * command for the field. The combobox edits the field's Value from its Items list and draws each
 * entry with the static item template below.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using IxleZo.Services.WindowOwner;
using Combobox = IxleZo.Controls.Combobox.Combobox;

namespace IxleZo.LayersDataEdit.Views
{
    public partial class LayerItemEditV : Window, IWindowOwner, IDisposable
    {
        /// <summary>
        /// Bindings without a Source read the field item set as the grid's DataContext. Resources
        /// are looked up from this window, so the converters and localization service must be
        /// registered where FindResource can reach them.
        /// </summary>
        private Control BuildRelatedObjectFieldTemplate()
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The grid gets its own name scope so that the ElementName binding on the plain title
            // can find the button registered below.
            var nameScope = new NameScope();
            NameScope.SetNameScope(grid, nameScope);
            var viewScope = NameScope.GetNameScope(this);

            var titleText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            grid.Children.Add(titleText);
            Grid.SetColumn(titleText, 0);
            // The plain title is visible exactly when the link button is hidden, because "!"
            // negates the button's IsVisible.
            titleText.Bind(Visual.IsVisibleProperty, new Binding("!IsVisible")
            {
                ElementName = "TitleTextBlock"
            });
            titleText.Bind(TextBlock.TextProperty, new Binding("Title") { Mode = BindingMode.OneWay });

            var titleButton = new Button();
            grid.Children.Add(titleButton);
            Grid.SetColumn(titleButton, 0);
            titleButton.Classes.Add("link");
            titleButton.Name = "TitleTextBlock";
            nameScope.Register("TitleTextBlock", titleButton);
            // The command comes from the DataContext of the nearest ancestor Window, since the
            // grid's own DataContext is the field item.
            titleButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenRelatedObjectCmd")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            titleButton.Bind(ToolTip.TipProperty, new Binding("[OpenRelatedObject]")
            { Mode = BindingMode.OneWay,
                Source = this.FindResource("LocalizationService")
            });

            // The command receives both the field item and this view, combined by the
            // ArrayMultiValueConverter resource.
            var commandParameter = new MultiBinding
            {
                Converter = (IMultiValueConverter)this.FindResource("ArrayMultiValueConverter")
            };
            commandParameter.Bindings.Add(new Binding());
            commandParameter.Bindings.Add(new Binding
            {
                Source = this
            });
            titleButton.Bind(Button.CommandParameterProperty, commandParameter);

            // The HyperLinkVisibleConverter decides from the field item and its current Value
            // whether the link appears.
            var linkVisibility = new MultiBinding
            {
                Converter = (IMultiValueConverter)this.FindResource("HyperLinkVisibleConverter")
            };
            linkVisibility.Bindings.Add(new Binding());
            linkVisibility.Bindings.Add(new Binding("Value"));
            titleButton.Bind(Visual.IsVisibleProperty, linkVisibility);

            var linkText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            linkText.Bind(TextBlock.TextProperty, new Binding("Title") { Mode = BindingMode.OneWay });
            titleButton.Content = linkText;

            var combobox = new Combobox();
            grid.Children.Add(combobox);
            Grid.SetColumn(combobox, 1);
            combobox.Margin = new Thickness(0, 0, 5, 0);
            combobox.Bind(InputElement.IsEnabledProperty, new Binding("IsReadOnly")
            {
                Converter = (IValueConverter)this.FindResource("BoolInverterConverter")
            });
            combobox.Bind(Combobox.IsClearButtonEnabledProperty, new Binding("CanNullable"));
            combobox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            ScrollViewer.SetHorizontalScrollBarVisibility(combobox, ScrollBarVisibility.Disabled);
            combobox.VerticalAlignment = VerticalAlignment.Top;
            // TwoWay writes the chosen entry back to Value, which also feeds the link visibility
            // above.
            combobox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Value") { Mode = BindingMode.TwoWay });
            // A new control tree is built for each item the combobox renders.
            combobox.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildDictionaryItemTemplate());

            // Registration is finished here, before the grid is returned to its caller.
            nameScope.Complete();
            return grid;
        }

        /// <summary>
        /// Each entry shows its Id and then its Title on one row, with a 2-pixel gap between them.
        /// </summary>
        private static Control BuildDictionaryItemTemplate()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var idText = new TextBlock();
            panel.Children.Add(idText);
            idText.Bind(TextBlock.TextProperty, new Binding("Id"));

            var titleText = new TextBlock();
            panel.Children.Add(titleText);
            titleText.Margin = new Thickness(2, 0, 0, 0);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

            return panel;
        }
    }
}
