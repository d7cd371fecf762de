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
using Common;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxleZo
{
    public partial class App : Application
    {
        /// <summary>
        /// Each use of the template calls BuildHorizontalPanel, so every list gets its own
        /// StackPanel instead of sharing one instance.
        /// </summary>
        private static readonly FuncTemplate<Panel> HorizontalItemsPanel = new FuncTemplate<Panel>(BuildHorizontalPanel);

        private static Panel BuildHorizontalPanel()
        {
            StackPanel stackPanel = new StackPanel();
            // Template priority lets a style or a local value on the panel override the horizontal
            // orientation.
            stackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return stackPanel;
        }

        public override void Initialize()
        {
            // Loads the styles this class declares before the framework reports initialization
            // complete.
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow();
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                StackPanel stackPanel = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Width = 10,
                    Height = 10
                };
                stackPanel.SetValue(Panel.BackgroundProperty, new SolidColorBrush(Avalonia.Media.Color.Parse("#6484d0")), BindingPriority.LocalValue);

                Button OkButton = new Button { Content = "OKCancel" };
                OkButton.Click += delegate (object sender, RoutedEventArgs e)
                {
                };

                stackPanel.Children.Add(OkButton);

                singleViewPlatform.MainView = stackPanel;
                // The single-view path returns here, so base.OnFrameworkInitializationCompleted
                // runs only for the desktop lifetime or when neither lifetime matches.
                return;
            }
            base.OnFrameworkInitializationCompleted();
        }
    }
}
