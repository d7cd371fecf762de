using System.Reactive.Linq;
using ActiveMapLayersRestAPI.Services.Abstract;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Services.EnterTaskLocationService.ViewModels;
using IxleZo.Services.EnterTaskLocationService.Views;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskCreation.ViewModels;
using IxleZo.TaskEdit.Models;
using IxleZo.TaskEdit.Views;
using IxleZo.ViewModels;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>The task editor's and the create-task dialog's jobs that go through their dialogs and views.</summary>
public class TaskEditJobTests
{
    [AvaloniaFact]
    public async Task Saving_without_the_required_title_shows_the_refusal_and_stores_nothing()
    {
        var edit = await TaskEditTests.OpenTask(2);
        var title = edit.Title;

        edit.Title = "";
        TestApp.AnswerNextDialog("Ok");
        await edit.SaveCmd.Execute();

        Assert.Equal(title, (await TestApp.Get<ITasksServiceV2>().GetTask(2)).Title);
    }

    [AvaloniaFact]
    public async Task The_files_tab_shows_the_documents_and_a_deleted_file_leaves_the_server()
    {
        var edit = await TaskEditTests.OpenTask(1);
        var host = new Window { Content = new TaskEditFilesV { DataContext = edit.FilesVM } };
        host.Show();
        edit.FilesVM.SelectedTabItemIndex = 1;
        Dispatcher.UIThread.RunJobs();

        var document = edit.FilesVM.DocumentsVM.Files.Single();
        TestApp.AnswerNextDialog("Yes");
        edit.FilesVM.DeleteFilesCmd.Execute(document);

        var attachments = TestApp.Get<IAttachmentsService>();
        await TestApp.WaitUntil(() => edit.FilesVM.DocumentsVM.Files.Count == 0);
        Assert.Empty(await attachments.GetFiles(1, FileType.File));
        Assert.True(edit.HasChange);
    }

    [AvaloniaFact]
    public async Task A_file_moved_to_a_sticker_leaves_the_stickers_of_the_task_s_other_files()
    {
        var vm = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var tasks = TestApp.Get<ITasksServiceV2>();
        var attachments = TestApp.Get<IAttachmentsService>();
        var existing = await tasks.GetTask(1);
        var id = (await tasks.AddTask(new TaskCreate { Title = "Stickers", WorkTypeId = existing.WorkTypeId, PriorityId = existing.PriorityId,
            StatusId = existing.StatusId, AssignedOrganizationId = existing.AssignedOrganizationId })).Id;
        var files = new List<Attachment>();
        foreach (var sticker in new int?[] { 1, 2, null })
        {
            var path = Path.Combine(TestApp.Home, $"sticker-{sticker}.txt");
            File.WriteAllText(path, "act");
            files.AddRange(await attachments.UploadFiles(new FileModel[] { new() { FileInfo = new FileInfo(path), FileType = FileType.File, StickerId = sticker } }, null!, default));
        }
        await attachments.AssignAttachments(id, files);
        vm.MainFilterVM.ApplyFilterCmd.Execute().Subscribe();
        await TestApp.WaitUntil(() => vm.TasksVM.Tasks.Any(w => w.Id == id));
        var edit = await TaskEditTests.OpenTask(id);

        edit.FilesVM.SelectedFiles.Add(edit.FilesVM.AllFiles.Single(f => f.Id == files[2].Id));
        edit.FilesVM.SetStickerCmd.Execute(edit.FilesVM.CurrentFileGroups.First(g => g.Id == 1));

        await TestApp.WaitUntil(() => attachments.GetFiles(id, FileType.File).Result.Single(f => f.Id == files[2].Id).Sticker?.Id == 1);
        Assert.Equal(new int?[] { 1, 2, 1 }, (await attachments.GetFiles(id, FileType.File)).Select(f => f.Sticker?.Id));
    }

    [AvaloniaFact]
    public async Task A_point_entered_in_the_task_point_dialog_is_saved()
    {
        var edit = await TaskEditTests.OpenTask(4);
        IDisposable? subscription = null;
        subscription = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) =>
        {
            if (sender is not EnterTaskLocationV dialog)
                return;
            subscription?.Dispose();
            Dispatcher.UIThread.Post(() =>
            {
                ((EnterTaskLocationVM)dialog.DataContext!).Lat = "55.7601";
                ((EnterTaskLocationVM)dialog.DataContext!).ApplyClickCmd.Execute(dialog);
            });
        });

        edit.MapVM.EnterTaskLocationCmd.Execute(null);
        await TestApp.WaitUntil(() => edit.IsChanged);
        await edit.SaveCmd.Execute();

        Assert.Equal(55.7601, (await TestApp.Get<ITasksServiceV2>().GetTask(4)).Latitude!.Value, 4);
    }

    [AvaloniaFact]
    public async Task The_related_table_of_a_service_object_is_a_tab_of_the_task_panel()
    {
        var edit = await TaskEditTests.OpenTask(1);
        var view = new TaskEditUcV { DataContext = edit };
        new Window { Content = view }.Show();

        var tab = view.FindControl<TabControl>("tabcontrol")!.Items.OfType<TabItem>().Single(w => (string?)w.Tag == "relatedTables");
        Assert.Equal("Осмотры опор", tab.Header);
        tab.IsSelected = true;
        await TestApp.WaitUntil(() => ((RelatedTableDataM)tab.Content!).TableItems.Count == 2);
    }

    [AvaloniaFact]
    public async Task A_task_created_for_a_layer_object_takes_its_values_and_the_object()
    {
        var window = await TestApp.MainWindow();
        var layers = TestApp.Get<ILayersService>();
        var vm = TestApp.Get<TaskCreationVM>();
        int? created = null;
        vm.MapVM.Init();
        await vm.Load(false, (IWindowOwner)window, true, id => created = id);

        var pole = (await layers.GetLayerObject(1, 3)).Features;
        var name = pole["name"]?.ToString(); // L-103 in the seed; another test may rename it in the shared store
        vm.SetServiceObjectValues(await layers.GetLayerById(1), pole);
        await vm.CreateCmd.Execute(null!);
        vm.Dispose();

        var stored = await TestApp.Get<ITasksServiceV2>().GetTask(created!.Value);
        Assert.Equal("Опора " + name, stored.Title);
        Assert.Equal(3, stored.ServiceObjectId);
        Assert.Equal(name, stored.CustomFieldDictionary["nomer_opory"].Value?.ToString());
    }

    [AvaloniaFact]
    public async Task A_task_copied_from_another_takes_its_fields_but_not_its_performer()
    {
        // The subtask's question dialog needs the desktop lifetime's active window, which the
        // headless session lacks; the copy itself is the same (TaskCreationVM.CopyFromTask).
        var window = await TestApp.MainWindow();
        var source = ((MainWindowVM)window.DataContext!).TasksVM.Tasks.First(w => w.Id == 1).GetModel();
        var vm = TestApp.Get<TaskCreationVM>();
        int? created = null;
        vm.MapVM.Init();
        await vm.Load(false, (IWindowOwner)window, true, id => created = id, copyTask: source);

        await vm.CreateCmd.Execute(null!);
        vm.Dispose();

        var stored = await TestApp.Get<ITasksServiceV2>().GetTask(created!.Value);
        Assert.Equal(source.Title, stored.Title);
        Assert.Equal(source.ServiceObjectId, stored.ServiceObjectId);
        Assert.Equal("L-102", stored.CustomFieldDictionary["nomer_opory"].Value?.ToString());
        Assert.NotEqual(source.AssignedToUser, stored.AssignedToUser);
    }
}
