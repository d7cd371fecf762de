/*
 * Builds the visual for one file entry in code: a thumbnail, the file name and a group badge
 * stacked in three grid rows, with a context menu attached. The entry's own data context is the
 * file, and that file is passed as the parameter for single-item commands. The ListBox's
 * SelectedItems are passed for bulk commands. Most commands are read from the enclosing ListBox's
 * Tag.DataContext, while open-on-double-tap and Information come from the enclosing UserControl's
 * DataContext. Resources are resolved through GetResource, which checks this control before the
 * application.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

using IxleZo.Tools;

namespace IxleZo.TaskEdit.Views
{
    public partial class TaskEditFilesV : UserControl
    {
        private Control CreateVideoItem()
        {
            var nameScope = new WeakReference<INameScope>(Avalonia.Controls.NameScope.GetNameScope(this));
            // Resolved once per created item and used as the binding source for every localized
            // header below.
            var localization = GetResource("LocalizationService");
            // The `as` cast leaves this null if the resource is missing or is not an
            // IValueConverter, and the visibility bindings below then carry no converter.
            var booleanResultConverter = GetResource("BooleanResultConverter") as IValueConverter;

            // Builds an indexer path on the localization source, so the key "Open" becomes the
            // path "[Open]".
            Binding Localized(string key) => new Binding("[" + key + "]") { Source = localization };

            // Finds the nearest ListBox through the logical tree and reads from the object in its
            // Tag, so every path here starts with "Tag.DataContext".
            Binding FromVideosBox(string path) => new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox), Tree = TreeType.Logical }
            };

            // Bulk actions receive the ListBox's whole selection rather than only the entry that
            // was right-clicked.
            Binding SelectedListItems() => new Binding("SelectedItems")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ListBox),
                    Tree = TreeType.Logical
                }
            };

            var grid = new Grid();

            // This ancestor search names no tree type, unlike the other bindings here, and reaches
            // the UserControl's view model directly instead of going through a ListBox Tag.
            grid.Bind(DoubleTappedBehav.CommandProperty, new Binding("DataContext.OpenFileCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A path-less Binding yields the grid's DataContext, so the double-tapped file itself
            // is the command parameter.
            grid.Bind(DoubleTappedBehav.CommandParameterProperty, new Binding());

            var contextMenu = new ContextMenu();
            grid.ContextMenu = contextMenu;

            var downloadItem = new MenuItem();
            downloadItem.Bind(MenuItem.HeaderProperty, Localized("DownloadFiles"));
            downloadItem.Bind(MenuItem.CommandProperty, FromVideosBox("Tag.DataContext.SaveFilesCmd"));
            downloadItem.Bind(MenuItem.CommandParameterProperty, SelectedListItems());
            contextMenu.Items.Add(downloadItem);

            var openItem = new MenuItem();
            openItem.Bind(MenuItem.HeaderProperty, Localized("Open"));
            openItem.Bind(MenuItem.CommandProperty, FromVideosBox("Tag.DataContext.OpenFileCommand"));
            openItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            contextMenu.Items.Add(openItem);

            var copyItem = new MenuItem();
            copyItem.Bind(MenuItem.HeaderProperty, Localized("Copy"));
            copyItem.Bind(MenuItem.CommandProperty, FromVideosBox("Tag.DataContext.CopyFilesCmd"));
            copyItem.Bind(MenuItem.CommandParameterProperty, SelectedListItems());
            contextMenu.Items.Add(copyItem);

            var removeItem = new MenuItem();
            removeItem.Bind(MenuItem.HeaderProperty, Localized("Remove"));
            removeItem.Bind(MenuItem.CommandProperty, FromVideosBox("Tag.DataContext.DeleteFilesCmd"));
            removeItem.Bind(MenuItem.CommandParameterProperty, SelectedListItems());
            contextMenu.Items.Add(removeItem);

            // Information is the only header whose binding sets an explicit OneWay mode.
            var infoItem = new MenuItem();
            var infoHeader = Localized("Information");
            infoHeader.Mode = BindingMode.OneWay;
            infoItem.Bind(MenuItem.HeaderProperty, infoHeader);
            // Read from the UserControl's DataContext like the double-tap command, not from the
            // ListBox Tag like the neighbouring items.
            infoItem.Bind(MenuItem.CommandProperty, new Binding("DataContext.OpenFileInfoCmd")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                    Tree = TreeType.Logical
                }
            });
            infoItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            contextMenu.Items.Add(infoItem);

            // There are two "MoveToGroup" entries: this one runs a single command, and the next
            // one lists the groups as a submenu. Both bind visibility to DefaultSelectFileGroups
            // through the same converter, with opposite parameters.
            var moveToGroupFormItem = new MenuItem();
            moveToGroupFormItem.Bind(MenuItem.HeaderProperty, Localized("MoveToGroup"));
            moveToGroupFormItem.Bind(MenuItem.CommandProperty, FromVideosBox("Tag.DataContext.SetStickerFrmCmd"));
            moveToGroupFormItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            var formItemVisibility = FromVideosBox("Tag.DataContext.DefaultSelectFileGroups");
            formItemVisibility.Converter = booleanResultConverter;
            formItemVisibility.ConverterParameter = "false";
            moveToGroupFormItem.Bind(Visual.IsVisibleProperty, formItemVisibility);
            contextMenu.Items.Add(moveToGroupFormItem);

            var moveToGroupItem = new MenuItem();
            moveToGroupItem.Bind(MenuItem.HeaderProperty, Localized("MoveToGroup"));
            moveToGroupItem.Bind(ItemsControl.ItemsSourceProperty, FromVideosBox("Tag.DataContext.CurrentFileGroups"));
            var groupsItemVisibility = FromVideosBox("Tag.DataContext.DefaultSelectFileGroups");
            groupsItemVisibility.Converter = booleanResultConverter;
            groupsItemVisibility.ConverterParameter = "true";
            moveToGroupItem.Bind(Visual.IsVisibleProperty, groupsItemVisibility);
            // Applies to the submenu items generated from CurrentFileGroups. Each generated item
            // runs SetStickerCmd, and the path-less Binding supplies that item's own data context
            // as the parameter.
            var groupItemStyle = new Style(x => x.OfType<MenuItem>());
            groupItemStyle.Setters.Add(new Setter(MenuItem.CommandProperty, FromVideosBox("Tag.DataContext.SetStickerCmd")));
            groupItemStyle.Setters.Add(new Setter(MenuItem.CommandParameterProperty, new Binding()));
            moveToGroupItem.Styles.Add(groupItemStyle);
            contextMenu.Items.Add(moveToGroupItem);

            // The star row takes the remaining height for the image, while the name row and the
            // badge row size to their content.
            grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var image = new Image
            {
                Width = 130,
                Height = 95,
                Margin = new Thickness(5)
            };
            Grid.SetRow(image, 0);
            image.Bind(Image.SourceProperty, new Binding("FileIcon"));
            grid.Children.Add(image);

            var nameText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // Narrower than the 130-pixel image, so long names wrap inside the thumbnail's width.
            nameText.MaxWidth = 105;
            grid.Children.Add(nameText);

            var groupBadge = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0xFF0085A6)
            };
            Grid.SetRow(groupBadge, 2);
            // Visibility comes from Group.Id through the shared converter with the parameter "!0",
            // and the tooltip repeats the group name.
            groupBadge.Bind(Visual.IsVisibleProperty, new Binding("Group.Id")
            {
                Converter = booleanResultConverter,
                ConverterParameter = "!0"
            });
            groupBadge.Bind(ToolTip.TipProperty, new Binding("Group.Name"));

            // Long group names wrap and are cut with an ellipsis once they reach 40 pixels in
            // height; the full name stays available in the tooltip.
            var groupText = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Stretch,
                MaxHeight = 40,
                MaxWidth = 130
            };
            groupText.Bind(TextBlock.TextProperty, new Binding("Group.Name"));
            groupText.Bind(ToolTip.TipProperty, new Binding("Group.Name"));
            groupBadge.Child = groupText;
            grid.Children.Add(groupBadge);

            return grid;
        }

        /// <summary>
        /// Looks the key up from this control first and asks the application only when that lookup
        /// fails.
        /// </summary>
        private object? GetResource(string key)
        {
            if (this.TryFindResource(key, out var value))
                return value;
            return Application.Current?.FindResource(key);
        }
    }
}
