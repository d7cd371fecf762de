/*
 * Builds, in code, the visual tree for one custom-field text editor: a two-row Grid whose top row
 * holds a caption with a required-field asterisk and whose bottom row holds a fixed-width TextBox.
 * Every visible value comes from bindings resolved against the data context the tree later
 * receives: IsVisible, IsReadOnly, Value, CustomField.NameRus and CustomField.IsRequired. The two
 * builders produce the same controls, properties and bindings. They differ only in the order in
 * which the TextBox properties are assigned. Each returns the root Grid as an object, so a caller
 * can use either one wherever a template factory of this shape is expected.
 */
using Avalonia;
using Avalonia.Controls;

namespace IxleZo
{
    public partial class App : Application
    {
        /// <summary>
        /// Builds a new, unshared tree on each call, so each editor instance gets its own controls
        /// bound to its own data context.
        /// </summary>
        private static object BuildCustomFieldTextEditor(System.IServiceProvider _)
        {
            // The 3-unit top margin spaces stacked editors apart. Hiding the root through the
            // IsVisible binding removes the caption and the box together. Both rows are Auto, so
            // each takes only its content's height.
            Avalonia.Controls.Grid root = new Avalonia.Controls.Grid() { Margin = new Thickness(top: 3.000, left: 0.000, bottom: 0.000, right: 0.000) };
            (root).Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding("IsVisible"));
            (root.RowDefinitions).Add(new Avalonia.Controls.RowDefinition() { Height = new Avalonia.Controls.GridLength(0.000, Avalonia.Controls.GridUnitType.Auto) });
            (root.RowDefinitions).Add(new Avalonia.Controls.RowDefinition() { Height = new Avalonia.Controls.GridLength(0.000, Avalonia.Controls.GridUnitType.Auto) });
            {
                Avalonia.Controls.Grid header = new Avalonia.Controls.Grid();
                // The header is added to the root before it is configured. Setting its row and
                // columns afterwards still takes effect because Grid reads these values at layout
                // time.
                root.Children.Add(header); { Avalonia.Controls.Grid headerGrid = header;
                    // The header is left-aligned, so it is measured to its content. Its star
                    // column then shrinks to the caption's width, and the Auto column puts the
                    // asterisk directly after the caption text rather than at the far right.
                    Avalonia.Controls.Grid.SetRow(headerGrid, 0);
                    (headerGrid).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                    (headerGrid.ColumnDefinitions).Add(new Avalonia.Controls.ColumnDefinition() { Width = new Avalonia.Controls.GridLength(1.000, Avalonia.Controls.GridUnitType.Star) });
                    (headerGrid.ColumnDefinitions).Add(new Avalonia.Controls.ColumnDefinition() { Width = new Avalonia.Controls.GridLength(0.000, Avalonia.Controls.GridUnitType.Auto) });
                    {
                        Avalonia.Controls.TextBlock label = new Avalonia.Controls.TextBlock();
                        headerGrid.Children.Add(label); { Avalonia.Controls.TextBlock labelText = label;
                            Avalonia.Controls.Grid.SetColumn(labelText, 0);
                            // Wrapping lets a long field name break over several lines instead of
                            // widening the header.
                            labelText.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                            // The brush is looked up once, when the tree is built, not tracked as
                            // a dynamic resource. If there is no current Application, no such key,
                            // or a resource that is not an IBrush, Foreground becomes null.
                            labelText.Foreground = Avalonia.Application.Current?.FindResource("LableColorBrush") as Avalonia.Media.IBrush;
                            (labelText).Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("CustomField.NameRus") { Mode = Avalonia.Data.BindingMode.OneWay });
                        }

                    }

                    {
                        // The asterisk goes in the header's second, Auto-sized column.
                        Avalonia.Controls.TextBlock required = new Avalonia.Controls.TextBlock();
                        headerGrid.Children.Add(required); { Avalonia.Controls.TextBlock requiredMark = required;
                            requiredMark.Text = "*";
                            Avalonia.Controls.Grid.SetColumn(requiredMark, 1);
                            // Two units of left padding separate the asterisk from the caption's
                            // last character.
                            requiredMark.Padding = new Avalonia.Thickness(top: 0.000, left: 2.000, bottom: 0.000, right: 0.000);
                            // The asterisk is painted opaque red (alpha 255, red 255, green 0,
                            // blue 0). Its visibility follows CustomField.IsRequired, so it only
                            // shows for fields that binding marks as required.
                            requiredMark.Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(new Avalonia.Media.Color(a: 255, r: 255, g: 0, b: 0));
                            (requiredMark).Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding("CustomField.IsRequired"));
                        }

                    }

                }

