/*
 * Builds in code the panels and badge controls for the schedule card's recurrence rows, plus a
 * container template for list items. Each badge is a rounded Border holding a padded TextBlock.
 * The Border's TimeOnTrue/TimeOnFalse classes follow a boolean path, and its text follows a
 * binding chosen per badge kind. Time badges read On and Time from the item. Weekday, month-day
 * and date badges take their on/off state from the ancestor ItemsControl's Tag and show the item
 * itself, plain, localized or date-formatted. Each recurrence kind pairs one panel factory with
 * one badge factory.
 */
using System;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using IxleZo.Services;
using IxleZo.Services.WindowOwner;
using DynamicData;
using DynamicData.Binding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace IxleZo.Schedules.Views
{
    public partial class ScheduleListV : Window, IWindowOwner
    {
        /// <summary>
        /// Marker inside an on-path that OnBinding recognizes and rewrites into an ancestor lookup.
        /// The tag-based badge factories pass it as their on-path.
        /// </summary>
        private const string ItemsControlTagPath = "$parent[ItemsControl].Tag";

        private static Control CreateHorizontalWrapPanel()
        {
            var panel = new WrapPanel();
            // Set at Template priority, so a style or local value applied later still wins.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        private static Control CreateWrapPanel()
        {
            return new WrapPanel();
        }

        private static Control CreateStackPanel()
        {
            return new StackPanel();
        }

        private static Border CreateBadge(string onPath, BindingBase textBinding)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(4, 4, 4, 4),
                Margin = new Thickness(0, 2, 2, 0),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The two classes are bound to a path and its negation. With onPath "On" and On true,
            // only TimeOnTrue applies; with On false, only TimeOnFalse. For the tag marker, "!" +
            // marker becomes "!Tag" resolved on the ancestor ItemsControl.
            border.BindClass("TimeOnTrue", OnBinding(onPath), null);
            border.BindClass("TimeOnFalse", OnBinding("!" + onPath), null);

            var text = new TextBlock();
            border.Child = text;
            text.Padding = new Thickness(2, 1, 2, 1);
            // The text binding carries no source of its own, so it resolves against the badge's
            // DataContext, which is the item being shown.
            text.Bind(TextBlock.TextProperty, textBinding);
            return border;
        }

        /// <summary>
        /// A path through "$parent[ItemsControl]" needs a type resolver that bindings made in code lack: the list's
        /// Tag is found as the ancestor ItemsControl's instead.
        /// </summary>
        private static Binding OnBinding(string path) => path.Contains(ItemsControlTagPath)
            ? new Binding(path.Replace(ItemsControlTagPath, "Tag")) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) } }
            : new Binding(path);

        private static Control CreateTimeBadge()
        {
            // State comes from the item's On value, and the text comes from its Time value.
            return CreateBadge("On", new Binding("Time"));
        }

        private Control CreateLocalizedTagBadge()
        {
            // A Binding without a path yields the whole item, which is then passed through the
            // window's LocalizationConverter. The resource is looked up from this window, so this
            // factory cannot be static.
            var binding = new Binding
            {
                Converter = (IValueConverter)this.FindResource("LocalizationConverter")
            };
            return CreateBadge(ItemsControlTagPath, binding);
        }

        private static Control CreateTagBadge()
        {
            // Shows the item unchanged, with its state taken from the list's Tag.
            return CreateBadge(ItemsControlTagPath, new Binding());
        }

        private static Control CreateShortDateBadge()
        {
            // Formats a date item as two-digit day and month joined by a dot. CreateDateBadge
            // below adds a two-digit year.
            return CreateBadge(ItemsControlTagPath, new Binding { StringFormat = "{0:dd.MM}" });
        }

        private static Control CreateDateBadge()
        {
            return CreateBadge(ItemsControlTagPath, new Binding { StringFormat = "{0:dd.MM.yy}" });
        }

        // The schedule card's recurrence rows (BuildScheduleItem): times and weekdays in a row, days and dates as badges.
        private static Panel BuildTimesItemsPanel() => (Panel)CreateHorizontalWrapPanel();
        private static Control BuildTimeItem() => CreateTimeBadge();
        private static Panel BuildWeeklyItemsPanel() => (Panel)CreateHorizontalWrapPanel();
        private Control BuildWeeklyDayItem() => CreateLocalizedTagBadge();
        private static Panel BuildMonthlyItemsPanel() => (Panel)CreateWrapPanel();
        private static Control BuildMonthDayItem() => CreateTagBadge();
        private static Panel BuildYearlyItemsPanel() => (Panel)CreateWrapPanel();
        private static Control BuildYearlyDayItem() => CreateShortDateBadge();
        private static Panel BuildRandomItemsPanel() => (Panel)CreateWrapPanel();
        private static Control BuildRandomDateItem() => CreateDateBadge();

        /// <summary>
        /// Builds an item container: a Border named "border" that copies the templated control's
        /// brush, thickness and background, wrapping a ContentPresenter named "contentPresenter".
        /// Both are registered in the given name scope so the template's parts can be found by
        /// name.
        /// </summary>
        private static Control CreateItemContainerTemplate(INameScope scope)
        {
            var border = new Border { Name = "border" };
            scope.Register("border", border);
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

            var contentPresenter = new ContentPresenter();
            border.Child = contentPresenter;
            contentPresenter.Name = "contentPresenter";
            scope.Register("contentPresenter", contentPresenter);
            contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            // Focusable is false, so the presenter does not take keyboard focus of its own.
            contentPresenter.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
            contentPresenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            // The container's Padding becomes the presenter's Margin, which places the spacing
            // inside the border.
            contentPresenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            contentPresenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true, BindingPriority.Template);
            contentPresenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            return border;
        }
    }
}
