using Avalonia.Headless.XUnit;
using Avalonia.Controls;
using Avalonia.VisualTree;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.ViewModels;
using Xunit;

namespace IxleZo.Client.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_shows_the_seed_user_with_its_clusters_dictionaries_and_tasks()
    {
        var window = await TestApp.MainWindow();
        var vm = (MainWindowVM)window.DataContext!;
        var user = TestApp.Get<ICurrentUserProvider>().GetCurrentUser();

        Assert.Equal(user.FullName, vm.FullUserName);
        Assert.NotNull(vm.Cluster);
        Assert.NotEmpty(vm.MainFilterVM.Stages);
        Assert.NotEmpty(vm.MainFilterVM.WorkTypes.View);
        Assert.Equal(vm.TasksVM.TotalTasks, vm.MainFilterVM.AllCount);
        var cards = window.GetVisualDescendants().OfType<ListBoxItem>().Count();
        Assert.True(cards > 0);
    }

    [AvaloniaFact]
    public async Task Reload_dictionaries_loads_the_lists_and_the_tasks_again()
    {
        var window = await TestApp.MainWindow();
        var vm = (MainWindowVM)window.DataContext!;
        var stages = vm.MainFilterVM.Stages.Count;

        await vm.ReloadDictionaries(window);

        Assert.Equal(stages, vm.MainFilterVM.Stages.Count);
        Assert.NotEmpty(vm.TasksVM.Tasks);
    }

    [AvaloniaFact]
    public async Task Exit_closes_the_main_window()
    {
        var window = new Views.MainWindow();
        bool closed = false;
        window.Closed += (s, e) => closed = true;
        window.Show();

        TestApp.Get<MainWindowVM>().ExitCmd.Execute(window);

        Assert.True(closed);
    }
}
