/*
 * Builds in code the parts of the image viewer window's usage statistics area. The header places a
 * filled vector icon beside an image loaded from an application asset, the items go into a
 * vertical stack panel, and each item is a TextBlock bound to its data context. The methods are
 * static and return new controls on each call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System;
using System.IO;
using System.Net.Http;

namespace IxleZo.Services.ImageViewer.Views
{
    public partial class ImageViewerV : Window
    {
        private static Control BuildStatisticsHeader()
        {
            var grid = new Grid();
            // There are two auto-sized columns: the icon canvas stays in column 0 and the image is
            // placed in column 1 by Grid.SetColumn.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            var canvas = new Canvas
            {
                Height = 15,
                Width = 15,
                Margin = new Thickness(0, 0, 5, 5)
            };
            canvas.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M 10.6 5.6 L 10.6 9.2 L 17.9 9.2 L 17.8 8.2 C 17.3 5.1 14.7 2.5 11.6 2 L 10.6 1.9 Z M 10.6 5.6                                                                   M 6.9 3.7 C 3.8 4.8 1.7 7.8 2.03 11.1 C 2.2 13.7 3.8 16.0 6.1 17.1 C 7.2 17.7 7.6 17.8 9.2 17.8 C 10.9 17.8 11.3 17.7 12.4 17.1 C 14.6 16.1 16.1 14.0 16.4 11.6 L 16.6 10.6 L 9.2 10.6 L 9.2 3.3 L 8.6 3.3 C 8.3 3.3 7.5 3.5 6.9 3.7 Z M 6.9 3.7"),
                Fill = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1AC517))
            });
            grid.Children.Add(canvas);

            Bitmap bitmap;
            // The Bitmap is created inside the using block, so the asset stream is still open
            // while it is read and is disposed afterwards.
            using (var stream = AssetLoader.Open(new Uri("avares://IxleZo/Assets/arrow_sans_down.png")))
            {
                bitmap = new Bitmap(stream);
            }
            var image = new Image
            {
                Name = "Image",
                VerticalAlignment = VerticalAlignment.Center,
                Source = bitmap,
                Width = 15
            };
            Grid.SetColumn(image, 1);
            grid.Children.Add(image);

            return grid;
        }

        private static Panel CreateUsageStatisticItemsPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Vertical
            };
        }

        private static Control CreateUsageStatisticItem()
        {
            var textBlock = new TextBlock();
            // A Binding with no path takes the data context itself, so each item shows its own
            // object converted to text.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }
    }
}
