
/*
 * Builds in code the visual tree for one entry of a task list and exposes it as a data template.
 * TaskTemplate wraps BuildTaskItem in a FuncDataTemplate, so each item the host control realizes
 * gets its own freshly built tree. That tree is a gray-bordered six-row grid showing header data,
 * title, work type, stage, deadline, organization and user. Bindings without a Source resolve
 * against the item set as DataContext. The localization service, location icon and converter are
 * looked up as resources from this control during each build, so they must be reachable from it at
 * that moment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;

using ReactiveUI;

using System;

namespace IxleZo.LayersDataEdit.Views;

public partial class LayerObjectTasksV : UserControl
{
    /// <summary>
    /// The getter returns a new template on every read. The template ignores both the data item and
    /// the name scope, because every item value reaches the tree through bindings on its
    /// DataContext rather than through the build callback.
    /// </summary>
    public IDataTemplate TaskTemplate => new FuncDataTemplate<object>((_, _) => BuildTaskItem());

    /// <summary>
    /// Attached Grid properties place the children, so insertion order does not decide position.
    /// Order still decides drawing: a later child in the same cell is drawn above an earlier one.
    /// </summary>
    private Control BuildTaskItem()
    {
        // This lookup runs once per built item and is passed as an explicit binding Source, so
        // localized labels do not depend on the item's DataContext. The indexer paths below read
        // entries from it by key.
        var localizationService = this.FindResource("LocalizationService");

        // Column 0 is Auto-sized for the small icons, and the other three columns share the rest
        // equally. The fully transparent but non-null background makes empty parts of the grid
        // receive pointer input, which a null background would not.
        var grid = new Grid
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(5, 2, 2, 2),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,*,*"),
            RowDefinitions = new RowDefinitions("*,*,*,*,*,*")
        };

        // The header row shows the checkbox, the id, a localized word and the creation time. For
        // an Id of 42 the format yields "#42", and the date format gives two-digit day, month and
        // year with 24-hour time.
        grid.Children.Add(new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 2,
            [Grid.RowProperty] = 0,
            Margin = new Thickness(0, 0, 0, 2),
            Height = 24,
            Orientation = Orientation.Horizontal,
            Children =
            {
                new CheckBox
                {
                    // IsChecked on a CheckBox binds two-way by default, so toggling the box writes
                    // back into the item's IsChecked.
                    Margin = new Thickness(0, 0, 5, 0),
                    [!CheckBox.IsCheckedProperty] = new Binding("IsChecked"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                },
                new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    Classes = { "TextblockStyle" },
                    Margin = new Thickness(0),
                    [!TextBlock.TextProperty] = new Binding("Id") { Mode = BindingMode.OneWay, StringFormat = "#{0}" }
                },
                new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    Classes = { "TextblockStyle" },
                    Margin = new Thickness(2, 0, 0, 0),
                    [!TextBlock.TextProperty] = new Binding
                    {
                        Source = localizationService,
                        Mode = BindingMode.OneWay,
                        Path = "[TaskAt]"
                    }
                },
                new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    Classes = { "TextblockStyle" },
                    Margin = new Thickness(2, 0, 0, 0),
                    [!TextBlock.TextProperty] = new Binding("CreateDate") { StringFormat = "{0:dd.MM.yy HH:mm}" }
                }
            }
        });

        // This nested grid fills the right half of the header. Its Auto, star, Auto columns keep
        // the priority icon and the update time at their natural widths, and the priority name
        // takes the space between them.
        grid.Children.Add(new Grid
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 2,
            [Grid.ColumnSpanProperty] = 2,
            Margin = new Thickness(0, 0, 5, 2),
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children =
            {
                new Image
                {
                    [Grid.ColumnProperty] = 0,
                    Margin = new Thickness(10, 0, 0, 0),
                    Classes = { "ImageStyle" },
                    [!Image.SourceProperty] = new Binding("PriorityImage")
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    FontWeight = FontWeight.SemiBold,
                    Classes = { "TextblockStyle" },
                    [!TextBlock.TextProperty] = new Binding("PriorityName") { Mode = BindingMode.OneWay }
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0),
                    Classes = { "TextblockStyle" },
                    [!TextBlock.TextProperty] = new Binding("UpdateDate") { Mode = BindingMode.OneWay, StringFormat = "{0:dd.MM.yy HH:mm}" }
                }
            }
        });

        // The icon comes from resources. If the resource is missing or is not an IImage, `as`
        // gives null and the image stays empty. The icon shows only while HasGeolocation is true.
        grid.Children.Add(new Image
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 2, 0, 0),
            Classes = { "ImageStyle" },
            Source = this.FindResource("location_icon") as IImage,
            Stretch = Stretch.Uniform,
            [!Visual.IsVisibleProperty] = new Binding("HasGeolocation")
        });

        // The title spans the three star columns and wraps, so a long title makes this row taller
        // instead of being cut off.
        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            [Grid.ColumnSpanProperty] = 3,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("Title") { Mode = BindingMode.OneWay },
            Classes = { "TextblockStyle" }
        });

        // The work type icon comes from the item, unlike the resource-based location icon above.
        grid.Children.Add(new Image
        {
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 2, 0, 0),
            Classes = { "ImageStyle" },
            [!Image.SourceProperty] = new Binding("WorkTypeImage")
        });

        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 1,
            [Grid.ColumnSpanProperty] = 3,
            Classes = { "TextblockStyle" },
            [!TextBlock.TextProperty] = new Binding("WorkTypeName") { Mode = BindingMode.OneWay }
        });

        // The wrapper is left-aligned, so the stage badge takes its own width instead of
        // stretching across both columns it spans.
        grid.Children.Add(new Grid
        {
            [Grid.RowProperty] = 3,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 2,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            HorizontalAlignment = HorizontalAlignment.Left,
            Children =
            {
                new Border
                {
                    // The badge width stays between 100 and 360. A stage name that does not fit is
                    // cut on one line with an ellipsis, and the tooltip bound to the same
                    // StageName shows it in full. The background comes from the item's Brush.
                    MinWidth = 100,
                    MaxWidth = 360,
                    Margin = new Thickness(0, 2, 0, 0),
                    Padding = new Thickness(3),
                    CornerRadius = new CornerRadius(3),
                    [!ToolTip.TipProperty] = new Binding("StageName") { Mode = BindingMode.OneWay },
                    [!Border.BackgroundProperty] = new Binding("Brush") { Mode = BindingMode.OneWay },
                    Child = new TextBlock
                    {
                        TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.NoWrap,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Classes = { "TextblockStatusStyle" },
                        [!TextBlock.TextProperty] = new Binding("StageName") { Mode = BindingMode.OneWay }
                    }
                }
            }
        });

        // StringFormat appends a colon to the localized entry, so an entry "Due" shows as "Due:".
        var deadlineLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding
            {
                Source = localizationService,
                Mode = BindingMode.OneWay,
                Path = "[DeadlineShort]",
                StringFormat = "{0}:"
            }
        };
        // BindClass is a method call, so the label has to be built outside the initializer. The
        // DeadLineNull class is on the label while the converter turns DeadLine into true and off
        // otherwise, which lets styles for that class restyle the label.
        deadlineLabel.BindClass(
            "DeadLineNull",
            new Binding("DeadLine") { Converter = this.FindResource("EmptyToBooleanConverter") as IValueConverter },
            null);

        // The deadline group takes the right two columns of row 3, beside the stage badge. Its
        // value uses the same date format as the other times.
        grid.Children.Add(new StackPanel
        {
            [Grid.RowProperty] = 3,
            [Grid.ColumnProperty] = 2,
            [Grid.ColumnSpanProperty] = 2,
            Margin = new Thickness(0, 1, 0, 0),
            Orientation = Orientation.Horizontal,
            Children =
            {
                deadlineLabel,
                new TextBlock
                {
                    Classes = { "TextblockStyle" },
                    [!TextBlock.TextProperty] = new Binding("DeadLine") { Mode = BindingMode.OneWay, StringFormat = "{0:dd.MM.yy HH:mm}" }
                }
            }
        });

        // A single space gives column 0 and this row a text-sized extent, because the Canvas in
        // the same cell measures to zero and would not reserve room for the icon. The right margin
        // of 5 separates the icon from the text.
        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 4,
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 2, 5, 0),
            Text = " "
        });

        // The Path takes its geometry and look from styles for the Org class. The Canvas places it
        // at its top-left without stretching it.
        grid.Children.Add(new Canvas
        {
            [Grid.RowProperty] = 4,
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 2, 0, 0),
            Children =
            {
                new Path
                {
                    // A render transform changes only drawing, not layout. The 180-degree turn is
                    // about the center, which is the default origin, so it does not move the icon
                    // out of its space.
                    Classes = { "Org" },
                    RenderTransform = TransformOperations.Parse("rotate(180deg)")
                }
            }
        });

        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 4,
            [Grid.ColumnProperty] = 1,
            [Grid.ColumnSpanProperty] = 3,
            [!TextBlock.TextProperty] = new Binding("AssignedOrgName") { Mode = BindingMode.OneWay },
            Classes = { "TextblockStyle" }
        });

        // This is the same spacer as in row 4, here holding room for the user icon.
        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 5,
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 2, 5, 0),
            Text = " "
        });

        // With its 5 and 20 margins, this otherwise zero-sized Canvas requests 25 units of height,
        // which leaves room below the last row.
        grid.Children.Add(new Canvas
        {
            [Grid.RowProperty] = 5,
            [Grid.ColumnProperty] = 0,
            Margin = new Thickness(0, 5, 0, 20),
            Children =
            {
                new Path
                {
                    // The path is set up like the organization icon, but the User class selects
                    // its styling.
                    Classes = { "User" },
                    RenderTransform = TransformOperations.Parse("rotate(180deg)")
                }
            }
        });

        grid.Children.Add(new TextBlock
        {
            [Grid.RowProperty] = 5,
            [Grid.ColumnProperty] = 1,
            [Grid.ColumnSpanProperty] = 3,
            Classes = { "TextblockStyle" },
            [!TextBlock.TextProperty] = new Binding("AssignedUserFio") { Mode = BindingMode.OneWay }
        });

        // The separator is added last, so it draws over the header content in row 0. Bottom
        // alignment puts the gray line under the header, and a span of 5 from column 0 covers all
        // four defined columns.
        grid.Children.Add(new Separator
        {
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 0,
            [Grid.ColumnSpanProperty] = 5,
            Background = new ImmutableSolidColorBrush(0xFF808080),
            Margin = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Bottom
        });

        // The template returns this outer frame as the item's root. It is a one-pixel opaque gray
        // border with rounded corners around the whole grid.
        return new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = new ImmutableSolidColorBrush(0xFF808080),
            CornerRadius = new CornerRadius(3),
            Child = grid
        };
    }
}
