/*
 * Builds three control trees in code, each rooted in a new Grid whose bindings resolve against
 * whatever DataContext that Grid later receives. Two of them share a header: a wrapping name taken
 * from CustomField.NameRus, followed by an asterisk that shows when CustomField.IsRequired is
 * true. Below that header, one tree shows a localized note and the other an editable Value box;
 * the third tree holds only a bold group name. None of the methods reads serviceProvider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace IxleZo
{
    public partial class App : Avalonia.Application
    {
        private partial class XamlClosure_1
        {
            /// <summary>
            /// Returns a grid with the shared header and a second row holding the localized text
            /// for the key NotSupported in place of an input.
            /// </summary>
            public static object Build_32(IServiceProvider serviceProvider)
            {
                // IsVisible is fixed to false and nothing in this method binds it, so the whole
                // tree stays hidden unless other code changes it.
                var root = new Grid
                {
                    Margin = new Thickness(0.0, 3.0, 0.0, 0.0),
                    IsVisible = false
                };
                // Both rows are Auto, so the header and the note stack at their natural heights.
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                var header = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                Grid.SetRow(header, 0);
                // The star column lets the name wrap, while the Auto column keeps the asterisk at
                // its own width.
                header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                root.Children.Add(header);

                var nameText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(nameText, 0);
                // If LableColorBrush is missing or is not a brush, labelBrush ends up null and the
                // cast sets Foreground to null.
                Application.Current.TryFindResource("LableColorBrush", out var labelBrush);
                nameText.Foreground = labelBrush as IBrush;
                nameText.Bind(TextBlock.TextProperty, new Binding("CustomField.NameRus") { Mode = BindingMode.OneWay });
                header.Children.Add(nameText);

                // Drawn in a fixed color brush rather than a looked-up resource, with a small left
                // padding to separate it from the name.
                var requiredMark = new TextBlock
                {
                    Text = "*",
                    Padding = new Thickness(2.0, 0.0, 0.0, 0.0),
                    Foreground = new ImmutableSolidColorBrush(4294901760u)
                };
                Grid.SetColumn(requiredMark, 1);
                // This binding has no explicit mode; it only feeds visibility from the data, so a
                // false or missing IsRequired hides the mark.
                requiredMark.Bind(Visual.IsVisibleProperty, new Binding("CustomField.IsRequired"));
                header.Children.Add(requiredMark);

                var noteText = new TextBlock();
                Grid.SetRow(noteText, 1);
                // The localization service becomes the binding Source, so this text does not
                // depend on the grid's DataContext.
                Application.Current.TryFindResource("LocalizationService", out var localizationService);
                // The bracketed path is an indexer lookup on that service with the key
                // NotSupported.
                noteText.Bind(TextBlock.TextProperty, new Binding("[NotSupported]")
                {
                    Mode = BindingMode.OneWay,
                    Source = localizationService
                });
                root.Children.Add(noteText);

                return root;
            }

            /// <summary>
            /// Returns a grid that contains only a bold label showing NameGroup, with the grid's
            /// visibility following the item's IsVisible.
            /// </summary>
            public static object Build_33(IServiceProvider serviceProvider)
            {
                var root = new Grid
                {
                    Margin = new Thickness(0.0, 3.0, 0.0, 0.0)
                };
                root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

                var groupLabel = new Label();
                groupLabel.Bind(ContentControl.ContentProperty, new Binding("NameGroup"));
                groupLabel.FontWeight = FontWeight.Bold;
                root.Children.Add(groupLabel);

                return root;
            }

            /// <summary>
            /// Returns a grid with the same header as Build_32, plus a text box for the item's
            /// Value in the second row; visibility here follows IsVisible instead of being fixed to
            /// false.
            /// </summary>
            public static object Build_34(IServiceProvider serviceProvider)
            {
                var root = new Grid
                {
                    Margin = new Thickness(0.0, 3.0, 0.0, 0.0)
                };
                root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                var header = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                Grid.SetRow(header, 0);
                header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                root.Children.Add(header);

                var nameText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(nameText, 0);
                Application.Current.TryFindResource("LableColorBrush", out var labelBrush);
                nameText.Foreground = labelBrush as IBrush;
                nameText.Bind(TextBlock.TextProperty, new Binding("CustomField.NameRus") { Mode = BindingMode.OneWay });
                header.Children.Add(nameText);

                var requiredMark = new TextBlock
                {
                    Text = "*",
                    Padding = new Thickness(2.0, 0.0, 0.0, 0.0),
                    Foreground = new ImmutableSolidColorBrush(4294901760u)
                };
                Grid.SetColumn(requiredMark, 1);
                requiredMark.Bind(Visual.IsVisibleProperty, new Binding("CustomField.IsRequired"));
                header.Children.Add(requiredMark);

                // Width and MinWidth are both 160, so the box keeps that width whatever text it
                // holds.
                var valueBox = new TextBox
                {
                    VerticalContentAlignment = VerticalAlignment.Top,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    MinWidth = 160.0,
                    Width = 160.0,
                    Background = new ImmutableSolidColorBrush(uint.MaxValue)
                };
                Grid.SetRow(valueBox, 1);
                // IsReadOnly can lock the box, but the Text binding below is still in place.
                valueBox.Bind(TextBox.IsReadOnlyProperty, new Binding("IsReadOnly"));
                // No mode is given, so the property's default applies; for TextBox.Text that is
                // two-way, which writes edits back to Value.
                valueBox.Bind(TextBox.TextProperty, new Binding("Value"));
                root.Children.Add(valueBox);

                return root;
            }
        }
    }
}
