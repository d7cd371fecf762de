/*
 * Builds in code the visual tree for one file entry in a files list, and the panel that lays those
 * entries out. Commands and group lists come from the enclosing UserControl's DataContext, while
 * FileIcon, FileName and StickerName bind to the item's own data context. The context menu has a
 * remove entry and two alternative move-to-group entries. Each of those two entries gets its
 * visibility from DefaultSelectFileGroups, passed through the same converter with the opposite
 * parameters "false" and "true".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System;

namespace IxleZo.TaskCreation.Views
{
    public partial class TaskCreationFilesV : UserControl
    {
        private partial class FileTemplates
        {
            private const string AudiosBoxName = "AudiosBox";

            private static Binding ViewModelBinding(string path)
            {
                // The path climbs from the item to the nearest UserControl and reads its
                // DataContext, so item visuals can reach view-model commands rather than members
                // of the file item. ResolveType is supplied so the UserControl type named in the
                // $parent selector can be resolved.
                return new Binding("$parent[UserControl].DataContext." + path) { TypeResolver = ResolveType };
            }

            private static Binding LocalizedBinding(IResourceHost resources, string key)
            {
                // Indexer binding on the LocalizationService resource: key "Remove" becomes path
                // "[Remove]".
                return new Binding("[" + key + "]") { Source = resources.FindResource("LocalizationService") };
            }

            private static Binding GroupsVisibilityBinding(IResourceHost resources, string parameter)
            {
                var binding = ViewModelBinding("DefaultSelectFileGroups");
                // The hard cast throws InvalidCastException if a resource with this key exists but
                // is not an IValueConverter.
                binding.Converter = (IValueConverter)resources.FindResource("BooleanResultConverter");
                binding.ConverterParameter = parameter;
                return binding;
            }

            public static Control BuildFileItem(IResourceHost resources)
            {
                // MaxWidth matches the name label's limit, so a long file name cannot widen the
                // tile.
                var root = new StackPanel
                {
                    Margin = new Thickness(5, 5, 5, 5),
                    MaxWidth = 105,
                    HorizontalAlignment = HorizontalAlignment.Left
                };

                var contextMenu = new ContextMenu();
                root.ContextMenu = contextMenu;

                var removeItem = new MenuItem();
                contextMenu.Items.Add(removeItem);
                removeItem.Bind(MenuItem.HeaderProperty, LocalizedBinding(resources, "Remove"));
                removeItem.Bind(MenuItem.CommandProperty, ViewModelBinding("DeleteFilesCommand"));
                // The parameter is the ListBox's SelectedItems, not the right-clicked item, so
                // removal acts on the whole selection.
                removeItem.Bind(MenuItem.CommandParameterProperty, new Binding("$parent[ListBox].SelectedItems") { TypeResolver = ResolveType });

                var stickerItem = new MenuItem();
                contextMenu.Items.Add(stickerItem);
                stickerItem.Bind(MenuItem.HeaderProperty, LocalizedBinding(resources, "MoveToGroup"));
                stickerItem.Bind(MenuItem.CommandProperty, ViewModelBinding("OpenSetFileStickeCmd"));
                // A path-less Binding passes the item's own data context, the file, as the command
                // parameter.
                stickerItem.Bind(MenuItem.CommandParameterProperty, new Binding());
                stickerItem.Bind(Visual.IsVisibleProperty, GroupsVisibilityBinding(resources, "false"));

                var groupsItem = new MenuItem();
                contextMenu.Items.Add(groupsItem);
                groupsItem.Bind(MenuItem.HeaderProperty, LocalizedBinding(resources, "MoveToGroup"));
                groupsItem.Bind(ItemsControl.ItemsSourceProperty, ViewModelBinding("FileGroups"));
                groupsItem.Bind(MenuItem.SelectedItemProperty, ViewModelBinding("SelectedFileGroup"));
                groupsItem.Bind(Visual.IsVisibleProperty, GroupsVisibilityBinding(resources, "true"));

                // Menu items generated from the FileGroups entries match this style. Each
                // therefore gets SetFileStickerCmd, with its own group item as the parameter
                // through the empty binding.
                var groupStyle = new Style(x => x.OfType<MenuItem>());
                groupStyle.Setters.Add(new Setter(MenuItem.CommandProperty, ViewModelBinding("SetFileStickerCmd")));
                groupStyle.Setters.Add(new Setter(MenuItem.CommandParameterProperty, new Binding()));
                groupsItem.Styles.Add(groupStyle);

                var icon = new Image
                {
                    Width = 64,
                    Height = 64
                };
                root.Children.Add(icon);
                // With no path, Tag holds the nearest ItemsControl ancestor itself rather than a
                // property of it.
                icon.Bind(Control.TagProperty, new Binding
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
                });
                icon.Bind(Image.SourceProperty, new Binding("FileIcon"));

                var nameLabel = new Label
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MaxWidth = 105
                };
                root.Children.Add(nameLabel);
                nameLabel.Bind(ContentControl.ContentProperty, new Binding("FileName"));

                var stickerBorder = new Border
                {
                    Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFADD8E6))
                };
                root.Children.Add(stickerBorder);
                // The double negation coerces StickerName to a boolean, so the sticker strip is
                // shown only when a sticker name is present.
                stickerBorder.Bind(Visual.IsVisibleProperty, new Binding("!!StickerName"));

                var stickerText = new TextBlock
                {
                    FontSize = 13,
                    Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFFFFFFF)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(2, 0, 2, 0)
                };
                stickerBorder.Child = stickerText;
                stickerText.Bind(TextBlock.TextProperty, new Binding("StickerName"));
                Grid.SetRow(stickerText, 1);

                return root;
            }

            public static Panel BuildFilesPanel()
            {
                // Tiles capped at 105 pixels wide flow left to right and wrap onto new rows.
                return new WrapPanel();
            }
        }
    }
}
