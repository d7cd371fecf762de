/*
 * Builds in code the tile for one audio file in a ListBox: an icon, the file name and a coloured
 * strip naming the file's group, plus a context menu of file actions. The tile's own DataContext
 * is the file item. Most commands are read from the view model found at Tag.DataContext of the
 * nearest ListBox in the logical tree. Double-tap and Information use the enclosing UserControl's
 * DataContext instead. Localized headers and the BooleanResultConverter come from application
 * resources, so the tile only works once those resources are registered.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Styling;
using IxleZo.Tools;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using System;
using Application = Avalonia.Application;
using Path = Avalonia.Controls.Shapes.Path;

namespace IxleZo.TaskEdit.Views
{

    public partial class TaskEditFilesV : UserControl
    {

        /// <summary>
        /// Returns a fresh Grid on each call, so every list item gets its own controls and menu
        /// rather than sharing one instance.
        /// </summary>
        private static Grid CreateAudioItem()
        {
            var grid = new Grid();

            // Double-tap runs the UserControl's OpenFileCommand with the tile's own item as
            // parameter, since an empty Binding yields the DataContext.
            grid.Bind(DoubleTappedBehav.CommandProperty, new Binding("DataContext.OpenFileCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            grid.Bind(DoubleTappedBehav.CommandParameterProperty, new Binding());

            var menu = new ContextMenu();
            grid.ContextMenu = menu;

            // Download, Copy and Remove pass the result of SelectedItemsBinding, while Open and
            // Information pass only this tile's item.
            menu.Items.Add(CreateMenuItem(LocalizedBinding("[DownloadFiles]"), AudiosBoxBinding("SaveFilesCmd"), SelectedItemsBinding()));
            menu.Items.Add(CreateMenuItem(LocalizedBinding("[Open]"), AudiosBoxBinding("OpenFileCommand"), new Binding()));
            menu.Items.Add(CreateMenuItem(LocalizedBinding("[Copy]"), AudiosBoxBinding("CopyFilesCmd"), SelectedItemsBinding()));
            menu.Items.Add(CreateMenuItem(LocalizedBinding("[Remove]"), AudiosBoxBinding("DeleteFilesCmd"), SelectedItemsBinding()));

            // Unlike the double-tap binding, this lookup walks the logical tree, which still links
            // the context menu's items to the UserControl that owns the tile.
            var infoCommand = new Binding("DataContext.OpenFileInfoCmd")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                    Tree = TreeType.Logical
                }
            };
            menu.Items.Add(CreateMenuItem(LocalizedBinding("[Information]", BindingMode.OneWay), infoCommand, new Binding()));

            // Two move-to-group entries exist: a single item opening a form, and a submenu listing
            // groups. Both bind the same DefaultSelectFileGroups flag through the converter, with
            // parameters "false" and "true".
            var moveToGroupItem = CreateMenuItem(LocalizedBinding("[MoveToGroup]"), AudiosBoxBinding("SetStickerFrmCmd"), new Binding());
            moveToGroupItem.Bind(Visual.IsVisibleProperty, GroupsVisibleBinding("false"));
            menu.Items.Add(moveToGroupItem);

            var groupsItem = new MenuItem();
            groupsItem.Bind(MenuItem.HeaderProperty, LocalizedBinding("[MoveToGroup]"));
            groupsItem.Bind(ItemsControl.ItemsSourceProperty, AudiosBoxBinding("CurrentFileGroups"));
            groupsItem.Bind(Visual.IsVisibleProperty, GroupsVisibleBinding("true"));
            // The style reaches each MenuItem generated from CurrentFileGroups, so clicking one
            // sends that group object to SetStickerCmd.
            var groupStyle = new Style(x => x.OfType<MenuItem>());
            groupStyle.Setters.Add(new Setter(MenuItem.CommandProperty, AudiosBoxBinding("SetStickerCmd")));
            groupStyle.Setters.Add(new Setter(MenuItem.CommandParameterProperty, new Binding()));
            groupsItem.Styles.Add(groupStyle);
            menu.Items.Add(groupsItem);

            // The icon row takes the remaining height, while the name and group rows size to their
            // content.
            grid.RowDefinitions = new RowDefinitions("*,Auto,Auto");

            var icon = new Image
            {
                Width = 130,
                Height = 95,
                Margin = new Thickness(5)
            };
            Grid.SetRow(icon, 0);
            icon.Bind(Image.SourceProperty, new Binding("FileIcon"));
            grid.Children.Add(icon);

            var nameText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.MaxWidth = 105;
            grid.Children.Add(nameText);

            var groupBorder = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0xFF0085A6)
            };
            Grid.SetRow(groupBorder, 2);
            // The strip's visibility comes from Group.Id passed through BooleanResultConverter
            // with the parameter "!0".
            groupBorder.Bind(Visual.IsVisibleProperty, new Binding("Group.Id")
            {
                Converter = FindAppResource("BooleanResultConverter") as IValueConverter,
                ConverterParameter = "!0"
            });
            groupBorder.Bind(ToolTip.TipProperty, new Binding("Group.Name"));

            var groupText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Stretch,
                MaxHeight = 40,
                MaxWidth = 130
            };
            groupText.Bind(TextBlock.TextProperty, new Binding("Group.Name"));
            groupText.Bind(ToolTip.TipProperty, new Binding("Group.Name"));
            groupBorder.Child = groupText;
            grid.Children.Add(groupBorder);

            return grid;
        }

        /// <summary>
        /// Binds header, command and parameter in one place so every menu entry is wired the same
        /// way.
        /// </summary>
        private static MenuItem CreateMenuItem(BindingBase header, BindingBase command, BindingBase commandParameter)
        {
            var item = new MenuItem();
            item.Bind(MenuItem.HeaderProperty, header);
            item.Bind(MenuItem.CommandProperty, command);
            item.Bind(MenuItem.CommandParameterProperty, commandParameter);
            return item;
        }

        /// <summary>
        /// The key, such as "[Open]", is used as an indexer path on the LocalizationService
        /// resource. That resource is set as the binding source.
        /// </summary>
        private static Binding LocalizedBinding(string key, BindingMode mode = BindingMode.Default)
        {
            return new Binding(key)
            {
                Source = FindAppResource("LocalizationService"),
                Mode = mode
            };
        }

        /// <summary>
        /// The ListBox's Tag is expected to hold the control whose DataContext exposes the named
        /// member.
        /// </summary>
        private static Binding AudiosBoxBinding(string commandName)
        {
            return new Binding("Tag.DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox), Tree = TreeType.Logical }
            };
        }

        private static Binding GroupsVisibleBinding(string parameter)
        {
            return new Binding("Tag.DataContext.DefaultSelectFileGroups")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox), Tree = TreeType.Logical },
                Converter = FindAppResource("BooleanResultConverter") as IValueConverter,
                ConverterParameter = parameter
            };
        }

        /// <summary>
        /// Yields null when there is no current Application or the key is missing. Callers using
        /// "as IValueConverter" then get a null converter.
        /// </summary>
        private static object FindAppResource(string key)
        {
            return Application.Current?.FindResource(key);
        }

    }
}
