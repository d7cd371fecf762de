/*
 * Builds, in code, the card that shows one schedule entry in the schedule edit window; every value
 * shown comes from bindings to the item's data context. The card is a bordered three-column grid.
 * A header row holds a check box, the entry number and the priority. Below it come a separator,
 * the title, the work type, the organization and the user. A last row holds a red localized
 * warning that appears when the organization is not valid for creation. The visual tree is built
 * fresh on each call and returned without being attached to anything.
 */
namespace IxleZo.Schedules.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Avalonia.Media.Transformation;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    
    
    public partial class ScheduleEditV : Avalonia.Controls.Window, IxleZo.Services.WindowOwner.IWindowOwner {
        private partial class XamlClosure_42 {
            
            /// <summary>
            /// Creates a new, unattached Border tree for each call. The service provider is passed
            /// in only so the StaticResourceExtension calls further down can find the
            /// LocalizationService resource.
            /// </summary>
            public static object Build_13(System.IServiceProvider serviceProvider) {
                Border border = new Border();
                border.BorderBrush = new ImmutableSolidColorBrush(4286611584U);
                border.BorderThickness = new Thickness(1, 1, 1, 1);
                border.Padding = new Thickness(3, 3, 3, 3);
                border.CornerRadius = new CornerRadius(3, 3, 3, 3);
                border.Margin = new Thickness(3, 3, 3, 0);
                // The two class bindings use opposite paths, so while IsNew is a boolean the
                // border carries exactly one of IsNewTrue and IsNewFalse, and styles can choose a
                // look for new or existing entries by class name.
                border.BindClass("IsNewTrue", new Binding("IsNew"), null);
                border.BindClass("IsNewFalse", new Binding("!IsNew"), null);

                Grid grid = new Grid();
                border.Child = grid;
                // Seven auto rows, one per line of the card (header, separator, title, work type,
                // organization, user, warning). Each row is only as tall as its content, so a
                // hidden warning row takes no height.
                for (int row = 0; row < 7; row++) {
                    grid.RowDefinitions.Add(new RowDefinition {
                        Height = new GridLength(0, GridUnitType.Auto),
                    });
                }
                // The columns are a fixed 20-pixel icon column, a fixed 100-pixel column for the
                // number, and a star column that takes the rest of the width; text in rows 2 to 5
                // spans the last two.
                grid.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = new GridLength(20, GridUnitType.Pixel),
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = new GridLength(100, GridUnitType.Pixel),
                });
                grid.ColumnDefinitions.Add(new ColumnDefinition {
                    Width = new GridLength(1, GridUnitType.Star),
                });

                // This background border spans all three columns but only rows 0 to 5, so it sits
                // behind the header and details and not behind the warning in row 6.
                Border background = new Border();
                grid.Children.Add(background);
                background.Background = new ImmutableSolidColorBrush(16777215U);
                Grid.SetRow(background, 0);
                Grid.SetRowSpan(background, 6);
                Grid.SetColumn(background, 0);
                Grid.SetColumnSpan(background, 3);

                CheckBox checkBox = new CheckBox();
                grid.Children.Add(checkBox);
                Grid.SetRow(checkBox, 0);
                Grid.SetColumn(checkBox, 0);
                checkBox.HorizontalAlignment = HorizontalAlignment.Center;
                checkBox.VerticalAlignment = VerticalAlignment.Center;
                // IsChecked on a toggle button binds two-way by default, so ticking the box writes
                // back to the item's IsChecked.
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked"));

                TextBlock numberText = new TextBlock();
                grid.Children.Add(numberText);
                Grid.SetRow(numberText, 0);
                Grid.SetColumn(numberText, 1);
                numberText.Margin = new Thickness(3, 0, 0, 0);
                numberText.VerticalAlignment = VerticalAlignment.Center;
                numberText.FontWeight = FontWeight.Medium;
                numberText.FontSize = 14;
                // The one-way binding adds a hash in front of the value; for example, a Nomer of
                // 12 shows as "#12".
                numberText.Bind(TextBlock.TextProperty, new Binding("Nomer") {
                    Mode = BindingMode.OneWay,
                    StringFormat = "#{0}",
                });

                StackPanel priorityPanel = new StackPanel();
                grid.Children.Add(priorityPanel);
                Grid.SetRow(priorityPanel, 0);
                Grid.SetColumn(priorityPanel, 2);
                priorityPanel.Orientation = Orientation.Horizontal;

                Image priorityImage = new Image();
                priorityPanel.Children.Add(priorityImage);
                // The priority icon gets its tooltip from the same Priority value that the text
                // next to it shows, while the picture itself comes from the separate PriorityImage
                // property.
                priorityImage.Bind(ToolTip.TipProperty, new Binding("Priority"));
                priorityImage.Width = 18;
                priorityImage.Height = 18;
                priorityImage.Bind(Image.SourceProperty, new Binding("PriorityImage"));
                priorityImage.Stretch = Stretch.Uniform;

                TextBlock priorityText = new TextBlock();
                priorityPanel.Children.Add(priorityText);
                priorityText.Margin = new Thickness(3, 0, 0, 0);
                priorityText.VerticalAlignment = VerticalAlignment.Center;
                priorityText.Bind(TextBlock.TextProperty, new Binding("Priority"));

                // The separator spans the full width of row 1 and is pushed to the bottom of that
                // row, with a 2-pixel top margin that sets it apart from the header.
                Separator separator = new Separator();
                grid.Children.Add(separator);
                Grid.SetRow(separator, 1);
                Grid.SetColumn(separator, 0);
                Grid.SetColumnSpan(separator, 3);
                separator.Background = new ImmutableSolidColorBrush(4286611584U);
                separator.Margin = new Thickness(0, 2, 0, 0);
                separator.VerticalAlignment = VerticalAlignment.Bottom;

                // The title starts in column 1 and wraps across columns 1 and 2, so long titles
                // grow the auto row downward instead of being cut off.
                TextBlock titleText = new TextBlock();
                grid.Children.Add(titleText);
                Grid.SetRow(titleText, 2);
                Grid.SetColumn(titleText, 1);
                Grid.SetColumnSpan(titleText, 2);
                titleText.Margin = new Thickness(3, 3, 0, 0);
                titleText.TextWrapping = TextWrapping.Wrap;
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

                // As with priority, the work type icon uses WorkType as its tooltip and
                // WorkTypeImage as its picture, and sits alone in the 20-pixel column.
                Image workTypeImage = new Image();
                grid.Children.Add(workTypeImage);
                Grid.SetRow(workTypeImage, 3);
                Grid.SetColumn(workTypeImage, 0);
                workTypeImage.Bind(ToolTip.TipProperty, new Binding("WorkType"));
                workTypeImage.Width = 18;
                workTypeImage.Height = 18;
                workTypeImage.Margin = new Thickness(0, 3, 0, 0);
                workTypeImage.Bind(Image.SourceProperty, new Binding("WorkTypeImage"));
                workTypeImage.Stretch = Stretch.Uniform;

                TextBlock workTypeText = new TextBlock();
                grid.Children.Add(workTypeText);
                Grid.SetRow(workTypeText, 3);
                Grid.SetColumn(workTypeText, 1);
                Grid.SetColumnSpan(workTypeText, 2);
                workTypeText.VerticalAlignment = VerticalAlignment.Center;
                workTypeText.Margin = new Thickness(3, 0, 0, 0);
                workTypeText.TextWrapping = TextWrapping.Wrap;
                workTypeText.Bind(TextBlock.TextProperty, new Binding("WorkType"));

                // A Canvas does not take the size of its children in layout, so this single-space
                // text block gives column 0 of row 4 a measured line height that the icon canvas
                // beside it can draw into.
                TextBlock orgSpacer = new TextBlock();
                grid.Children.Add(orgSpacer);
                Grid.SetRow(orgSpacer, 4);
                Grid.SetColumn(orgSpacer, 0);
                orgSpacer.Margin = new Thickness(0, 2, 5, 0);
                orgSpacer.Text = " ";

                Canvas orgCanvas = new Canvas();
                grid.Children.Add(orgCanvas);
                Grid.SetRow(orgCanvas, 4);
                Grid.SetColumn(orgCanvas, 0);
                orgCanvas.Margin = new Thickness(0, 2, 5, 0);

                // The path sets no Data of its own, so what it draws depends on styles that select
                // the Org class.
                Path orgIcon = new Path();
                orgCanvas.Children.Add(orgIcon);
                orgIcon.Width = 15;
                orgIcon.Height = 15;
                orgIcon.Classes.Add("Org");
                // The render transform turns the 15-by-15 icon half a turn around its center,
                // which is Avalonia's default transform origin, so it is drawn upside down in the
                // same place.
                orgIcon.RenderTransform = TransformOperations.Parse("rotate(180deg)");

                TextBlock orgText = new TextBlock();
                grid.Children.Add(orgText);
                Grid.SetRow(orgText, 4);
                Grid.SetColumn(orgText, 1);
                Grid.SetColumnSpan(orgText, 2);
                orgText.Margin = new Thickness(3, 3, 0, 0);
                orgText.TextWrapping = TextWrapping.Wrap;
                orgText.Bind(TextBlock.TextProperty, new Binding("AssignedOrganization"));

                // Same spacer, canvas and icon layout as the organization row, for the User class
                // in row 5.
                TextBlock userSpacer = new TextBlock();
                grid.Children.Add(userSpacer);
                Grid.SetRow(userSpacer, 5);
                Grid.SetColumn(userSpacer, 0);
                userSpacer.Margin = new Thickness(0, 2, 5, 0);
                userSpacer.Text = " ";

                Canvas userCanvas = new Canvas();
                grid.Children.Add(userCanvas);
                Grid.SetRow(userCanvas, 5);
                Grid.SetColumn(userCanvas, 0);
                userCanvas.Margin = new Thickness(0, 2, 5, 0);

                Path userIcon = new Path();
                userCanvas.Children.Add(userIcon);
                userIcon.Width = 15;
                userIcon.Height = 15;
                userIcon.Classes.Add("User");
                userIcon.RenderTransform = TransformOperations.Parse("rotate(180deg)");

                TextBlock userText = new TextBlock();
                grid.Children.Add(userText);
                Grid.SetRow(userText, 5);
                Grid.SetColumn(userText, 1);
                Grid.SetColumnSpan(userText, 2);
                userText.TextWrapping = TextWrapping.Wrap;
                userText.Margin = new Thickness(3, 3, 0, 0);
                userText.Bind(TextBlock.TextProperty, new Binding("AssignedUser"));

                // The warning spans the whole card width without wrapping and is aligned left.
                TextBlock badOrgText = new TextBlock();
                grid.Children.Add(badOrgText);
                Grid.SetRow(badOrgText, 6);
                Grid.SetColumn(badOrgText, 0);
                Grid.SetColumnSpan(badOrgText, 3);
                badOrgText.HorizontalAlignment = HorizontalAlignment.Left;
                // The indexer path looks up the ScheduleBadOrg key on the LocalizationService
                // resource, not on the data context. Text and tooltip each resolve that resource
                // separately, and both are one-way.
                badOrgText.Bind(TextBlock.TextProperty, new Binding("[ScheduleBadOrg]") {
                    Source = new StaticResourceExtension("LocalizationService").ProvideValue(serviceProvider),
                    Mode = BindingMode.OneWay,
                });
                badOrgText.Bind(ToolTip.TipProperty, new Binding("[ScheduleBadOrg]") {
                    Source = new StaticResourceExtension("LocalizationService").ProvideValue(serviceProvider),
                    Mode = BindingMode.OneWay,
                });
                badOrgText.Foreground = new ImmutableSolidColorBrush(4294901760U);
                // The negated path shows the warning only while IsValidCreateOrg is false; when it
                // is hidden, row 6 takes no height.
                badOrgText.Bind(Visual.IsVisibleProperty, new Binding("!IsValidCreateOrg"));

                // Only the outer border is returned; the grid and every child hang beneath it.
                return border;
            }
        }
    }
}
