using System.Reactive.Linq;
using Avalonia.Headless.XUnit;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Services.AppDictionariesService;
using IxleZo.Fabrics.TaskEditVMFabric;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskCreation.ViewModels;
using IxleZo.TaskEdit.ViewModels;
using IxleZo.ViewModels;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>The task editor and the create-task dialog, made as the client's DI makes them.</summary>
public class TaskEditTests
{
    internal static async Task<TaskEditVM> OpenTask(int taskId)
    {
        var window = await TestApp.MainWindow();
        var vm = (MainWindowVM)window.DataContext!;
        var task = vm.TasksVM.Tasks.First(w => w.Id == taskId);
        var edit = TestApp.Get<ITaskEditVMFabric>().CreateTaskEditVM(task, (IWindowOwner)window, vm.ProgressHelper);
        await edit.Load();
        return edit;
    }

    private static CustomFieldValueM Field(IEnumerable<CustomFieldValueM> fields, string name) =>
        fields.First(w => w is not GroupCustomFieldValueM && w.CustomField.NameTranslit == name);

    [AvaloniaFact]
    public async Task Edited_fields_are_saved_to_the_server()
    {
        var edit = await OpenTask(2);
        var priority = edit.Priorities.First(w => w.Id != edit.Task.IdPriority);
        var tasks = TestApp.Get<ITasksServiceV2>();
        var old = await tasks.GetTask(2);
        var stage = edit.Stages.First(w => w.Id != old.StatusId);
        async Task<List<CerebellumRestLib.Models.JSON.Entities.Comment>> History() => (await tasks.GetTaskCommentsList(2, 1, 1000)).Where(w => w.Type == 2).ToList();
        var history = (await History()).Count;

        edit.Title = "Edited in the editor";
        edit.SelectedPriority = priority;
        edit.SelectedStage = stage;
        Field(edit.Task.CustomFields, "nomer_opory").Value = "A-17";
        await edit.SaveCmd.Execute();

        var stored = await tasks.GetTask(2);
        Assert.Equal("Edited in the editor", stored.Title);
        Assert.Equal(priority.Id, stored.PriorityId);
        Assert.Equal("A-17", stored.CustomFieldDictionary["nomer_opory"].Value?.ToString());
        Assert.True(edit.HasChange);
        var notes = await History();
        Assert.Equal(history + 1, notes.Count);
        var note = notes.MaxBy(w => w.Id)!;
        Assert.Contains($"<b>Заголовок</b>: {old.Title} → Edited in the editor", note.UpdateText);
        Assert.Equal((old.StatusId, stage.Id), (note.Diff.OldAssignedStatus.Id, note.Diff.NewAssignedStatus.Id));
        Assert.Equal((old.StatusId, stage.Id), (note.Diff.OldStatus.Id, note.Diff.NewStatus.Id)); // the pair the client's comments read

        await edit.SaveCmd.Execute(); // nothing changed since
        Assert.Equal(history + 1, (await History()).Count);
    }

    [AvaloniaFact]
    public async Task An_empty_title_or_a_field_over_its_limit_is_refused()
    {
        var edit = await OpenTask(4);

        edit.Title = " ";
        Assert.NotNull(edit.IsValid());

        edit.Title = "Title";
        Field(edit.Task.CustomFields, "nomer_opory").Value = new string('9', 30);
        Assert.NotNull(edit.IsValid());

        Field(edit.Task.CustomFields, "nomer_opory").Value = "9";
        Assert.Null(edit.IsValid());
    }

