using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Schedules.ExcelServices.Import;
using IxleZo.Schedules.ExcelServices.Import.Preview.VM;
using IxleZo.Schedules.ExcelServices.Import.VM;
using IxleZo.Schedules.ExcelServices.Import.Views;
using IxleZo.Services.ExcelServices;
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.Views;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ViewsService;

namespace IxleZo.Schedules.ExcelServices;

/// <summary>
/// Imports schedules from an Excel sheet: the columns are matched in the import preview (schedule fields:
/// launch date and time), the rows become tasks with their launch, rows of one task are grouped into schedules
/// (dates and times, ProcesingScheduleImportedTask), and each schedule, once the user has named it and chosen its
/// organisation, contract, period and review time (ScheduleImportVM), is created with its task as the template.
/// </summary>
internal class ScheduleImportServices : IScheduleImportServices
{
    private readonly ILocalizationService _ls;
    private readonly IProgressBarServiceFabric _progressBarServiceFabric;
    private readonly IAppDictionariesService _dictionaries;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly IExcelFileServices _excelFileServices;
    private readonly IExcelLoaderServices _excelLoaderServices;
    private readonly IViewsService _viewsService;
    private readonly IExcelProcessingServices _excelProcessingServices;
    private readonly IProcesingScheduleImportedTask _procesingScheduleImportedTask;
    private readonly ScheduleExcelFieldsMapplingServices _fieldsMapplingServices;
    private readonly ITasksServiceV2 _tasksService;
    private readonly ITimetableServices _timetableServices;

    public ScheduleImportServices(ILocalizationService ls, IProgressBarServiceFabric progressBarServiceFabric, IAppDictionariesService dictionaries,
        ICurrentUserProvider currentUserProvider, IExcelFileServices excelFileServices, IExcelLoaderServices excelLoaderServices,
        IViewsService viewsService, IExcelProcessingServices excelProcessingServices, IProcesingScheduleImportedTask procesingScheduleImportedTask,
        ScheduleExcelFieldsMapplingServices fieldsMapplingServices, ITasksServiceV2 tasksService, ITimetableServices timetableServices)
    {
        _ls = ls;
        _progressBarServiceFabric = progressBarServiceFabric;
        _dictionaries = dictionaries;
        _currentUserProvider = currentUserProvider;
        _excelFileServices = excelFileServices;
        _excelLoaderServices = excelLoaderServices;
        _viewsService = viewsService;
        _excelProcessingServices = excelProcessingServices;
        _procesingScheduleImportedTask = procesingScheduleImportedTask;
        _fieldsMapplingServices = fieldsMapplingServices;
        _tasksService = tasksService;
        _timetableServices = timetableServices;
    }

    public async Task<bool> ImportSchedules(string filePath, IProgressBarService? progressBarService, Window? window)
    {
        var preview = new ExcelSchedulePreviewVM(_ls, _progressBarServiceFabric, _dictionaries, _currentUserProvider,
            _excelFileServices, _excelLoaderServices, _viewsService);
        await preview.LoadTasksFromExcel(filePath);
        var previewView = new ExcelImportPreviewTableV { DataContext = preview };
        if (!await previewView.ShowDialog<bool>(window))
            return false;

        var cancellation = new CancellationTokenSource();
        var userTask = new UserTask(progressBarService, _ls["ImportSchedules"], cancellation);
        progressBarService?.AddUserTask(userTask);
        List<ImportSchedule> schedules;
        try
        {
            var creatorOrgId = preview.SelectedOrganisation?.Id ?? _currentUserProvider.GetCurrentUser().DepartamentId ?? 0;
            var tasks = await _excelProcessingServices.GetExcelTasks(_fieldsMapplingServices, preview.AllData, preview.MatchedFields,
                preview.MatchedGeomFields, creatorOrgId, cancellation.Token, progressBarService);
            if (tasks == null)
                return false;
            schedules = _procesingScheduleImportedTask.Processing(tasks.OfType<ScheduleImportedTask>(), cancellation);
        }
        finally
        {
            progressBarService?.RemoveUserTask(userTask);
        }

        var created = 0;
        foreach (var schedule in schedules)
        {
            var task = schedule.Schedules.First();
            var org = _dictionaries.GetOrganisationModels().FirstOrDefault(o => o.Id == task.TaskUnitCreate.OrganizationId);
            var importVM = new ScheduleImportVM(_currentUserProvider, _dictionaries, _ls, schedules.Count, org, task.TaskUnitCreate.Title);
            importVM.CronDateGenerator.FromDate = schedule.Dates.Min();
            importVM.CronDateGenerator.ToDate = schedule.Dates.Max();
            if (!await new ScheduleImportV { DataContext = importVM }.ShowDialog<bool>(window))
                continue;

            if (task.TaskUnitPoint != null)
                task.TaskUnitCreate.Point = new[] { task.TaskUnitPoint.Lon, task.TaskUnitPoint.Lat };
            var template = await _tasksService.AddTask(task.TaskUnitCreate);
            var create = importVM.GetScheduleAdded();
            // The imported runs: the sheet's dates as one-off dates, at the times found on all of them.
            create.Weekdays.Add(new Weekday
            {
                On = true,
                Times = schedule.Times.OrderBy(t => t).Select(t => new CreateTime { On = true, Time = t.ToString(@"hh\:mm") }).ToList(),
                RandomPatterns = new List<CreatePattern> { new() { On = true, Value = schedule.Dates.OrderBy(d => d).Select(d => d.ToString("dd.MM.yyyy")).ToList() } },
            });
            create.Templates.Add(new Template { Id = template.Id });
            await _timetableServices.AddNewTimeTable(create);
            created++;
        }

        return created > 0;
    }
}
