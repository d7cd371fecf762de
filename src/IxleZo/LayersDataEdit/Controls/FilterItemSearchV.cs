using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace IxleZo.Views.Filter
{
    /// <summary>
    /// The search box over a filter list (FilterItemSearchVM): the text narrows the list's View,
    /// the button clears it.
    /// </summary>
    public class FilterItemSearchV : UserControl
    {
        public static readonly StyledProperty<string> WatermarkProperty = AvaloniaProperty.Register<FilterItemSearchV, string>(nameof(Watermark));

        public string Watermark
        {
            get => GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        public FilterItemSearchV()
        {
            var panel = new DockPanel();
            var clear = new Button { Content = "x", VerticalAlignment = VerticalAlignment.Stretch, [!Button.CommandProperty] = new Binding("ClearFindTextCmd") };
            DockPanel.SetDock(clear, Dock.Right);
            panel.Children.Add(clear);
            panel.Children.Add(new TextBox
            {
                [!TextBox.TextProperty] = new Binding("FindText") { Mode = BindingMode.TwoWay },
                [!TextBox.WatermarkProperty] = this[!WatermarkProperty]
            });
            Content = panel;
        }
    }
}