    [AvaloniaFact]
    public async Task A_comment_added_in_the_editor_reaches_the_server()
    {
        var edit = await OpenTask(4);

        edit.CommentsVM.AddCommentText = "Comment from the editor";
        edit.CommentsVM.AddCommentCmd.Execute(null);

        var tasksService = TestApp.Get<ITasksServiceV2>();
        await TestApp.WaitUntil(() => edit.CommentsVM.Comments.Any(w => w.CommentText == "Comment from the editor"));
        Assert.Contains(await tasksService.GetTaskCommentsList(4, 1, 100), w => w.CommentText == "Comment from the editor");

        // A comment the server fails to add stays typed in the box, and the task is not marked changed.
        var window = await TestApp.MainWindow();
        var refusing = Answers<ITasksServiceV2>.With(new() { ["AddComment"] = Task.FromException<Comment>(new HttpRequestException("refused")),
            ["GetTaskCommentsList"] = Task.FromResult(Enumerable.Empty<Comment>()) });
        var comments = new CommentsVM(edit.Task, new Serving(new Desktop(window, Answers<IDialogOpenService>.With(new() { ["Show"] = Task.FromResult(EMessageBoxResult.OK) })), refusing));
        await comments.Load((IWindowOwner)window, ((MainWindowVM)window.DataContext!).ProgressHelper);
        comments.AddCommentText = "Refused comment";
        await ((ReactiveUI.ReactiveCommand<Avalonia.Controls.ScrollViewer, System.Reactive.Unit>)comments.AddCommentCmd).Execute(null!);
        comments.Dispose();
        Assert.Equal("Refused comment", comments.AddCommentText);
        Assert.False(comments.HasChange);
    }

    private sealed class Serving(IServiceProvider services, ITasksServiceV2 tasks) : IServiceProvider
    {
        public object? GetService(Type type) => type == typeof(ITasksServiceV2) ? tasks : services.GetService(type);
    }

    [AvaloniaFact]
    public async Task A_task_of_a_service_object_shows_the_object_and_its_related_tables()
    {
        var edit = await OpenTask(1);

        Assert.NotNull(edit.ServiceObjectInfoVM);
        Assert.Equal("Натриевый", edit.ServiceObjectInfoVM!.LayerObjectFeatures["Тип светильника"]);
        Assert.NotNull(edit.RelatedTablesDataVM);
    }

    [AvaloniaFact]
    public async Task A_task_created_in_the_dialog_is_stored_with_its_metadata_fields_and_point()
    {
        var window = await TestApp.MainWindow();
        var vm = TestApp.Get<TaskCreationVM>();
        int? created = null;
        vm.MapVM.Init();
        await vm.Load(false, (IWindowOwner)window, true, id => created = id);

        vm.MetadataVM.Title = "Created in the dialog";
        vm.MetadataVM.SelectedOrganisation = vm.MetadataVM.AvailableOrganisations.First();
        Field(vm.CustomFieldsVM.CustomFields, "nomer_opory").Value = "B-2";
        vm.MapVM.SetMapPoint(37.61, 55.75);
        await vm.CreateCmd.Execute(null!);
        vm.Dispose();

        Assert.True(vm.Result);
        var stored = await TestApp.Get<ITasksServiceV2>().GetTask(created!.Value);
        Assert.Equal("Created in the dialog", stored.Title);
        Assert.Equal(vm.MetadataVM.SelectedOrganisation.Id, stored.AssignedTo);
        Assert.Equal("B-2", stored.CustomFieldDictionary["nomer_opory"].Value?.ToString());
        Assert.NotNull(stored.Longitude);
    }

    [AvaloniaFact]
    public async Task The_dialog_refuses_a_task_without_title_and_narrows_performers_to_the_organisation()
    {
        var window = await TestApp.MainWindow();
        var vm = TestApp.Get<TaskCreationVM>();
        vm.MapVM.Init();
        await vm.Load(false, (IWindowOwner)window);

        vm.MetadataVM.Title = "";
        Assert.NotNull(vm.IsValid());

        var org = vm.MetadataVM.AvailableOrganisations.First();
        vm.MetadataVM.SelectedOrganisation = org;
        var orgUsers = TestApp.Get<IAppDictionariesService>().GetDepUsers(org.Id).Select(w => w.Id);
        Assert.NotEmpty(vm.MetadataVM.AvailablePerformers);
        Assert.All(vm.MetadataVM.AvailablePerformers, w => Assert.Contains(w.Id, orgUsers));
        vm.Dispose();
    }
}
