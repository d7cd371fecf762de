/*
 * Builds the controls and templates for parts of the filter view, each Build method creating a
 * fresh control tree and returning it as object. These include date or date-time pickers shown
 * only when the selected operation needs a value, checkbox items, bordered toggle items, empty
 * wrap panels, and a schedule row with a delete button and a selector. Templates hold lambdas that
 * call the matching Build method again for every realized item or panel, passing the same
 * serviceProvider along. All bindings resolve against the DataContext the host supplies, or
 * against an ancestor's DataContext found through a RelativeSource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Combobox = IxleZo.Controls.Combobox.Combobox;
using DateTimePicker = IxleZo.Controls.DateTimePicker.DateTimePicker;

namespace IxleZo.Views.Filter
{
    public partial class MainFilterV : UserControl
    {
        private partial class XamlClosure_68
        {
            /// <summary>
            /// Value binds against the picker's own DataContext, while visibility walks up to the
            /// nearest ContentControl ancestor and reads SelectedOperationType.NeedValue from its
            /// DataContext, so the picker hides when the chosen operation takes no value.
            /// </summary>
            public static object Build_24(IServiceProvider serviceProvider)
            {
                DateTimePicker picker = new DateTimePicker();
                picker.Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
                picker.Bind(DateTimePicker.DateTimeProperty, new Binding("Value"));
                // Two-digit day and month, four-digit year, then 24-hour time with seconds, since
                // HH is the 24-hour specifier.
                picker.FormatString = "dd.MM.yyyy HH:mm:ss";
                picker.Bind(Visual.IsVisibleProperty, new Binding("DataContext.SelectedOperationType.NeedValue")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ContentControl)
                    }
                });
                return picker;
            }

            /// <summary>
            /// Identical to Build_24 except for the format string, which drops the time part and
            /// leaves only day, month and year.
            /// </summary>
            public static object Build_25(IServiceProvider serviceProvider)
            {
                DateTimePicker picker = new DateTimePicker();
                picker.Margin = new Thickness(0.0, 5.0, 0.0, 0.0);
                picker.Bind(DateTimePicker.DateTimeProperty, new Binding("Value"));
                picker.FormatString = "dd.MM.yyyy";
                picker.Bind(Visual.IsVisibleProperty, new Binding("DataContext.SelectedOperationType.NeedValue")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ContentControl)
                    }
                });
                return picker;
            }

            /// <summary>
            /// The bound item must expose IsChecked and Name; the left margin indents the checkbox
            /// inside its panel.
            /// </summary>
            public static object Build_26(IServiceProvider serviceProvider)
            {
                StackPanel panel = new StackPanel();
                panel.Margin = new Thickness(10.0, 0.0, 0.0, 0.0);

                CheckBox checkBox = new CheckBox();
                panel.Children.Add(checkBox);
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
                checkBox.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);

                // The Name text reaches the checkbox through a TextBlock wrapped in a
                // ContentControl rather than being set as content directly.
                ContentControl content = new ContentControl();
                checkBox.Content = content;

                TextBlock textBlock = new TextBlock();
                content.Content = textBlock;
                textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));

                return panel;
            }

            public static object Build_27(IServiceProvider serviceProvider)
            {
                // The lambda ignores both the item and the name scope arguments and calls Build_28
                // for each realized item, so no two items share a control tree.
                return new FuncDataTemplate<object>((_, _) => (Control)Build_28(serviceProvider));
            }

            public static object Build_28(IServiceProvider serviceProvider)
            {
                Border border = new Border();
                border.CornerRadius = new CornerRadius(3.0, 3.0, 3.0, 3.0);
                border.Margin = new Thickness(0.0, 2.0, 2.0, 0.0);
                border.BorderThickness = new Thickness(2.0, 2.0, 2.0, 2.0);
                border.BorderBrush = new ImmutableSolidColorBrush(4292072403u);
                // Only the background follows the item through Data.Brush; the border brush is a
                // fixed value.
                border.Bind(Border.BackgroundProperty, new Binding("Data.Brush"));

                StackPanel panel = new StackPanel();
                border.Child = panel;
                panel.Orientation = Orientation.Horizontal;

                ToggleButton toggle = new ToggleButton();
                panel.Children.Add(toggle);
                toggle.VerticalAlignment = VerticalAlignment.Center;
                // The item must expose IsChecked directly and a Data object carrying Caption and
                // Brush.
                toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));
                toggle.Background = new ImmutableSolidColorBrush(16777215u);
                toggle.BorderBrush = new ImmutableSolidColorBrush(16777215u);
                toggle.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
                toggle.FontWeight = FontWeight.Medium;
                toggle.Bind(ContentControl.ContentProperty, new Binding("Data.Caption"));

                return border;
            }

            /// <summary>
            /// A new panel per call is needed because a control can have only one parent in the
            /// visual tree.
            /// </summary>
            public static object Build_29(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            public static object Build_30(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            /// <summary>
            /// The Auto column sizes to the delete button, and the Star column hands every
            /// remaining width to the selector.
            /// </summary>
            public static object Build_31(IServiceProvider serviceProvider)
            {
                Grid grid = new Grid();
                grid.Margin = new Thickness(5.0, 5.0, 5.0, 5.0);
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(0.0, GridUnitType.Auto)
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });

                Button button = new Button();
                grid.Children.Add(button);
                Grid.SetColumn(button, 0);
                button.Height = 25.0;
                // The command comes from the nearest UserControl ancestor's DataContext, and the
                // empty Binding passes the row's own DataContext as parameter, so the command
                // receives the exact filter entry to remove.
                button.Bind(Button.CommandProperty, new Binding("DataContext.DeleteSchedulesFilterCmd")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);

                Image image = new Image();
                button.Content = image;
                image.Margin = new Thickness(2.0, 2.0, 2.0, 2.0);
                // Using a resource observable rather than a one-time lookup lets the image follow
                // later changes to the close_red resource.
                image.Bind(Image.SourceProperty, image.GetResourceObservable("close_red"));
                image.Stretch = Stretch.Uniform;

                Combobox combobox = new Combobox();
                grid.Children.Add(combobox);
                Grid.SetColumn(combobox, 1);
                combobox.Margin = new Thickness(5.0, 0.0, 0.0, 0.0);
                combobox.Padding = new Thickness(5.0, 0.0, 0.0, 0.0);
                combobox.IsClearButtonEnabled = false;
                // List only feeds the selector, while SelectedSchedule is TwoWay so a user's pick
                // is written back to the row's DataContext.
                combobox.Bind(ItemsControl.ItemsSourceProperty, new Binding("List")
                {
                    Mode = BindingMode.OneWay
                });
                combobox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSchedule")
                {
                    Mode = BindingMode.TwoWay
                });
                // Both templates rebuild on demand: Build_32 for the items panel and Build_33 for
                // every item.
                combobox.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_32(serviceProvider));
                combobox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_33(serviceProvider));

                return grid;
            }

            public static object Build_32(IServiceProvider serviceProvider)
            {
                StackPanel panel = new StackPanel();
                // Setting Orientation at Template priority lets a local value set on the panel
                // override it.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
                return panel;
            }

            public static object Build_33(IServiceProvider serviceProvider)
            {
                TextBlock textBlock = new TextBlock();
                // Each schedule item must expose Title, which is the only text shown for it in the
                // list.
                textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));
                return textBlock;
            }
        }
    }
}
