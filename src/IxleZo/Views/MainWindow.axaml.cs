/*
 * Main application window: once opened, it hands itself to its MainWindowVM and awaits the first
 * load. It pages in more tasks whenever the scroll viewer reaches the bottom, or when
 * CheckLastTask accepts the number of a task whose border has just loaded. Each task border loads
 * its preview image when loaded and clears it when unloaded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxleZo.Interfaces;
using IxleZo.Services.WindowOwner;
using IxleZo.ViewModels;
using DesktopCoreLib;
using Microsoft.Extensions.DependencyInjection;
using PluginBase;
using PluginLoader;
using System.Linq;

namespace IxleZo.Views
{
    public partial class MainWindow : Window, IWindowOwner, IWinCloseable, IWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            Icon = new WindowIcon(App.BrandProperties.AppIcon);
            Opened += MainWindow_Opened;
        }

        /// <summary>
        /// The window owns its view model: it hands itself to it and runs the first load.
        /// </summary>
        private async void MainWindow_Opened(object? sender, System.EventArgs e)
        {
            // Init runs before Load, so the view model already has its owner window while loading.
            if (DataContext is MainWindowVM vm)
            {
                vm.Init(this);
                await vm.Load();
            }
        }

        public Window GetWindow()
        {
            return this;
        }

        private async void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer? sv = e.Source as ScrollViewer;
            double offsetY = sv!.Offset.Y;
            double extentHeight = sv.Extent.Height;
            double viewportHeight = sv.Viewport.Height;

            // Next page loads only when the viewport bottom exactly meets the extent, e.g. offset
            // 600 plus viewport 400 equals extent 1000; an empty list never triggers it.
            if (DataContext is MainWindowVM vm && (viewportHeight + offsetY == extentHeight && vm.TasksVM.Tasks.Any()))
            {
                await vm.TasksVM.LoadNextTasksAsync();
            }
        }

        private async void Border_Loaded(object? sender, RoutedEventArgs e)
        {
            var b = (Border)sender!;
            var taskM = (Models.TaskModels.TaskM)b.DataContext!;
            // The task is kept in Tag so Border_Unloaded can clear its preview.
            b.Tag = taskM;
            await taskM.LoadPreviewImage();

            var vm = DataContext as MainWindowVM;
            if (vm!.TasksVM.CheckLastTask(taskM.TaskNomer))
            {
                await vm.TasksVM.LoadNextTasksAsync();
            }
        }

        private void Border_Unloaded(object sender, RoutedEventArgs e)
        {
            var b = (Border)sender!;
            var vm = b.Tag as Models.TaskModels.TaskM;
            vm?.ClearPreviewImage();
        }
    }
}
