/*
 * Builds the whole image viewer window in code: a three-column viewer row and a bottom strip. The
 * viewer row shows a parent file, the current file in a pan-and-zoom border, and a list of child
 * photos. The bottom strip holds thumbnails, a usage-statistics popup, a toolbar and a create-task
 * button. Controls read their data through bindings on the window's DataContext. Converters and
 * localized texts are looked up with FindResource while the tree is built, so InitializeComponent
 * fills Resources and styles before calling the builders. Named controls go into one NameScope
 * that is attached to the window and completed only after the builders have run.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.PanAndZoom;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Styling;

namespace IxleZo.Services.ImageViewer.Views;

public partial class ImageViewerV : Window
{
    private const string AssetRoot = "avares://IxleZo";

    /// <summary>
    /// Path markup for the arrow drawn beside the parent and child columns; CreateArrowCanvas
    /// parses it with Geometry.Parse, and Stretch.Fill scales it to 30 by 100, so the raw
    /// coordinates set only the shape, not the size.
    /// </summary>
    private const string ArrowGeometry = "M 238.97,203.92                       C 238.97,203.92 36.47,0.56 36.47,0.56                       36.47,0.56 36.28,102.22 36.28,102.22                       36.28,102.22 0.14,102.19 0.14,102.19                       0.14,102.19 0.18,305.76 0.18,305.76                       0.18,305.76 36.24,305.73 36.24,305.73                       36.24,305.73 36.42,406.61 36.42,406.61                       36.42,406.61 238.98,203.97 238.98,203.97";

    /// <summary>
    /// Route mask passed to AddHandler: the tap and selection handlers run for events raised on the
    /// element itself and for events bubbling up from its children, but not while tunneling.
    /// </summary>
    private const RoutingStrategies HandlerRoutes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

    /// <summary>
    /// Sets window properties, registers the resources the builders depend on, adds styles, then
    /// builds the root grid. The root's first row (star height) holds the viewer and its second
    /// (auto height) holds the bottom strip. Width and Height act as the restored size, because the
    /// window opens maximized. The title follows CurrentFile.Name. The NameScope is attached and
    /// completed last, after the builders have registered their named controls in it.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        this.Bind(TitleProperty, new Binding("CurrentFile.Name"));
        Height = 700;
        Width = 1132;
        Icon = new WindowIcon(AssetLoader.Open(new Uri(AssetRoot + "/Assets/icon.ico")));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowState = WindowState.Maximized;

        Resources.Add("PhotoFileStickerVisibleConverter", CreatePhotoFileStickerVisibleConverter());
        Resources.Add("FileStickerCommandParametrConverter", CreateFileStickerCommandParametrConverter());
        Resources.Add("PhotoListBoxSelectedItemBorederBrushColorConverter", CreatePhotoListBoxSelectedItemBorederBrushColorConverter());
        Resources.Add("FilePathToBitmapConverter", CreateFilePathToBitmapConverter());
        Resources.Add("BrightSeparatorGradient", CreateBrightSeparatorGradient());
        Resources.Add("GroupStyleHeaderTemplate", CreateGroupStyleHeaderTemplate());
        Resources.Add("Background", CreateBackground());
        Resources.Add("BeaconStatusToSolidColorBrushConverter", CreateBeaconStatusToSolidColorBrushConverter());

        AddStyles();

        var root = new Grid
        {
            Background = SolidBrush(0xFFFFFFFF),
            RowDefinitions =
            {
                new RowDefinition(),
                new RowDefinition(GridLength.Auto),
            },
        };
        Content = root;

        root.Children.Add(CreateViewerGrid(nameScope));
        root.Children.Add(CreateBottomGrid(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Adds window-level styles keyed by style class; a control opts in by adding the class name,
    /// e.g. the group-name TextBlocks add "TextBlockStyle".
    /// </summary>
    private void AddStyles()
    {
        // Group caption look: 30pt semibold, centered at the top of its cell, with a fully
        // transparent background (alpha 0x00) so whatever is behind stays visible.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("TextBlockStyle"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 30d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)),
                new Setter(TextBlock.PaddingProperty, new Thickness(20, 0, 20, 5)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TextBlock.BackgroundProperty, SolidBrush(0x00FFFFFF)),
                new Setter(Layoutable.HeightProperty, 35d),
            },
        });

        // The same caption look for a TextBox, with border and background made transparent so it
        // matches the TextBlock variant.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("TextBoxStyle"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 30d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 0, 20, 5)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)),
                new Setter(TemplatedControl.BorderBrushProperty, SolidBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(TemplatedControl.BackgroundProperty, SolidBrush(0x00FFFFFF)),
            },
        });

        // Places the parent image in row 1, below the group caption, centered in both directions.
        Styles.Add(new Style(x => x.OfType<Image>().Class("ParentImageStyle"))
        {
            Setters =
            {
                new Setter(Grid.RowProperty, 1),
                new Setter(Layoutable.MarginProperty, new Thickness(5, 5, 5, 15)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Child photo image: the Source binding has no path, so it converts the item's own
        // DataContext to a bitmap; top alignment keeps images of different heights lined up.
        Styles.Add(new Style(x => x.OfType<Image>().Class("ChildsImageStyle"))
        {
            Setters =
            {
                new Setter(Grid.RowProperty, 1),
                new Setter(Layoutable.MarginProperty, new Thickness(5, 5, 5, 15)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Image.SourceProperty, new Binding { Converter = Converter("FilePathToBitmapConverter") }),
            },
        });

        // Arrow images chosen by the "Up" and "Down" classes; each bitmap is loaded once when the
        // style is created and used by every matching Image.
        Styles.Add(new Style(x => x.OfType<Image>().Class("Up"))
        {
            Setters = { new Setter(Image.SourceProperty, LoadBitmap("/Assets/arrow_sans_up.png")) },
        });

        Styles.Add(new Style(x => x.OfType<Image>().Class("Down"))
        {
            Setters = { new Setter(Image.SourceProperty, LoadBitmap("/Assets/arrow_sans_down.png")) },
        });
    }

    /// <summary>
    /// Builds the top row with three columns whose widths come from the view model. The parent
    /// border goes in column 0, the current border in column 1 and the child list in column 2, plus
    /// two arrow overlays and two splitters.
    /// </summary>
    private Grid CreateViewerGrid(NameScope nameScope)
    {
        var grid = new Grid { Margin = new Thickness(5) };
        Grid.SetRow(grid, 0);

        // Each width binding is TwoWay, so when a splitter resizes a column the new width is
        // written back to the view model's property.
        grid.ColumnDefinitions.Add(CreateBoundColumn("ParentGridLenght"));
        grid.ColumnDefinitions.Add(CreateBoundColumn("CurrentGridLenght"));
        grid.ColumnDefinitions.Add(CreateBoundColumn("ChildGridLenght"));

        grid.Children.Add(CreateParentBorder());
        grid.Children.Add(CreateCurrentBorder(nameScope));
        grid.Children.Add(CreateChildPhotosList());
        // One arrow sits at the right edge of the parent column and one at the left edge of the
        // child column; the negative top margin lifts them above the vertical center.
        grid.Children.Add(CreateArrowCanvas(0, new Thickness(0, -120, 11, 0), HorizontalAlignment.Right, "!!ParentFile"));
        grid.Children.Add(CreateArrowCanvas(2, new Thickness(-5, -120, 0, 0), HorizontalAlignment.Left, "!!ChildPhotos"));

        // Both splitters live in column 1 at its edges. This one sits on the left edge, between
        // parent and current, and ZIndex 1 keeps it above the current file's border.
        var parentSplitter = new GridSplitter
        {
            Width = 3,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Left,
            ZIndex = 1,
        };
        Grid.SetColumn(parentSplitter, 1);
        // Shown and hidden together with the parent panel; the double negation coerces the bound
        // value to a boolean.
        parentSplitter.Bind(IsVisibleProperty, new Binding("!!ParentFile"));
        grid.Children.Add(parentSplitter);

        // Right-edge splitter between the current file and the child list, shown only together
        // with the child list.
        var childSplitter = new GridSplitter { Width = 3 };
        Grid.SetColumn(childSplitter, 1);
        childSplitter.Bind(IsVisibleProperty, new Binding("!!ChildPhotos"));
        childSplitter.VerticalAlignment = VerticalAlignment.Stretch;
        childSplitter.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(childSplitter);

        return grid;
    }

    private ColumnDefinition CreateBoundColumn(string path)
    {
        var column = new ColumnDefinition();
        // A column has no DataContext of its own, so the width is bound through the window's.
        column.Bind(ColumnDefinition.WidthProperty, new Binding("DataContext." + path) { Mode = BindingMode.TwoWay, Source = this });
        return column;
    }

    /// <summary>
    /// Parent file panel: a caption row with the group name, and an image row with the file bitmap
    /// and the sample-matching badge overlaid at its bottom left.
    /// </summary>
    private Border CreateParentBorder()
    {
        var border = new Border
        {
            Margin = new Thickness(5),
            BorderThickness = new Thickness(1),
            BorderBrush = SolidBrush(0xFFD3D3D3),
        };
        Grid.SetColumn(border, 0);
        // A tap anywhere in the parent panel, including on its image, reaches BorderTapped through
        // the bubbling route.
        border.AddHandler(InputElement.TappedEvent, BorderTapped, HandlerRoutes);
        border.Bind(IsVisibleProperty, new Binding("!!ParentFile"));

        var content = new Grid
        {
            Margin = new Thickness(2, 0, 2, 2),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(),
            },
        };
        border.Child = content;

        var groupName = new TextBlock();
        groupName.Bind(TextBlock.TextProperty, new Binding("ParentFile.Group.Name"));
        groupName.Bind(ToolTip.TipProperty, new Binding("ParentFile.Group.Name"));
        groupName.Classes.Add("TextBlockStyle");
        content.Children.Add(groupName);

        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding("ParentFile") { Converter = Converter("FilePathToBitmapConverter") });
        image.Classes.Add("ParentImageStyle");
        content.Children.Add(image);

        // The parent badge binds SampleMatchingValue OneWay, so it never writes back to the parent
        // file; a 1-unit gap precedes the value text.
        content.Children.Add(CreateSampleMatchingBadge("ParentFile", 1, BindingMode.OneWay));

        return border;
    }

    /// <summary>
    /// Current file panel: a thick blue frame around the group caption, a beacon box in the top
    /// right corner, the zoomable image, an optional description over the image and the
    /// sample-matching badge.
    /// </summary>
    private Border CreateCurrentBorder(NameScope nameScope)
    {
        var border = new Border
        {
            Margin = new Thickness(5),
            BorderThickness = new Thickness(3),
            BorderBrush = SolidBrush(0xFF0000FF),
        };
        Grid.SetColumn(border, 1);

        var content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(),
            },
        };
        border.Child = content;

        var groupName = new TextBlock();
        groupName.Bind(TextBlock.TextProperty, new Binding("CurrentFile.Group.Name"));
        groupName.Bind(ToolTip.TipProperty, new Binding("CurrentFile.Group.Name"));
        groupName.Classes.Add("TextBlockStyle");
        content.Children.Add(groupName);

        var beaconBorder = new Border
        {
            BorderBrush = SolidBrush(0xFFD3D3D3),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 2, 3, 2),
            Margin = new Thickness(0, 5, 5, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The beacon box is shown according to CurrentFile.Beacons through
        // EmptyToBooleanConverter, and its background colour is derived from
        // CurrentFile.BeaconStatus.
        beaconBorder.Bind(IsVisibleProperty, new Binding("CurrentFile.Beacons") { Converter = Converter("EmptyToBooleanConverter") });
        beaconBorder.Bind(Border.BackgroundProperty, new Binding("CurrentFile.BeaconStatus") { Converter = Converter("BeaconStatusToSolidColorBrushConverter") });
        // BeaconInfoV gets CurrentFile as its own DataContext, so its bindings resolve against the
        // file rather than the window's view model.
        var beaconInfo = new BeaconInfoV();
        beaconInfo.Bind(DataContextProperty, new Binding("CurrentFile"));
        beaconBorder.Child = beaconInfo;
        content.Children.Add(beaconBorder);

        // Stretch None starts the image at its natural layout, dragging with the left button pans,
        // and each zoom step scales by 1.2. ClipToBounds keeps the zoomed image inside the cell.
        var zoom = new ZoomBorder
        {
            Name = "zoom",
            Stretch = StretchMode.None,
            PanButton = ButtonName.Left,
            ClipToBounds = true,
            ZoomSpeed = 1.2,
        };
        // Registered as "zoom" so it can be found by name through the window's name scope.
        nameScope.Register("zoom", zoom);
        Grid.SetRow(zoom, 1);

        var currentImage = new Image
        {
            Name = "CurrentImage",
            Margin = new Thickness(5, 0, 0, 15),
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // "CurrentImage" is registered the same way; its tooltip shows the file's remote name.
        nameScope.Register("CurrentImage", currentImage);
        currentImage.Bind(ToolTip.TipProperty, new Binding("CurrentFile.RemoteFileName"));
        currentImage.Bind(Image.SourceProperty, new Binding("CurrentFile") { Converter = Converter("FilePathToBitmapConverter") });

        // A RotateTransform has no DataContext of its own, so the angle binding goes through the
        // window's DataContext, just like the column widths.
        var rotation = new RotateTransform();
        rotation.Bind(RotateTransform.AngleProperty, new Binding("DataContext.RotateAngle") { Source = this });
        // A render transform rotates only the drawing; layout still measures the unrotated image,
        // and pan and zoom apply on top of it.
        currentImage.RenderTransform = rotation;

        // The context menu offers the same create-task command as the bottom button, with the
        // current file as parameter.
        var createTaskItem = new MenuItem();
        createTaskItem.Bind(MenuItem.HeaderProperty, Localized("[CreateTask]"));
        createTaskItem.Bind(MenuItem.CommandProperty, new Binding("CreateChildTaskCmd"));
        createTaskItem.Bind(MenuItem.CommandParameterProperty, new Binding("CurrentFile"));
        currentImage.ContextMenu = new ContextMenu { Items = { createTaskItem } };

        zoom.Child = currentImage;
        content.Children.Add(zoom);

        // The description shares row 1 with the zoom border and is added after it, so it is drawn
        // over the top of the image. The 0xAF alpha makes its white background partly see-through,
        // and MaxHeight 135 caps how much of the image it can cover.
        var description = new TextBlock();
        Grid.SetRow(description, 1);
        // Hidden when CurrentFile.Description is null or empty.
        description.Bind(IsVisibleProperty, new Binding("CurrentFile.Description") { Converter = StringConverters.IsNotNullOrEmpty });
        description.Margin = new Thickness(0, 10, 0, 10);
        description.FontSize = 18;
        description.MaxHeight = 135;
        description.FontWeight = FontWeight.Medium;
        description.VerticalAlignment = VerticalAlignment.Top;
        description.HorizontalAlignment = HorizontalAlignment.Center;
        description.TextWrapping = TextWrapping.WrapWithOverflow;
        description.Background = SolidBrush(0xAFFFFFFF);
        description.Foreground = SolidBrush(0xFF343434);
        description.Padding = new Thickness(10);
        description.Bind(TextBlock.TextProperty, new Binding("CurrentFile.Description"));
        content.Children.Add(description);

        // Unlike the parent badge, this badge binds SampleMatchingValue with the default mode and
        // uses a 2-unit gap before the value.
        content.Children.Add(CreateSampleMatchingBadge("CurrentFile", 2, BindingMode.Default));

        return border;
    }

    /// <summary>
    /// Builds the coincidence badge for the file at the given path. It is shown when the file's
    /// SampleMatching coerces to true, coloured by the multi-value converter from SampleMatching
    /// and SampleMatchingValue, and labelled as the localized caption followed by a percentage.
    /// </summary>
    private Border CreateSampleMatchingBadge(string file, double valueLeftMargin, BindingMode valueBindingMode)
    {
        var badge = new Border
        {
            Margin = new Thickness(5, 0, 0, 5),
            CornerRadius = new CornerRadius(2),
            MinWidth = 25,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        Grid.SetRow(badge, 1);
        badge.Bind(IsVisibleProperty, new Binding("!!" + file + ".SampleMatching"));
        // The converter is looked up by key when the badge is built and receives both values
        // whenever either one changes.
        badge.Bind(Border.BackgroundProperty, new MultiBinding
        {
            Converter = (IMultiValueConverter)this.FindResource("SampleMatchingValueConverter"),
            Bindings =
            {
                new Binding { Path = file + ".SampleMatching", Mode = BindingMode.OneWay },
                new Binding { Path = file + ".SampleMatchingValue", Mode = valueBindingMode },
            },
        });

        var caption = new TextBlock
        {
            Foreground = SolidBrush(0xFFFFFFFF),
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
        };
        // The format "{0}:" appends a colon to the localized caption.
        caption.Bind(TextBlock.TextProperty, Localized("[Coincidence]", "{0}:"));

        var value = new TextBlock
        {
            Margin = new Thickness(valueLeftMargin, 0, 0, 0),
            Foreground = SolidBrush(0xFFFFFFFF),
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
        };
        // "{0:0}%" rounds to a whole number, e.g. 87.6 shows as "88%".
        value.Bind(TextBlock.TextProperty, new Binding(file + ".SampleMatching") { Mode = BindingMode.OneWay, StringFormat = "{0:0}%" });

        badge.Child = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { caption, value },
        };

        return badge;
    }

    /// <summary>
    /// Child photo list in column 2: items come from ChildPhotos, and the selection is synced with
    /// SelectedChildPhotos. Selection changes also reach ListBox_SelectionChanged.
    /// </summary>
    private ListBox CreateChildPhotosList()
    {
        var list = new ListBox();
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("ChildPhotos"));
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedChildPhotos"));
        list.Bind(IsVisibleProperty, new Binding("!!ChildPhotos"));
        list.AddHandler(SelectingItemsControl.SelectionChangedEvent, ListBox_SelectionChanged, HandlerRoutes);
        list.BorderThickness = new Thickness(1);
        Grid.SetColumn(list, 2);
        list.Margin = new Thickness(5);
        // Horizontal scrolling is off, so items are laid out to the column width and scroll only
        // vertically.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        list.ItemsPanel = new FuncTemplate<Panel>(CreateChildPhotosPanel);
        // The item factory ignores its data argument, because each built item control takes its
        // data item from its DataContext.
        list.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateChildPhotoItem());
        return list;
    }

    /// <summary>
    /// Builds one arrow overlay: a Canvas in the given column whose visibility follows
    /// visibilityPath and which holds the filled black arrow. ZIndex 3 puts it above the borders
    /// and splitters in the same grid.
    /// </summary>
    private static Canvas CreateArrowCanvas(int column, Thickness margin, HorizontalAlignment horizontalAlignment, string visibilityPath)
    {
        var canvas = new Canvas
        {
            Margin = margin,
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = VerticalAlignment.Center,
            ZIndex = 3,
        };
        Grid.SetColumn(canvas, column);
        canvas.Bind(IsVisibleProperty, new Binding(visibilityPath));

        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse(ArrowGeometry),
            Stretch = Stretch.Fill,
            Width = 30,
            Height = 100,
            Fill = SolidBrush(0xFF000000),
            VerticalAlignment = VerticalAlignment.Center,
        });

        return canvas;
    }

    /// <summary>
    /// Bottom strip in row 1 of the root: the thumbnail strip on top and the tools row below.
    /// </summary>
    private Grid CreateBottomGrid(NameScope nameScope)
    {
        var grid = new Grid
        {
            Margin = new Thickness(10, 0, 10, 0),
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };
        Grid.SetRow(grid, 1);

        var photosGrid = new Grid();
        Grid.SetRow(photosGrid, 0);
        // The thumbnail list sits in a ScrollViewer that scrolls only horizontally, so a long row
        // of thumbnails scrolls sideways instead of growing in height.
        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var photos = new ListBox();
        // Thumbnails come from ImagesView, the selection is synced with SelectedImage, and the
        // list is registered as "Photos".
        photos.Bind(ItemsControl.ItemsSourceProperty, new Binding("ImagesView"));
        photos.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedImage"));
        photos.Name = "Photos";
        nameScope.Register("Photos", photos);
        photos.ItemsPanel = new FuncTemplate<Panel>(CreatePhotosPanel);
        photos.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreatePhotoItem());
        scrollViewer.Content = photos;
        photosGrid.Children.Add(scrollViewer);
        grid.Children.Add(photosGrid);

        // The statistics panel, the toolbar and the create-task button share one cell and are kept
        // apart only by horizontal alignment: left, center and right.
        var toolsGrid = new Grid { Margin = new Thickness(0, 5, 0, 5) };
        Grid.SetRow(toolsGrid, 1);
        toolsGrid.Children.Add(CreateUsageStatisticPanel(nameScope));
        toolsGrid.Children.Add(CreateToolBar());

        // Runs CreateChildTaskCmd with the current file, like the image's context menu item.
        var createTaskButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        createTaskButton.Bind(Button.CommandProperty, new Binding("CreateChildTaskCmd"));
        createTaskButton.Bind(Button.CommandParameterProperty, new Binding("CurrentFile"));
        createTaskButton.Bind(ContentControl.ContentProperty, Localized("[CreateTask]"));
        toolsGrid.Children.Add(createTaskButton);

        grid.Children.Add(toolsGrid);

        return grid;
    }

    /// <summary>
    /// Usage statistics: a toggle button that opens a popup listing UsageStatictic; the whole panel
    /// is hidden when that value coerces to false.
    /// </summary>
    private StackPanel CreateUsageStatisticPanel(NameScope nameScope)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        panel.Bind(IsVisibleProperty, new Binding("!!UsageStatictic"));
        panel.Bind(ToolTip.TipProperty, Localized("[FileStickerUsage]"));

        var statToggle = new ToggleButton { Name = "StatToggle" };
        nameScope.Register("StatToggle", statToggle);
        // A local style replaces the toggle's control template with the one built by
        // CreateStatToggleTemplate.
        statToggle.Styles.Add(new Style(x => x.OfType<ToggleButton>())
        {
            Setters = { new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToggleButton>(CreateStatToggleTemplate)) },
        });

        // Light dismiss closes the popup on a click outside it; Focusable false keeps it from
        // taking keyboard focus.
        var statPopup = new Popup
        {
            Name = "StatPopup",
            Focusable = false,
            IsLightDismissEnabled = true,
        };
        nameScope.Register("StatPopup", statPopup);

        // IsChecked and IsOpen are bound TwoWay, so checking the toggle opens the popup and a
        // light dismiss unchecks the toggle again.
        statToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOpen") { Source = statPopup, Mode = BindingMode.TwoWay });
        // A Binding with only a Source and no path yields the toggle itself, which makes it the
        // popup's placement target.
        statPopup.Bind(Popup.PlacementTargetProperty, new Binding { Source = statToggle });

        // The list inside the popup binds to UsageStatictic through the inherited DataContext and
        // is drawn at 80% opacity.
        var statistic = new ItemsControl();
        statistic.Bind(ItemsControl.ItemsSourceProperty, new Binding("UsageStatictic"));
        Grid.SetRow(statistic, 0);
        statistic.Opacity = 0.8;
        statistic.VerticalAlignment = VerticalAlignment.Bottom;
        statistic.HorizontalAlignment = HorizontalAlignment.Right;
        statistic.Margin = new Thickness(5, 0, 25, 5);
        statistic.ItemsPanel = new FuncTemplate<Panel>(CreateUsageStatisticItemsPanel);
        statistic.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateUsageStatisticItem());

        statPopup.Child = new Border
        {
            BorderThickness = new Thickness(1),
            Background = SolidBrush(0xFFFFFFFF),
            BorderBrush = SolidBrush(0xFF808080),
            Child = statistic,
        };

        panel.Children.Add(statToggle);
        panel.Children.Add(statPopup);

        return panel;
    }

    /// <summary>
    /// Toolbar of icon buttons centered in the tools row: previous and next image, rotate left and
    /// right, and open with the default app.
    /// </summary>
    private StackPanel CreateToolBar()
    {
        var toolBar = new StackPanel
        {
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            Orientation = Orientation.Horizontal,
        };

        // Back and forward reuse the down-arrow bitmap rotated by 90 and 270 degrees and send
        // "left" or "right" to SwitchImageCmd; the arrow keys are their hot keys.
        toolBar.Children.Add(CreateToolButton("SwitchImageCmd", "left", "Left", "[Back]",
            new Image
            {
                Source = LoadBitmap("/Assets/arrow_sans_down.png"),
                RenderTransform = TransformOperations.Parse("rotate(90deg)"),
            }));

        toolBar.Children.Add(CreateToolButton("SwitchImageCmd", "right", "Right", "[Forward]",
            new Image
            {
                Source = LoadBitmap("/Assets/arrow_sans_down.png"),
                RenderTransform = TransformOperations.Parse("rotate(270deg)"),
            }));

        // The rotation buttons send "left" or "right" to RotateImageCmd; their icons are resources
        // found by key.
        toolBar.Children.Add(CreateToolButton("RotateImageCmd", "left", "Control+R", "[RotateImageLeft]",
            new Image
            {
                Source = (IImage)this.FindResource("mm_rotate_left"),
                Stretch = Stretch.Uniform,
            }));

        toolBar.Children.Add(CreateToolButton("RotateImageCmd", "right", "Control+Shift+R", "[RotateImageRight]",
            new Image
            {
                Source = (IImage)this.FindResource("mm_rotate_right"),
                Stretch = Stretch.Uniform,
            }));

        // Open has neither a parameter nor a hot key, so both arguments are null and
        // CreateToolButton skips them.
        toolBar.Children.Add(CreateToolButton("OpenDefaultAppCmd", null, null, "[Open]",
            new Image { Source = LoadBitmap("/Assets/windows32.png") }));

        return toolBar;
    }

    /// <summary>
    /// Builds one toolbar button bound to the named command on the DataContext. It takes an
    /// optional fixed string parameter, an optional hot key parsed from text such as
    /// "Control+Shift+R", a localized tooltip and the given icon.
    /// </summary>
    private Button CreateToolButton(string command, string parameter, string hotKey, string tipPath, Control icon)
    {
        var button = new Button
        {
            Margin = new Thickness(5, 0, 0, 0),
            Padding = new Thickness(4, 3, 4, 3),
        };
        if (hotKey != null)
            button.HotKey = KeyGesture.Parse(hotKey);
        button.Bind(Button.CommandProperty, new Binding(command));
        if (parameter != null)
            button.CommandParameter = parameter;
        button.Bind(ToolTip.TipProperty, Localized(tipPath));
        button.Content = icon;
        return button;
    }

    /// <summary>
    /// Binds to the LocalizationService resource with an indexer path such as "[CreateTask]", read
    /// only. An optional StringFormat wraps the result, as in "{0}:".
    /// </summary>
    private Binding Localized(string path, string stringFormat = null)
    {
        return new Binding
        {
            Source = this.FindResource("LocalizationService"),
            Mode = BindingMode.OneWay,
            Path = path,
            StringFormat = stringFormat,
        };
    }

    /// <summary>
    /// Fetches a converter by key with FindResource, which searches the window's own Resources
    /// first and then outward, e.g. to the application's resources.
    /// </summary>
    private IValueConverter Converter(string key)
    {
        return (IValueConverter)this.FindResource(key);
    }

    /// <summary>
    /// Wraps a 32-bit ARGB value in an immutable brush, e.g. 0xFF0000FF is opaque blue and
    /// 0x00FFFFFF is fully transparent.
    /// </summary>
    private static IBrush SolidBrush(uint color)
    {
        return new ImmutableSolidColorBrush(color);
    }

    private static Bitmap LoadBitmap(string path)
    {
        return new Bitmap(AssetLoader.Open(new Uri(AssetRoot + path)));
    }
}
