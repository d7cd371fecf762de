using Avalonia.Headless.XUnit;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.StandIn;
using DesktopCoreLib.Services.AppDictionariesService;
using IxleZo.ViewModels;
using Xunit;

namespace IxleZo.Client.Tests;

public class TaskActionTests
{
    private static async Task<long> AddTask(string title)
    {
        var tasksService = TestApp.Get<ITasksServiceV2>();
        var existing = (await tasksService.GetTask(TestApp.Get<MainWindowVM>().TasksVM.Tasks[0].Id));
        var task = await tasksService.AddTask(new TaskCreate
        {
            Title = title,
            WorkTypeId = existing.WorkTypeId,
            PriorityId = existing.PriorityId,
            StatusId = existing.StatusId,
            AssignedOrganizationId = existing.AssignedOrganizationId
        });
        return task.Id;
    }

    /// <summary>Another user adds a task on the server (the stand-in's store).</summary>
    private static int AddTaskAsOtherUser(string title)
    {
        var me = TestApp.Get<ICurrentUserProvider>().GetCurrentUser().Id;
        var other = TestApp.Get<IAppDictionariesService>().GetDepUsers().First(w => w.Id != me).Id;
        var template = TestApp.Get<MainWindowVM>().TasksVM.Tasks[0].GetModel();
        var store = LocalStore.Instance;
        var id = store.NextId("task");
        var now = DateTime.Now.GetUnixTime();
        store.Update<List<TaskEntity>, TaskEntity>(StoreSections.Tasks, tasks =>
        {
            var task = new TaskEntity { Id = id, Nomer = id, Title = title, WorkTypeId = template.WorkTypeId, PriorityId = template.PriorityId,
                StatusId = template.StatusId, OrganizationId = template.OrganizationId, UserId = other, TaskDate = now, UpdateDate = now };
            tasks.Add(task);
            return task;
        }, t => new StoreChangedEventArgs(StoreSections.Tasks, StoreChangeKinds.Insert, t.Id, other, t));
        return id;
    }

    [AvaloniaFact]
    public async Task A_task_added_in_the_store_shows_a_notification_that_opens_it()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var notifications = vm.NotificationService.NotificationVM;
        var before = notifications.Notifications.Count;

        var id = AddTaskAsOtherUser("Notified task");

        await TestApp.WaitUntil(() => notifications.Notifications.Count > before);
        Assert.Equal(id, notifications.Notifications[0].TaskId);
        Assert.True(vm.MainFilterVM.HasChangesOnServer);
    }

    [AvaloniaFact]
    public async Task Template_mode_lists_the_template_tasks_only()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        try
        {
            vm.StartTemplateModeCmd.Execute().Subscribe();
            await TestApp.WaitUntil(() => vm.TasksVM.Tasks.All(w => w.GetModel().IsTemplate));
            Assert.True(vm.MainFilterVM.IsTemplate);
        }
        finally
        {
            vm.MainFilterVM.IsTemplate = false;
            vm.MainFilterVM.ApplyFilterCmd.Execute().Subscribe();
            await TestApp.WaitUntil(() => vm.TasksVM.Tasks.Count > 0);
        }
    }

    [AvaloniaFact]
    public async Task Batch_delete_removes_the_checked_tasks_from_the_server_and_the_list()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var ids = new[] { await AddTask("To delete 1"), await AddTask("To delete 2") };
        vm.MainFilterVM.ApplyFilterCmd.Execute().Subscribe();
        await TestApp.WaitUntil(() => ids.All(id => vm.TasksVM.Tasks.Any(w => w.Id == id)));
        foreach (var task in vm.TasksVM.Tasks.Where(w => ids.Contains(w.Id)))
            task.IsChecked = true;

        TestApp.AnswerNextDialog("Yes");
        vm.TasksVM.BatchDeleteCommand.Execute(null);

        await TestApp.WaitUntil(() => !vm.TasksVM.Tasks.Any(w => ids.Contains(w.Id)));
        var left = await TestApp.Get<ITasksServiceV2>().GetTasks(new TaskListRequest(0, 1000));
        Assert.DoesNotContain(left.List, w => ids.Contains(w.Id));
    }
}
