/*
 * Builds a bordered card for a single item, with one Border wrapping a 4-column, 6-row Grid. The
 * grid's cells hold text blocks and 18-pixel icons bound to the item's number, creation date,
 * priority, title, work type, stage, assigned organization and assigned user. Build_6 turns the
 * service provider into a context, which is used only for static resource lookups: the
 * localization source and three icon images. The method returns the Border as the root. Bindings
 * that carry no Source resolve against whatever DataContext the caller gives the returned tree,
 * and each call makes a fresh tree with no shared state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CompiledAvaloniaXaml
{
    public partial class air
    {
        private partial class XamlClosure_21
        {
            /// <summary>
            /// Every call returns a new Border with no parent, and the caller must attach it and
            /// supply a DataContext before the bindings show values. Static resources are resolved
            /// once here at build time, so later changes to those resource keys do not reach this
            /// tree.
            /// </summary>
            public static object Build_6(System.IServiceProvider a)
            {
                // The context lets each StaticResourceExtension.ProvideValue call below find its
                // key, so it has to exist before any of those lookups.
                XamlIlContext.Context<ResourceDictionary> context = air.CreateContext(a);

                // Outer frame with a 1 px border and 3 px rounded corners; this is the object
                // handed back to the caller.
                Border border = new Border
                {
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    BorderBrush = new ImmutableSolidColorBrush(4286611584u),
                    CornerRadius = new CornerRadius(3, 3, 3, 3)
                };

                // Giving the inner grid a background brush makes its whole area take part in hit
                // testing, not only the parts covered by children.
                Grid grid = new Grid
                {
                    Margin = new Thickness(5, 2, 2, 2),
                    Background = new ImmutableSolidColorBrush(16777215u)
                };
                Grid.SetColumn(grid, 1);
                border.Child = grid;
                // Column 0 sizes to its widest child (the number and the icons), and the three
                // star columns split the remaining width equally; for example, 400 px wide with a
                // 30 px first column leaves about 123 px for each star column.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // There is one row per card line: header, title, work type, stage, organization
                // and user. A RowDefinition with no height gets the default star height, so spare
                // height is shared equally.
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());
                grid.RowDefinitions.Add(new RowDefinition());

                TextBlock numberText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                grid.Children.Add(numberText);
                Grid.SetRow(numberText, 0);
                Grid.SetColumn(numberText, 0);
                // The number gets a leading hash, so a TaskNomer of 42 renders as #42.
                numberText.Bind(TextBlock.TextProperty, new Binding("TaskNomer")
                {
                    Mode = BindingMode.OneWay,
                    StringFormat = "#{0}"
                });

                // Wrapping lets the label and date flow onto extra lines when the columns are
                // narrow.
                TextBlock dateText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 13
                };
                grid.Children.Add(dateText);
                Grid.SetColumn(dateText, 1);
                Grid.SetRow(dateText, 0);
                Grid.SetColumnSpan(dateText, 2);
                // The header text is assembled from inlines in this order: a localized label, a
                // literal space, then the creation date.
                Run taskAtRun = new Run();
                // The bracketed path is an indexer lookup with key TaskAt on the
                // LocalizationService resource, and because that resource is the Source, this run
                // ignores the DataContext.
                taskAtRun.Bind(Run.TextProperty, new Binding("[TaskAt]")
                {
                    Source = new StaticResourceExtension("LocalizationService").ProvideValue(context),
                    Mode = BindingMode.OneWay
                });
                dateText.Inlines.Add(taskAtRun);
                dateText.Inlines.Add(" ");
                Run createDateRun = new Run();
                // The format gives a two-digit day, month and year separated by dots, followed by
                // 24-hour hours and minutes. No Mode is set, so the property's default binding
                // mode applies.
                createDateRun.Bind(Run.TextProperty, new Binding("CreateDate")
                {
                    StringFormat = "dd.MM.yy HH:mm"
                });
                dateText.Inlines.Add(createDateRun);

                Grid priorityGrid = new Grid
                {
                    Margin = new Thickness(0, 0, 5, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(priorityGrid);
                Grid.SetRow(priorityGrid, 0);
                Grid.SetColumn(priorityGrid, 2);
                Grid.SetColumnSpan(priorityGrid, 2);
                // The Auto column holds the icon at its fixed 18 px plus a 10 px left margin, and
                // the default-width second column takes the remaining space for the priority name.
                priorityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                priorityGrid.ColumnDefinitions.Add(new ColumnDefinition());

                Image priorityImage = new Image
                {
                    Margin = new Thickness(10, 0, 0, 0),
                    Height = 18,
                    Width = 18,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                priorityGrid.Children.Add(priorityImage);
                Grid.SetColumn(priorityImage, 0);
                // If PriorityImage is null, the image draws nothing but still keeps its explicit
                // 18 by 18 size and margin, so the name does not shift.
                priorityImage.Bind(Image.SourceProperty, new Binding("PriorityImage"));

                TextBlock priorityText = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 0, 0),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13
                };
                priorityGrid.Children.Add(priorityText);
                Grid.SetColumn(priorityText, 1);
                priorityText.Bind(TextBlock.TextProperty, new Binding("PriorityName") { Mode = BindingMode.OneWay });

                Image locationImage = new Image
                {
                    Margin = new Thickness(0, 2, 0, 0),
                    Height = 18,
                    Width = 18,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                grid.Children.Add(locationImage);
                Grid.SetRow(locationImage, 1);
                Grid.SetColumn(locationImage, 0);
                // The icon is fetched once from resources, and only its visibility follows the
                // item.
                locationImage.Source = (IImage)new StaticResourceExtension("location_icon").ProvideValue(context);
                // When HasGeolocation is false the icon is hidden and takes no layout space, while
                // the title text in the same row stays where it is.
                locationImage.Bind(Visual.IsVisibleProperty, new Binding("HasGeolocation"));

                // Rows 1, 2, 4 and 5 share one pattern: an icon in column 0 and a text block
                // spanning columns 1 to 3, with a 5 px left margin separating it from the icon.
                TextBlock titleText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 1, 0, 0),
                    FontSize = 13
                };
                grid.Children.Add(titleText);
                Grid.SetRow(titleText, 1);
                Grid.SetColumn(titleText, 1);
                Grid.SetColumnSpan(titleText, 3);
                titleText.Bind(TextBlock.TextProperty, new Binding("Title") { Mode = BindingMode.OneWay });

                // No Width is set, so with Uniform stretch the width follows the bound image's
                // aspect ratio at 18 px height. A wide image therefore widens the Auto column 0
                // for every row.
                Image workTypeImage = new Image
                {
                    Margin = new Thickness(0, 2, 0, 0),
                    Height = 18,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                grid.Children.Add(workTypeImage);
                Grid.SetRow(workTypeImage, 2);
                Grid.SetColumn(workTypeImage, 0);
                workTypeImage.Bind(Image.SourceProperty, new Binding("WorkTypeImage"));

                TextBlock workTypeText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(5, 1, 0, 0),
                    FontSize = 13
                };
                grid.Children.Add(workTypeText);
                Grid.SetRow(workTypeText, 2);
                Grid.SetColumn(workTypeText, 1);
                Grid.SetColumnSpan(workTypeText, 3);
                workTypeText.Bind(TextBlock.TextProperty, new Binding("WorkTypeName") { Mode = BindingMode.OneWay });

                Grid stageGrid = new Grid
                {
                    Background = new ImmutableSolidColorBrush(16777215u),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // Left alignment lets the stage badge size to its text instead of stretching
                // across columns 0 and 1.
                grid.Children.Add(stageGrid);
                Grid.SetRow(stageGrid, 3);
                Grid.SetColumn(stageGrid, 0);
                Grid.SetColumnSpan(stageGrid, 2);

                // The badge width is clamped between 100 and 360 px: a short stage name still gets
                // a 100 px badge, and a long one stops growing at 360 px.
                Border stageBorder = new Border
                {
                    MinWidth = 100,
                    MaxWidth = 360,
                    Margin = new Thickness(0, 2, 0, 0),
                    Padding = new Thickness(3, 3, 3, 3),
                    CornerRadius = new CornerRadius(3, 3, 3, 3)
                };
                stageGrid.Children.Add(stageBorder);
                // The tooltip shows the same StageName as the text, so a name cut short by the
                // ellipsis can still be read in full on hover.
                stageBorder.Bind(ToolTip.TipProperty, new Binding("StageName") { Mode = BindingMode.OneWay });
                // The background comes from the item's Brush property, so each item colors its own
                // badge.
                stageBorder.Bind(Border.BackgroundProperty, new Binding("Brush") { Mode = BindingMode.OneWay });

                // NoWrap combined with character ellipsis keeps the badge to one line. Text wider
                // than the 360 px cap, minus padding and margin, is cut and ends in an ellipsis.
                TextBlock stageText = new TextBlock
                {
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(3, 1, 3, 0),
                    FontSize = 13
                };
                stageBorder.Child = stageText;
                Run stageRun = new Run();
                stageRun.Bind(Run.TextProperty, new Binding("StageName") { Mode = BindingMode.OneWay });
                stageText.Inlines.Add(stageRun);

                Image orgImage = new Image
                {
                    Height = 18,
                    Width = 18,
                    Margin = new Thickness(0, 3, 0, 0)
                };
                grid.Children.Add(orgImage);
                Grid.SetRow(orgImage, 4);
                Grid.SetColumn(orgImage, 0);
                // The organization and user icons are static resources with no visibility binding,
                // so they show for every item, unlike the location icon.
                orgImage.Source = (IImage)new StaticResourceExtension("org_in_list").ProvideValue(context);
                orgImage.HorizontalAlignment = HorizontalAlignment.Left;

                TextBlock orgText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(5, 1, 0, 0),
                    FontSize = 13
                };
                grid.Children.Add(orgText);
                Grid.SetRow(orgText, 4);
                Grid.SetColumn(orgText, 1);
                Grid.SetColumnSpan(orgText, 3);
                orgText.Bind(TextBlock.TextProperty, new Binding("AssignedOrgName") { Mode = BindingMode.OneWay });

                Image userImage = new Image
                {
                    Height = 18,
                    Width = 18,
                    Margin = new Thickness(0, 3, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                grid.Children.Add(userImage);
                Grid.SetRow(userImage, 5);
                Grid.SetColumn(userImage, 0);
                userImage.Source = (IImage)new StaticResourceExtension("user_in_list").ProvideValue(context);

                TextBlock userText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(5, 1, 0, 0),
                    FontSize = 13
                };
                grid.Children.Add(userText);
                Grid.SetRow(userText, 5);
                Grid.SetColumn(userText, 1);
                Grid.SetColumnSpan(userText, 3);
                userText.Bind(TextBlock.TextProperty, new Binding("AssignedUserFio") { Mode = BindingMode.OneWay });

                // The separator sits in row 0 aligned to its bottom edge, so it draws beneath the
                // header line instead of taking a row of its own.
                Separator separator = new Separator
                {
                    Background = new ImmutableSolidColorBrush(4287596937u),
                    Margin = new Thickness(0, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                grid.Children.Add(separator);
                Grid.SetRow(separator, 0);
                Grid.SetColumn(separator, 0);
                Grid.SetColumnSpan(separator, 5);

                // Only the Border is returned, and every other element is reachable from it
                // through Child and Children.
                return border;
            }
        }
    }
}
