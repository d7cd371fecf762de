/*
 * Builds, in code, the visual for one schedule card in the schedule list window, with no XAML
 * template. BuildScheduleItem assembles a bordered card whose inner six-row grid holds a header,
 * deadline and archive line, user, organization, a times block and a template count. BuildHeader,
 * BuildIcon and BuildRecurrence each return a finished subtree already placed in its grid cell.
 * Localized and WithConverter build bindings from resources looked up on this window. Recurrence
 * sections share one shape, differing only in paths, resource keys and item builders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using IxleZo.Converters;
using IxleZo.Schedules.ViewModels;
using IxleZo.Services;
using IxleZo.Services.WindowOwner;
using IxleZo.Tools;
using System;

namespace IxleZo.Schedules.Views
{
    public partial class ScheduleListV : Window, IWindowOwner
    {
        /// <summary>
        /// Returns a fresh control tree for each schedule item. Bindings without an explicit source
        /// resolve against the item's data context.
        /// </summary>
        private Control BuildScheduleItem()
        {
            var card = new Border
            {
                Margin = new Thickness(2),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFFD3D3D3)),
                CornerRadius = new CornerRadius(3)
            };
            // The command is found on the DataContext of the nearest ancestor Window, not on the
            // item. A double tap therefore runs the window's OpenScheduleCmd even though the
            // card's own DataContext is a single schedule.
            card.Bind(DoubleTappedBehav.CommandProperty, new Binding("DataContext.OpenScheduleCmd")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            // The parameter is this window (the element named "view").
            card.Bind(DoubleTappedBehav.CommandParameterProperty, new Binding { Source = this });

            // Columns are icon (Auto), content (*) and a right-aligned extra (Auto). Rows 0–3 size
            // to content, row 4 (times) takes the remaining height, and row 5 holds the template
            // count.
            var grid = new Grid
            {
                Margin = new Thickness(5, 5, 5, 2),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto")
            };
            card.Child = grid;

            // A transparent background is hit-testable where a null one is not. Spanning all 6
            // rows and 3 columns lets a double tap anywhere on the card, including gaps between
            // texts, reach the behaviour on the border.
            var background = new Border { Background = Brushes.Transparent };
            Grid.SetRow(background, 0);
            Grid.SetRowSpan(background, 6);
            Grid.SetColumn(background, 0);
            Grid.SetColumnSpan(background, 3);
            grid.Children.Add(background);

            grid.Children.Add(BuildHeader());

            // Deadline
            var deadlineImage = new Image
            {
                Margin = new Thickness(0, 2, 5, 0),
                Height = 15,
                Width = 15,
                Source = this.FindResource("deadline_image") as IImage
            };
            Grid.SetRow(deadlineImage, 1);
            Grid.SetColumn(deadlineImage, 0);
            grid.Children.Add(deadlineImage);

            var deadlineText = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };
            Grid.SetRow(deadlineText, 1);
            Grid.SetColumn(deadlineText, 1);
            // Rebinding DataContext to Timetable makes the following Worktime path resolve as
            // Timetable.Worktime before it passes through ScheduleDeadlineConverter.
            deadlineText.Bind(DataContextProperty, new Binding("Timetable"));
            deadlineText.Bind(TextBlock.TextProperty, WithConverter("Worktime", "ScheduleDeadlineConverter"));
            grid.Children.Add(deadlineText);

            var archiveText = new TextBlock();
            Grid.SetRow(archiveText, 1);
            Grid.SetColumn(archiveText, 2);
            archiveText.Bind(DataContextProperty, new Binding("Timetable"));
            // Localized bindings carry their own Source, so the Timetable DataContext above does
            // not affect the text; only the IsVisible binding below reads Timetable.Archive.
            archiveText.Bind(TextBlock.TextProperty, Localized("[InArchive]"));
            archiveText.Margin = new Thickness(0, 2, 0, 0);
            archiveText.HorizontalAlignment = HorizontalAlignment.Right;
            archiveText.Bind(Visual.IsVisibleProperty, new Binding("Archive"));
            grid.Children.Add(archiveText);

            // User
            grid.Children.Add(BuildIcon("User", 2));

            var userText = new TextBlock { Margin = new Thickness(2, 2, 0, 0) };
            Grid.SetRow(userText, 2);
            Grid.SetColumn(userText, 1);
            Grid.SetColumnSpan(userText, 2);
            userText.Bind(TextBlock.TextProperty, new Binding("UserFio"));
            grid.Children.Add(userText);

            // Organization
            var spacer = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 2, 5, 0),
                Text = " "
            };
            // BuildIcon returns a Canvas, which reports no size of its own. Column 0's width
            // therefore comes from elements like this spacer and the deadline image, and the
            // single space gives row 3 a text-line height there.
            Grid.SetRow(spacer, 3);
            Grid.SetColumn(spacer, 0);
            grid.Children.Add(spacer);

            grid.Children.Add(BuildIcon("Org", 3));

            var organizationText = new TextBlock
            {
                Margin = new Thickness(2, 2, 0, 0),
                TextWrapping = TextWrapping.WrapWithOverflow
            };
            Grid.SetRow(organizationText, 3);
            Grid.SetColumn(organizationText, 1);
            Grid.SetColumnSpan(organizationText, 2);
            organizationText.Bind(TextBlock.TextProperty, new Binding("OrganizationName"));
            grid.Children.Add(organizationText);

            // Times
            var timesPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.Transparent
            };
            Grid.SetRow(timesPanel, 4);
            Grid.SetColumn(timesPanel, 0);
            Grid.SetColumnSpan(timesPanel, 3);
            grid.Children.Add(timesPanel);

            // The template ignores the item it is given and builds a new control per entry; each
            // generated container takes the entry as its DataContext, so bindings inside
            // BuildTimeItem resolve against that entry.
            var times = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildTimesItemsPanel),
                ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildTimeItem())
            };
            times.Bind(ItemsControl.ItemsSourceProperty, new Binding("Times"));
            timesPanel.Children.Add(times);

            // Weekly is the only section built without the trailing "..." indicator; the other
            // three pass true for showMore.
            timesPanel.Children.Add(BuildRecurrence("WeeklyDays", "[Weekly]", "Weekly", BuildWeeklyItemsPanel, BuildWeeklyDayItem, false));
            timesPanel.Children.Add(BuildRecurrence("MonthDays", "[Monthly]", "Monthly", BuildMonthlyItemsPanel, BuildMonthDayItem, true));
            timesPanel.Children.Add(BuildRecurrence("YearlyDays", "[Yearly]", "Yearly", BuildYearlyItemsPanel, BuildYearlyDayItem, true));
            timesPanel.Children.Add(BuildRecurrence("RandomDates", "[AnyDates]", "Randoms", BuildRandomItemsPanel, BuildRandomDateItem, true));

            // Templates
            var templatesPanel = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
            Grid.SetRow(templatesPanel, 5);
            Grid.SetColumn(templatesPanel, 0);
            Grid.SetColumnSpan(templatesPanel, 3);
            // As with the deadline line, the count binding below resolves as
            // Timetable.TotalTemplateCount.
            templatesPanel.Bind(DataContextProperty, new Binding("Timetable"));
            templatesPanel.Orientation = Orientation.Horizontal;
            grid.Children.Add(templatesPanel);

            var templatesLabel = new TextBlock();
            var templatesLabelBinding = Localized("[NumberTemplates]");
            // Appends a colon to the localized label, so a label of "Templates" renders as
            // "Templates:".
            templatesLabelBinding.StringFormat = "{0}:";
            templatesLabel.Bind(TextBlock.TextProperty, templatesLabelBinding);
            templatesPanel.Children.Add(templatesLabel);

            var templatesCount = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
            templatesCount.Bind(TextBlock.TextProperty, new Binding("TotalTemplateCount"));
            templatesPanel.Children.Add(templatesCount);

            return card;
        }

        /// <summary>
        /// Produces the header row of the card, placed in row 0 across outer columns 0 and 1,
        /// leaving column 2 free.
        /// </summary>
        private Grid BuildHeader()
        {
            var header = new Grid();
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 0);
            Grid.SetColumnSpan(header, 2);
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // The title and contract badge split leftover width 2:1. For example, 300 px left
            // after the two Auto columns gives the title 200 and the badge 100; the badge never
            // gets less than 50.
            header.ColumnDefinitions.Add(new ColumnDefinition(2, GridUnitType.Star));
            header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 50 });

            var idPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 5, 0),
                MaxHeight = 18,
                Orientation = Orientation.Horizontal
            };
            Grid.SetColumn(idPanel, 0);
            header.Children.Add(idPanel);

            var check = new CheckBox { Margin = new Thickness(0) };
            // TwoWay writes the user's tick back to the item's IsChecked.
            check.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
            idPanel.Children.Add(check);

            var idText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(5, 0, 0, 0)
            };
            idText.Bind(TextBlock.TextProperty, new Binding("Id") { Mode = BindingMode.OneWay, StringFormat = "#{0}" });
            idPanel.Children.Add(idText);

            var offImage = new Image
            {
                Margin = new Thickness(0, 1, 2, 0),
                Height = 15,
                Width = 15,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(offImage, 1);
            offImage.Bind(ToolTip.TipProperty, Localized("[Off]"));
            offImage.Source = this.FindResource("close_red") as IImage;
            offImage.Stretch = Stretch.Uniform;
            // The leading "!" negates Timetable.On, so the red icon shows only when the schedule
            // is off.
            offImage.Bind(Visual.IsVisibleProperty, new Binding("!Timetable.On"));
            header.Children.Add(offImage);

            var titleText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(titleText, 2);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            titleText.VerticalAlignment = VerticalAlignment.Top;
            header.Children.Add(titleText);

            var contractBorder = new Border
            {
                Margin = new Thickness(10, 0, 0, 0),
                BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFFB6B6B6)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(2, 0, 2, 0)
            };
            Grid.SetColumn(contractBorder, 3);
            // The double negation turns the Contract object into a boolean, so the badge shows
            // only when a contract is present and stays hidden when it is null.
            contractBorder.Bind(Visual.IsVisibleProperty, new Binding("!!Timetable.Contract"));
            header.Children.Add(contractBorder);

            var contractText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            contractText.Bind(TextBlock.TextProperty, new Binding("Timetable.Contract.Title"));
            contractText.TextTrimming = TextTrimming.CharacterEllipsis;
            contractText.Bind(ToolTip.TipProperty, new Binding("Timetable.Contract.Title"));
            contractBorder.Child = contractText;

            return header;
        }

        /// <summary>
        /// Nothing here sets the path's geometry; only the style class added below distinguishes
        /// one icon from another.
        /// </summary>
        private Canvas BuildIcon(string iconClass, int row)
        {
            var canvas = new Canvas { Margin = new Thickness(0, 2, 5, 0) };
            Grid.SetRow(canvas, row);
            Grid.SetColumn(canvas, 0);

            var icon = new Path { Width = 15, Height = 15 };
            icon.Classes.Add(iconClass);
            // Rotates the 15×15 path half a turn around its centre, the default render origin.
            icon.RenderTransform = TransformOperations.Parse("rotate(180deg)");
            canvas.Children.Add(icon);

            return canvas;
        }

        /// <summary>
        /// daysPath names the collection of items to list and drives the section's visibility.
        /// recurrencePath names the object whose Value.Count and On are shown. The two builder
        /// delegates supply the panel layout and one control per item.
        /// </summary>
        private WrapPanel BuildRecurrence(string daysPath, string titleKey, string recurrencePath,
            Func<Panel> buildItemsPanel, Func<Control> buildItem, bool showMore)
        {
            var panel = new WrapPanel { Orientation = Orientation.Horizontal };
            panel.Bind(Visual.IsVisibleProperty, WithConverter(daysPath, "TimesVisibleConverter"));

            var titlePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(titlePanel);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, Localized(titleKey));
            titlePanel.Children.Add(title);

            var count = new TextBlock { Margin = new Thickness(2, 0, 0, 0) };
            // Formats the count as, for example, "(3):" after the localized title.
            count.Bind(TextBlock.TextProperty, new Binding(recurrencePath + ".Value.Count") { Mode = BindingMode.OneWay, StringFormat = "({0}):" });
            titlePanel.Children.Add(count);

            var days = new ItemsControl { Margin = new Thickness(5, 0, 0, 0) };
            // Puts the recurrence's On flag in the ItemsControl's Tag, where item templates can
            // reach it; nothing in this method reads it.
            days.Bind(TagProperty, new Binding(recurrencePath + ".On"));
            days.Bind(ItemsControl.ItemsSourceProperty, new Binding(daysPath));
            days.ItemsPanel = new FuncTemplate<Panel>(buildItemsPanel);
            days.ItemTemplate = new FuncDataTemplate<object>((item, scope) => buildItem());
            panel.Children.Add(days);

            if (showMore)
            {
                var more = new TextBlock
                {
                    Text = "...",
                    Margin = new Thickness(2, 0, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromUInt32(0xFFA1A2A6)),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                // Whether the "..." appears is decided by the TimesThreePointsVisible converter
                // from the same count shown in the title.
                more.Bind(Visual.IsVisibleProperty, WithConverter(recurrencePath + ".Value.Count", "TimesThreePointsVisible"));
                panel.Children.Add(more);
            }

            return panel;
        }

        private Binding Localized(string key)
        {
            // The key is used as the binding path, so a key such as "[InArchive]" becomes an
            // indexer lookup on the LocalizationService resource found from this window upward.
            return new Binding(key) { Mode = BindingMode.OneWay, Source = this.FindResource("LocalizationService") };
        }

        private Binding WithConverter(string path, string converterKey)
        {
            // The cast throws if the resource exists but is not an IValueConverter; a missing
            // resource gives a null converter, and the value is then bound unconverted.
            return new Binding(path) { Converter = (IValueConverter)this.FindResource(converterKey) };
        }
    }
}
