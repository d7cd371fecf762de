/*
 * Builds a bordered card in code that shows one schedule item, with every value read through
 * bindings against the card's data context. A seven-row, three-column grid holds a header row
 * (checkbox, number, priority), a separator, the title, the work type, the assigned organization
 * and user, and a red warning row. The warning's text comes from a localization resource looked up
 * once, and it is shown only when IsValidCreateOrg is false. Each call returns a new, independent
 * control tree as an object.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;

namespace IxleZo.Schedules.Views
{
    public partial class ScheduleEditV : Window, IxleZo.Services.WindowOwner.IWindowOwner
    {
        private partial class XamlClosure_42
        {
            /// <summary>
            /// Each call builds and returns a fresh root Border, so every card gets its own
            /// controls and nothing is shared between calls.
            /// </summary>
            public static object Build_15(IServiceProvider serviceProvider)
            {
                var root = new Border
                {
                    BorderBrush = new ImmutableSolidColorBrush(0xFF808080),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    Padding = new Thickness(3, 3, 3, 3),
                    CornerRadius = new CornerRadius(3, 3, 3, 3)
                };
                // The two classes are bound to opposite values of IsNew, so whenever the binding
                // resolves to a boolean exactly one of them is set on the border for styles to
                // match.
                root.BindClass("IsNewTrue", new Binding("IsNew"), null);
                root.BindClass("IsNewFalse", new Binding("!IsNew"), null);

                var grid = new Grid();
                root.Child = grid;

                // The seven auto-sized rows are, in order: header, separator, title, work type,
                // organization, user and warning. Each row is only as tall as its content.
                for (int i = 0; i < 7; i++)
                {
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                }

                // Column 0 is a fixed 20 px icon column and column 1 is a fixed 100 px. Column 2
                // takes the rest: a card 328 px wide loses 1 px of border and 3 px of padding per
                // side, leaving a 320 px grid and 200 px for the star column.
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(20, GridUnitType.Pixel)));
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(100, GridUnitType.Pixel)));
                grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

                // The brush has zero alpha, so it draws nothing, but it still gives rows 0–5 a
                // non-null background that receives pointer input. Because it is added first, it
                // sits beneath the other children. It does not cover row 6, the warning.
                var background = new Border
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFF)
                };
                Grid.SetRow(background, 0);
                Grid.SetRowSpan(background, 6);
                Grid.SetColumn(background, 0);
                Grid.SetColumnSpan(background, 3);
                grid.Children.Add(background);

                var checkBox = new CheckBox
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(checkBox, 0);
                Grid.SetColumn(checkBox, 0);
                // No mode is given here, so the binding uses the default mode of
                // CheckBox.IsCheckedProperty.
                checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked"));
                grid.Children.Add(checkBox);

                var numberText = new TextBlock
                {
                    Margin = new Thickness(3, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeight.Medium,
                    FontSize = 14
                };
                Grid.SetRow(numberText, 0);
                Grid.SetColumn(numberText, 1);
                // The one-way binding formats the value with "#{0}", so a Nomer of 12 is shown as
                // "#12".
                numberText.Bind(TextBlock.TextProperty, new Binding("Nomer")
                {
                    Mode = BindingMode.OneWay,
                    StringFormat = "#{0}"
                });
                grid.Children.Add(numberText);

                var priorityPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                Grid.SetRow(priorityPanel, 0);
                Grid.SetColumn(priorityPanel, 2);
                grid.Children.Add(priorityPanel);

                var priorityImage = new Image
                {
                    Width = 18,
                    Height = 18
                };
                // Priority feeds both this tooltip and the text beside the image, while the
                // picture itself comes from PriorityImage.
                priorityImage.Bind(ToolTip.TipProperty, new Binding("Priority"));
                priorityImage.Bind(Image.SourceProperty, new Binding("PriorityImage"));
                // Fill stretches the source to exactly 18×18 and ignores its aspect ratio.
                priorityImage.Stretch = Stretch.Fill;
                priorityPanel.Children.Add(priorityImage);

                var priorityText = new TextBlock
                {
                    Margin = new Thickness(3, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                priorityText.Bind(TextBlock.TextProperty, new Binding("Priority"));
                priorityPanel.Children.Add(priorityText);

                // The separator spans all three columns of row 1 and is pushed to the bottom of
                // that row with a 2 px top margin.
                var separator = new Separator
                {
                    Background = new ImmutableSolidColorBrush(0xFF808080),
                    Margin = new Thickness(0, 2, 0, 0),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                Grid.SetRow(separator, 1);
                Grid.SetColumn(separator, 0);
                Grid.SetColumnSpan(separator, 3);
                grid.Children.Add(separator);

                var titleText = new TextBlock
                {
                    Margin = new Thickness(3, 3, 0, 0)
                };
                // The title starts in column 1 and spans into column 2, so it is indented past the
                // 20 px icon column.
                Grid.SetRow(titleText, 2);
                Grid.SetColumn(titleText, 1);
                Grid.SetColumnSpan(titleText, 2);
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                grid.Children.Add(titleText);

                var workTypeImage = new Image
                {
                    Width = 18,
                    Height = 18,
                    Margin = new Thickness(0, 3, 0, 0)
                };
                // As in the header, the icon sits in column 0 and its label spans columns 1–2,
                // with the WorkType value reused as the icon's tooltip.
                Grid.SetRow(workTypeImage, 3);
                Grid.SetColumn(workTypeImage, 0);
                workTypeImage.Bind(ToolTip.TipProperty, new Binding("WorkType"));
                workTypeImage.Bind(Image.SourceProperty, new Binding("WorkTypeImage"));
                workTypeImage.Stretch = Stretch.Fill;
                grid.Children.Add(workTypeImage);

                var workTypeText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(3, 0, 0, 0)
                };
                Grid.SetRow(workTypeText, 3);
                Grid.SetColumn(workTypeText, 1);
                Grid.SetColumnSpan(workTypeText, 2);
                workTypeText.Bind(TextBlock.TextProperty, new Binding("WorkType"));
                grid.Children.Add(workTypeText);

                // A Canvas reports no size of its own, so this one-space text block, with the
                // canvas's margin, is what gives column 0 its height in row 4.
                var orgSpacer = new TextBlock
                {
                    Margin = new Thickness(0, 2, 5, 0),
                    Text = " "
                };
                Grid.SetRow(orgSpacer, 4);
                Grid.SetColumn(orgSpacer, 0);
                grid.Children.Add(orgSpacer);

                var orgCanvas = new Canvas
                {
                    Margin = new Thickness(0, 2, 5, 0)
                };
                Grid.SetRow(orgCanvas, 4);
                Grid.SetColumn(orgCanvas, 0);
                grid.Children.Add(orgCanvas);

                // Nothing here sets the path's geometry or fill, so what it draws depends entirely
                // on styles matching the "Org" class.
                var orgIcon = new Path
                {
                    Width = 15,
                    Height = 15
                };
                orgIcon.Classes.Add("Org");
                // The rotation turns around the render-transform origin, which by default is the
                // element's centre, so the 15×15 icon is flipped upside down in place.
                orgIcon.RenderTransform = TransformOperations.Parse("rotate(180deg)");
                orgCanvas.Children.Add(orgIcon);

                var orgText = new TextBlock
                {
                    Margin = new Thickness(3, 3, 0, 0)
                };
                Grid.SetRow(orgText, 4);
                Grid.SetColumn(orgText, 1);
                Grid.SetColumnSpan(orgText, 2);
                orgText.Bind(TextBlock.TextProperty, new Binding("AssignedOrganization"));
                grid.Children.Add(orgText);

                // This row repeats the organization row's layout (spacer, zero-size canvas,
                // class-styled rotated path and spanning text) for AssignedUser, with the "User"
                // class.
                var userSpacer = new TextBlock
                {
                    Margin = new Thickness(0, 2, 5, 0),
                    Text = " "
                };
                Grid.SetRow(userSpacer, 5);
                Grid.SetColumn(userSpacer, 0);
                grid.Children.Add(userSpacer);

                var userCanvas = new Canvas
                {
                    Margin = new Thickness(0, 2, 5, 0)
                };
                Grid.SetRow(userCanvas, 5);
                Grid.SetColumn(userCanvas, 0);
                grid.Children.Add(userCanvas);

                var userIcon = new Path
                {
                    Width = 15,
                    Height = 15
                };
                userIcon.Classes.Add("User");
                userIcon.RenderTransform = TransformOperations.Parse("rotate(180deg)");
                userCanvas.Children.Add(userIcon);

                var userText = new TextBlock
                {
                    Margin = new Thickness(3, 3, 0, 0)
                };
                Grid.SetRow(userText, 5);
                Grid.SetColumn(userText, 1);
                Grid.SetColumnSpan(userText, 2);
                userText.Bind(TextBlock.TextProperty, new Binding("AssignedUser"));
                grid.Children.Add(userText);

                // The warning spans all three columns of row 6, outside the transparent
                // background's span.
                var badOrgText = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                Grid.SetRow(badOrgText, 6);
                Grid.SetColumn(badOrgText, 0);
                Grid.SetColumnSpan(badOrgText, 3);

                // Resolved once from the application's resources (the card is built in code, with no XAML
                // service provider) and shared by both warning bindings.
                object localizationService = Application.Current?.FindResource("LocalizationService");

                // The text and the tooltip both index the same localization object with the key
                // ScheduleBadOrg, so the tooltip repeats the full warning even when the text is
                // clipped.
                badOrgText.Bind(TextBlock.TextProperty, new Binding("[ScheduleBadOrg]")
                {
                    Source = localizationService,
                    Mode = BindingMode.OneWay
                });
                badOrgText.Bind(ToolTip.TipProperty, new Binding("[ScheduleBadOrg]")
                {
                    Source = localizationService,
                    Mode = BindingMode.OneWay
                });
                // The foreground is opaque red, set directly on this control rather than through a
                // style.
                badOrgText.Foreground = new ImmutableSolidColorBrush(0xFFFF0000);
                // Row 6 is auto-sized, so while IsValidCreateOrg is true the hidden warning takes
                // no layout space and the card ends after the user row.
                badOrgText.Bind(Visual.IsVisibleProperty, new Binding("!IsValidCreateOrg"));
                grid.Children.Add(badOrgText);

                // The root Border is returned typed as object, so callers must cast it to use it
                // as a control.
                return root;
            }
        }
    }
}
