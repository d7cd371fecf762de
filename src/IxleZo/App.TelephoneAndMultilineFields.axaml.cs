/*
 * Builds two field editors in code, each bound to a data context exposing IsVisible, IsReadOnly,
 * Value and a CustomField with NameRus and IsRequired. One is a single-line field with a small
 * image button in front of it, and the other is an 80-pixel multiline text box. Both share the
 * same layout: an outer grid with two auto-height rows, a header row holding the caption and a
 * required asterisk, and the value editor below it. The single-line builder gets its button's look
 * by calling the image builder from the button template. All binding paths resolve against
 * whatever DataContext the returned control inherits.
 */
namespace IxleZo
{
    using global::Avalonia;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Templates;
    using global::Avalonia.Data;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Immutable;
    using System;

    public partial class App : global::Avalonia.Application
    {
        private partial class XamlClosure_1
        {
            /// <summary>
            /// Returns the root Grid of the single-line field; param is only passed on to the image
            /// builder used by the button template.
            /// </summary>
            public static object Build_21(global::System.IServiceProvider param)
            {
                var root = new Grid
                {
                    Margin = new Thickness(0.0, 3.0, 0.0, 0.0)
                };
                // Hides the whole field, caption included, when the context's IsVisible is false;
                // both rows are Auto, so a hidden field takes no space.
                root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                // Because this grid is left-aligned, its star column shrinks to the caption's
                // width, so the asterisk sits right after the text instead of at the far edge.
                var header = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                Grid.SetRow(header, 0);
                header.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                root.Children.Add(header);

                var caption = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Application.Current?.FindResource("LableColorBrush") as IBrush
                };
                Grid.SetColumn(caption, 0);
                // OneWay because the caption only displays the name and never writes it back.
                caption.Bind(TextBlock.TextProperty, new Binding("CustomField.NameRus") { Mode = BindingMode.OneWay });
                header.Children.Add(caption);

                var requiredMark = new TextBlock
                {
                    Text = "*",
                    Padding = new Thickness(2.0, 0.0, 0.0, 0.0),
                    Foreground = new ImmutableSolidColorBrush(4294901760u)
                };
                Grid.SetColumn(requiredMark, 1);
                // The asterisk is collapsed unless CustomField.IsRequired is true.
                requiredMark.Bind(Visual.IsVisibleProperty, new Binding("CustomField.IsRequired"));
                header.Children.Add(requiredMark);

                // The value row is held to a fixed 160 width: 22 pixels for the button column and
                // the remaining 138 for the text box.
                var valueGrid = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 160.0
                };
                Grid.SetRow(valueGrid, 1);
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(22.0, GridUnitType.Pixel)));
                valueGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
                root.Children.Add(valueGrid);

                var button = new Button
                {
                    Height = 20.0,
                    Width = 21.0,
                    Margin = new Thickness(0.0, 0.0, 2.0, 0.0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(0.0, 0.0, 0.0, 0.0),
                    BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0),
                    Background = new ImmutableSolidColorBrush(16777215u),
                    Template = new FuncControlTemplate<Button>((_, _) => (Control)Build_22(param))
                };
                Grid.SetColumn(button, 0);
                // The button receives the same Value that the text box edits as its command
                // parameter.
                button.Bind(Button.CommandParameterProperty, new Binding("Value"));
                valueGrid.Children.Add(button);

                var textBox = new TextBox
                {
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Background = new ImmutableSolidColorBrush(4294967295u)
                };
                Grid.SetColumn(textBox, 1);
                textBox.Bind(TextBox.IsReadOnlyProperty, new Binding("IsReadOnly"));
                // TextBox.Text binds two-way by default, so typed text is written back to Value
                // unless IsReadOnly is true.
                textBox.Bind(TextBox.TextProperty, new Binding("Value"));
                valueGrid.Children.Add(textBox);

                return root;
            }

            /// <summary>
            /// Builds the button's visual: a single Image with no border or content presenter.
            /// </summary>
            public static object Build_22(global::System.IServiceProvider param)
            {
                var image = new Image();
                // Values set at Template priority rank above style setters, so ordinary styles
                // cannot replace the icon, stretch or alignment.
                image.SetValue(Image.SourceProperty, Application.Current?.FindResource("phone_circle") as IImage, BindingPriority.Template);
                image.SetValue(Image.StretchProperty, Stretch.Uniform, BindingPriority.Template);
                image.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
                return image;
            }

            /// <summary>
            /// Returns the root Grid of the multiline field, with the same header, visibility and
            /// required-mark bindings as the single-line builder.
            /// </summary>
            public static object Build_23(global::System.IServiceProvider param)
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

                var caption = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Application.Current?.FindResource("LableColorBrush") as IBrush
                };
                Grid.SetColumn(caption, 0);
                caption.Bind(TextBlock.TextProperty, new Binding("CustomField.NameRus") { Mode = BindingMode.OneWay });
                header.Children.Add(caption);

                var requiredMark = new TextBlock
                {
                    Text = "*",
                    Padding = new Thickness(2.0, 0.0, 0.0, 0.0),
                    Foreground = new ImmutableSolidColorBrush(4294901760u)
                };
                Grid.SetColumn(requiredMark, 1);
                requiredMark.Bind(Visual.IsVisibleProperty, new Binding("CustomField.IsRequired"));
                header.Children.Add(requiredMark);

                // AcceptsReturn lets Enter insert a line break instead of being ignored. The
                // height is fixed at 80, so longer text wraps and scrolls inside the box rather
                // than growing the row. Top content alignment keeps the first line at the top.
                var textBox = new TextBox
                {
                    TextWrapping = TextWrapping.Wrap,
                    Background = new ImmutableSolidColorBrush(4294967295u),
                    AcceptsReturn = true,
                    Height = 80.0,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Top,
                    VerticalContentAlignment = VerticalAlignment.Top
                };
                // There is no column split here; the box sits directly in row 1 and stretches
                // across the full width of the root grid.
                Grid.SetRow(textBox, 1);
                textBox.Bind(TextBox.TextProperty, new Binding("Value"));
                textBox.Bind(TextBox.IsReadOnlyProperty, new Binding("IsReadOnly"));
                root.Children.Add(textBox);

                return root;
            }
        }
    }
}
