using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ClosedXML.Excel;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Models.Schedule;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.TimeService;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Schedules.Converters;
using IxleZo.Schedules.ExcelServices;
using IxleZo.Schedules.ExcelServices.Import;
using IxleZo.Schedules.Models;
using IxleZo.Schedules.ViewModels;
using IxleZo.Schedules.Views;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Models;
using IxleZo.Services.SettingsManagerService;
using IxleZo.Services.TaskCreationFabric;
using IxleZo.ViewModels;
using Microsoft.Extensions.Logging;
using Xunit;
using static IxleZo.Client.Tests.TestApp;

namespace IxleZo.Client.Tests;

/// <summary>
/// Schedules (the task server's timetables): the list, the editor, the run-count calendar, Excel export and the
/// pattern and date rules they rest on.
/// </summary>
public class ScheduleTests
{
    private const string SeedSchedule = "Еженедельный осмотр освещения";

    internal static async Task<(ScheduleListVM Vm, ScheduleListV View)> OpenList()
    {
        await MainWindow();
        var view = new ScheduleListV();
        var vm = new ScheduleListVM(TestApp.Services, Get<ILocalizationService>(), Get<IDialogOpenService>(), Get<IAppDictionariesService>(),
            Get<ITasksServiceV2>(), Get<ITaskCreationWindowFabric>(), Get<ITaskModelFabric>(), Get<ICurrentUserProvider>(),
            Get<IProgressBarServiceFabric>(), Get<ISchedulesStat>(), Get<TasksVM>(), Get<ISettingsManagerService>(), true);
        view.DataContext = vm;
        view.Show();
        await vm.Load(Get<ILogger<ScheduleFilterVM>>(), Get<ITimeService>(), view);
        return (vm, view);
    }

    internal static ScheduleEditVM NewEditor(Timetable timetable, IEnumerable<Models.TaskModels.TaskM>? tasks = null) =>
        new(timetable, tasks, Get<ILogger<ScheduleEditVM>>(), Get<ILocalizationService>(), Get<IDialogOpenService>(), Get<ITasksServiceV2>(),
            Get<IAppDictionariesService>(), Get<ITaskCreationWindowFabric>(), Get<ITaskModelFabric>(),
            Get<IProgressBarServiceFabric>().CreateProgressBarService(), Get<ICurrentUserProvider>(), TestApp.Services);

    [AvaloniaFact]
    public async Task Schedule_list_shows_the_seed_schedule_and_its_title_filter_hides_it()
    {
        var (vm, view) = await OpenList();
        Assert.Contains(vm.Schedules, s => s.Title == SeedSchedule);

        vm.ScheduleFilterVM.ScheduleTitle = "no such schedule";
        vm.ScheduleFilterVM.ApplyFilterCmd.Execute().Subscribe();
        await WaitUntil(() => vm.Schedules.Count == 0);
        view.Close();
    }

    [AvaloniaFact]
    public async Task Clearing_the_schedule_filter_unticks_its_contracts()
    {
        var (vm, view) = await OpenList();
        vm.ScheduleFilterVM.Contracts.First().IsChecked = true;

        vm.ScheduleFilterVM.ClearFilterCmd.Execute().Subscribe();
        Assert.Empty(vm.ScheduleFilterVM.GetRequestList().ContractIds);
        view.Close();
    }

    [AvaloniaFact]
    public async Task Run_count_calendar_counts_the_seed_schedule_runs_of_the_month()
    {
        var (vm, view) = await OpenList();
        var month = vm.SchedulesStat.SchedulesStatMonth.CurrentMonthVM;
        // Mondays and Thursdays at 09:00, one template: every such day of the month has one run.
        await WaitUntil(() => month.Dates.Any(d => d.Stats.Any()));
        Assert.All(month.Dates.Where(d => d.TrueMonth && d.Stats.Any()),
            d => Assert.Contains(d.Date.DayOfWeek, new[] { DayOfWeek.Monday, DayOfWeek.Thursday }));
        view.Close();
    }

