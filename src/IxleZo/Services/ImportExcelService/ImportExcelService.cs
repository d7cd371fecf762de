/*
 * Updates existing tasks from a spreadsheet table that has already been matched to task fields.
 * The importer turns the rows into update records, and the user may be asked whether to go on when
 * rows with repeated points were skipped. Each record's task is then fetched and checked against
 * the current user's rights. An edit request is filled field by field and sent only when something
 * changed. Per-row problems are collected into a text report exposed through Errors instead of a
 * dialog, while progress is shown through a user task that is always removed at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Net;
using System.Text;
using Avalonia.Controls;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Controls.OrgSelected.Abstract;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using WebException = CerebellumRestLib.Helpers.WebException;

namespace IxleZo.Services.ImportExcelService;
using TaskEdit = CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit;

internal partial class ImportExcelService : IImportExcelService
{
    private readonly ILogger<ImportExcelService> _logger;
    private readonly ILocalizationService _ls;
    private readonly ITasksServiceV2 _taskService;
    private readonly IDialogOpenService _dialogWindowsService;
    private readonly ITaskModelFabric _taskModelFabric;
    private readonly IExcelTaskImporter _excelTaskImporter;
    private readonly IAppDictionariesService _modelDictionariesProvider;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly IOrgSelectedService _orgSelectedService;
    private readonly ICapabilitiesHelper _capabilitiesHelper;
    private DataTable? _allDataTable;
    /// <summary>
    /// Report of the last UpdateTasksFromExcel run: null before any run, empty after a run with no
    /// row errors, and set to the summary plus error list when some row failed.
    /// </summary>
    private string? _errors;

    public ImportExcelService(ILogger<ImportExcelService> logger, ILocalizationService ls, ITasksServiceV2 taskService,
        IDialogOpenService dialogWindowsService, ITaskModelFabric taskModelFabric, IExcelTaskImporter excelTaskImporter,
        IAppDictionariesService modelDictionariesProvider, ICurrentUserProvider currentUserProvider,
        IOrgSelectedService orgSelectedService, ICapabilitiesHelper capabilitiesHelper)
    {
        _logger = logger;
        _ls = ls;
        _taskService = taskService;
        _dialogWindowsService = dialogWindowsService;
        _taskModelFabric = taskModelFabric;
        _excelTaskImporter = excelTaskImporter;
        _modelDictionariesProvider = modelDictionariesProvider;
        _currentUserProvider = currentUserProvider;
        _orgSelectedService = orgSelectedService;
        _capabilitiesHelper = capabilitiesHelper;
    }

    public async Task UpdateTasksFromExcel(DataTable dataTable, Dictionary<string, ExcelField> matchedFields,
        Dictionary<string, string> matchedGeomFields, Window window, IProgressBarService progressBarService,
        bool resetEmptyFields)
    {
        _logger.LogInformation("Update tasks from excel");
        // Cleared first so a report from a previous run never survives an early return, a cancel
        // or an exception.
        _errors = string.Empty;

        // The source goes to the progress task and its token to the importer; the loop checks it
        // only before each task, so a cancel never interrupts a request already sent.
        CancellationTokenSource cancelTokenSource = new();
        UserTask taskDescription = new(progressBarService, _ls.Localize("TasksImportReportProgressEmpty"),
            cancelTokenSource);

        try
        {
            progressBarService.AddUserTask(taskDescription);

            StringBuilder errorList = new();
            int counter = 0;

            List<ImportedTask> tasksReady = await _excelTaskImporter.GetUpdateTasks(dataTable, matchedFields,
                matchedGeomFields, resetEmptyFields, cancelTokenSource.Token);

            // Runs after GetUpdateTasks, so it reports duplicates found while building that list.
            // The finally block still removes the progress task when the user declines.
            if (!await ContinueWithDuplicatePoints(window))
                return;

            StringBuilder localErrorList = new();

            // Shows "0 of N" while the first task is being fetched.
            taskDescription.Caption = _ls.Localize("TasksImportUpdateReportProgress", 0, tasksReady.Count);
            taskDescription.Progress = 0;

            int uploadCount = 0;

            foreach (ImportedTask newsEntry in tasksReady)
            {
                _logger.LogDebug("Start task '{taskId}' update", newsEntry.TaskId);

                // Reused for every row, so it must be cleared before errors of the next task are
                // gathered.
                localErrorList.Clear();

                if (cancelTokenSource.IsCancellationRequested)
                {
                    _logger.LogDebug("Import tasks cancelled");
                    break;
                }

                try
                {
                    // Post-increment: with 4 tasks, the first pass shows 0 of 4 in the caption but
                    // progress 0.25. Tasks later skipped for lack of rights are still counted.
                    taskDescription.Caption = _ls.Localize("TasksImportUpdateReportProgress", counter++, tasksReady.Count);
                    taskDescription.Progress = (double)counter / tasksReady.Count;

                    var task = await _taskService.GetTask((long)newsEntry.TaskId);

                    // Rights come from the freshly fetched task, so they reflect its current state
                    // on the server rather than the spreadsheet.
                    CapabilityRights taskCapability =
                        new CapabilityRights(_capabilitiesHelper.TaskUnitCapability(task.ConvertToTaskUnit()));

                    // Such rows are reported without a row number and do not count toward
                    // uploadCount.
                    if (!taskCapability.CanEdit)
                    {
                        errorList.AppendLine($"{_ls.Localize("Task")} {newsEntry.TaskId}:");
                        errorList.AppendLine("\t" + _ls.Localize("CantEditTask"));
                        errorList.AppendLine(string.Empty);
                        continue;
                    }

                    // The fields service compares the fetched task with the imported entry; each
                    // Filler gets the edit request, a permission flag and a label, and the service
                    // keeps HasChanged and the errors read after all fields are filled.
                    ExcelTaskUpdateFieldsService excelUpdateFieldsService = new ExcelTaskUpdateFieldsService(_ls, task, newsEntry);

                    TaskEdit taskEdit = new();

                    excelUpdateFieldsService.AssignedTo.Filler(taskEdit, taskCapability.CanAssignOrganisation, _ls.Loc("AssignedToOrganisation"));
                    excelUpdateFieldsService.AssignedToUser.Filler(taskEdit, taskCapability.CanAssignUser, _ls.Loc("Performer"));
                    excelUpdateFieldsService.Deadline.Filler(taskEdit, true, _ls.Loc("Deadline"));
                    excelUpdateFieldsService.Parent.Filler(taskEdit, taskCapability.CanUpdateParentTask, _ls.Loc("ParentTask"));
                    // Custom fields are the only group filled with an empty label.
                    excelUpdateFieldsService.CustomFields.Filler(taskEdit,
                        taskCapability.CanUpdate || taskCapability.CanUpdateCustomFields, string.Empty);
                    excelUpdateFieldsService.Title.Filler(taskEdit, true, _ls.Loc("Title"));
                    excelUpdateFieldsService.Text.Filler(taskEdit, true, _ls.Loc("TaskText"));
                    excelUpdateFieldsService.WorkType.Filler(taskEdit, true, _ls.Loc("WorkType"));
                    excelUpdateFieldsService.Priority.Filler(taskEdit, true, _ls.Loc("Priority"));
                    // CanEdit is already known to be true here because of the check above, so this
                    // flag is always true at this point.
                    excelUpdateFieldsService.Coordinates.Filler(taskEdit, taskCapability.CanEdit || taskCapability.CanUpdatePoint, _ls.Loc("TaskCoordinates"));
                    excelUpdateFieldsService.Status.Filler(taskEdit, taskCapability.CanAssignStage, _ls.Loc("State"));
                    excelUpdateFieldsService.ServiceObjectLayerId.Filler(taskEdit, true, _ls.Loc("ServiceObjectLayerId"));
                    excelUpdateFieldsService.ServiceObjectId.Filler(taskEdit, true, _ls.Loc("ServiceObject"));

                    // Unchanged tasks are neither sent nor counted, and they are not treated as
                    // errors.
                    if (excelUpdateFieldsService.HasChanged)
                    {
                        await _taskService.EditTask((long)newsEntry.TaskId, taskEdit, null);

                        uploadCount++;
                        _logger.LogDebug("Task '{taskID}' update complited", newsEntry.TaskId);
                    }

                    // Field errors are collected even when the edit was sent, so a task can be
                    // both uploaded and listed in the report.
                    string errorListResult = excelUpdateFieldsService.GetErrorsList();
                    if (!string.IsNullOrWhiteSpace(errorListResult))
                    {
                        localErrorList.AppendLine(errorListResult);
                    }
                }
                catch (WebException e) when (e.StatusCode == HttpStatusCode.BadGateway ||
                                             e.StatusCode == HttpStatusCode.GatewayTimeout)
                {
                    // A gateway failure shows the message and ends the loop; remaining tasks are
                    // not tried, and the summary below still runs with the counts reached so far.
                    await _dialogWindowsService.Show(e.Message,  _ls.Loc("BatchEditUpdateError"),
                        EMessageBoxButton.OK,
                        EMessageBoxImage.Error, window);
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is recorded for this row only and the loop moves on to the
                    // next task.
                    localErrorList.AppendLine("\t" + ex.Message);
                }

                if (localErrorList.Length != 0)
                {
                    // RowNumber lets the user find the failing spreadsheet row, for example "[12]
                    // Task '#345':".
                    errorList.AppendLine($"[{newsEntry.RowNumber}] {_ls.Localize("Task")} '#{newsEntry.TaskId}':");
                    errorList.AppendLine("\t" + localErrorList);
                    errorList.AppendLine(string.Empty);
                }
            }
            // With errors no dialog is shown; the caller must read Errors, which starts with a
            // count such as 3 of 5 uploaded.
            if (!string.IsNullOrWhiteSpace(errorList.ToString()))
            {
                _errors = _ls.Localize("ImportUpdateExcelSuccessCount", uploadCount, tasksReady.Count) +
                          Environment.NewLine + Environment.NewLine + errorList;
                return;
            }
            // Also reached after a cancel or a gateway break when no row had errors, so the count
            // can be lower than the number of records.
            await _dialogWindowsService.Show(_ls.Localize("ImportUpdateExcelSuccess", uploadCount),
                _ls["ImportExcelTitle"], EMessageBoxButton.OK, EMessageBoxImage.Information, window);
        }
        catch (ExcelImportException exi)
        {
            // Failures the importer raises as ExcelImportException carry their own log and are
            // shown as a list rather than a single message.
            await _dialogWindowsService.ShowErrors(window, exi.ErrorLog, _ls.Loc("BatchEditUpdateError"), null);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in UpdateTasksFromExcel");
            await _dialogWindowsService.Show(_ls["ImportExcelError"] + Environment.NewLine + e.Message,
                _ls["ImportExcelTitle"],
                EMessageBoxButton.OK, EMessageBoxImage.Error, window);
        }
        finally
        {
            // Runs on every path, including the early return when the user declines to continue.
            progressBarService.RemoveUserTask(taskDescription);
        }
    }

    public string? Errors => _errors;

    /// <summary>
    /// Asks whether to go on when the last Get*Tasks run skipped rows with repeated points.
    /// </summary>
    private async Task<bool> ContinueWithDuplicatePoints(Window window)
    {
        // Reads what the importer found during its last run, so it is only meaningful after
        // GetUpdateTasks has finished.
        string? duplicatePoints = _excelTaskImporter.CheckDuplicatePoints();

        // A null or blank result means nothing was skipped, and the method returns true without
        // asking.
        if (!string.IsNullOrWhiteSpace(duplicatePoints))
        {
            duplicatePoints = duplicatePoints + Environment.NewLine + _ls.Loc("Continue") + "?";

            // Only an explicit No stops the import; any other dialog result continues.
            if (await _dialogWindowsService.Show(duplicatePoints,
                    _ls.Loc("DuplicatePointsGeometricField"),
                    EMessageBoxButton.YesNo,
                    EMessageBoxImage.Question, window) == EMessageBoxResult.No)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the required custom fields for task type id, or for every type when IsForAll is set.
    /// Each matching field is added once, whatever NewsTypeIds holds.
    /// </summary>
    private List<CustomField> GetCustomFields(int id)
    {
        List<CustomField> requiredFields = new();

        foreach (CustomField field in _modelDictionariesProvider.GetCustomFields().Select(x => x.GetModel()))
        {
            // A field that is not required is skipped even when it applies to every type.
            if (!field.IsRequired) continue;
            if (field.IsForAll == true)
            {
                requiredFields.Add(field);
                continue;
            }
            // The break stops after the first match, so for id 3 a field listed for types 1, 3 and
            // 3 is added a single time.
            foreach (int taskType in field.NewsTypeIds)
            {
                if (field.IsForAll == true ||
                    taskType == id)
                {
                    requiredFields.Add(field);
                    break;
                }
            }
        }

        return requiredFields;
    }
}
