/*
 * Builds one row of a data template: a bordered three-column grid holding a detach button, a title
 * link button and a number box, all bound to the row's data item. The two buttons pass that item
 * as their command parameter, while their commands and the number box's visibility come from the
 * DataContext of a Grid further up the visual tree. Each call makes fresh controls and a fresh
 * name scope, so rows built from this template do not share names or controls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace IxleZo.Controls.BatchEdit.Views
{
    public partial class BatchEditV : Window
    {
        private partial class XamlClosure_3
        {
            /// <summary>
            /// Returns the root Border, whose own NameScope makes the registered names resolvable
            /// within this row only.
            /// </summary>
            public static object Build_28(IServiceProvider serviceProvider)
            {
                // The template is built with no XAML service provider, so "$parent[Grid;n]" becomes a
                // RelativeSource (level n + 1) and the resource is found through the application.
                Binding FromGrid(string path, int level) => new Binding(path)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Grid), AncestorLevel = level }
                };
                var rowItem = new Border { Name = "rowItem" };
                var nameScope = new NameScope();
                NameScope.SetNameScope(rowItem, nameScope);
                // Registered in this call's new scope, so many rows can each hold a control named
                // "rowItem" without clashing.
                nameScope.Register("rowItem", rowItem);

                var rowGrid = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                rowItem.Child = rowGrid;
                // Columns 0 and 2 size to their content and column 1 takes the rest, so the star
                // column limits the title's width and lets its text wrap.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });

                var detachCell = new Grid
                {
                    Margin = new Thickness(0, 0, 3, 0),
                    Height = 17,
                    Width = 17
                };
                Grid.SetColumn(detachCell, 0);
                rowGrid.Children.Add(detachCell);

                var unattachBtn = new Button
                {
                    Name = "UnattachBtn",
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    Background = new ImmutableSolidColorBrush(16777215u),
                    BorderThickness = new Thickness(0),
                    Height = 17,
                    Width = 17
                };
                detachCell.Children.Add(unattachBtn);
                nameScope.Register("UnattachBtn", unattachBtn);
                // The button sits in detachCell (Grid level 1) inside rowGrid (level 2), so level
                // 3 reaches the first Grid above the row.
                unattachBtn.Bind(Button.CommandProperty,
                    FromGrid("DataContext.DetachCmd", 3));
                // An empty Binding passes the button's DataContext, the row's data item, so
                // DetachCmd knows which item to act on.
                unattachBtn.Bind(Button.CommandParameterProperty, new Binding());

                var detachIcon = new Canvas
                {
                    Height = 13,
                    Width = 13,
                    Margin = new Thickness(2),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                unattachBtn.Content = detachIcon;
                // The indexer path "[Detach]" reads a localized string from the
                // LocalizationService resource, which is looked up once when the row is built.
                var detachTip = new Binding("[Detach]")
                {
                    Source = Application.Current?.FindResource("LocalizationService"),
                    Mode = BindingMode.OneWay
                };
                detachIcon.Bind(ToolTip.TipProperty, detachTip);

                var detachPath = new Path
                {
                    Height = 13,
                    Width = 13,
                    Fill = new ImmutableSolidColorBrush(4292072403u),
                    Stroke = new ImmutableSolidColorBrush(4285098345u),
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Data = Geometry.Parse("M11.383 13.644A1.03 1.03 0 0 1 9.928 15.1L6 11.172 2.072 15.1a1.03 1.03 0 1 1-1.455-1.456l3.928-3.928L.617                                                      5.79a1.03 1.03 0 1 1 1.455-1.456L6 8.261l3.928-3.928a1.03 1.03 0 0 1 1.455 1.456L7.455 9.716z")
                };
                detachIcon.Children.Add(detachPath);

                var titleLink = new Button();
                rowGrid.Children.Add(titleLink);
                titleLink.Classes.Add("link");
                Grid.SetColumn(titleLink, 1);
                titleLink.Margin = new Thickness(0);
                titleLink.Bind(ToolTip.TipProperty, new Binding("Title"));
                titleLink.HorizontalAlignment = HorizontalAlignment.Left;
                titleLink.VerticalAlignment = VerticalAlignment.Center;
                titleLink.Background = new ImmutableSolidColorBrush(4286611584u);
                // The link sits directly in rowGrid (level 1), so level 2 reaches the same outer
                // Grid that the detach button reaches with level 3.
                titleLink.Bind(Button.CommandProperty,
                    FromGrid("DataContext.OpenCmd", 2));
                // As with the detach button, this passes the row's item to OpenCmd.
                titleLink.Bind(Button.CommandParameterProperty, new Binding());

                var titleText = new TextBlock
                {
                    TextAlignment = TextAlignment.Left,
                    TextWrapping = TextWrapping.Wrap
                };
                titleLink.Content = titleText;
                // One-way binding: the text only shows Title and never writes back to it.
                titleText.Bind(TextBlock.TextProperty, new Binding("Title") { Mode = BindingMode.OneWay });

                var numBox = new TextBox();
                rowGrid.Children.Add(numBox);
                Grid.SetColumn(numBox, 2);
                numBox.Margin = new Thickness(5, 0, 0, 0);
                numBox.VerticalAlignment = VerticalAlignment.Top;
                // The default binding mode of TextBox.Text is two-way, so edits in the box are
                // written back to NumObj on the row item.
                numBox.Bind(TextBox.TextProperty, new Binding("NumObj"));
                numBox.MinWidth = 40;
                numBox.MaxWidth = 80;
                // The box shows only while the outer DataContext's CustomField.AllowAddNum is
                // true, so a single setting hides or shows it in every row.
                numBox.Bind(Visual.IsVisibleProperty,
                    FromGrid("DataContext.CustomField.AllowAddNum", 2));

                return rowItem;
            }
        }
    }
}
