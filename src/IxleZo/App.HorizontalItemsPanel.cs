/*
 * Provides a shared items-panel template that lays children out left to right, with each build of
 * the template creating a new horizontal StackPanel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core.Plugins;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxleZo
{
    public partial class App : Application
    {
        private static readonly FuncTemplate<Panel> HorizontalItemsPanel = new FuncTemplate<Panel>(BuildHorizontalPanel);

        private static Panel BuildHorizontalPanel()
        {
            StackPanel stackPanel = new StackPanel();
            // Template priority sets the orientation as a template-supplied value, so a local
            // value set on the panel can still override it.
            stackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return stackPanel;
        }
    }
}