    [AvaloniaFact]
    public async Task Schedule_editor_saves_a_new_weekly_schedule_and_reopens_it()
    {
        await MainWindow();
        var editor = NewEditor(new Timetable());
        var window = new ScheduleEditV { DataContext = editor };
        window.Show();
        await editor.Init();
        editor.Name = "Editor test schedule";
        editor.WeeklyM.WeeklyPatterns.First(p => p.DayOfWeek == DayOfWeek.Tuesday).IsChecked = true;
        editor.TimesM.NewTime = new TimeSpan(10, 30, 0);
        editor.TimesM.AddNewTimeCmd.Execute(null);

        editor.SaveCmd.Execute(window);
        var timetables = Get<ITimetableServices>();
        Timetable? saved = null;
        await WaitUntil(() => (saved = timetables.GetTimeTables(new() { ScheduleSearch = "Editor test schedule" }).Result.List.FirstOrDefault()) != null);

        var reopened = NewEditor(await timetables.GetTimeTable(saved!.Id));
        await reopened.Init();
        Assert.Equal("Editor test schedule", reopened.Name);
        Assert.True(reopened.WeeklyM.WeeklyPatterns.Single(p => p.DayOfWeek == DayOfWeek.Tuesday).IsChecked);
        Assert.Contains(reopened.TimesM.Times, t => t.Time == new TimeSpan(10, 30, 0));
        await timetables.DeleteTimetable(saved.Id);

        // Opened after it was deleted: loading fails and says so, and closing the editor still disposes it.
        var deleted = NewEditor(saved);
        await Assert.ThrowsAnyAsync<Exception>(deleted.Init);
        deleted.Dispose();
    }

    [AvaloniaFact]
    public async Task Select_all_in_the_editor_checks_only_the_rows_of_the_open_tab()
    {
        await MainWindow();
        var tasks = Get<ITasksServiceV2>();
        var fabric = Get<ITaskModelFabric>();
        // A template task and a plain one: the editor opens on the tasks tab, the template is on the other.
        var editor = NewEditor(new Timetable(), new[] { fabric.CreateTaskM(await tasks.GetTask(5)), fabric.CreateTaskM(await tasks.GetTask(1)) });
        await editor.Init();

        editor.CheckAllLoadedCommand.Execute().Subscribe();
        Assert.Equal(editor.TasksOnly, editor.Templates.Where(t => t.IsChecked));
        editor.Dispose();
    }

    [AvaloniaFact]
    public async Task Checked_tasks_go_into_a_new_schedule_as_its_template_tasks()
    {
        var main = await MainWindow();
        var tasks = Get<TasksVM>();
        var task = tasks.Tasks.First(t => !t.IsTemplate);
        task.IsChecked = true;
        ScheduleEditV? editor = null;
        using var opened = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => editor ??= sender as ScheduleEditV);

        tasks.AddToNewScheduleCmd.Execute(main).Subscribe();
        await WaitUntil(() => editor?.DataContext is ScheduleEditVM vm && vm.Templates.Any(t => t.Id == task.Id));
        var vm = (ScheduleEditVM)editor!.DataContext!;
        vm.Name = "Schedule of checked tasks";
        vm.WeeklyM.WeeklyPatterns.First(p => p.DayOfWeek == DayOfWeek.Friday).IsChecked = true;
        vm.SaveCmd.Execute(editor);

