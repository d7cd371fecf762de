/*
 * Builds the controls for two kinds of custom field in code: a drop-down list and a three-state
 * check box. Both start from one shared two-row grid whose header shows the field name and a red
 * required mark. The input control then goes in the second row. Every value comes from bindings
 * resolved against the data context the view is given: IsVisible, CustomField, Value and Values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using IxleZo.Views;
using Microsoft.Extensions.Logging;
using IxleZo.ViewModels;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Layout;
using IxleZo.Controls.Combobox;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ComboBox = IxleZo.Controls.Combobox.Combobox;
using Combobox = IxleZo.Controls.Combobox.Combobox;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;

namespace IxleZo;

public partial class App : Application
{
    /// <summary>
    /// Returns only the header row, so callers must put their input control in row 1.
    /// </summary>
    private Grid BuildCustomFieldRoot()
    {
        var root = new Grid { Margin = new Thickness(0, 3, 0, 0) };
        // Hides the whole field, header and input, when the data context's IsVisible is false.
        root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var header = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetRow(header, 0);
        // The star column holds the name and the auto column holds the asterisk, so the mark sits
        // right after the name text.
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var nameText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = this.FindResource("LableColorBrush") as IBrush
        };
        Grid.SetColumn(nameText, 0);
        nameText.Bind(TextBlock.TextProperty, new Binding("CustomField.NameRus") { Mode = BindingMode.OneWay });
        header.Children.Add(nameText);

        var requiredMark = new TextBlock
        {
            Text = "*",
            Padding = new Thickness(2, 0, 0, 0),
            Foreground = Brushes.Red
        };
        Grid.SetColumn(requiredMark, 1);
        // The asterisk shows only while CustomField.IsRequired is true.
        requiredMark.Bind(Visual.IsVisibleProperty, new Binding("CustomField.IsRequired"));
        header.Children.Add(requiredMark);

        root.Children.Add(header);
        return root;
    }

    private Control BuildComboboxCustomFieldView()
    {
        var root = BuildCustomFieldRoot();

        var combobox = new Combobox
        {
            Padding = new Thickness(0, -5, 0, 0),
            MinWidth = 160,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel()),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildComboboxItemView())
        };
        Grid.SetRow(combobox, 1);
        ScrollViewer.SetHorizontalScrollBarVisibility(combobox, ScrollBarVisibility.Disabled);
        // Selection is bound to Value and the options to Values, so Value should hold one of the
        // items in Values.
        combobox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Value"));
        combobox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Values"));
        root.Children.Add(combobox);

        return root;
    }

    private static Control BuildComboboxItemView()
    {
        var itemText = new TextBlock
        {
            Margin = new Thickness(5, 5, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        // A binding with no path targets the data context itself, so each entry shows the item's
        // string form.
        itemText.Bind(TextBlock.TextProperty, new Binding { Mode = BindingMode.OneWay });
        return itemText;
    }

    private Control BuildCheckBoxCustomFieldView()
    {
        var root = BuildCustomFieldRoot();

        var checkBox = new CheckBox
        {
            IsThreeState = true,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetRow(checkBox, 1);
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("Value"));
        root.Children.Add(checkBox);

        return root;
    }
}
