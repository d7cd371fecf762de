/*
 * Builds, in code, the item templates that the filter view's lists use to show their entries. Each
 * method returns a FuncDataTemplate whose lambda runs once per displayed item and builds new
 * controls for it. Those controls bind by property name (OrgName, Name, IsChecked,
 * BackgroundBrush) to the item they inherit as data context, so any item type with those
 * properties fits.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using IxleZo.Models;
using IxleZo.ViewModels;

namespace IxleZo.Views.Filter;

public partial class MainFilterV : UserControl
{
    private IDataTemplate CreateOrgNameTemplate()
    {
        // Both lambda arguments are ignored; the text comes only from the OrgName binding on the
        // inherited data context.
        return new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("OrgName"));
            return textBlock;
        });
    }

    private IDataTemplate CreateColoredCheckItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var border = new Border
            {
                Margin = new Thickness(0, 2, 0, 0),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(3, 2, 3, 2),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // FindResource searches from this view upward each time an item is built; if the key
            // is missing or is not an IValueConverter, the cast yields null and the background
            // binds without conversion.
            border.Bind(Border.BackgroundProperty, new Binding("BackgroundBrush")
            {
                Converter = this.FindResource("DrawingColorToMediaColorConverter") as IValueConverter
            });

            var checkBox = new CheckBox();
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));

            var textBlock = new TextBlock
            {
                FontSize = 13,
                Margin = new Thickness(3, 0, 0, 0)
            };
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));

            // Wrapping the label in a TextBlock lets the 13-point font and left margin apply,
            // unlike the plain template, which binds Name straight into Content.
            checkBox.Content = textBlock;
            border.Child = checkBox;
            return border;
        });
    }

    private IDataTemplate CreateCheckItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
            return checkBox;
        });
    }

    /// <summary>
    /// This builds the same controls as CreateCheckItemTemplate, binding Content before IsChecked.
    /// </summary>
    private IDataTemplate CreateNamedCheckItemTemplate()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
            return checkBox;
        });
    }
}
