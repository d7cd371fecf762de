/*
 * Builds, in code, the tile for one photo in a file list: an icon, a main-photo marker, the file
 * name and a sticker label, with a context menu attached to the tile. Plain paths such as FileName
 * or IsMainPhoto bind to the photo item itself. Menu commands and group data are reached through
 * "$parent[...]" paths that climb to the enclosing UserControl's DataContext. Those paths are
 * built by PhotosBoxBinding, which supplies ResolveType so the type names in the path can be
 * resolved at runtime.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace IxleZo.TaskCreation.Views
{
    public partial class TaskCreationFilesV : UserControl
    {
        /// <summary>
        /// Each call builds a fresh control tree. Localization, converter and image resources are
        /// looked up from this control through FindResource.
        /// </summary>
        private Control CreatePhotoItem()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(5, 5, 5, 5),
                MaxWidth = 105,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var contextMenu = new ContextMenu();
            panel.ContextMenu = contextMenu;

            var mainPhotoItem = new MenuItem();
            contextMenu.Items.Add(mainPhotoItem);
            // The header reads the "SetMainPhoto" entry through the indexer of the
            // LocalizationService resource.
            mainPhotoItem.Bind(MenuItem.HeaderProperty, new Binding("[SetMainPhoto]")
            {
                Source = this.FindResource("LocalizationService"),
                Mode = BindingMode.OneWay
            });
            // A pathless binding passes the photo item itself to SetMainPhotoCommand.
            mainPhotoItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            mainPhotoItem.Bind(MenuItem.CommandProperty, PhotosBoxBinding("$parent[UserControl].DataContext.SetMainPhotoCommand"));
            mainPhotoItem.Bind(MenuItem.IsCheckedProperty, new Binding("IsMainPhoto"));
            var checkMark = new TextBlock
            {
                Text = "✓"
            };
            mainPhotoItem.Icon = checkMark;
            // The check mark follows the owning MenuItem's IsChecked. IsChecked in turn mirrors
            // IsMainPhoto, so the mark appears only on the main photo.
            checkMark.Bind(Visual.IsVisibleProperty, new Binding("IsChecked")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(MenuItem)
                }
            });
            checkMark.Margin = new Thickness(5, 0, 0, 0);

            var removeItem = new MenuItem();
            contextMenu.Items.Add(removeItem);
            removeItem.Bind(MenuItem.HeaderProperty, new Binding("[Remove]")
            {
                Source = this.FindResource("LocalizationService")
            });
            removeItem.Bind(MenuItem.CommandProperty, PhotosBoxBinding("$parent[UserControl].DataContext.DeleteFilesCommand"));
            // Delete receives every selected item of the ListBox, not just the right-clicked
            // photo. ResolveType supplies the ListBox type named in the path.
            removeItem.Bind(MenuItem.CommandParameterProperty, new Binding("$parent[ListBox].SelectedItems")
            {
                TypeResolver = ResolveType
            });

            var stickerItem = new MenuItem();
            contextMenu.Items.Add(stickerItem);
            stickerItem.Bind(MenuItem.HeaderProperty, new Binding("[MoveToGroup]")
            {
                Source = this.FindResource("LocalizationService")
            });
            // The same "MoveToGroup" header appears on two items. Only their visibility bindings
            // differ.
            stickerItem.Bind(MenuItem.CommandProperty, PhotosBoxBinding("$parent[UserControl].DataContext.OpenSetFileStickeCmd"));
            stickerItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            var stickerVisibility = PhotosBoxBinding("$parent[UserControl].DataContext.DefaultSelectFileGroups");
            stickerVisibility.Converter = (IValueConverter)this.FindResource("BooleanResultConverter");
            // DefaultSelectFileGroups goes through BooleanResultConverter with parameter "false"
            // here and "true" on the group item below.
            stickerVisibility.ConverterParameter = "false";
            stickerItem.Bind(Visual.IsVisibleProperty, stickerVisibility);

            var groupItem = new MenuItem();
            contextMenu.Items.Add(groupItem);
            groupItem.Bind(MenuItem.HeaderProperty, new Binding("[MoveToGroup]")
            {
                Source = this.FindResource("LocalizationService")
            });
            // The submenu entries are generated from FileGroups, and the menu's selection is bound
            // to SelectedFileGroup.
            groupItem.Bind(ItemsControl.ItemsSourceProperty, PhotosBoxBinding("$parent[UserControl].DataContext.FileGroups"));
            groupItem.Bind(SelectingItemsControl.SelectedItemProperty, PhotosBoxBinding("$parent[UserControl].DataContext.SelectedFileGroup"));
            var groupVisibility = PhotosBoxBinding("$parent[UserControl].DataContext.DefaultSelectFileGroups");
            groupVisibility.Converter = (IValueConverter)this.FindResource("BooleanResultConverter");
            groupVisibility.ConverterParameter = "true";
            groupItem.Bind(Visual.IsVisibleProperty, groupVisibility);
            // This style applies to the generated submenu items. Each one calls SetFileStickerCmd
            // with its own DataContext, the group it was generated for, as the parameter.
            var groupStyle = new Style(x => x.OfType<MenuItem>());
            groupStyle.Setters.Add(new Setter(MenuItem.CommandProperty, PhotosBoxBinding("$parent[UserControl].DataContext.SetFileStickerCmd")));
            groupStyle.Setters.Add(new Setter(MenuItem.CommandParameterProperty, new Binding()));
            groupItem.Styles.Add(groupStyle);

            var fileIcon = new Image
            {
                Width = 64,
                Height = 64
            };
            panel.Children.Add(fileIcon);
            // A pathless binding with FindAncestor puts the nearest ItemsControl itself into Tag.
            fileIcon.Bind(Control.TagProperty, new Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            fileIcon.Bind(Image.SourceProperty, new Binding("FileIcon"));

            // The -30 top margin pulls the 20x20 mark up over the icon's right edge. Without it,
            // the StackPanel would place the mark below the icon.
            var mainPhotoMark = new Image
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, -30, 0, 0)
            };
            panel.Children.Add(mainPhotoMark);
            mainPhotoMark.Bind(Visual.IsVisibleProperty, new Binding("IsMainPhoto"));
            mainPhotoMark.Source = this.FindResource("newsfile_choise") as IImage;

            var fileName = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            panel.Children.Add(fileName);
            fileName.Bind(ContentControl.ContentProperty, new Binding("FileName"));
            fileName.MaxWidth = 105;

            var stickerBorder = new Border
            {
                Background = new ImmutableSolidColorBrush(0xFFADD8E6)
            };
            panel.Children.Add(stickerBorder);
            // The double negation turns StickerName into a boolean, so the coloured strip is shown
            // only when the photo has a sticker name.
            stickerBorder.Bind(Visual.IsVisibleProperty, new Binding("!!StickerName"));
            var stickerText = new TextBlock();
            stickerBorder.Child = stickerText;
            stickerText.Bind(TextBlock.TextProperty, new Binding("StickerName"));
            stickerText.FontSize = 13;
            Grid.SetRow(stickerText, 1);
            stickerText.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
            stickerText.HorizontalAlignment = HorizontalAlignment.Center;
            stickerText.Padding = new Thickness(2, 0, 2, 0);

            return panel;
        }

        /// <summary>
        /// Use this for any path containing "$parent[...]". A plain Binding would lack the
        /// TypeResolver needed to resolve the named types.
        /// </summary>
        private Binding PhotosBoxBinding(string path)
        {
            return new Binding(path)
            {
                TypeResolver = ResolveType
            };
        }

        /// <summary>
        /// The namespace argument is ignored. "ListBox" maps to ListBox, and every other name falls
        /// back to UserControl: "$parent[UserControl]" resolves to UserControl, and so would any
        /// unexpected name.
        /// </summary>
        internal static Type ResolveType(string ns, string name)
        {
            return name == nameof(ListBox) ? typeof(ListBox) : typeof(UserControl);
        }
    }
}
