using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace IxleZo.LayersDataEdit.Views
{
    /// <summary>
    /// Small pieces the code-built layer-data views share.
    /// </summary>
    internal static class LayersViewTools
    {
        /// <summary>The localized text of a key, through the app's LocalizationService resource.</summary>
        public static Binding Localized(Control control, string key) => new Binding($"[{key}]")
        {
            Source = Avalonia.Application.Current?.FindResource("LocalizationService") ?? control.FindResource("LocalizationService"),
            Mode = BindingMode.OneWay
        };

        public static TextBlock Label(Control owner, string key)
        {
            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 5, 0) };
            label.Bind(TextBlock.TextProperty, Localized(owner, key));
            return label;
        }

        public static Button CommandButton(Control owner, string key, string command, object parameter = null)
        {
            var button = new Button { Margin = new Avalonia.Thickness(5, 0, 0, 0), CommandParameter = parameter };
            button.Bind(ContentControl.ContentProperty, Localized(owner, key));
            button.Bind(Button.CommandProperty, new Binding(command));
            return button;
        }
    }
}