                {
                    // The TextBox is in row 1 under the header. Its Text is bound to Value with
                    // the property's default mode, which for TextBox.Text writes edits back to the
                    // source.
                    Avalonia.Controls.TextBox value = new Avalonia.Controls.TextBox();
                    root.Children.Add(value); { Avalonia.Controls.TextBox valueBox = value;
                        Avalonia.Controls.Grid.SetRow(valueBox, 1);
                        (valueBox).Bind(Avalonia.Controls.TextBox.IsReadOnlyProperty, new Avalonia.Data.Binding("IsReadOnly"));
                        // Content is aligned to the top, so the text stays at the upper edge if
                        // the box is ever taller than one line.
                        valueBox.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top;
                        (valueBox).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                        (valueBox).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                        (valueBox).MinWidth = 160.000;
                        (valueBox).Width = 160.000;
                        (valueBox).Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(new Avalonia.Media.Color(a: 255, r: 255, g: 255, b: 255));
                        (valueBox).Bind(Avalonia.Controls.TextBox.TextProperty, new Avalonia.Data.Binding("Value"));
                    }

                }

                // The root Grid is handed back with its bindings in place but no data context; the
                // bindings resolve once the host assigns one.
                return root;
            }

        }

        /// <summary>
        /// Produces the same tree as BuildCustomFieldTextEditor. The two methods differ only in
        /// when the TextBox's IsReadOnly binding is attached.
        /// </summary>
        private static object BuildCustomFieldTextEditorAlt(System.IServiceProvider _)
        {
            // The root layout matches the other builder: a 3-unit top margin, visibility bound to
            // IsVisible, and two Auto rows.
            Avalonia.Controls.Grid root = new Avalonia.Controls.Grid() { Margin = new Thickness(top: 3.000, left: 0.000, bottom: 0.000, right: 0.000) };
            (root).Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding("IsVisible"));
            (root.RowDefinitions).Add(new Avalonia.Controls.RowDefinition() { Height = new Avalonia.Controls.GridLength(0.000, Avalonia.Controls.GridUnitType.Auto) });
            (root.RowDefinitions).Add(new Avalonia.Controls.RowDefinition() { Height = new Avalonia.Controls.GridLength(0.000, Avalonia.Controls.GridUnitType.Auto) });
            {
                Avalonia.Controls.Grid header = new Avalonia.Controls.Grid();
                root.Children.Add(header); { Avalonia.Controls.Grid headerGrid = header;
                    Avalonia.Controls.Grid.SetRow(headerGrid, 0);
                    (headerGrid).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                    (headerGrid.ColumnDefinitions).Add(new Avalonia.Controls.ColumnDefinition() { Width = new Avalonia.Controls.GridLength(1.000, Avalonia.Controls.GridUnitType.Star) });
                    (headerGrid.ColumnDefinitions).Add(new Avalonia.Controls.ColumnDefinition() { Width = new Avalonia.Controls.GridLength(0.000, Avalonia.Controls.GridUnitType.Auto) });
                    {
                        Avalonia.Controls.TextBlock label = new Avalonia.Controls.TextBlock();
                        headerGrid.Children.Add(label); { Avalonia.Controls.TextBlock labelText = label;
                            Avalonia.Controls.Grid.SetColumn(labelText, 0);
                            labelText.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                            labelText.Foreground = Avalonia.Application.Current?.FindResource("LableColorBrush") as Avalonia.Media.IBrush;
                            (labelText).Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("CustomField.NameRus") { Mode = Avalonia.Data.BindingMode.OneWay });
                        }

                    }

                    {
                        Avalonia.Controls.TextBlock required = new Avalonia.Controls.TextBlock();
                        headerGrid.Children.Add(required); { Avalonia.Controls.TextBlock requiredMark = required;
                            requiredMark.Text = "*";
                            Avalonia.Controls.Grid.SetColumn(requiredMark, 1);
                            requiredMark.Padding = new Avalonia.Thickness(top: 0.000, left: 2.000, bottom: 0.000, right: 0.000);
                            requiredMark.Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(new Avalonia.Media.Color(a: 255, r: 255, g: 0, b: 0));
                            (requiredMark).Bind(Avalonia.Visual.IsVisibleProperty, new Avalonia.Data.Binding("CustomField.IsRequired"));
                        }

                    }

                }

                {
                    // In this builder, IsReadOnly is bound only after the layout and background
                    // properties are set, just before the Text binding.
                    Avalonia.Controls.TextBox value = new Avalonia.Controls.TextBox();
                    root.Children.Add(value); { Avalonia.Controls.TextBox valueBox = value;
                        Avalonia.Controls.Grid.SetRow(valueBox, 1);
                        // The fixed 160-unit width, left alignment and top alignment keep the box
                        // from stretching with the parent. Long text then scrolls inside the box
                        // instead of resizing it.
                        valueBox.VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Top;
                        (valueBox).VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
                        (valueBox).HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
                        (valueBox).MinWidth = 160.000;
                        (valueBox).Width = 160.000;
                        (valueBox).Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(new Avalonia.Media.Color(a: 255, r: 255, g: 255, b: 255));
                        (valueBox).Bind(Avalonia.Controls.TextBox.IsReadOnlyProperty, new Avalonia.Data.Binding("IsReadOnly"));
                        (valueBox).Bind(Avalonia.Controls.TextBox.TextProperty, new Avalonia.Data.Binding("Value"));
                    }

                }

                // As in the other builder, the caller receives a tree that is not yet attached to
                // any data context.
                return root;
            }

        }
    }
}
