using System.Globalization;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Controls.BatchEdit.ViewModels;
using IxleZo.Controls.BatchEdit.Views;
using IxleZo.Controls.EditFileStickers.ViewModels;
using IxleZo.Controls.LoggerManager.ViewModels;
using IxleZo.Controls.LoggerManager.Views;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.ViewModels;
using Mapsui.Layers;
using Mapsui.UI.Avalonia;
using Microsoft.Extensions.Logging;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>
/// The log manager window, batch edit of a number field, cancelling a sticker change and the map of a
/// layer table in its rectangle selection mode, each as the client runs it.
/// </summary>
public class LogBatchStickerMapJobTests
{
    private static ITasksServiceV2 Store => TestApp.Get<ITasksServiceV2>();

    private static void Click(Window window, Control control)
    {
        LayerJobTests.Tap(window, control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task A_log_file_chosen_by_its_name_shows_its_lines_and_its_box_enables_export()
    {
        var main = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var opened = LayerJobTests.NextWindow<LoggerManagerView>();
        main.OpenLoggerManagerCmd.Execute().Subscribe();
        var view = await LayerJobTests.Wait(opened);
        var vm = (LoggerManagerVM)view.DataContext!;
        Dispatcher.UIThread.RunJobs();
        var row = view.FindControl<ListBox>("LogFilesList")!.ContainerFromIndex(0)!;

        Click(view, row.GetVisualDescendants().OfType<TextBlock>().First());
        Assert.Same(vm.LogFiles[0], vm.SelectLogFile);
        Assert.True(vm.LogFileLineCount > 0);
        Assert.False(string.IsNullOrEmpty(vm.LogFileData));

        Click(view, row.GetVisualDescendants().OfType<CheckBox>().First());
        Assert.True(vm.HasChecked);
        Assert.True(await vm.ExportLogFilesCmd.CanExecute.FirstAsync());
        vm.LogFiles[0].IsChecked = false;
        view.Close();
    }

    [AvaloniaFact]
    public async Task Batch_edit_writes_a_number_typed_for_tasks_moved_to_the_work_type_that_has_the_field()
    {
        var main = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
        var existing = await Store.GetTask(2);
        var ids = new List<int>();
        foreach (var lamps in new long?[] { 3, 7, null })
            ids.Add((await Store.AddTask(new TaskCreate { Title = "Lamps " + lamps, WorkTypeId = 2, PriorityId = existing.PriorityId,
                StatusId = existing.StatusId, AssignedOrganizationId = existing.AssignedOrganizationId,
                Fields = lamps == null ? new() : new() { ["kolichestvo"] = new CustomFieldValue(3, lamps) } })).Id);
        main.MainFilterVM.ApplyFilterCmd.Execute().Subscribe();
        await TestApp.WaitUntil(() => ids.All(id => main.TasksVM.Tasks.Any(t => t.Id == id)));
        foreach (var task in main.TasksVM.Tasks)
            task.IsChecked = ids.Contains(task.Id);

        var opened = LayerJobTests.NextWindow<BatchEditV>();
        main.TasksVM.BatchEditCommand.Execute(null);
        var view = await LayerJobTests.Wait(opened);
        var edit = (BatchEditVM)view.DataContext!;
        edit.NeedChangeWorkType = true;
        edit.SelectedWorkType = edit.WorkTypes.First(w => w.Id == 1);
        var field = edit.CustomFields.First(w => w.Data.CustomField.NameTranslit == "kolichestvo");
        field.IsChecked = true;
        // Typed into the field's number editor.
        TextBox? box = null;
        await TestApp.WaitUntil(() => (box = view.GetVisualDescendants().OfType<ContentControl>().FirstOrDefault(c => c.Content == field.Data)
            ?.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()) is { IsEffectivelyEnabled: true });
        box!.Focus();
        view.KeyTextInput("12");
        TestApp.AnswerNextDialog(TestApp.Get<ILocalizationService>()["OK"]);
        edit.SaveCmd.Execute(view);

        await TestApp.WaitUntil(() => ids.All(id =>
            Store.GetTask(id).Result.CustomFieldDictionary.GetValueOrDefault("kolichestvo")?.Value?.ToString() == "12"));
    }

    [AvaloniaFact]
    public async Task Batch_edit_reads_a_typed_deadline_day_first_under_a_month_first_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        try
        {
            var main = (MainWindowVM)(await TestApp.MainWindow()).DataContext!;
            foreach (var task in main.TasksVM.Tasks)
                task.IsChecked = task == main.TasksVM.Tasks[0];
            var opened = LayerJobTests.NextWindow<BatchEditV>();
            main.TasksVM.BatchEditCommand.Execute(null);
            var view = await LayerJobTests.Wait(opened);
            var edit = (BatchEditVM)view.DataContext!;
            edit.NeedChangeDeadline = true;
            Dispatcher.UIThread.RunJobs();
            var box = view.GetVisualDescendants().OfType<TextBox>().First(t => t.Name == "PART_TextBoxInputDateTime");
            box.Focus();
            box.Text = "05.03.2030 10:00:00";
            view.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

            Assert.Equal(new DateTime(2030, 3, 5, 10, 0, 0), edit.SelectedDeadLine);
            view.Close();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [AvaloniaFact]
    public async Task Cancelling_a_sticker_change_from_the_progress_bar_closes_the_window()
    {
        await TestApp.MainWindow();
        var tasks = new[] { TestApp.Get<ITaskModelFabric>().CreateTaskM(await Store.GetTask(1)) };
        var progress = TestApp.Get<IProgressBarServiceFabric>().CreateProgressBarService();
        // Each sticker request waits for this one answer, so the run is still busy when the cancel comes.
        var answer = Task.Delay(3000);
        var edit = new EditFileStickersVM(TestApp.Get<ILogger<EditFileStickersVM>>(),
            Answers<IAttachmentsService>.With(new() { ["SetSticker"] = answer }), TestApp.Get<IAppDictionariesService>(),
            TestApp.Get<ILocalizationService>(), progress, TestApp.Get<IDialogOpenService>());
        edit.Reload(tasks);
        edit.NewSelectedFileGroup = edit.NewFileGroups.First(g => tasks[0].Attachments.All(a => a.Sticker?.Id != g.Id));
        progress.UserTasks.CollectionChanged += (_, e) => (e.NewItems?[0] as UserTask)?.CancelTaskCmd.Execute(null);
        var owner = new Window();
        owner.Show();

        await edit.Start(owner);

        await TestApp.WaitUntil(() => !owner.IsVisible);
    }

    [AvaloniaFact]
    public async Task Rows_chosen_in_the_rectangle_selection_mode_are_marked_on_the_map_without_moving_it()
    {
        var (view, vm) = await LayerJobTests.OpenTable(1);
        var map = view.GetVisualDescendants().OfType<MapControl>().First();
        var selected = (WritableLayer)map.Map.Layers.First(l => l.Name == "SelectLayerSys");
        vm.GeomSetFilterRectangleInMapModeCmd.Execute().Subscribe();
        var viewport = map.Map.Navigator.Viewport;

        LayerJobTests.Select(view, vm, 3);

        await TestApp.WaitUntil(() => selected.GetFeatures().Any());
        Assert.Equal(viewport, map.Map.Navigator.Viewport);
        view.Close();
    }
}
