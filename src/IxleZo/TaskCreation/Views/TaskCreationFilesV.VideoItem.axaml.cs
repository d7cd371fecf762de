/*
 * Builds the file-list tile in code and forwards group menu clicks to the view model.
 * CreateVideoItem stacks an icon, the file name and a group label, and adds a context menu. The
 * menu binds to commands and collections on the enclosing UserControl's DataContext and to the
 * ListBox's selected items. Helper methods look up the localization source and converter by
 * resource key when a tile is created, and they map type names in "$parent[...]" paths to ListBox
 * or UserControl. Each click handler does nothing unless the sender is a MenuItem and the
 * DataContext is a TaskCreationFilesVM.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using IxleZo.TaskCreation.ViewModels;
using System;

namespace IxleZo.TaskCreation.Views
{
    public partial class TaskCreationFilesV : UserControl
    {
        // Выполняет обработку события

        private void OnGroupMenuClick(object? sender, RoutedEventArgs args)
        {
            if (sender is MenuItem menuItem)
            {
                if (this.DataContext is TaskCreationFilesVM vm)
                {
                    // The clicked MenuItem itself is passed on, so the view model can read
                    // whatever data the item carries.
                    vm.OnGroupMenuClick(menuItem);
                }
            }
        }
        // Выполняет обработку события


        private void OnSelectFileGroupClick(object? sender, RoutedEventArgs args)
        {
            if (sender is MenuItem menuItem)
            {
                if (this.DataContext is TaskCreationFilesVM vm)
                {
                    vm.OnSelectFileGroupClick(menuItem);
                }
            }
        }

        // Плитка файла со значком, именем, меткой группы и контекстным меню
        private Control CreateVideoItem()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(5),
                MaxWidth = 105,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var menu = new ContextMenu();
            panel.ContextMenu = menu;

            var deleteItem = new MenuItem();
            menu.Items.Add(deleteItem);
            deleteItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, LocalizedBinding("[Remove]"));
            deleteItem.Bind(MenuItem.CommandProperty, VideosBoxBinding("$parent[UserControl].DataContext.DeleteFilesCommand"));
            // Remove receives all selected items of the ancestor ListBox, not only the tile that
            // was right-clicked.
            deleteItem.Bind(MenuItem.CommandParameterProperty, ParentBinding("$parent[ListBox].SelectedItems"));

            var moveItem = new MenuItem();
            menu.Items.Add(moveItem);
            moveItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, LocalizedBinding("[MoveToGroup]"));
            moveItem.Bind(MenuItem.CommandProperty, VideosBoxBinding("$parent[UserControl].DataContext.OpenSetFileStickeCmd"));
            // An empty Binding passes the tile's own data item as the command parameter.
            moveItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            // Both move entries bind to DefaultSelectFileGroups through BooleanResultConverter and
            // differ only in the parameter, "false" here and "true" below, so the converter
            // decides the visibility of each.
            moveItem.Bind(Visual.IsVisibleProperty, DefaultGroupsBinding("false"));

            var groupItem = new MenuItem();
            menu.Items.Add(groupItem);
            groupItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, LocalizedBinding("[MoveToGroup]"));
            groupItem.Bind(ItemsControl.ItemsSourceProperty, VideosBoxBinding("$parent[UserControl].DataContext.FileGroups"));
            groupItem.Bind(SelectingItemsControl.SelectedItemProperty, VideosBoxBinding("$parent[UserControl].DataContext.SelectedFileGroup"));
            groupItem.Bind(Visual.IsVisibleProperty, DefaultGroupsBinding("true"));

            // A style sets Command and CommandParameter because the submenu items are generated
            // from FileGroups; the empty binding gives each generated item its own group object as
            // the parameter.
            var groupStyle = new Style(x => x.OfType<MenuItem>());
            groupStyle.Setters.Add(new Setter(MenuItem.CommandProperty, VideosBoxBinding("$parent[UserControl].DataContext.SetFileStickerCmd")));
            groupStyle.Setters.Add(new Setter(MenuItem.CommandParameterProperty, new Binding()));
            groupItem.Styles.Add(groupStyle);

            var image = new Image
            {
                Width = 64,
                Height = 64
            };
            panel.Children.Add(image);
            // With no path, Tag receives the nearest ancestor ItemsControl itself, found through
            // FindAncestor.
            image.Bind(Control.TagProperty, new Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            image.Bind(Image.SourceProperty, new Binding("FileIcon"));

            var label = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(label);
            label.Bind(ContentControl.ContentProperty, new Binding("FileName"));
            label.MaxWidth = 105;

            var border = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFADD8E6)
            };
            panel.Children.Add(border);
            // The double negation turns StickerName into a boolean, so the label hides when that
            // conversion yields false.
            border.Bind(Visual.IsVisibleProperty, new Binding("!!StickerName"));

            var stickerText = new TextBlock();
            border.Child = stickerText;
            stickerText.Bind(TextBlock.TextProperty, new Binding("StickerName"));
            stickerText.FontSize = 13;
            Grid.SetRow(stickerText, 1);
            stickerText.Foreground = new ImmutableSolidColorBrush(Colors.White);
            stickerText.HorizontalAlignment = HorizontalAlignment.Center;
            stickerText.Padding = new Thickness(2, 0, 2, 0);

            return panel;
        }

        private object? FindResourceOrNull(string key)
        {
            // Returns null when the key is not found, so callers get a binding without that source
            // or converter.
            return this.TryFindResource(key, out var value) ? value : null;
        }

        private Binding LocalizedBinding(string path)
        {
            // An indexer path such as "[Remove]" reads the string for that key from the
            // LocalizationService resource.
            return new Binding(path) { Source = FindResourceOrNull("LocalizationService") };
        }

        private Binding DefaultGroupsBinding(string converterParameter)
        {
            var binding = VideosBoxBinding("$parent[UserControl].DataContext.DefaultSelectFileGroups");
            // The "as" cast leaves Converter null if the resource is missing or is not an
            // IValueConverter.
            binding.Converter = FindResourceOrNull("BooleanResultConverter") as IValueConverter;
            binding.ConverterParameter = converterParameter;
            return binding;
        }

        private static Binding VideosBoxBinding(string path)
        {
            return ParentBinding(path);
        }

        private static Binding ParentBinding(string path)
        {
            // The TypeResolver is consulted for type names inside "$parent[...]" segments of the
            // path.
            return new Binding(path) { TypeResolver = ResolveParentType };
        }

        private static Type ResolveParentType(string? xmlNamespace, string name)
        {
            // Any name other than ListBox resolves to UserControl, so "$parent[UserControl]" finds
            // the enclosing view.
            return name == nameof(ListBox) ? typeof(ListBox) : typeof(UserControl);
        }
    }
}
