/*
 * Builds, in code, the bordered block for one group of subfields: a Grid that overlays a small
 * delete button on an ItemsControl listing the group's subfield values. Bindings that start with
 * DataContext reach two Grid ancestors up, to the surrounding view model (CanChangeCount,
 * DeleteGroupCmd, CanRemove). The item list and the command parameter use the block's own
 * DataContext, the group itself. The border carries its own name scope, so every built block can
 * hold an element named "Image".
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using IxleZo.ViewModels;
using IxleZo.Services;
using Avalonia.Controls;
using DynamicData;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;

namespace IxleZo
{
    public partial class App : Application
    {
        private Control BuildSubfieldsGroup()
        {
            // With AncestorLevel 2 the search passes over the nearest Grid, which is the one built
            // inside this block, and takes the next Grid up, so the block must sit inside another
            // Grid.
            Binding FromOuterGrid(string path) => new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Grid),
                    AncestorLevel = 2
                }
            };

            var border = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFFDDDDDD),
                BorderThickness = new Thickness(1),
                Background = new ImmutableSolidColorBrush(0x09000000),
                CornerRadius = new CornerRadius(1),
                Margin = new Thickness(0, 3, 0, 0)
            };
            // Each call creates a new scope, so several blocks built by this method can each
            // register "Image" without a name clash.
            var nameScope = new NameScope();
            NameScope.SetNameScope(border, nameScope);

            var grid = new Grid();
            border.Child = grid;

            // Button and item list share the grid's single cell; ZIndex 3 keeps the top-right
            // button above the list (ZIndex 2) and clickable.
            var deleteButton = new Button
            {
                ZIndex = 3,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 1, 1, 0),
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0),
                Height = 17,
                Width = 17,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            grid.Children.Add(deleteButton);
            // The button is hidden whenever the outer CanChangeCount is false.
            deleteButton.Bind(Visual.IsVisibleProperty, FromOuterGrid("DataContext.CanChangeCount"));
            deleteButton.Bind(ToolTip.TipProperty, new Binding("[Detach]")
            {
                Source = this.FindResource("LocalizationService"),
                Mode = BindingMode.OneWay
            });
            deleteButton.Bind(Button.CommandProperty, FromOuterGrid("DataContext.DeleteGroupCmd"));
            // An empty Binding passes the button's own DataContext, the group, to DeleteGroupCmd,
            // so the command knows which group to remove.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());

            var image = new Image
            {
                Margin = new Thickness(2),
                Name = "Image"
            };
            deleteButton.Content = image;
            nameScope.Register("Image", image);
            // The two class bindings use opposite values of CanRemove, so exactly one class is set
            // at a time and styles can choose the image by class.
            image.BindClass("CanRemoveTrue", FromOuterGrid("DataContext.CanRemove"), null);
            image.BindClass("CanRemoveFalse", FromOuterGrid("!DataContext.CanRemove"), null);

            var subfields = new ItemsControl
            {
                Margin = new Thickness(5, 0, 5, 5),
                ZIndex = 2,
                ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel())
            };
            grid.Children.Add(subfields);
            // OneWay, so the list follows the group's SubfieldsValues but never writes back.
            subfields.Bind(ItemsControl.ItemsSourceProperty, new Binding("SubfieldsValues") { Mode = BindingMode.OneWay });

            return border;
        }
    }
}
