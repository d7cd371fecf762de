/*
 * The photo viewer's resources and item templates that ImageViewerV.Layout builds its view with: the
 * converters, the dark background, the thumbnail strip (a selected thumbnail gets a blue frame) and
 * the child-photo column, and the statistics toggle; the named parts the handlers of
 * ImageViewerV.axaml.cs reach (zoom, CurrentImage).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.PanAndZoom;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using IxleZo.Services.ImageViewer.Converters;

namespace IxleZo.Services.ImageViewer.Views;

public partial class ImageViewerV
{
    private ZoomBorder zoom => this.FindControl<ZoomBorder>("zoom");
    private Image CurrentImage => this.FindControl<Image>("CurrentImage");

    private static IValueConverter CreatePhotoFileStickerVisibleConverter() => new PhotoFileStickerVisibleConverter();
    private static IValueConverter CreateFileStickerCommandParametrConverter() => new FileStickerCommandParametrConverter();
    private static IMultiValueConverter CreatePhotoListBoxSelectedItemBorederBrushColorConverter() => new PhotoListBoxSelectedItemBorederBrushColorConverter();
    private static IValueConverter CreateFilePathToBitmapConverter() => new FilePathToBitmapConverter();
    private static IValueConverter CreateBeaconStatusToSolidColorBrushConverter() => new BeaconStatusToSolidColorBrushConverter();
    private static IBrush CreateBackground() => SolidBrush(0xFF2D2D30);

    private static IBrush CreateBrightSeparatorGradient() => new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0.5, RelativeUnit.Relative),
        EndPoint = new RelativePoint(1, 0.5, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.FromUInt32(0x00FFFFFF), 0), new GradientStop(Colors.White, 0.5), new GradientStop(Color.FromUInt32(0x00FFFFFF), 1) },
    };

    private static IDataTemplate CreateGroupStyleHeaderTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var text = new TextBlock { FontWeight = FontWeight.SemiBold, Foreground = Brushes.White };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    });

    private static Panel CreatePhotosPanel() => new StackPanel { Orientation = Orientation.Horizontal };

    private static Panel CreateChildPhotosPanel() => new StackPanel { Orientation = Orientation.Vertical };

    private Control CreatePhotoItem()
    {
        var border = new Border { BorderThickness = new Thickness(2), Padding = new Thickness(1) };
        border.Bind(Border.BorderBrushProperty, new MultiBinding
        {
            Converter = new PhotoListBoxSelectedItemBorederBrushColorConverter(),
            Bindings = { new Binding("Id"), new Binding("DataContext.CurrentFile.Id") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } } },
        });
        var image = new Image { Height = 70, Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding { Converter = Converter("FilePathToBitmapConverter") });
        image.Bind(ToolTip.TipProperty, new Binding("Name"));
        border.Child = image;
        return border;
    }

    private Control CreateChildPhotoItem()
    {
        var panel = new StackPanel { Margin = new Thickness(3) };
        var image = new Image { Height = 90, Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding { Converter = Converter("FilePathToBitmapConverter") });
        var name = new TextBlock { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(image);
        panel.Children.Add(name);
        return panel;
    }

    private static Control CreateStatToggleTemplate(ToggleButton toggle, INameScope scope) =>
        new Border { Background = Brushes.Transparent, Child = BuildStatisticsHeader() };
}
