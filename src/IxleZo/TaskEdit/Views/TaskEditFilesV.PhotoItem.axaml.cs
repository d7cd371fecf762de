/*
 * Builds, in code, the visual tree for one file tile in the file list of TaskEditFilesV, and
 * exposes it as a data template. CreatePhotoItem assembles a five-row grid from smaller builders:
 * a context menu, a corner marker column, the preview with a loading bar, a result row and a group
 * label. Every part binds to the tile's own DataContext for file data. Commands are reached by
 * walking up to an ancestor ListBox or UserControl. Converters, icons and the localization source
 * are looked up by resource key through FindResource on this control, so those keys must resolve
 * from here.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using IxleZo.Tools;

namespace IxleZo.TaskEdit.Views
{
    public partial class TaskEditFilesV : UserControl
    {
        /// <summary>
        /// The lambda ignores both the item and the scope. Each realized item gets a fresh control
        /// tree whose bindings resolve against whatever DataContext the list container supplies.
        /// Reading the property also creates a new template each time.
        /// </summary>
        public IDataTemplate FileItemTemplate => new FuncDataTemplate<object>((item, scope) => CreatePhotoItem());

        /// <summary>
        /// Row plan: 0 holds the Used label, 1 the preview, 2 the progress bar, 3 the result row
        /// and 4 the group label. The marker border spans rows 0 to 2. Each builder sets its own
        /// row, so this layout only holds while those indexes stay in step with the definitions
        /// here.
        /// </summary>
        private Control CreatePhotoItem()
        {
            var root = new Grid
            {
                Margin = new Thickness(0, 2, 2, 0),
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto")
            };
            // The double-tap command comes from the nearest UserControl ancestor's view model.
            // Unlike the helper bindings further down, this one sets no Tree, so it searches with
            // the default tree type.
            root.Bind(DoubleTappedBehav.CommandProperty, new Binding("DataContext.OpenFileCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // A Binding with no path yields the tile's DataContext itself, so the command receives
            // the file item being double-tapped.
            root.Bind(DoubleTappedBehav.CommandParameterProperty, new Binding());
            // Every tile gets its own menu instance, because the builder constructs new items and
            // bindings on each call.
            root.ContextMenu = BuildFileMenu();

            var usedText = new TextBlock
            {
                FontSize = 13,
                Background = new ImmutableSolidColorBrush(0xFF0000FF),
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                Margin = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(2, 0, 2, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(usedText, 0);
            // Text comes from the localization indexer, and visibility follows the item's IsUsed
            // flag.
            usedText.Bind(TextBlock.TextProperty, Localized("Used", BindingMode.Default));
            usedText.Bind(Visual.IsVisibleProperty, new Binding("IsUsed"));
            root.Children.Add(usedText);

            root.Children.Add(BuildMarkers());

            var preview = new Image
            {
                Width = 130,
                Height = 95,
                Margin = new Thickness(5)
            };
            Grid.SetRow(preview, 1);
            preview.Bind(Image.SourceProperty, new Binding("PreviewImage"));
            root.Children.Add(preview);

            var progress = new ProgressBar
            {
                VerticalAlignment = VerticalAlignment.Center,
                Maximum = 100,
                Height = 5,
                Width = 90,
                IsIndeterminate = true
            };
            Grid.SetRow(progress, 2);
            // Visibility depends on PreviewImage passed through BooleanResultConverter with the
            // parameter "null". The bar is indeterminate, so Maximum does not set how it is drawn.
            progress.Bind(Visual.IsVisibleProperty, Converted("PreviewImage", "BooleanResultConverter", "null"));
            root.Children.Add(progress);

            root.Children.Add(BuildResultRow());
            root.Children.Add(BuildGroupLabel());

            return root;
        }

        /// <summary>
        /// List-wide actions bind their parameter to the ListBox's SelectedItems, so they act on
        /// the whole selection. Open and the main-photo and information entries pass only this
        /// tile's item.
        /// </summary>
        private ContextMenu BuildFileMenu()
        {
            var menu = new ContextMenu();

            // Paths beginning with Tag.DataContext read the ancestor ListBox's Tag, then that
            // object's DataContext. The ListBox's Tag must therefore be set to something that
            // carries these commands.
            menu.Items.Add(MenuEntry(Localized("DownloadFiles", BindingMode.Default),
                PhotosBoxBinding("Tag.DataContext.SaveFilesCmd"), SelectedItemsBinding()));
            menu.Items.Add(MenuEntry(Localized("Open", BindingMode.Default),
                PhotosBoxBinding("Tag.DataContext.OpenFileCommand"), new Binding()));
            menu.Items.Add(MenuEntry(Localized("Copy", BindingMode.Default),
                PhotosBoxBinding("Tag.DataContext.CopyFilesCmd"), SelectedItemsBinding()));
            menu.Items.Add(MenuEntry(Localized("Remove", BindingMode.Default),
                PhotosBoxBinding("Tag.DataContext.DeleteFilesCmd"), SelectedItemsBinding()));

            // This entry and the Information entry below use the UserControl ancestor instead of
            // the ListBox Tag.
            var mainPhoto = MenuEntry(Localized("SetMainPhoto", BindingMode.OneWay),
                UserControlBinding("DataContext.ChangeMainPhotoCmd"), new Binding());
            mainPhoto.Bind(Visual.IsVisibleProperty, UserControlBinding("DataContext.MainPhotoMenuVisible"));
            menu.Items.Add(mainPhoto);

            menu.Items.Add(MenuEntry(Localized("Information", BindingMode.OneWay),
                UserControlBinding("DataContext.OpenFileInfoCmd"), new Binding()));

            // Two mutually alternative MoveToGroup entries exist. This one opens a form, while the
            // next one lists groups inline. Both read DefaultSelectFileGroups through the same
            // converter, with the parameters "false" and "true", to decide which one shows.
            var moveToGroupForm = MenuEntry(Localized("MoveToGroup", BindingMode.Default),
                PhotosBoxBinding("Tag.DataContext.SetStickerFrmCmd"), new Binding());
            var formVisible = PhotosBoxBinding("Tag.DataContext.DefaultSelectFileGroups");
            formVisible.Converter = (IValueConverter)this.FindResource("BooleanResultConverter");
            formVisible.ConverterParameter = "false";
            moveToGroupForm.Bind(Visual.IsVisibleProperty, formVisible);
            menu.Items.Add(moveToGroupForm);

            // Submenu children are generated from CurrentFileGroups, so there is no fixed item
            // list here.
            var moveToGroup = new MenuItem();
            moveToGroup.Bind(MenuItem.HeaderProperty, Localized("MoveToGroup", BindingMode.Default));
            moveToGroup.Bind(ItemsControl.ItemsSourceProperty, PhotosBoxBinding("Tag.DataContext.CurrentFileGroups"));
            var groupsVisible = PhotosBoxBinding("Tag.DataContext.DefaultSelectFileGroups");
            groupsVisible.Converter = (IValueConverter)this.FindResource("BooleanResultConverter");
            groupsVisible.ConverterParameter = "true";
            moveToGroup.Bind(Visual.IsVisibleProperty, groupsVisible);
            // The style gives matching MenuItems in this submenu, including those generated per
            // group, the SetStickerCmd command. The empty-path parameter binding means each
            // generated item passes its own DataContext, the group, as the command parameter.
            moveToGroup.Styles.Add(new Style(x => x.OfType<MenuItem>())
            {
                Setters =
                {
                    new Setter(MenuItem.CommandProperty, PhotosBoxBinding("Tag.DataContext.SetStickerCmd")),
                    new Setter(MenuItem.CommandParameterProperty, new Binding())
                }
            });
            menu.Items.Add(moveToGroup);

            return menu;
        }

        /// <summary>
        /// The border is drawn with ZIndex 1 and spans rows 0 to 2, so the stacked markers sit over
        /// the top-right of the preview.
        /// </summary>
        private Border BuildMarkers()
        {
            var border = new Border
            {
                Background = new ImmutableSolidColorBrush(0xCCFFFFFF),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                ZIndex = 1
            };
            Grid.SetRow(border, 0);
            Grid.SetRowSpan(border, 3);

            var panel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0, 3, 0, 3)
            };
            border.Child = panel;

            // The 20 by 20 canvas is the drawing area for the pin geometry. It is shown according
            // to DistanceType through BooleanResultConverter with "!0", and its tooltip shows
            // DisplayDistance.
            var distance = new Canvas
            {
                Height = 20,
                Width = 20,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 5, 5)
            };
            Grid.SetColumn(distance, 1);
            distance.Bind(Visual.IsVisibleProperty, Converted("DistanceType", "BooleanResultConverter", "!0"));
            distance.Bind(ToolTip.TipProperty, new Binding("DisplayDistance"));

            var pin = new Path
            {
                Data = Geometry.Parse("M12,11.5A2.5,2.5 0 0,1 9.5,9A2.5,2.5 0 0,1 12,6.5A2.5,2.5 0 0,1 14.5,9A2.5,2.5 0 0,1 12,11.5M12,2A7,7 0 0,0 5,9C5,14.25 12,22 12,22C12,22 19,14.25 19,9A7,7 0 0,0 12,2Z"),
                Stroke = new ImmutableSolidColorBrush(0xFF444242),
                Opacity = 0.8
            };
            // The pin's fill colour is derived from DistanceType by a resource converter, not set
            // here.
            pin.Bind(Shape.FillProperty, new Binding("DistanceType")
            {
                Converter = (IValueConverter)this.FindResource("DistanceTypeToSolidColorBrushConverter")
            });
            distance.Children.Add(pin);
            panel.Children.Add(distance);

            var mainPhotoMark = new Image
            {
                Margin = new Thickness(3, 0, 3, 0),
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Right,
                Source = (IImage)this.FindResource("newsfile_choise")
            };
            Grid.SetColumn(mainPhotoMark, 1);
            // The main-photo mark needs two inputs, the list's main-photo number and this item's
            // Num. The multi-value converter combines them to decide visibility.
            mainPhotoMark.Bind(Visual.IsVisibleProperty, new MultiBinding
            {
                Converter = (IMultiValueConverter)this.FindResource("SetMainPhotoMenuVisible"),
                Bindings =
                {
                    new Binding("NumMainPhoto"),
                    new Binding("Num")
                }
            });
            panel.Children.Add(mainPhotoMark);

            var beaconMark = new Image
            {
                Margin = new Thickness(3, 0, 3, 0),
                Width = 20,
                Height = 20,
                HorizontalAlignment = HorizontalAlignment.Right,
                Source = (IImage)this.FindResource("bluetooth_beacon")
            };
            Grid.SetColumn(beaconMark, 1);
            // The beacon icon shows according to the Beacons value run through
            // EmptyToBooleanConverter.
            beaconMark.Bind(Visual.IsVisibleProperty, new Binding("Beacons")
            {
                Converter = (IValueConverter)this.FindResource("EmptyToBooleanConverter")
            });
            panel.Children.Add(beaconMark);

            return border;
        }

        /// <summary>
        /// The result row is a two-column grid in row 3. The Result label sits in column 0 and the
        /// matching percentage in column 1, and each controls its own visibility.
        /// </summary>
        private Grid BuildResultRow()
        {
            var grid = new Grid
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                RowDefinitions = new RowDefinitions("Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto")
            };
            Grid.SetRow(grid, 3);

            var resultText = new TextBlock
            {
                FontSize = 13,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                Background = new ImmutableSolidColorBrush(0xFF5C9E57),
                HorizontalAlignment = HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                Padding = new Thickness(2, 0, 2, 0)
            };
            resultText.Bind(TextBlock.TextProperty, Localized("Result", BindingMode.OneWay));
            Grid.SetRow(resultText, 0);
            Grid.SetColumn(resultText, 0);
            // The label's visibility follows ParentTemplateName through BooleanResultConverter
            // with "!null".
            resultText.Bind(Visual.IsVisibleProperty, Converted("ParentTemplateName", "BooleanResultConverter", "!null"));
            grid.Children.Add(resultText);

            var matchingText = new TextBlock
            {
                FontSize = 13,
                TextAlignment = TextAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                FontWeight = FontWeight.Normal,
                Width = 32,
                Padding = new Thickness(2, 0, 2, 0)
            };
            Grid.SetRow(matchingText, 0);
            Grid.SetColumn(matchingText, 1);
            // The custom format "0" rounds to a whole number before the percent sign is added, so
            // a SampleMatching of 87.6 is shown as "88%".
            matchingText.Bind(TextBlock.TextProperty, new Binding("SampleMatching") { StringFormat = "{0:0}%" });
            // With no path, the whole item goes to SampleMatchingResultColorConverter, so the
            // background can depend on more than SampleMatching alone.
            matchingText.Bind(TextBlock.BackgroundProperty, new Binding
            {
                Converter = (IValueConverter)this.FindResource("SampleMatchingResultColorConverter")
            });
            matchingText.Bind(Visual.IsVisibleProperty, Converted("SampleMatching", "BooleanResultConverter", "!null"));
            grid.Children.Add(matchingText);

            return grid;
        }

        /// <summary>
        /// The band sits in the last row, and its visibility follows Group.Id through
        /// BooleanResultConverter with "!0".
        /// </summary>
        private Border BuildGroupLabel()
        {
            var border = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0xFF0085A6)
            };
            Grid.SetRow(border, 4);
            border.Bind(Visual.IsVisibleProperty, Converted("Group.Id", "BooleanResultConverter", "!0"));
            border.Bind(ToolTip.TipProperty, new Binding("Group.Name"));

            // Wrapping combined with MaxHeight 40 and character-ellipsis trimming keeps long group
            // names to a bounded area. The tooltip still shows the full name.
            var groupName = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Stretch,
                MaxHeight = 40,
                MaxWidth = 130
            };
            groupName.Bind(TextBlock.TextProperty, new Binding("Group.Name"));
            groupName.Bind(ToolTip.TipProperty, new Binding("Group.Name"));
            border.Child = groupName;

            return border;
        }

        /// <summary>
        /// The three bindings are applied to a new MenuItem in the order header, command,
        /// parameter. Callers pass bindings rather than values, so each entry can resolve against
        /// its own context.
        /// </summary>
        private static MenuItem MenuEntry(BindingBase header, BindingBase command, BindingBase parameter)
        {
            var item = new MenuItem();
            item.Bind(MenuItem.HeaderProperty, header);
            item.Bind(MenuItem.CommandProperty, command);
            item.Bind(MenuItem.CommandParameterProperty, parameter);
            return item;
        }

        /// <summary>
        /// The path "[key]" calls the indexer of the LocalizationService resource, so key becomes
        /// the indexer argument. The caller picks the mode, and this file passes either Default or
        /// OneWay.
        /// </summary>
        private Binding Localized(string key, BindingMode mode)
        {
            return new Binding("[" + key + "]")
            {
                Source = this.FindResource("LocalizationService"),
                Mode = mode
            };
        }

        /// <summary>
        /// Looks up the converter by resource key at build time and casts it to IValueConverter.
        /// The parameter is passed through as a plain string, such as "null", "!null" or "!0".
        /// </summary>
        private Binding Converted(string path, string converterKey, string parameter)
        {
            return new Binding(path)
            {
                Converter = (IValueConverter)this.FindResource(converterKey),
                ConverterParameter = parameter
            };
        }

        /// <summary>
        /// Searches the logical tree for the nearest ListBox ancestor. Callers' paths start at that
        /// ListBox, usually going through its Tag.
        /// </summary>
        private Binding PhotosBoxBinding(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox), Tree = TreeType.Logical }
            };
        }

        /// <summary>
        /// Gives the current selection of the ancestor ListBox, found through the logical tree, so
        /// multi-item commands receive every selected file.
        /// </summary>
        private static Binding SelectedItemsBinding()
        {
            return new Binding("SelectedItems")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ListBox),
                    Tree = TreeType.Logical
                }
            };
        }

        /// <summary>
        /// Searches the logical tree for the nearest UserControl ancestor and binds the given path
        /// relative to it.
        /// </summary>
        private static Binding UserControlBinding(string path)
        {
            return new Binding(path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                    Tree = TreeType.Logical
                }
            };
        }
    }
}
