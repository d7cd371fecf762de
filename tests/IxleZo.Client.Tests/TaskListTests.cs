using Avalonia.Headless.XUnit;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Extensions;
using IxleZo.Models.Enums;
using IxleZo.ViewModels;
using Xunit;

namespace IxleZo.Client.Tests;

public class TaskListTests
{
    [AvaloniaFact]
    public async Task Paging_loads_the_next_tasks_until_all_are_loaded()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var tasks = vm.TasksVM;
        // From a fresh first page, as after the start: earlier tests change the shared store.
        await tasks.ReloadTasks();

        while (!tasks.IsAllLoaded)
            await tasks.LoadNextTasksAsync();

        Assert.Equal(tasks.TotalTasks, tasks.Tasks.Count);
        Assert.Equal(tasks.Tasks.Count, tasks.Tasks.Select(w => w.Id).Distinct().Count());
    }

    [AvaloniaFact]
    public async Task Each_sort_type_orders_the_list_as_the_server_sorts_it()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var tasksService = TestApp.Get<ITasksServiceV2>();
        await vm.TasksVM.ReloadTasks();
        try
        {
            foreach (SortType sortType in Enum.GetValues<SortType>())
            {
                foreach (SortDirection direction in Enum.GetValues<SortDirection>())
                {
                    vm.TasksVM.SelectedSortIndex = (int)sortType;
                    vm.TasksVM.SelectedSortDirection = (int)direction;
                    var expected = await tasksService.GetTasks(new TaskListRequest(0, vm.TasksVM.Tasks.Count)
                    {
                        SortBy = sortType.Description(),
                        SortDirection = direction.Description()
                    });
                    await TestApp.WaitUntil(() => vm.TasksVM.Tasks.Select(w => w.Id).Take(expected.List.Count)
                        .SequenceEqual(expected.List.Select(w => w.Id)));
                }
            }
        }
        finally
        {
            vm.TasksVM.SelectedSortIndex = 0;
            vm.TasksVM.SelectedSortDirection = 0;
        }
    }

    [AvaloniaFact]
    public async Task Check_all_checks_every_loaded_task_and_shows_the_group_actions()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;

        vm.CheckAllLoadedCommand.Execute(null);

        Assert.All(vm.TasksVM.Tasks, w => Assert.True(w.IsChecked));
        Assert.True(vm.TasksVM.ShowGroupActionsPanel);
        foreach (var task in vm.TasksVM.Tasks)
            task.IsChecked = false;

        // An event raised at once leaves nothing behind that would drop the next delayed one.
        await Task.Delay(300);
        await TestApp.Get<DesktopCoreLib.Services.AppEvents.IAppEvents>().CreateEvent("CheckedTask", 0);
        var hasChecked = vm.TasksVM.HasCheckedTasks;
        vm.TasksVM.Tasks[0].IsChecked = true;
        await TestApp.WaitUntil(() => vm.TasksVM.HasCheckedTasks != hasChecked, 2000);
        vm.TasksVM.Tasks[0].IsChecked = false;
        await Task.Delay(300);
    }
}
