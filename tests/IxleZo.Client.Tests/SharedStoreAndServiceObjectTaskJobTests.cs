using System.Reactive.Linq;
using ActiveMapLayersRestAPI.Services.Abstract;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.StandIn;
using IxleZo.Controls.CreateTasksBySerivceObjects.ViewModels;
using IxleZo.Services.MapSurfer;
using IxleZo.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>
/// Two users' clients on one task server (another process on the same stand-in store), and tasks
/// made for chosen layer objects, whose title, text, mapped fields and point the server fills.
/// </summary>
public class SharedStoreAndServiceObjectTaskJobTests
{
    /// <summary>Writes the store file as petrova's client, another process on the same store, does: the change and its log entry.</summary>
    private static void AsPetrova(Func<JObject, (string Section, string Kind, JObject Item, Type Type)[]> change)
    {
        var path = Environment.GetEnvironmentVariable(LocalStore.PathVariable)!;
        var root = JObject.Parse(File.ReadAllText(path));
        var logged = change(root);
        var changes = root["changes"] as JArray ?? new JArray();
        var seq = changes.Select(w => (int)w["Seq"]!).DefaultIfEmpty(0).Max();
        foreach (var (section, kind, item, type) in logged)
            changes.Add(new JObject { ["Seq"] = ++seq, ["Section"] = section, ["Kind"] = kind, ["Id"] = item["Id"] ?? item["Comment"]!["Id"],
                ["UserId"] = 2, ["Type"] = type.AssemblyQualifiedName, ["Item"] = item });
        root["changes"] = changes;
        File.WriteAllText(path + ".petrova", root.ToString());
        File.Move(path + ".petrova", path, true);
    }

    [AvaloniaFact]
    public async Task Other_users_edit_shows_as_a_notification_and_the_new_title_and_outlives_the_next_save()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var title = "Retitled by petrova " + Guid.NewGuid().ToString("N")[..6];
        AsPetrova(root =>
        {
            var task = (JObject)root["tasks"]!.First(w => (int)w["Id"]! == 2);
            task["Title"] = title;
            var id = (int)root["counters"]!["comment"]! + 1;
            root["counters"]!["comment"] = id;
            var comment = new JObject { ["TaskId"] = 2, ["Comment"] = new JObject { ["Id"] = id, ["ChatId"] = 2, ["ChatMessageNumber"] = id,
                ["CommentText"] = title, ["Date"] = DateTime.Now, ["Fio"] = "Петрова Анна Сергеевна", ["UserId"] = 2, ["Type"] = 1 } };
            ((JArray)root["comments"]!).Add(comment);
            return new[] { ("tasks", "update", task, typeof(TaskEntity)), ("comments", "insert", comment, typeof(StoredComment)) };
        });

        await TestApp.WaitUntil(() => vm.NotificationService.NotificationVM.Notifications
            .Any(w => w.Message == title && w.UserEdited == "Петрова Анна Сергеевна" && w.TaskId == 2));
        await vm.TasksVM.ReloadTasks();
        Assert.Equal(title, vm.TasksVM.Tasks.First(w => w.Id == 2).Title);

        await TestApp.Get<ITasksServiceV2>().AddComment(2, "ivanov's answer", null);
        var stored = JObject.Parse(File.ReadAllText(Environment.GetEnvironmentVariable(LocalStore.PathVariable)!));
        Assert.Equal(title, (string)stored["tasks"]!.First(w => (int)w["Id"]! == 2)["Title"]!);
    }

    [AvaloniaFact]
    public async Task Tasks_for_service_objects_get_the_mapped_title_text_field_and_the_objects_point()
    {
        await TestApp.MainWindow();
        var layer = TestApp.Get<IMapSurferLayersProvider>().GetLayers().First(w => w.Id == 1);
        var name = (await TestApp.Get<ILayersService>().GetLayerObject(1, 3)).Features["name"]?.ToString(); // L-103 in the seed; another test may rename it
        var vm = new CreateTasksVM(TestApp.Services, layer, new[] { 3 });
        await vm.Load();
        vm.SelectedPriority = vm.Priorites.First();
        vm.SelectedWorkType = vm.WorkTypes.First(w => w.Id == 1);
        var window = new Window();
        window.Show();

        vm.CreateCmd.Execute(window).Subscribe();
        await TestApp.WaitUntil(() => vm.ObjectCount == 0);

        var tasks = TestApp.Get<ITasksServiceV2>();
        var created = (await tasks.GetTasks(new TaskListRequest(0, 1000) { ServiceObjectLayerId = 1, ServiceObjectIds = new[] { 3 } })).List
            .OrderByDescending(w => w.Id).First();
        Assert.Equal("Опора " + name, created.Title);
        Assert.Equal("Высота 8 м", created.Text);
        Assert.Equal(name, created.CustomFieldDictionary["nomer_opory"].Value?.ToString());
        Assert.Equal((37.622, 55.754), (created.Longitude, created.Latitude));
        Assert.Equal((name, "Опоры освещения"), (created.ServiceObjectTitle, created.ServiceObjectLayerTitle));
        await tasks.DeleteTask(created.Id); // the store is shared by the tests of this run
    }
}
