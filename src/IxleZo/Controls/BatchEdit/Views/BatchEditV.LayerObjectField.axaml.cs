/*
 * Builds in code the control tree for a layer-object field in the batch edit window. The tree is a
 * three-row grid: search and select controls on top, a scrollable list of chosen values in the
 * middle, and a footer with a value count and an "open in table" link. The elements set no
 * DataContext of their own except the search view, so their bindings resolve against the inherited
 * data context. The returned control therefore needs a context exposing ShowAddControls,
 * SearchLayersObjectsVM, CustomField.Multiselect, SelectCmd, Values and OpenInTableCmd.
 * CustomField.Multiselect decides which select button shows and whether the footer appears.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using IxleZo.Controls.BatchEdit.ViewModels;
using IxleZo.Controls.LayerObjectSearch.Views;
using ReactiveUI;
using NLog;

namespace IxleZo.Controls.BatchEdit.Views
{
    public partial class BatchEditV : Window
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public BatchEditV()
        {
            // Loads the window's axaml markup; the field template below is built separately and
            // does not depend on this instance.
            this.InitializeComponent();
        }

        /// <summary>
        /// Static so it can be used as a template factory; each call returns a new, independent
        /// tree.
        /// </summary>
        internal static Control BuildLayerObjectFieldTemplate()
        {
            var root = new Grid();
            // Only the top row stretches; the values list and footer take their natural height
            // below it.
            root.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            // Search and add controls
            var addGrid = new Grid();
            Grid.SetRow(addGrid, 0);
            // Hides the whole search-and-select strip, both buttons included, when ShowAddControls
            // is false.
            addGrid.Bind(Visual.IsVisibleProperty, new Binding("ShowAddControls"));
            addGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            addGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            root.Children.Add(addGrid);

            var search = new LayerObjectSearchV
            {
                VerticalAlignment = VerticalAlignment.Top
            };
            // Rebinds the search view's own DataContext to the nested view model, so bindings
            // inside it resolve against SearchLayersObjectsVM rather than the field.
            search.Bind(StyledElement.DataContextProperty, new Binding("SearchLayersObjectsVM"));
            addGrid.Children.Add(search);

            var selectButton = new Button
            {
                Margin = new Thickness(1, -1, 0, 0),
                Padding = new Thickness(7, 6, 7, 3),
                Content = new TextBlock { Text = "..." }
            };
            Grid.SetColumn(selectButton, 1);
            // The leading "!" negates the bound value, so this button and the add button below
            // occupy the same column but only one is visible at a time. Both run SelectCmd.
            selectButton.Bind(Visual.IsVisibleProperty, new Binding("!CustomField.Multiselect"));
            selectButton.Bind(Button.CommandProperty, new Binding("SelectCmd"));
            addGrid.Children.Add(selectButton);

            var addButton = new Button
            {
                Margin = new Thickness(1, -1, 0, 0),
                Padding = new Thickness(2, 2, 2, 2),
                Content = new Image
                {
                    Height = 21,
                    Source = Application.Current?.FindResource("add_icon") as IImage
                }
            };
            Grid.SetColumn(addButton, 1);
            addButton.Bind(Visual.IsVisibleProperty, new Binding("CustomField.Multiselect"));
            addButton.Bind(Button.CommandProperty, new Binding("SelectCmd"));
            addGrid.Children.Add(addButton);

            // Selected values
            var scroll = new ScrollViewer
            {
                Margin = new Thickness(10, 3, 0, 0),
                MaxHeight = 150,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid.SetRow(scroll, 1);
            root.Children.Add(scroll);

            var values = new ItemsControl
            {
                Margin = new Thickness(0),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildValueItemTemplate())
            };
            values.Bind(ItemsControl.ItemsSourceProperty, new Binding("Values"));
            scroll.Content = values;

            // Count and open in table
            var footer = new Grid
            {
                Margin = new Thickness(40, 3, 0, 0)
            };
            Grid.SetRow(footer, 2);
            // The footer with the count and table link appears only in multiselect mode.
            footer.Bind(Visual.IsVisibleProperty, new Binding("CustomField.Multiselect"));
            footer.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            footer.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            root.Children.Add(footer);

            var countPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                IsVisible = false,
                Orientation = Orientation.Horizontal
            };
            Grid.SetColumn(countPanel, 0);
            footer.Children.Add(countPanel);

            var countLabel = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF808080)
            };
            countLabel.Bind(TextBlock.TextProperty, new Binding
            {
                Source = Application.Current?.FindResource("LocalizationService"),
                Mode = BindingMode.OneWay,
                Path = "[Count]",
                StringFormat = "{0}:"
            });
            countPanel.Children.Add(countLabel);

            var countValue = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF808080),
                Margin = new Thickness(2, 0, 0, 0)
            };
            // Binds to the collection's Count, so it refreshes only if Values raises change
            // notifications for that property.
            countValue.Bind(TextBlock.TextProperty, new Binding("Values.Count") { Mode = BindingMode.OneWay });
            countPanel.Children.Add(countValue);

            var openInTableButton = new Button
            {
                Margin = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new ImmutableSolidColorBrush(0xFF808080)
            };
            Grid.SetColumn(openInTableButton, 1);
            // The "link" style class, presumably defined in application styles, is expected to
            // make the button look like a hyperlink.
            openInTableButton.Classes.Add("link");
            openInTableButton.Bind(Button.CommandProperty, new Binding("OpenInTableCmd"));
            footer.Children.Add(openInTableButton);

            var linkPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            openInTableButton.Content = linkPanel;

            var inTableText = new TextBlock
            {
                TextDecorations = TextDecorations.Underline
            };
            inTableText.Bind(TextBlock.TextProperty, new Binding
            {
                Source = Application.Current?.FindResource("LocalizationService"),
                Mode = BindingMode.OneWay,
                Path = "[InTable]"
            });
            linkPanel.Children.Add(inTableText);

            var inTableCount = new TextBlock
            {
                Margin = new Thickness(2, 0, 0, 0),
                TextDecorations = TextDecorations.Underline
            };
            // With three values the link reads as the localized "InTable" text followed by "(3)".
            inTableCount.Bind(TextBlock.TextProperty, new Binding("Values.Count")
            {
                Mode = BindingMode.OneWay,
                StringFormat = "({0})"
            });
            linkPanel.Children.Add(inTableCount);

            return root;
        }
    }
}
