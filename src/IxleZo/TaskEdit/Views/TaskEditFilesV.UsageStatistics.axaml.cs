/*
 * Builds parts of the view's visual tree in code instead of markup. A header grid holds a vector
 * icon drawn on a canvas and an arrow image loaded from an app asset; the image is registered in a
 * caller-supplied name scope so it can be found by name later. Small factories make a vertical
 * stack panel, a text block bound to its data item, and a wrap panel. Properties are set with
 * Template priority, so local values set later win over them.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

using System;

namespace IxleZo.TaskEdit.Views
{
    public partial class TaskEditFilesV : UserControl
    {
        private const string ChartIconGeometry =
            "M 10.6 5.6 L 10.6 9.2 L 17.9 9.2 L 17.8 8.2 C 17.3 5.1 14.7 2.5 11.6 2 L 10.6 1.9 Z M 10.6 5.6 " +
            "M 6.9 3.7 C 3.8 4.8 1.7 7.8 2.03 11.1 C 2.2 13.7 3.8 16.0 6.1 17.1 C 7.2 17.7 7.6 17.8 9.2 17.8 C 10.9 17.8 11.3 17.7 12.4 17.1 C 14.6 16.1 16.1 14.0 16.4 11.6 L 16.6 10.6 L 9.2 10.6 L 9.2 3.3 L 8.6 3.3 C 8.3 3.3 7.5 3.5 6.9 3.7 Z M 6.9 3.7";

        /// <summary>
        /// The grid has two auto-sized columns: the canvas stays in column 0 by default and the
        /// image is moved to column 1.
        /// </summary>
        private static Control BuildChartHeader(INameScope nameScope)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(CreateAutoColumn());
            grid.ColumnDefinitions.Add(CreateAutoColumn());

            var canvas = new Canvas();
            grid.Children.Add(canvas);
            canvas.SetValue(Layoutable.HeightProperty, 15d, BindingPriority.Template);
            canvas.SetValue(Layoutable.WidthProperty, 15d, BindingPriority.Template);
            canvas.SetValue(Layoutable.MarginProperty, new Avalonia.Thickness(0, 0, 5, 5), BindingPriority.Template);

            var chartPath = new Avalonia.Controls.Shapes.Path();
            canvas.Children.Add(chartPath);
            chartPath.SetValue(Avalonia.Controls.Shapes.Path.DataProperty, Geometry.Parse(ChartIconGeometry), BindingPriority.Template);
            chartPath.SetValue(Shape.FillProperty, new ImmutableSolidColorBrush(4279944471u), BindingPriority.Template);

            var image = new Image { Name = "Image" };
            grid.Children.Add(image);
            // The image name and the registered key are the same string, so a lookup through this
            // name scope by "Image" returns this image.
            nameScope.Register("Image", image);
            image.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            image.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            // The bitmap is created inside the using block, before the asset stream is disposed.
            using (var arrowStream = AssetLoader.Open(new Uri("avares://IxleZo/Assets/arrow_sans_down.png")))
            {
                image.SetValue(Image.SourceProperty, new Bitmap(arrowStream), BindingPriority.Template);
            }
            image.SetValue(Layoutable.WidthProperty, 15d, BindingPriority.Template);

            return grid;
        }

        private static ColumnDefinition CreateAutoColumn()
        {
            var column = new ColumnDefinition();
            // With an Auto unit the numeric value is ignored; the column sizes to its content.
            column.SetValue(ColumnDefinition.WidthProperty, new GridLength(0, GridUnitType.Auto), BindingPriority.Template);
            return column;
        }

        private static Control BuildVerticalStackPanel()
        {
            var stackPanel = new StackPanel();
            stackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
            return stackPanel;
        }

        private static Control BuildItemText()
        {
            var textBlock = new TextBlock();
            // A binding with no path targets the data context itself, so the text shows the item's
            // string form.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        private static Control BuildWrapPanel()
        {
            // A WrapPanel's default orientation is horizontal.
            return new WrapPanel();
        }
    }
}
