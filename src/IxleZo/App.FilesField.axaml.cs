/*
 * Builds, in code, the control tree for a field that lists attached files: a grid holding a count
 * caption, a multi-select list of files, an error line and an "Add" split button whose menu offers
 * six kinds of attachment. All data bindings without an explicit source resolve against the grid's
 * DataContext. The only exceptions are the localized texts, which bind by indexer key to the
 * application's "LocalizationService" resource. The list's item panel and item template come from
 * Build_42 and Build_43.
 */
using System;



using System.Net.Http;

using System.Reactive.Linq;



 
using Avalonia;

using Avalonia.Controls;

using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;

using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

using Avalonia.Media.Imaging;
using Avalonia.Platform;

using Avalonia.Threading;

 
using CerebellumRestLib;
using CerebellumRestLib.WS;

using DesktopCoreLib;


using Mapsui;

using Mapsui.Layers;
using Microsoft.Extensions.Logging;

 

 
namespace IxleZo

{
    public partial class App : Application
    {
        private partial class XamlClosure_1
        {
            public static object Build_41(IServiceProvider serviceProvider)
            {
                // Fetched once and passed to every localized binding below as its Source, so all
                // captions share one localization object.
                var localization = Current.FindResource("LocalizationService");

                // Row 0 (Auto) holds the count caption, row 1 gives the list a fixed 125-unit
                // height, and row 2 (Auto) holds both the error text and the Add button.
                var grid = new Grid
                {
                    Margin = new Thickness(0, 5, 0, 0),
                    RowDefinitions = new RowDefinitions("Auto,125,Auto")
                };
                // A name scope on the grid lets "FilesBox", registered further down, be looked up
                // by name within this tree.
                var nameScope = new NameScope();
                NameScope.SetNameScope(grid, nameScope);
                grid.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

                var countText = new TextBlock
                {
                    TextWrapping = TextWrapping.WrapWithOverflow,
                    FontWeight = FontWeight.Normal
                };
                Grid.SetRow(countText, 0);
                grid.Children.Add(countText);
                countText.Foreground = Current.FindResource("LableColorBrush") as IBrush;
                countText.Bind(TextBlock.TextProperty, new Binding("CountStatText") { Mode = BindingMode.OneWay });

                var filesBox = new ListBox
                {
                    Name = "FilesBox"
                };
                Grid.SetRow(filesBox, 1);
                grid.Children.Add(filesBox);
                filesBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("FieldFiles"));
                // Multiple selection mode is needed for the SelectedItems binding on the next line
                // to carry more than one file.
                filesBox.SelectionMode = SelectionMode.Multiple;
                filesBox.Bind(ListBox.SelectedItemsProperty, new Binding("SelectedFiles"));
                // With the vertical scrollbar disabled, the list does not scroll vertically inside
                // its fixed-height row.
                ScrollViewer.SetVerticalScrollBarVisibility(filesBox, ScrollBarVisibility.Disabled);
                nameScope.Register("FilesBox", filesBox);
                // Both templates are lambdas, so Build_42 and Build_43 run each time a panel or an
                // item is created, not just once here.
                filesBox.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_42(serviceProvider));
                filesBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_43(serviceProvider));

                var errorText = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new ImmutableSolidColorBrush(0xFFBF2626)
                };
                Grid.SetRow(errorText, 2);
                grid.Children.Add(errorText);
                errorText.Bind(TextBlock.TextProperty, new Binding("Error"));

                var addButton = new SplitButton
                {
                    Margin = new Thickness(0, 3, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // The error text and the button share row 2; left versus right alignment keeps
                // them on opposite sides.
                Grid.SetRow(addButton, 2);
                grid.Children.Add(addButton);
                addButton.Bind(SplitButton.ContentProperty, CreateLocalizedBinding(localization, "Add"));
                addButton.Bind(SplitButton.CommandProperty, new Binding("OpenAddBtnsPanelCmd"));
                // "$self" makes the command parameter the SplitButton itself rather than a
                // DataContext value.
                addButton.Bind(SplitButton.CommandParameterProperty, new Binding("$self"));

                var addMenu = new MenuFlyout
                {
                    Placement = PlacementMode.Bottom
                };
                // All six items run the same AddCmd and differ only in their kind string. Each
                // item is shown only while its CanAdd… flag is true.
                addMenu.Items.Add(CreateAddItem(localization, "Photos", "CanAddPhoto", "photo"));
                addMenu.Items.Add(CreateAddItem(localization, "Files", "CanAddFile", "file"));
                addMenu.Items.Add(CreateAddItem(localization, "Audio", "CanAddAudio", "audio"));
                addMenu.Items.Add(CreateAddItem(localization, "Video", "CanAddVideo", "video"));
                addMenu.Items.Add(CreateAddItem(localization, "Signature", "CanAddSignature", "signature"));
                addMenu.Items.Add(CreateAddItem(localization, "QRcode", "CanAddQRcode", "qrcode"));
                addButton.Flyout = addMenu;

                return grid;
            }

            /// <summary>
            /// Creates one menu entry whose header is localized by headerKey, whose visibility
            /// follows visibilityPath, and whose command parameter is the fixed kind string.
            /// </summary>
            private static MenuItem CreateAddItem(object localization, string headerKey, string visibilityPath, string kind)
            {
                var item = new MenuItem
                {
                    CommandParameter = kind
                };
                item.Bind(MenuItem.HeaderProperty, CreateLocalizedBinding(localization, headerKey));
                item.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
                item.Bind(MenuItem.CommandProperty, new Binding("AddCmd"));
                return item;
            }

            private static Binding CreateLocalizedBinding(object localization, string key)
            {
                // For example, key "Add" gives the path "[Add]", an indexer lookup on the
                // localization object. The binding is OneWay because the caption is only ever
                // read.
                return new Binding($"[{key}]")
                {
                    Mode = BindingMode.OneWay,
                    Source = localization
                };
            }
        }
    }
}
