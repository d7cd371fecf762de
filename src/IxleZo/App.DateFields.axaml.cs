/*
 * Builds in code the control tree that shows and edits a date-valued custom field: a header with
 * the field name and a required-field asterisk, above a date-time picker. Two entry points pick a
 * display format, date with time or date only, and both pass it to one shared builder. Each part
 * gets its content from bindings, so the returned control needs a data context that exposes
 * IsVisible, CustomField and Value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using IxleZo.Models;
using IxleZo.ViewModels;
using IxleZo.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using Mapsui;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;

namespace IxleZo
{
    public partial class App : Application
    {
        private Control BuildDateTimeFieldTemplate()
        {
            return BuildDateFieldTemplate("dd.MM.yyyy HH:mm:ss");
        }

        private Control BuildDateOnlyFieldTemplate()
        {
            return BuildDateFieldTemplate("dd.MM.yyyy");
        }

        /// <summary>
        /// The format string goes unchanged to the picker, so "dd.MM.yyyy" shows only day, month
        /// and year.
        /// </summary>
        private Control BuildDateFieldTemplate(string formatString)
        {
            var root = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            // Binding the root's visibility hides the label, asterisk and picker together.
            root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var header = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            Grid.SetRow(header, 0);
            // The label sits in the star column and the asterisk in the auto column, so the mark
            // follows the label text.
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            root.Children.Add(header);

            var label = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(label, 0);
            // If the resource is missing or is not a brush, the label keeps its default
            // foreground.
            if (this.TryFindResource("LableColorBrush", out var labelResource) && labelResource is IBrush labelBrush)
                label.Foreground = labelBrush;
            // OneWay means the label never writes back to the field name.
            label.Bind(TextBlock.TextProperty, new Binding("CustomField.NameRus") { Mode = BindingMode.OneWay });
            header.Children.Add(label);

            var requiredMark = new TextBlock
            {
                Text = "*",
                Padding = new Thickness(2, 0, 0, 0),
                Foreground = new ImmutableSolidColorBrush(0xFFFF0000)
            };
            Grid.SetColumn(requiredMark, 1);
            // The asterisk shows only while CustomField.IsRequired is true.
            requiredMark.Bind(Visual.IsVisibleProperty, new Binding("CustomField.IsRequired"));
            header.Children.Add(requiredMark);

            var picker = new Controls.DateTimePicker.DateTimePicker
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 160,
                Width = 160
            };
            Grid.SetRow(picker, 1);
            // This binding ties the picker's DateTime to the context's Value.
            picker.Bind(Controls.DateTimePicker.DateTimePicker.DateTimeProperty, new Binding("Value"));
            picker.FormatString = formatString;
            root.Children.Add(picker);

            return root;
        }
    }
}
