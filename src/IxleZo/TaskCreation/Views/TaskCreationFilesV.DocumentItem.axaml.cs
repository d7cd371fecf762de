/*
 * Builds, in code, the tile that shows one file in the files list box, plus the wrap-panel layouts
 * and item template that place those tiles. CreateFileItemTemplate calls CreateDocumentItem once
 * per item. The tile's own bindings read FileIcon, FileName and StickerName from that item. Its
 * context-menu bindings go through CreateFilesBoxBinding to reach the enclosing UserControl's view
 * model, which supplies the delete and group commands and the FileGroups list. Both menu entries
 * labelled MoveToGroup take their visibility from DefaultSelectFileGroups.
 */
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Media.Imaging;
using ClosedXML.Excel;
using CerebellumRestLib.WS;
using Mapsui;
using Mapsui.Nts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using CerebellumRestLib.Models;
using Avalonia.Markup.Xaml.MarkupExtensions;
using CerebellumRestLib;
using Microsoft.Extensions.Logging;
using ActiveMapLayersRestAPI.Models;
using Newtonsoft.Json;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using System.Runtime.CompilerServices;
using Avalonia.Platform;
using Avalonia.Media;
using DynamicData;
using Geometry = NetTopologySuite.Geometries.Geometry;
using System.Net.Http;

namespace IxleZo.TaskCreation.Views
{
    public partial class TaskCreationFilesV : UserControl
    {
        private int _downloadingfilesCounter { get; set; } = 0;

        #region CreateFileStickerPlgBtn
        /// <summary>
        /// Handles the files box's focus request by moving focus onto this user control itself.
        /// </summary>
        private void FilesBox_GettingFocus(object sender, Avalonia.Input.FocusChangedEventArgs e)
        {
            this.Focus();
        }

        public void CreateFilesBtn(object sender, Avalonia.Interactivity.RoutedEventArgs args)
        {
            Button button = (Button)sender;
        }
        #endregion

        #region FilesTemplates
        /// <summary>
        /// Lays the tiles out in a WrapPanel, so they flow left to right and wrap onto new rows.
        /// </summary>
        private ITemplate<Panel> CreateFilesItemsPanel()
        {
            return new FuncTemplate<Panel>(() => new WrapPanel());
        }

        /// <summary>
        /// Ignores the item passed in and builds a fresh tile each time; the tile picks up that
        /// item as its DataContext and binds to it from there.
        /// </summary>
        private IDataTemplate CreateFileItemTemplate()
        {
            return new FuncDataTemplate<object>((item, scope) => CreateDocumentItem());
        }

        /// <summary>
        /// Builds the same WrapPanel layout as CreateFilesItemsPanel.
        /// </summary>
        private ITemplate<Panel> CreateAlternateFilesItemsPanel()
        {
            return new FuncTemplate<Panel>(() => new WrapPanel());
        }

