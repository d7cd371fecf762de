using System.Data;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using ClosedXML.Excel;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Controls.BatchEdit.ViewModels;
using IxleZo.Controls.BatchEdit.Views;
using IxleZo.Controls.EditFileStickers.ViewModels;
using IxleZo.Controls.EditFileStickers.Views;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Schedules.ExcelServices.Import.Abstract;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ExportFiles;
using IxleZo.Services.ExportFiles.ExportFileGroupping.ViewModels;
using IxleZo.Services.ExportFiles.ExportFileGroupping.Views;
using IxleZo.Services.ExportToExcelService;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.ViewModels;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Views;
using IxleZo.Services.ExportToExcelService.ExportTemplate;
using IxleZo.Services.ImportExcelService;
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.ViewModels;
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.Views;
using IxleZo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace IxleZo.Client.Tests;

/// <summary>
/// The client's Excel export/import, batch edit, attachments export and file stickers, each through the
/// window the job opens (answered in code as a user would) and checked in the stand-in's store.
/// </summary>
public class ExcelJobTests
{
    private static ILocalizationService Ls => TestApp.Get<ILocalizationService>();
    private static ITasksServiceV2 Store => TestApp.Get<ITasksServiceV2>();

    /// <summary>
    /// Runs act on the next window of type T; message boxes opened meanwhile are answered with their first button.
    /// </summary>
    private static IDisposable OnWindow<T>(Action<T> act) where T : Window =>
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) =>
        {
            if (sender is T view)
                Dispatcher.UIThread.Post(() => act(view));
            else if (sender is Window box && box.GetType().Namespace?.StartsWith("MsBox") == true)
                Dispatcher.UIThread.Post(() =>
                {
                    var button = box.GetVisualDescendants().OfType<Button>().First();
                    button.Command?.Execute(button.CommandParameter);
                    button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                });
        });

    private static async Task<List<TaskM>> CheckTasks(MainWindowVM vm, Func<TaskM, bool> which, int count)
    {
        foreach (var task in vm.TasksVM.Tasks)
            task.IsChecked = false;
        var tasks = vm.TasksVM.Tasks.Where(which).Take(count).ToList();
        tasks.ForEach(t => t.IsChecked = true);
        Dispatcher.UIThread.RunJobs();
        return tasks;
    }

    private static string Sheet(params object[][] rows)
    {
        var path = Path.Combine(TestApp.Home, Guid.NewGuid() + ".xlsx");
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Tasks");
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        workbook.SaveAs(path);
        return path;
    }

    private static async Task WaitForStore(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 1000 && !await condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// The preview as the menu opens it: the file is read, the columns are matched by their names (a coordinates
    /// column is chosen in the geometry panel), and Load is pressed.
    /// </summary>
    private static async Task<ExcelImportPreviewTableVM> Preview(string path, bool isInsert, string? coordinates = null)
    {
        var preview = TestApp.Get<IExcelImportPreviewTableVMFabric>().GetPreviewTableVM(isInsert);
        await preview.LoadTasksFromExcel(path);
        var view = new ExcelImportPreviewTableV { DataContext = preview };
        var owner = await TestApp.MainWindow();
        var result = view.ShowDialog<bool>(owner);
        var unmatched = coordinates == null ? 0 : 1;
        await TestApp.WaitUntil(() => view.GetMatchedFields().Count == preview.DataTable.Columns.Count - unmatched);
        if (coordinates != null)
            preview.ExportCoordinates.SelectedLatLonField = preview.Columns.First(c => c.Caption == coordinates);
        if (isInsert)
            preview.SelectedOrganisation ??= preview.Organisations.First();
        preview.ApplyCmd.Execute(view);
        Assert.True(await result);
        return preview;
    }

    [AvaloniaFact]
    public async Task Export_writes_the_chosen_fields_of_the_listed_tasks_and_keeps_the_choice()
    {
        var window = await TestApp.MainWindow();
        var tasks = ((MainWindowVM)window.DataContext!).TasksVM.Tasks.ToList();
        File.Delete(Path.Combine(AppContext.BaseDirectory, "ExcelFieldsConfig.json"));
        using var answer = OnWindow<ExcelFieldsExportV>(view =>
        {
            var vm = (ExcelFieldsExportVM)view.DataContext!;
            vm.ExportFieldsM.CanId = vm.ExportFieldsM.CanTitle = vm.ExportFieldsM.CanStage = true;
            vm.ExportFieldsM.CanText = false;
            foreach (var field in vm.ExportFieldsM.AllCustomFields)
                field.IsChecked = field.Data.Translit == "nomer_opory";
            vm.ApplyClickCmd.Execute(view).Subscribe();
        });

        using var file = await TestApp.Get<IExportToExcelService>().CreateSpreadsheetWorkbook(tasks, window, new CancellationTokenSource());

        var sheet = new XLWorkbook(file).Worksheet(1);
        var headers = sheet.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
        Assert.Contains(Ls["Title"], headers);
        Assert.Contains(Ls["State"], headers);
        Assert.Contains("Номер опоры", headers);
        Assert.DoesNotContain(Ls["TaskText"], headers);
        Assert.Equal(tasks.Count + 1, sheet.LastRowUsed()!.RowNumber());
        int Col(string header) => headers.IndexOf(header) + 1;
        Assert.Equal(tasks[0].Id, (int)sheet.Cell(2, Col("ID")).GetDouble());
        Assert.Equal(tasks[0].Title, sheet.Cell(2, Col(Ls["Title"])).GetString());
        Assert.Equal(tasks[0].StageName, sheet.Cell(2, Col(Ls["State"])).GetString());
        // The list loads custom field values lazily; the export writes them.
        var poles = tasks.Select((t, i) => (t, i)).Where(w => w.t.Id is 1 or 2).ToList();
        Assert.NotEmpty(poles);
        foreach (var (task, index) in poles)
            Assert.Equal((await TestApp.Get<ITasksServiceV2>().GetTask(task.Id)).CustomFieldDictionary["nomer_opory"].Value?.ToString(),
                sheet.Cell(index + 2, Col("Номер опоры")).GetString());
        // The choice is saved as the system configuration and opens the next chooser.
        var next = new ExcelFieldsExportVM(Array.Empty<CustomField>(), TestApp.Get<ICurrentUserProvider>(), Ls, TestApp.Get<IDialogOpenService>());
        Assert.False(next.ExportFieldsM.CanText);
        Assert.True(next.ExportFieldsM.CanStage);
    }

    [AvaloniaFact]
    public async Task Template_has_the_required_fields_marked_and_the_example_rows()
    {
        await TestApp.MainWindow();
        var path = Path.Combine(TestApp.Home, "template.xlsx");
        var dialogs = Answers<IDialogOpenService>.With(new() { [nameof(IDialogOpenService.SaveFileDialog)] = Task.FromResult<string?>(path) });
        var process = Answers<DesktopCoreLib.Services.ProcessService.IProcessService>.With(new() { ["Start"] = null });
        var service = ActivatorUtilities.CreateInstance<ExcelTemplateService>(TestApp.Services, dialogs, process);

        await service.SaveExcelTemplate(CancellationToken.None);

        var sheet = new XLWorkbook(path).Worksheet("Template");
        var headers = sheet.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
        Assert.Contains(Ls["Title"] + "*", headers);
        Assert.Contains(Ls["WorkType"] + "*", headers);
        Assert.Contains(Ls["TaskText"], headers);
        Assert.Contains("Номер опоры", headers);
        Assert.True(sheet.LastRowUsed()!.RowNumber() >= 3);
    }

    [AvaloniaFact]
    public async Task Preview_reads_a_false_cell_as_FALSE_and_skips_a_column_without_a_header()
    {
        await TestApp.MainWindow();
        var path = Sheet(new object[] { Ls["Title"], null!, "Flag" }, new object[] { "Import flag", "no header", false });
        var preview = TestApp.Get<IExcelImportPreviewTableVMFabric>().GetPreviewTableVM(true);

        await preview.LoadTasksFromExcel(path);

        Assert.Null(preview.Errors);
        Assert.Equal("FALSE", preview.AllData.Rows[0][1]);
    }

    [AvaloniaFact]
    public async Task Preview_of_a_workbook_whose_first_sheet_is_empty_reports_no_data_range()
    {
        await TestApp.MainWindow();
        var path = Path.Combine(TestApp.Home, Guid.NewGuid() + ".xlsx");
        using (var workbook = new XLWorkbook())
        {
            workbook.Worksheets.Add("Empty");
            workbook.Worksheets.Add("Tasks").Cell(1, 1).Value = Ls["Title"];
            workbook.SaveAs(path);
        }
        var preview = TestApp.Get<IExcelImportPreviewTableVMFabric>().GetPreviewTableVM(true);

        await preview.LoadTasksFromExcel(path);

        Assert.Equal(Ls["DataRangeCouldNotDefined"], preview.Errors);
    }

    [AvaloniaFact]
    public async Task Import_refuses_a_file_with_a_bad_value_and_names_its_row()
    {
        await TestApp.MainWindow();
        var path = Sheet(
            new object[] { Ls["Title"], Ls["WorkType"], Ls["Priority"], "Количество светильников" },
            new object[] { "Import good", "Замена светильника", "Низкий", 3 },
            new object[] { "Import bad", "Замена светильника", "Низкий", "много" },
            new object[] { "Import unknown type", "Нет такого", "Низкий", 1 });
        var preview = await Preview(path, true);
        var importer = TestApp.Get<IExcelTaskImporter>();

        var error = await Assert.ThrowsAsync<ExcelImportException>(() => importer.GetInsertTasks(preview.AllData,
            preview.MatchedFields, preview.MatchedGeomFields, preview.SelectedOrganisation.Id, CancellationToken.None));

        Assert.DoesNotContain(Ls.Localize("ImportExcelValidationErrorRow", 2), error.ErrorLog);
        Assert.Contains(Ls.Localize("ImportExcelValidationErrorRow", 3), error.ErrorLog);
        Assert.Contains(Ls.Localize("ImportExcelValidationErrorRow", 4), error.ErrorLog);
        Assert.Contains(Ls["ImportExcelValidationErrorWorkType"], error.ErrorLog);
    }

    [AvaloniaFact]
    public async Task Import_creates_the_rows_and_marks_the_one_without_a_required_field()
    {
        var window = await TestApp.MainWindow();
        var required = TestApp.Get<IAppDictionariesService>().GetCustomFields().First(w => w.NameTranslit == "nomer_opory").GetModel();
        required.IsRequired = true;
        try
        {
            var path = Sheet(
                new object[] { Ls["Title"], Ls["WorkType"], Ls["Priority"], Ls["TaskCoordinates"], "Номер опоры", "Дата обследования" },
                new object[] { "Import with pole", "Ремонт опоры", "Средний", "55.75, 37.61", "A-1", "01.12.2026 09:30:00" },
                new object[] { "Import without pole", "Ремонт опоры", "Средний", "55.76, 37.62", "", "" });
            var preview = await Preview(path, true, Ls["TaskCoordinates"]);
            var service = TestApp.Get<IImportExcelService>();

            await service.ImportTasksFromExcel(preview.AllData, preview.MatchedFields, preview.MatchedGeomFields, window,
                preview.SelectedOrganisation.Id, preview.ProgressBarService, false);

            Assert.Contains("[3] Import without pole", service.Errors);
            var stored = (await Store.GetTasks(new TaskListRequest(1, 1000))).List;
            var created = Assert.Single(stored, w => w.Title == "Import with pole");
            Assert.DoesNotContain(stored, w => w.Title == "Import without pole");
            Assert.Equal("A-1", created.CustomFieldDictionary["nomer_opory"].Value?.ToString());
            Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Local)).ToUnixTimeSeconds(),
                Convert.ToInt64(created.CustomFieldDictionary["data_obsledovaniya"].Value));
            Assert.Equal(preview.SelectedOrganisation.Id, created.OrganizationId);
        }
        finally
        {
            required.IsRequired = false;
        }
    }

    [AvaloniaFact]
    public async Task Row_rules_read_names_and_coordinates_skip_a_repeated_point_and_refuse_a_past_deadline()
    {
        await TestApp.MainWindow();
        var table = new DataTable();
        foreach (var column in new[] { "T", "W", "P", "Where", "D" })
            table.Columns.Add(column);
        table.Rows.Add("One", " замена светильника ", "ВЫСОКИЙ", "55,5, 37.25", "25.12.2030 10:00:00");
        table.Rows.Add("Two", "Замена светильника", "Высокий", "55.5, 37.25", "");
        var matched = new Dictionary<string, ExcelField>
        {
            ["T"] = new(Ls["Title"]), ["W"] = new(Ls["WorkType"]), ["P"] = new(Ls["Priority"]), ["D"] = new(Ls["Deadline"])
        };
        var geometry = new Dictionary<string, string> { ["Where"] = Ls["TaskCoordinates"] };
        var importer = TestApp.Get<IExcelTaskImporter>();

        var task = Assert.Single(await importer.GetInsertTasks(table, matched, geometry, 1, CancellationToken.None));

        Assert.Equal((1, 3), (task.TaskUnitCreate.WorkTypeId, task.TaskUnitCreate.PriorityId));
        Assert.Equal(new[] { 37.25, 55.5 }, task.TaskUnitCreate.Point);
        Assert.Equal(new DateTimeOffset(new DateTime(2030, 12, 25, 10, 0, 0, DateTimeKind.Local)).ToUnixTimeSeconds(), task.TaskUnitCreate.Deadline);
        Assert.Contains("[3]", importer.CheckDuplicatePoints());

        table.Rows[1]["Where"] = "55.6, 37.3";
        table.Rows[1]["D"] = "01.01.2020 10:00";
        var error = await Assert.ThrowsAsync<ExcelImportException>(() => importer.GetInsertTasks(table, matched, geometry, 1, CancellationToken.None));
        Assert.Contains(Ls["DeadlineInFuture"], error.ErrorLog);
    }

    [AvaloniaFact]
    public async Task Update_from_a_sheet_changes_the_tasks_it_names()
    {
        var window = await TestApp.MainWindow();
        var task = ((MainWindowVM)window.DataContext!).TasksVM.Tasks.First();
        var path = Sheet(new object[] { "ID", Ls["Title"], Ls["Priority"] }, new object[] { task.Id, "Renamed by sheet", "Высокий" });
        var preview = await Preview(path, false);
        using var answerMessageBoxes = OnWindow<IxleZo.Views.MainWindow>(_ => { });

        await TestApp.Get<IImportExcelService>().UpdateTasksFromExcel(preview.AllData, preview.MatchedFields,
            preview.MatchedGeomFields, window, preview.ProgressBarService, false);

        var stored = await Store.GetTask(task.Id);
        Assert.Equal("Renamed by sheet", stored.Title);
        Assert.Equal("Высокий", stored.PriorityName);
    }

    [AvaloniaFact]
    public async Task Update_from_a_sheet_moves_a_task_to_the_parent_it_names()
    {
        var window = await TestApp.MainWindow();
        // Task 4 has parent 1; the new parent's id is the same number as the task's priority id.
        var parentId = (await Store.GetTask(4)).PriorityId;
        var preview = await Preview(Sheet(new object[] { "ID", Ls["ParentTask"] }, new object[] { 4, parentId }), false);
        using var answerMessageBoxes = OnWindow<IxleZo.Views.MainWindow>(_ => { });

        await TestApp.Get<IImportExcelService>().UpdateTasksFromExcel(preview.AllData, preview.MatchedFields,
            preview.MatchedGeomFields, window, preview.ProgressBarService, false);

        Assert.Equal(parentId, (await Store.GetTask(4)).Parent?.Id);
    }

    [AvaloniaFact]
    public async Task Batch_edit_sets_stage_performer_and_a_custom_field_on_the_checked_tasks()
    {
        var window = await TestApp.MainWindow();
        var vm = (MainWindowVM)window.DataContext!;
        var tasks = await CheckTasks(vm, t => !t.IsTemplate, 3);
        StageM? stage = null;
        PerformerM? performer = null;
        using var answer = OnWindow<BatchEditV>(async view =>
        {
            var edit = (BatchEditVM)view.DataContext!;
            edit.NeedChangeStatus = true;
            edit.SelectedStage = stage = edit.Stages.Last();
            edit.NeedChangeOrg = true;
            edit.SelectedOrg = edit.AvailableOrganisations.First(o => o.Id == 2);
            edit.NeedChangePerformer = true;
            await TestApp.WaitUntil(() => edit.AvailablePerformers.Any());
            edit.SelectedPerformer = performer = edit.AvailablePerformers.First();
            var field = edit.CustomFields.First(w => w.Data.CustomField.NameTranslit == "telefon");
            field.Data.Value = "+7 900 000-00-00";
            field.IsChecked = true;
            edit.SaveCmd.Execute(view);
        });

        vm.TasksVM.BatchEditCommand.Execute(null);
        await WaitForStore(async () => (await Store.GetTask(tasks[^1].Id)).StatusId == stage?.Id);

        foreach (var task in tasks)
        {
            var stored = await Store.GetTask(task.Id);
            Assert.Equal(performer!.Id, stored.AssignedToUser);
            Assert.Equal("+7 900 000-00-00", stored.CustomFieldDictionary["telefon"].Value?.ToString());
        }
    }

    /// <summary>
    /// The seed's tasks with attachments (the list's filter hides some of them).
    /// </summary>
    private static async Task<List<TaskM>> TasksWithFiles() =>
        new List<TaskM> { TestApp.Get<ITaskModelFabric>().CreateTaskM(await Store.GetTask(1)), TestApp.Get<ITaskModelFabric>().CreateTaskM(await Store.GetTask(3)) };

    [AvaloniaFact]
    public async Task Attachments_of_the_checked_tasks_are_exported_into_folders_of_the_chosen_field()
    {
        var window = await TestApp.MainWindow();
        var tasks = await TasksWithFiles();
        var folder = Path.Combine(TestApp.Home, "export-" + Guid.NewGuid());
        using var answer = OnWindow<ExportGrouppingV>(view =>
        {
            var grouping = (ExportFileGroupping)view.DataContext!;
            grouping.SelectExportField = grouping.ExportFields.First(w => w.Name == nameof(TaskM.WorkTypeName));
            grouping.AddGrouppingCmd.Execute().Subscribe();
            grouping.ApplyCmd.Execute(view).Subscribe();
        });

        await TestApp.Get<IExportFiles>().StartExport(tasks, folder, new CancellationTokenSource(), window,
            ((MainWindowVM)window.DataContext!).ProgressHelper);

        Assert.True(tasks.Count >= 2);
        foreach (var task in tasks)
            foreach (var file in task.Attachments)
                Assert.True(File.Exists(Path.Combine(folder, task.WorkTypeName, file.Name)), file.Name);
    }

    [AvaloniaFact]
    public async Task Attachment_exported_beside_a_file_of_its_name_gets_a_suffix_before_its_extension()
    {
        var window = await TestApp.MainWindow();
        var task = (await TasksWithFiles())[0];
        var attachment = task.Attachments.First();
        attachment.Name = "фонарь.2026.jpg";
        var folder = Path.Combine(TestApp.Home, "export-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, attachment.Name), "before");
        using var answer = OnWindow<ExportGrouppingV>(view => ((ExportFileGroupping)view.DataContext!).ApplyCmd.Execute(view).Subscribe());

        await TestApp.Get<IExportFiles>().StartExport(new List<TaskM> { task }, folder, new CancellationTokenSource(), window,
            ((MainWindowVM)window.DataContext!).ProgressHelper);

        Assert.Equal("before", File.ReadAllText(Path.Combine(folder, attachment.Name)));
        Assert.True(File.Exists(Path.Combine(folder, "фонарь.2026_1.jpg")));
    }

    [AvaloniaFact]
    public async Task Stickers_of_the_files_of_several_tasks_are_changed()
    {
        var window = await TestApp.MainWindow();
        var tasks = await TasksWithFiles();
        var edit = new EditFileStickersVM(TestApp.Get<Microsoft.Extensions.Logging.ILogger<EditFileStickersVM>>(),
            TestApp.Get<IAttachmentsService>(), TestApp.Get<IAppDictionariesService>(), Ls,
            ((MainWindowVM)window.DataContext!).ProgressHelper, TestApp.Get<IDialogOpenService>());
        edit.Reload(tasks);
        // From "Without sticker" the photo carrying "До работ" stays as it was; only files without one move.
        async Task<List<FileEntry>> Files() => (await Store.GetTask(1)).Attachments.Concat((await Store.GetTask(3)).Attachments).ToList();
        var before = (await Files()).ToDictionary(a => a.Id, a => a.Sticker?.Id);
        (edit.OldSelectedFileGroup, edit.NewSelectedFileGroup) = (edit.FileGroups.First(w => w.Id == 0), edit.FileGroups.First(w => w.Id == 2));
        await edit.Start(window);
        Assert.Contains(1, before.Values);
        Assert.All(await Files(), a => Assert.Equal(before[a.Id] ?? 2, a.Sticker?.Id));
        edit.Reload(tasks);
        using var answer = OnWindow<EditFileStickersV>(view =>
        {
            edit.NewSelectedFileGroup = edit.NewFileGroups.First(w => w.Id == 2);
            edit.ApplyCmd.Execute(view).Subscribe();
        });
        Assert.True(await new EditFileStickersV { DataContext = edit }.ShowDialog<bool>(window).WaitAsync(TimeSpan.FromSeconds(20)));

        await edit.Start(window);

        Assert.True(tasks.Count >= 2);
        Assert.Equal(0, edit.ErrorList.Length);
        foreach (var task in tasks)
            Assert.All((await Store.GetTask(task.Id)).Attachments, a => Assert.Equal(2, a.Sticker?.Id));
    }
}