        var timetables = Get<ITimetableServices>();
        Timetable? saved = null;
        await WaitUntil(() => (saved = timetables.GetTimeTables(new() { ScheduleSearch = "Schedule of checked tasks" }).Result.List.FirstOrDefault()) != null);
        Assert.Contains(task.Id, saved!.TemplateIds);
        await timetables.DeleteTimetable(saved.Id);
        task.IsChecked = false;
    }

    [AvaloniaFact]
    public async Task Export_writes_the_schedule_and_its_patterns_to_an_excel_file()
    {
        await MainWindow();
        var timetable = (await Get<ITimetableServices>().GetTimeTables(new() { ScheduleSearch = SeedSchedule })).List.First();
        var export = Get<IScheduleExportServices>();
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        using var stream = await export.Export(timetable, month, month.AddMonths(1).AddDays(-1), new ExportFieldsM(new List<CustomField>(), true),
            new List<CustomField>(), new List<Models.TaskModels.TaskM>(), new(), CancellationToken.None);

        using var workbook = new XLWorkbook(stream);
        var sheet = workbook.Worksheet(1);
        Assert.Equal(SeedSchedule, sheet.Cell("A3").GetString());
        Assert.Equal("09:00", sheet.Cell("I3").GetString());
        Assert.Equal("MONDAY, THURSDAY", sheet.Cell("J3").GetString());
        Assert.Equal("31.12, 01.01", sheet.Cell("P3").GetString());
    }

    [AvaloniaFact]
    public async Task Import_turns_the_sheet_rows_of_one_task_into_a_schedule_of_their_dates_and_times()
    {
        await MainWindow();
        var ls = Get<ILocalizationService>();
        var file = Path.Combine(Home, "schedules.xlsx");
        var columns = new[] { "Title", "WorkType", "Priority", "LaunchDate", "LaunchTime" };
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Import");
            for (var c = 0; c < columns.Length; c++)
                sheet.Cell(1, c + 1).Value = columns[c];
            var row = 2;
            foreach (var date in new[] { "2027-01-11", "2027-01-18", "2027-01-25" })
            foreach (var time in new[] { "09:00", "15:00" })
            {
                var values = new[] { "Imported inspection", "Ремонт опоры", "Средний", date, time };
                for (var c = 0; c < values.Length; c++)
                    sheet.Cell(row, c + 1).Value = values[c];
                row++;
            }
            book.SaveAs(file);
        }

        // The sheet as the import preview hands it on: its columns matched to the schedule's fields.
        var table = new System.Data.DataTable();
        using (var book = new XLWorkbook(file))
        {
            var sheet = book.Worksheet(1);
            foreach (var column in columns)
                table.Columns.Add(column);
            foreach (var row in sheet.RowsUsed().Skip(1))
                table.Rows.Add(columns.Select((_, c) => (object)row.Cell(c + 1).GetString()).ToArray());
        }
        var matched = new Dictionary<string, DesktopCoreLib.Models.Schedule.Import.ExcelField>
        {
            ["Title"] = new(ls["Title"]),
            ["WorkType"] = new(ls["WorkType"]),
            ["Priority"] = new(ls["Priority"]),
            ["LaunchDate"] = new(ls["LaunchDate"], DesktopCoreLib.Models.Schedule.Import.ExcelFieldType.Schedule),
            ["LaunchTime"] = new(ls["LaunchTime"], DesktopCoreLib.Models.Schedule.Import.ExcelFieldType.Schedule),
        };

        var tasks = await Get<IExcelProcessingServices>().GetExcelTasks(Get<IxleZo.Services.ExcelServices.ScheduleExcelFieldsMapplingServices>(),
            table, matched, new(), 1, CancellationToken.None, null);
        var schedules = Get<IxleZo.Services.ExcelServices.IProcesingScheduleImportedTask>()
            .Processing(tasks.OfType<DesktopCoreLib.Models.Import.ScheduleImportedTask>(), new CancellationTokenSource());

        var schedule = Assert.Single(schedules);
        Assert.Equal("Imported inspection", schedule.Schedules.Single().TaskUnitCreate.Title);
        Assert.Equal(new[] { 11, 18, 25 }, schedule.Dates.Select(d => d.Day).OrderBy(d => d));
        Assert.Equal(new[] { new TimeSpan(9, 0, 0), new TimeSpan(15, 0, 0) }, schedule.Times.OrderBy(t => t));
    }

    [AvaloniaFact]
    public async Task Import_keeps_a_row_with_custom_fields_after_an_equal_row_without_them()
    {
        await MainWindow();
        DesktopCoreLib.Models.Import.ScheduleImportedTask Row() => new()
        {
            TaskUnitCreate = new TaskCreate { Title = "Imported pole check" },
            LaunchDate = new DateTime(2027, 1, 11),
            Time = new TimeSpan(9, 0, 0),
        };
        var rows = new[] { Row(), Row() };
        rows[1].TaskUnitCreate.Fields["nomer_opory"] = new CerebellumRestLib.Models.JSON.Entities.V2.CustomFieldValue(1, "A-1");

        var schedules = Get<IxleZo.Services.ExcelServices.IProcesingScheduleImportedTask>().Processing(rows, new CancellationTokenSource());

        Assert.Equal(2, schedules.Count);
        Assert.Contains(schedules, s => s.Schedules.Single().TaskUnitCreate.Fields.ContainsKey("nomer_opory"));
    }

    [AvaloniaFact]
    public void Run_status_follows_the_created_task_its_failure_and_the_run_time()
    {
        TimetableTaskInfo RunOf(DateTime at, TimetableTask? task = null, string? fail = null) => new()
        {
            Run = new Run { Date = at.ToString("yyyy-MM-dd"), Time = at.ToString("HH:mm") },
            Task = task,
            Template = new TimetableTask { Id = 1 },
            Fail = fail,
        };

        Assert.Equal(ScheduleStatus.Pending, new ScheduleTaskM(null, RunOf(DateTime.Now.AddHours(2))).RunStatus);
        Assert.Equal(ScheduleStatus.New, new ScheduleTaskM(null, RunOf(DateTime.Now.AddDays(-1))).RunStatus);
        Assert.Equal(ScheduleStatus.New, new ScheduleTaskM(null, RunOf(DateTime.Now.AddHours(2), fail: "no template")).RunStatus);
        Assert.Equal(ScheduleStatus.Checked, new ScheduleTaskM(null, RunOf(DateTime.Now.AddDays(-1), new TimetableTask { Stage = 2 })).RunStatus);
        Assert.Equal(ScheduleStatus.Started, new ScheduleTaskM(null, RunOf(DateTime.Now.AddDays(-1), new TimetableTask { Stage = 1 })).RunStatus);
    }

    [AvaloniaFact]
    public void Day_stats_fold_missed_working_and_done_runs_and_list_only_counted_states()
    {
        var day = new DateSchedulesStatM(12, new DateTime(2026, 12, 3), _ => { });

        day.SetStat(new TimetableStat { New = 1, Missed = 2, WorkingNotExpired = 3, DoneExpired = 4, Planned = 5 });

        Assert.Equal(
            new[] { (ScheduleStatus.Planned, 5), (ScheduleStatus.New, 3), (ScheduleStatus.Started, 3), (ScheduleStatus.Checked, 4) }.OrderBy(s => s.Item1),
            day.Stats.Select(s => (s.Stat, s.Count)).OrderBy(s => s.Item1));
    }

    [AvaloniaFact]
    public void Weekly_pattern_reads_and_writes_upper_case_day_names_from_monday_to_sunday()
    {
        var weekly = new WeeklyM(new TimetablePattern { On = true, Value = new() { "SUNDAY", "MONDAY" } });
        Assert.Equal(new[] { "MONDAY", "SUNDAY" }, weekly.GetCreatePattern().Value);

        weekly.SelectOnlyWeekdaysCmd.Execute(null);
        Assert.Equal(new[] { "MONDAY", "TUESDAY", "WEDNESDAY", "THURSDAY", "FRIDAY" }, weekly.GetCreatePattern().Value);
        Assert.Equal(new[] { "SATURDAY", "SUNDAY" }, Weekends());

        static List<string> Weekends()
        {
            var holidays = new WeeklyM(isWeekays: false);
            holidays.SelectOnlyWeekdaysCmd.Execute(null);
            return holidays.GetCreatePattern().Value;
        }
    }

    [AvaloniaFact]
    public void Monthly_yearly_and_one_off_patterns_write_day_numbers_day_month_and_coming_dates()
    {
        var monthly = new MonthlyM(new TimetablePattern { On = true, Value = new() { "15", "3" } });
        monthly.Dates[19].IsChecked = true;
        Assert.Equal(new[] { "3", "15", "20" }, monthly.GetCreatePattern().Value);

        Assert.Equal(new[] { "31.12" }, new YearlyM(new TimetablePattern { On = true, Value = new() { "31.12" } }).GetCreatePattern().Value);
        // A yearly 29 February is listed in a year without that day too.
        var leapDay = new DesktopCoreLib.Domain.Schedule.TimetableM(new Timetable { Weekdays = new() { new Day { YearlyPatterns = new() { new TimetablePattern { On = true, Value = new() { "01.03", "29.02" } } } } } });
        Assert.Equal(new[] { "29.02", "01.03" }, leapDay.YearlyDays.Select(d => d.ToString("dd.MM")));
        var leapYearly = new YearlyM(new TimetablePattern { On = true, Value = new() { "29.02", "01.03" } });
        Assert.Equal(new[] { "01.03", "29.02" }, leapYearly.GetCreatePattern().Value.Order());
        Assert.False(leapYearly.HasChange());
        // December's grid runs into next January; an early-January day is still written once.
        Assert.Equal(new[] { "05.01" }, new YearlyM(new TimetablePattern { On = true, Value = new() { "05.01" } }).GetCreatePattern().Value);

        // One-off dates already past are dropped when the schedule is saved.
        var today = DateTime.Today;
        var calendar = new CalendarVM(today.Year, new TimetablePattern { On = true, Value = new() { today.ToString("dd.MM.yyyy"), $"01.01.{today.Year}" } });
        Assert.Equal(new[] { today.ToString("dd.MM.yyyy") }, calendar.GetCreatePattern().Value.Distinct());
    }

    [AvaloniaFact]
    public void A_saved_pattern_reports_a_change_only_when_its_days_differ()
    {
        Assert.False(new WeeklyM(new TimetablePattern { On = true, Value = new() { "MONDAY" } }).HasChange());

        var monthly = new MonthlyM(new TimetablePattern { On = true, Value = new() { "3" } });
        monthly.Dates[19].IsChecked = true;
        Assert.True(monthly.HasChange());

        var yearly = new YearlyM(new TimetablePattern { On = true, Value = new() { "01.01" } });
        yearly.Months[0].Dates[14].IsChecked = true;
        Assert.True(yearly.HasChange());

        var year = DateTime.Today.Year;
        var calendar = new CalendarVM(year, new TimetablePattern { On = true, Value = new() { $"01.01.{year}", $"02.01.{year}" } });
        calendar.SetDates(new[] { new DateTime(year, 1, 3) });
        Assert.True(calendar.HasChange);
        calendar.ClearAllCmd.Execute("True").Subscribe();
        Assert.True(calendar.HasChange);
    }

    [AvaloniaFact]
    public void Review_period_splits_seconds_into_days_hours_minutes_and_keeps_the_others_on_change()
    {
        var period = new PeriodOfReviewM(90061);
        Assert.Equal((1, 1, 1), (period.Days, period.Hours, period.Minutes));

        period.Days = 2;
        Assert.Equal(2 * 86400 + 3600 + 60, period.Seconds);
    }

    [AvaloniaFact]
    public void Export_period_is_the_schedule_dates_and_only_repeating_patterns_make_a_cycle()
    {
        var export = new ScheduleExportServices(null, null);
        var once = new Timetable
        {
            StartDateTime = 1793491200,
            Weekdays = new() { new Day { On = true, RandomPatterns = new() { new TimetablePattern { On = true, Value = new() { "01.12.2026" } } } } },
        };
        Assert.False(export.GetSchedulePeriod(once, out var start, out _));
        Assert.NotNull(start);
        Assert.False(export.HasCycleSchedule(once));

        once.Weekdays[0].MonthlyPatterns.Add(new TimetablePattern { On = true, Value = new() { "15" } });
        Assert.True(export.HasCycleSchedule(once));
    }

    [AvaloniaFact]
    public void Deadline_of_a_schedule_card_shows_its_largest_whole_unit()
    {
        var converter = new ScheduleDeadlineConverter();
        Assert.Equal($"2 {LocalizationService.Current["HoursShort"]}", converter.Convert(7200, typeof(string), null, null));
        Assert.Equal($"1 {LocalizationService.Current["DaysShort"]}", converter.Convert(90061L, typeof(string), null, null));
    }
}