        /// <summary>
        /// Starts the lookup at the nearest ListBox found by walking the logical tree. The path
        /// then climbs to the UserControl's DataContext, so a menu item can reach the view model
        /// rather than the single file it is bound to.
        /// </summary>
        private Binding CreateFilesBoxBinding(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox), Tree = TreeType.Logical },
                TypeResolver = ResolveType
            };
        }

        private Control CreateDocumentItem()
        {
            var localization = this.FindResource("LocalizationService");
            var booleanConverter = this.FindResource("BooleanResultConverter") as IValueConverter;

            var panel = new StackPanel
            {
                Margin = new Thickness(5, 5, 5, 5),
                MaxWidth = 105,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
            };

            var removeItem = new MenuItem();
            removeItem.Bind(MenuItem.HeaderProperty, new Binding("[Remove]") { Source = localization });
            removeItem.Bind(MenuItem.CommandProperty, CreateFilesBoxBinding("$parent[UserControl].DataContext.DeleteFilesCommand"));
            // The parameter is the list box's whole SelectedItems collection, not only the tile
            // that was right-clicked, so one click deletes every selected file.
            removeItem.Bind(MenuItem.CommandParameterProperty, new Binding("$parent[ListBox].SelectedItems") { TypeResolver = ResolveType });

            var openStickerItem = new MenuItem();
            openStickerItem.Bind(MenuItem.HeaderProperty, new Binding("[MoveToGroup]") { Source = localization });
            openStickerItem.Bind(MenuItem.CommandProperty, CreateFilesBoxBinding("$parent[UserControl].DataContext.OpenSetFileStickeCmd"));
            // An empty binding passes this tile's own DataContext, the file, as the parameter.
            openStickerItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            var openStickerVisibility = CreateFilesBoxBinding("$parent[UserControl].DataContext.DefaultSelectFileGroups");
            openStickerVisibility.Converter = booleanConverter;
            // This entry and fileGroupsItem bind the same source and differ only in this
            // parameter, which the converter reads as "false" here and "true" below.
            openStickerVisibility.ConverterParameter = "false";
            openStickerItem.Bind(MenuItem.IsVisibleProperty, openStickerVisibility);

            var fileGroupsItem = new MenuItem();
            fileGroupsItem.Bind(MenuItem.HeaderProperty, new Binding("[MoveToGroup]") { Source = localization });
            fileGroupsItem.Bind(MenuItem.ItemsSourceProperty, CreateFilesBoxBinding("$parent[UserControl].DataContext.FileGroups"));
            fileGroupsItem.Bind(MenuItem.SelectedItemProperty, CreateFilesBoxBinding("$parent[UserControl].DataContext.SelectedFileGroup"));
            var fileGroupsVisibility = CreateFilesBoxBinding("$parent[UserControl].DataContext.DefaultSelectFileGroups");
            fileGroupsVisibility.Converter = booleanConverter;
            fileGroupsVisibility.ConverterParameter = "true";
            fileGroupsItem.Bind(MenuItem.IsVisibleProperty, fileGroupsVisibility);
            // Menu items generated from FileGroups don't exist until the submenu opens, so this
            // style is what gives each of them SetFileStickerCmd. An empty binding passes the
            // group that item stands for as the parameter.
            fileGroupsItem.Styles.Add(new Avalonia.Styling.Style(x => Avalonia.Styling.Selectors.OfType(x, typeof(MenuItem)))
            {
                Setters =
                {
                    new Avalonia.Styling.Setter(MenuItem.CommandProperty, CreateFilesBoxBinding("$parent[UserControl].DataContext.SetFileStickerCmd")),
                    new Avalonia.Styling.Setter(MenuItem.CommandParameterProperty, new Binding())
                }
            });

            panel.ContextMenu = new ContextMenu
            {
                Items = { removeItem, openStickerItem, fileGroupsItem }
            };

            var icon = new Avalonia.Controls.Image
            {
                Width = 64,
                Height = 64
            };
            // With no path, Tag receives the ancestor ItemsControl itself.
            icon.Bind(Control.TagProperty, new Binding
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            icon.Bind(Avalonia.Controls.Image.SourceProperty, new Binding("FileIcon"));
            panel.Children.Add(icon);

            var fileNameLabel = new Label
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            fileNameLabel.Bind(Label.ContentProperty, new Binding("FileName"));
            // Same cap as the panel's MaxWidth, so a long file name can't widen the tile.
            fileNameLabel.MaxWidth = 105;
            panel.Children.Add(fileNameLabel);

            var stickerBorder = new Border
            {
                Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFADD8E6)
            };
            // Double negation turns StickerName into a boolean, so the banner shows only when that
            // value converts to true.
            stickerBorder.Bind(Border.IsVisibleProperty, new Binding("!!StickerName"));

            var stickerText = new TextBlock();
            stickerText.Bind(TextBlock.TextProperty, new Binding("StickerName"));
            stickerText.FontSize = 13;
            Grid.SetRow(stickerText, 1);
            stickerText.Foreground = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFFFF);
            stickerText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            stickerText.Padding = new Thickness(2, 0, 2, 0);
            stickerBorder.Child = stickerText;
            panel.Children.Add(stickerBorder);

            return panel;
        }
        #endregion
    }
}
