using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.TimeService;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Schedules.ExcelServices;
using IxleZo.Schedules.ViewModels;
using IxleZo.Schedules.ViewModels.Abstract;
using IxleZo.Schedules.ViewModels.SchedulesStat;
using IxleZo.Schedules.Views;
using IxleZo.Schedules.Views.SchedulesStat;
using IxleZo.Schedules.Views.TimetablePreview;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Models;
using IxleZo.Services.SettingsManagerService;
using IxleZo.Services.TaskCreationFabric;
using IxleZo.ViewModels;
using IxleZo.Views;
using Microsoft.Extensions.Logging;
using Xunit;
using static IxleZo.Client.Tests.TestApp;

namespace IxleZo.Client.Tests;

/// <summary>
/// The schedule jobs the list, the editor and the day's runs start: create and remove from the list, the calendar
/// preview, restarting a failed run, and adding checked tasks to a schedule that exists.
/// </summary>
public class ScheduleJobTests
{
    /// <summary>The first window of type T that opens while the returned handle lives.</summary>
    private static IDisposable Opened<T>(Action<T> found) where T : Window =>
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => { if (sender is T window) found(window); });

    /// <summary>Presses "Yes" or "Ok" in every message box that opens while the returned handle lives.</summary>
    private static IDisposable AnswerDialogs() => Opened<Window>(window => Dispatcher.UIThread.Post(() =>
    {
        var button = window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string is "Yes" or "Ok");
        button?.Command?.Execute(button.CommandParameter);
        button?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }));

    [AvaloniaFact]
    public async Task Create_in_the_list_saves_the_editor_and_the_list_shows_the_new_schedule()
    {
        var (vm, view) = await ScheduleTests.OpenList();
        ScheduleEditV? editor = null;
        using (Opened<ScheduleEditV>(w => editor ??= w))
        {
            vm.CreateScheduleCmd.Execute(view).Subscribe();
            await WaitUntil(() => editor?.DataContext is ScheduleEditVM { WeeklyM: not null });
        }
        var edit = (ScheduleEditVM)editor!.DataContext!;
        edit.Name = "Created in the list";
        edit.WeeklyM.WeeklyPatterns.First(p => p.DayOfWeek == DayOfWeek.Wednesday).IsChecked = true;

        edit.SaveCmd.Execute(editor);
        await WaitUntil(() => vm.Schedules.Any(s => s.Title == "Created in the list"));
        view.Close();
    }

    [AvaloniaFact]
    public async Task Select_all_and_remove_delete_every_checked_schedule_and_the_list_reloads()
    {
        var timetables = Get<ITimetableServices>();
        foreach (var title in new[] { "Removal one", "Removal two" })
            await timetables.AddNewTimeTable(new TimetablesCreate { Title = title, On = true });
        var (vm, view) = await ScheduleTests.OpenList();
        vm.ScheduleFilterVM.ScheduleTitle = "Removal";
        vm.ScheduleFilterVM.ApplyFilterCmd.Execute().Subscribe();
        await WaitUntil(() => vm.Schedules.Count == 2);

        vm.SelectAllSchedulesCmd.Execute().Subscribe();
        vm.SelectedSchedule = vm.Schedules[0];
        using (AnswerDialogs())
        {
            vm.RemoveScheduleCmd.Execute(view).Subscribe();
            await WaitUntil(() => vm.Schedules.Count == 0 && vm.TotalScheduleCount == 0);
        }
        Assert.Empty((await timetables.GetTimeTables(new() { ScheduleSearch = "Removal" })).List);
        view.Close();
    }

    [AvaloniaFact]
    public async Task Remove_deletes_the_checked_schedules_and_leaves_the_selected_unchecked_one_in_the_list()
    {
        var timetables = Get<ITimetableServices>();
        foreach (var title in new[] { "Checked to delete one", "Checked to delete two", "Checked to keep" })
            await timetables.AddNewTimeTable(new TimetablesCreate { Title = title, On = true });
        var (vm, view) = await ScheduleTests.OpenList();
        vm.ScheduleFilterVM.ScheduleTitle = "Checked to";
        vm.ScheduleFilterVM.ApplyFilterCmd.Execute().Subscribe();
        await WaitUntil(() => vm.Schedules.Count == 3);
        var removed = new List<object>();
        vm.Schedules.CollectionChanged += (_, e) => removed.AddRange(e.OldItems?.Cast<object>() ?? []);

        foreach (var schedule in vm.Schedules.Where(s => s.Title.Contains("delete")))
            schedule.IsChecked = true;
        var kept = vm.SelectedSchedule = vm.Schedules.First(s => s.Title == "Checked to keep");
        using (AnswerDialogs())
        {
            vm.RemoveScheduleCmd.Execute(view).Subscribe();
            await WaitUntil(() => vm.Schedules.Count == 1 && vm.TotalScheduleCount == 1);
        }
        Assert.DoesNotContain(kept, removed);
        await timetables.DeleteTimetable(kept.Timetable.Id);
        view.Close();
    }

    [AvaloniaFact]
    public async Task Opening_a_schedule_deleted_meanwhile_shows_the_error()
    {
        var timetables = Get<ITimetableServices>();
        await timetables.AddNewTimeTable(new TimetablesCreate { Title = "Deleted before opening", On = true });
        var (vm, view) = await ScheduleTests.OpenList();
        vm.ScheduleFilterVM.ScheduleTitle = "Deleted before opening";
        vm.ScheduleFilterVM.ApplyFilterCmd.Execute().Subscribe();
        await WaitUntil(() => vm.Schedules.Count == 1);
        var schedule = vm.SelectedSchedule = vm.Schedules[0];
        await timetables.DeleteTimetable(schedule.Timetable.Id);

        var error = false;
        using (Opened<ScheduleEditV>(w => Dispatcher.UIThread.Post(async () => { await WaitUntil(() => error); w.Close(); })))
        using (Opened<Window>(w => error |= w.Title == Get<ILocalizationService>()["Error"]))
        using (AnswerDialogs())
        {
            vm.SelectedSchedule = schedule;
            vm.OpenScheduleCmd.Execute(view).Subscribe();
            await WaitUntil(() => error);
        }
        view.Close();
    }

    [AvaloniaFact]
    public async Task Save_of_a_new_schedule_whose_task_was_deleted_meanwhile_shows_the_error_and_keeps_the_editor_open()
    {
        await MainWindow();
        var tasks = Get<ITasksServiceV2>();
        var existing = await tasks.GetTask(1);
        var task = Get<ITaskModelFabric>().CreateTaskM(await tasks.AddTask(new TaskCreate { Title = "Deleted before the save", WorkTypeId = existing.WorkTypeId,
            PriorityId = existing.PriorityId, StatusId = existing.StatusId, AssignedOrganizationId = existing.AssignedOrganizationId }));
        var editor = ScheduleTests.NewEditor(new Timetable(), new[] { task });
        var window = new ScheduleEditV { DataContext = editor };
        window.Show();
        await editor.Init();
        await tasks.DeleteTask(task.Id);
        editor.Name = "Schedule of a deleted task";
        editor.WeeklyM.WeeklyPatterns.First(p => p.DayOfWeek == DayOfWeek.Friday).IsChecked = true;

        var error = false;
        using (Opened<Window>(w => error |= w.Title == Get<ILocalizationService>()["Error"]))
        using (AnswerDialogs())
        {
            editor.SaveCmd.Execute(window);
            await WaitUntil(() => error);
        }
        Assert.True(window.IsVisible);
        Assert.Empty((await Get<ITimetableServices>().GetTimeTables(new() { ScheduleSearch = "Schedule of a deleted task" })).List);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Preview_calendar_shows_the_run_times_of_the_pattern_and_leaves_holidays_without_runs()
    {
        await MainWindow();
        var editor = new ScheduleEditVM(new Timetable(), null, Get<ILogger<ScheduleEditVM>>(), Get<ILocalizationService>(), Get<IDialogOpenService>(),
            Get<ITasksServiceV2>(), Get<IAppDictionariesService>(), Get<ITaskCreationWindowFabric>(), Get<ITaskModelFabric>(),
            Get<IProgressBarServiceFabric>().CreateProgressBarService(), Get<ICurrentUserProvider>(), TestApp.Services);
        var window = new ScheduleEditV { DataContext = editor };
        window.Show();
        await editor.Init();
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var tuesdays = Enumerable.Range(0, DateTime.DaysInMonth(month.Year, month.Month)).Select(d => month.AddDays(d))
            .Where(d => d.DayOfWeek == DayOfWeek.Tuesday).ToList();
        editor.WeeklyM.WeeklyPatterns.First(p => p.DayOfWeek == DayOfWeek.Tuesday).IsChecked = true;
        editor.TimesM.NewTime = new TimeSpan(10, 30, 0);
        editor.TimesM.AddNewTimeCmd.Execute(null);
        // The first Tuesday's day of the month is a holiday.
        editor.MonthHolidayM.Dates[tuesdays[0].Day - 1].IsChecked = true;

        TimetablePreviewV? preview = null;
        using (Opened<TimetablePreviewV>(w => preview ??= w))
        {
            editor.PreviewCmd.Execute(window);
            await WaitUntil(() => preview?.DataContext is TimetablePreviewVM { Dates: not null });
        }

        var cells = ((TimetablePreviewVM)preview!.DataContext!).Dates.Where(c => c.TrueMonth).ToList();
        Assert.Equal(tuesdays.Skip(1), cells.Where(c => c.Times != null).Select(c => c.Date));
        Assert.All(cells.Where(c => c.Times != null), c => Assert.Equal(new[] { new TimeSpan(10, 30, 0) }, c.Times));
        Assert.NotEqual(cells.First(c => c.Date == tuesdays[1]).BackgroundBrush, cells.First(c => c.Date == tuesdays[0]).BackgroundBrush);
        preview.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Restart_of_a_failed_run_in_the_day_list_creates_its_task()
    {
        // The seed's schedule has a run on 26.11.2026 whose task could not be created.
        var failedDay = new DateTime(2026, 11, 26);
        var (vm, view) = await ScheduleTests.OpenList();
        // The day's runs as a click on the day opens them (SchedulesStatVM.ChangeDateSelected); the click itself asks
        // the desktop lifetime for its owner window, which the headless test has not.
        var runRequest = vm.ScheduleFilterVM.GetScheduleRunRequest();
        var day = new ScheduleStatListV();
        day.DataContext = new ScheduleStatListVM(Get<ILogger<ScheduleStatListVM>>(), Get<ITimerServiceFabric>().GetTimerService(),
            Get<IAppDictionariesService>(), Get<IOpenScheduleDialog>(), Get<IDialogOpenService>(), Get<ILocalizationService>(), Get<ITasksServiceV2>(),
            Get<ITaskModelFabric>(), Get<IProgressBarServiceFabric>().CreateProgressBarService(), vm.ScheduleFilterVM, day,
            await Get<ITimetableServices>().GetTimetableRuns(failedDay, runRequest), failedDay, Get<ITimetableServices>());
        day.Show();
        var dayVm = (ScheduleStatListVM)day!.DataContext!;
        var runs = day.FindControl<ListBox>("RunsList")!;
        runs.SelectedItem = runs.Items.Cast<IxleZo.Schedules.Models.ScheduleRunM>().First(r => r.Id == 1);
        await WaitUntil(() => dayVm.SelectedScheduleRun.ScheduleTasks.Any(t => t.FailText != null));
        dayVm.SelectedScheduleRun.SelectedScheduleTask = dayVm.SelectedScheduleRun.ScheduleTasks.First(t => t.FailText != null);

        using (AnswerDialogs())
        {
            dayVm.RestartScheduleCmd.Execute(day).Subscribe();
            await WaitUntil(() => dayVm.SelectedScheduleRun.ScheduleTasks.Any(t => t.IsTask && t.TemplateTaskId == 5));
        }
        day.Close();
        view.Close();
    }

    [AvaloniaFact]
    public async Task Checked_tasks_go_into_the_schedule_picked_in_the_list()
    {
        var main = await MainWindow();
        var timetables = Get<ITimetableServices>();
        var existing = await timetables.AddNewTimeTable(new TimetablesCreate { Title = "Existing schedule to add to", On = true });
        var tasks = Get<TasksVM>();
        var task = tasks.Tasks.First(t => !t.IsTemplate);
        task.IsChecked = true;
        await WaitUntil(() => tasks.AddToScheduleCmd.CanExecute(main));
        ScheduleListV? list = null;
        ScheduleEditV? editor = null;
        using (Opened<ScheduleListV>(w => list ??= w))
        using (Opened<ScheduleEditV>(w => editor ??= w))
        {
            tasks.AddToScheduleCmd.Execute(main);
            await WaitUntil(() => list?.DataContext is ScheduleListVM l && l.Schedules.Any(s => s.Id == existing.Id));
            var listVm = (ScheduleListVM)list!.DataContext!;
            listVm.SelectedSchedule = listVm.Schedules.First(s => s.Id == existing.Id);
            listVm.OpenScheduleCmd.Execute(list).Subscribe();
            await WaitUntil(() => editor?.DataContext is ScheduleEditVM vm && vm.Templates.Any(t => t.Id == task.Id));
        }

        var edit = (ScheduleEditVM)editor!.DataContext!;
        edit.WeeklyM.WeeklyPatterns.First(p => p.DayOfWeek == DayOfWeek.Monday).IsChecked = true;
        edit.SaveCmd.Execute(editor);
        await WaitUntil(() => timetables.GetTimeTable(existing.Id).Result.TemplateIds.Contains(task.Id));
        await timetables.DeleteTimetable(existing.Id);
        task.IsChecked = false;
    }

    [AvaloniaFact]
    public async Task Export_writes_the_chosen_custom_fields_of_each_task_after_its_columns()
    {
        await MainWindow();
        var timetable = (await Get<ITimetableServices>().GetTimeTables(new() { ScheduleSearch = "Еженедельный осмотр освещения" })).List.First();
        var task = Get<ITaskModelFabric>().CreateTaskM(await Get<ITasksServiceV2>().GetTask(1));
        var week = new DateTime(2026, 12, 1);

        using var stream = await Get<IScheduleExportServices>().Export(timetable, week, week.AddDays(6), new ExportFieldsM(new List<CustomField>(), true),
            new[] { new CustomField { Id = 1, Name = "Номер опоры" } }, new List<Models.TaskModels.TaskM> { task }, new(), CancellationToken.None);

        var sheet = new XLWorkbook(stream).Worksheet(2);
        Assert.Equal("Номер опоры", sheet.Cell("G1").GetString());
        Assert.Equal(new[] { "L-102", "L-102" }, new[] { sheet.Cell("G2").GetString(), sheet.Cell("G3").GetString() });
    }
}
