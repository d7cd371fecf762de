using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace IxleZo.LayersDataEdit.Views;

/// <summary>
/// The item templates and the colour converter that the layout (LayerObjectTasksV.Layout) names.
/// </summary>
public partial class LayerObjectTasksV : UserControl
{
    private static Func<IServiceProvider, object> TemplateContent(Func<Control> build) =>
        _ => new TemplateResult<Control>(build(), new NameScope());

    private static IValueConverter CreateDrawingColorToMediaColorConverter() =>
        new FuncValueConverter<System.Drawing.Color, IBrush>(color => new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B)));

    /// <summary>A filter entry: its check box, name and task count.</summary>
    private static Control CreateFilterItem(bool withColor)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (withColor)
        {
            var color = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 4, 0) };
            color.Bind(Border.BackgroundProperty, new Binding("BackgroundBrush") { Converter = CreateDrawingColorToMediaColorConverter() });
            panel.Children.Add(color);
        }
        var checkBox = new CheckBox();
        checkBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        checkBox.Bind(ContentControl.ContentProperty, new MultiBinding
        {
            StringFormat = "{0} ({1})",
            Bindings = { new Binding("Name"), new Binding("Count") }
        });
        panel.Children.Add(checkBox);
        return panel;
    }

    private static Func<IServiceProvider, object> CreateStageItemContent() => TemplateContent(() => CreateFilterItem(true));

    private static Func<IServiceProvider, object> CreatePriorityItemContent() => TemplateContent(() => CreateFilterItem(false));

    private static Func<IServiceProvider, object> CreateWorkTypeItemContent() => TemplateContent(() => CreateFilterItem(false));

    private static Func<IServiceProvider, object> CreateTaskListPanelContent() => TemplateContent(() => new StackPanel());

    private Func<IServiceProvider, object> CreateTaskItemContent() => TemplateContent(BuildTaskItem);
}
