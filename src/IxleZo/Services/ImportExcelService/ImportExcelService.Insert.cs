using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using Microsoft.Extensions.Logging;
using WebException = CerebellumRestLib.Helpers.WebException;

namespace IxleZo.Services.ImportExcelService;

internal partial class ImportExcelService
{
    /// <summary>
    /// Creates a task for each spreadsheet row, in the same way UpdateTasksFromExcel edits them: a row whose
    /// required custom fields (for its work type) are empty, or that the server refuses, is reported in Errors
    /// with its row number, and the other rows are created. Faults of the sheet itself (ExcelImportException)
    /// are shown and nothing is created.
    /// </summary>
    public async Task ImportTasksFromExcel(DataTable dataTable, Dictionary<string, ExcelField> matchedFields,
        Dictionary<string, string> matchedGeomFields, Window window, int creatorOrganisationId,
        IProgressBarService progressBarService, bool isTemplate)
    {
        _logger.LogInformation("Import tasks from excel");
        _errors = string.Empty;

        CancellationTokenSource cancelTokenSource = new();
        UserTask taskDescription = new(progressBarService, _ls.Localize("TasksImportReportProgressEmpty"),
            cancelTokenSource);

        try
        {
            progressBarService.AddUserTask(taskDescription);

            StringBuilder errorList = new();
            int counter = 0;
            int uploadCount = 0;

            List<ImportedTask> tasksReady = await _excelTaskImporter.GetInsertTasks(dataTable, matchedFields,
                matchedGeomFields, creatorOrganisationId, cancelTokenSource.Token);

            if (!await ContinueWithDuplicatePoints(window))
                return;

            foreach (ImportedTask newsEntry in tasksReady)
            {
                if (cancelTokenSource.IsCancellationRequested)
                {
                    _logger.LogDebug("Import tasks cancelled");
                    break;
                }

                taskDescription.Caption = _ls.Localize("TasksImportReportProgress", counter++, tasksReady.Count);
                taskDescription.Progress = (double)counter / tasksReady.Count;

                try
                {
                    var fields = newsEntry.TaskUnitCreate.Fields;
                    var missing = GetCustomFields(Convert.ToInt32(newsEntry.TaskUnitCreate.WorkTypeId))
                        .Where(f => fields == null || !fields.TryGetValue(f.Translit, out var v) ||
                                    string.IsNullOrWhiteSpace(v?.Value?.ToString()))
                        .Select(f => f.Name).Distinct().ToList();
                    if (missing.Any())
                    {
                        errorList.AppendLine($"[{newsEntry.RowNumber}] {newsEntry.TaskUnitCreate.Title}:");
                        errorList.AppendLine("\t" + _ls.Localize("RequiredFieldsErrorExcelImport", string.Join(", ", missing)));
                        errorList.AppendLine(string.Empty);
                        continue;
                    }

                    await _taskService.AddTask(newsEntry.TaskUnitCreate);
                    uploadCount++;
                }
                catch (WebException e) when (e.StatusCode == HttpStatusCode.BadGateway ||
                                             e.StatusCode == HttpStatusCode.GatewayTimeout)
                {
                    await _dialogWindowsService.Show(e.Message, _ls.Loc("ImportExcelError"),
                        EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                    break;
                }
                catch (Exception ex)
                {
                    errorList.AppendLine($"[{newsEntry.RowNumber}] {newsEntry.TaskUnitCreate.Title}:");
                    errorList.AppendLine("\t" + ex.Message);
                    errorList.AppendLine(string.Empty);
                }
            }

            if (!string.IsNullOrWhiteSpace(errorList.ToString()))
            {
                _errors = _ls.Localize("ImportUpdateExcelSuccessCount", uploadCount, tasksReady.Count) +
                          Environment.NewLine + Environment.NewLine + errorList;
                return;
            }
            await _dialogWindowsService.Show(_ls.Localize("ImportUpdateExcelSuccess", uploadCount),
                _ls["ImportExcelTitle"], EMessageBoxButton.OK, EMessageBoxImage.Information, window);
        }
        catch (ExcelImportException exi)
        {
            await _dialogWindowsService.ShowErrors(window, exi.ErrorLog, _ls.Loc("ImportExcelError"), null);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in ImportTasksFromExcel");
            await _dialogWindowsService.Show(_ls["ImportExcelError"] + Environment.NewLine + e.Message,
                _ls["ImportExcelTitle"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
        }
        finally
        {
            progressBarService.RemoveUserTask(taskDescription);
        }
    }
}
