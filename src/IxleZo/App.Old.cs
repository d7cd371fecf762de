/*
 * Older versions of App's start (Initialize and OnFrameworkInitializationCompleted a second, third and
 * fourth time, from App.HorizontalItemsPanel.cs, App.ComboboxAndCheckBoxFields.axaml.cs and
 * App.SubfieldsGroup.axaml.cs): App.axaml.cs holds the fullest ones, so these are left out of the build
 * (README).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using IxleZo.Views;

namespace IxleZo
{
    public partial class App
    {
        // from App.ComboboxAndCheckBoxFields.axaml.cs
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);        
    }

        // from App.SubfieldsGroup.axaml.cs
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Both statics must be set before Avalonia starts; if the window is null the
                // following DataContext assignment throws.
                desktop.MainWindow = Program.mainWindow;
                desktop.MainWindow.DataContext = Program.mainWindowViewModel;
            }
            base.OnFrameworkInitializationCompleted();
        }

        // from App.HorizontalItemsPanel.cs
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
