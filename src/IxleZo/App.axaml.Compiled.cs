/*
 * Builds, in code, the view for a repeating group of subfield values: a header showing the group's
 * name, its item count and a required marker, then a templated list of the values, then an add
 * button. Build_37 creates the whole tree and binds each part to properties of the inherited data
 * context. The list calls Build_38 for its layout panel and Build_39 for each item's view. Styles
 * on the root grid map element classes to images and colors, so descendants only need to switch
 * classes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace IxleZo
{
    public partial class App : Application
    {
        private partial class XamlClosure_1
        {
            /// <summary>
            /// Each call returns a new tree; serviceProvider is only passed on to the panel and
            /// item builders.
            /// </summary>
            public static object Build_37(IServiceProvider? serviceProvider)
            {
                var root = new Grid { Margin = new Thickness(0, 5, 0, 0) };
                // One IsVisible flag on the data context hides the whole group, header and add
                // button included.
                root.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

                // These image styles match any descendant Image carrying the class; nothing built
                // in this method carries it, so they only affect images inside the item views.
                root.Styles.Add(new Style(x => x.OfType<Image>().Class("CanRemoveTrue"))
                {
                    Setters = { new Setter(Image.SourceProperty, Application.Current?.FindResource("close_red")) }
                });
                root.Styles.Add(new Style(x => x.OfType<Image>().Class("CanRemoveFalse"))
                {
                    Setters = { new Setter(Image.SourceProperty, Application.Current?.FindResource("close_grey")) }
                });
                // The colors are ARGB values with full alpha; the root style reaches the add
                // button's text because that text is a descendant of this grid.
                root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("CanAddTrue"))
                {
                    Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF2486F5)) }
                });
                root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("CanAddFalse"))
                {
                    Setters = { new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFF808080)) }
                });

                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                var header = new Grid();
                root.Children.Add(header);
                Grid.SetRow(header, 0);
                header.HorizontalAlignment = HorizontalAlignment.Left;
                // Because the header is left-aligned rather than stretched, its star column sizes
                // to the name text, so the count and star sit right after the name.
                header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

                var nameText = new TextBlock();
                header.Children.Add(nameText);
                Grid.SetColumn(nameText, 0);
                nameText.TextWrapping = TextWrapping.Wrap;
                nameText.Foreground = Application.Current?.FindResource("LableColorBrush") as IBrush;
                nameText.Bind(TextBlock.TextProperty, new Binding("SysName") { Mode = BindingMode.OneWay });

                var countText = new TextBlock();
                header.Children.Add(countText);
                Grid.SetColumn(countText, 1);
                countText.TextWrapping = TextWrapping.Wrap;
                countText.Foreground = Application.Current?.FindResource("LableColorBrush") as IBrush;
                // StringFormat wraps the count, so a collection of 3 values shows "(3)".
                countText.Bind(TextBlock.TextProperty, new Binding("GroupSubfieldValues.Count") { Mode = BindingMode.OneWay, StringFormat = "({0})" });

                var requiredText = new TextBlock();
                header.Children.Add(requiredText);
                requiredText.Text = "*";
                Grid.SetColumn(requiredText, 2);
                requiredText.Padding = new Thickness(2, 0, 0, 0);
                requiredText.Foreground = new ImmutableSolidColorBrush(0xFFFF0000);
                // The red star shows only while CustomField.IsRequired is true.
                requiredText.Bind(Visual.IsVisibleProperty, new Binding("CustomField.IsRequired"));

                var valuesList = new ItemsControl();
                root.Children.Add(valuesList);
                Grid.SetRow(valuesList, 1);
                valuesList.Margin = new Thickness(0, 0, 0, 0);
                valuesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("GroupSubfieldValues") { Mode = BindingMode.OneWay });
                // The list gets a new panel from Build_38 when it is built; a StackPanel stacks
                // items vertically by default.
                valuesList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_38(serviceProvider));
                // The template ignores both arguments; the list sets each generated view's
                // DataContext to its item.
                valuesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_39(serviceProvider));

                var addButton = new Button();
                root.Children.Add(addButton);
                Grid.SetRow(addButton, 2);
                addButton.Margin = new Thickness(0, 3, 0, 0);
                addButton.Classes.Add("link");
                addButton.HorizontalAlignment = HorizontalAlignment.Right;
                addButton.VerticalAlignment = VerticalAlignment.Center;
                addButton.Background = new ImmutableSolidColorBrush(0xFF808080);
                addButton.Bind(Button.CommandProperty, new Binding("AddCommandCmd"));
                // An empty binding passes the data context itself as the command parameter.
                addButton.Bind(Button.CommandParameterProperty, new Binding());
                // When CanChangeCount is false the button is hidden entirely, whatever CanAdd
                // says.
                addButton.Bind(Visual.IsVisibleProperty, new Binding("CanChangeCount"));

                var addText = new TextBlock();
                addButton.Content = addText;
                // The two class bindings are negations of each other, so the text has exactly one
                // of the two classes, which picks blue or grey from the root styles.
                addText.BindClass("CanAddFalse", new Binding("!CanAdd"), null);
                addText.BindClass("CanAddTrue", new Binding("CanAdd"), null);
                // The label comes from the LocalizationService resource's indexer with the key
                // "Add".
                addText.Bind(TextBlock.TextProperty, new Binding("[Add]")
                {
                    Source = Application.Current?.FindResource("LocalizationService"),
                    Mode = BindingMode.OneWay
                });

                return root;
            }

            /// <summary>
            /// Returns a new StackPanel on each call, so no panel instance is shared.
            /// </summary>
            public static object Build_38(IServiceProvider? serviceProvider)
            {
                return new StackPanel();
            }
        }
    }
}
