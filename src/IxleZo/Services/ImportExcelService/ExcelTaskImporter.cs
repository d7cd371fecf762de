/*
 * Turns rows of an Excel sheet, already loaded into a DataTable, into lists of ImportedTask
 * objects for creating or updating tasks, and validates each row. LoadData hands off to the
 * injected loader and keeps the returned column names, which CheckExistingColumn reads, so
 * LoadData has to run first. GetInsertTasks and GetUpdateTasks each reload contracts, pass them to
 * the mapping service, and send every row through one ExcelRowProcessingService with a fresh
 * custom-field collection. Rows the processor reports as duplicates are skipped, and
 * CheckDuplicatePoints afterwards returns the duplicate list it filled. Row errors are collected
 * and thrown together as one ExcelImportException once the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Text;
using ClosedXML.Excel;
using ActiveMapLayersRestAPI.Services.Abstract;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Services.ExcelServices;
using IxleZo.Services.ExportToExcelService;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace IxleZo.Services.ImportExcelService;

internal class ExcelTaskImporter : IExcelTaskImporter, IExcelLoaderServices
{
    private readonly TaskFieldsHelper _taskFieldsHelper;

    /// <summary>
    /// Column names to be treated as dates; the constructor adds to it the Russian names of custom
    /// fields whose format is "date".
    /// </summary>
    private readonly List<string> _datesFields;

    private readonly ExcelFieldsService _fieldsService;
    private readonly IGeocodingSearchService _geocodingSearchService;
    private readonly ILogger<ExcelTaskImporter> _logger;
    private readonly IAppDictionariesService _modelDictionariesProvider;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ILocalizationService _ls;
    private readonly ICustomFieldValueModelFabric _customFieldValueModelFabric;
    private readonly IExcelLoaderServices _excelLoaderServices;
    private readonly ExcelFieldsMapplingServices _excelFieldsMapplingServices;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Column names returned by the last LoadData call; null until LoadData has run.
    /// </summary>
    private List<string> _columns;
    /// <summary>
    /// Recreated at the start of each GetInsertTasks or GetUpdateTasks call and filled by the row
    /// processor during that call.
    /// </summary>
    private StringBuilder _duplicatePointsList;

    public ExcelTaskImporter(
        ILogger<ExcelTaskImporter> logger, 
        IAppDictionariesService modelDictionariesProvider,
        IGeocodingSearchService geocodingSearchService, 
        ICurrentUserProvider currentUserProvider,
        ILocalizationService localizationService,
        ICustomFieldValueModelFabric customFieldValueModelFabric,
        ExcelFieldsMapplingServices excelFieldsMapplingServices,
        IServiceProvider serviceProvider,
        IExcelLoaderServices excelLoaderServices)
    {
        _logger = logger;
        _modelDictionariesProvider = modelDictionariesProvider;
        _geocodingSearchService = geocodingSearchService;
        _currentUserProvider = currentUserProvider;

        // This fields service is shared with TaskFieldsHelper, the mapping service and every row
        // processor this class creates.
        _fieldsService = new ExcelFieldsService(_currentUserProvider);
        _datesFields = _fieldsService.DatesFields;
        _ls = localizationService;

        _excelLoaderServices = excelLoaderServices;

        _customFieldValueModelFabric = customFieldValueModelFabric;
        _taskFieldsHelper = new TaskFieldsHelper(_fieldsService, _ls, _modelDictionariesProvider, _geocodingSearchService,
            _currentUserProvider);
        _excelFieldsMapplingServices = excelFieldsMapplingServices;
        // Only custom fields whose Format is exactly "date" at construction time are added, so
        // their columns get the same date handling as the built-in date fields.
        _datesFields.AddRange(_modelDictionariesProvider.GetCustomFields().Where(x =>
            x.Format == "date").Select(x => x.NameRus));
        _serviceProvider = serviceProvider;
    }


    /// <summary>
    /// Checks every cell in a column whose name equals a custom field's Name and adds a localized
    /// message when it is null, DBNull, empty or whitespace. An empty builder means nothing is
    /// missing. On cancellation the rows checked so far are returned.
    /// </summary>
    public StringBuilder CheckCustomFields(DataTable dataTable, List<CustomField> customFields, CancellationToken cancellationToken)
    {
        var messageErrorImportForm = new StringBuilder();
        foreach (DataRow dataTableRow in dataTable.Rows)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            foreach (var column in dataTable.Columns.Cast<DataColumn>().ToList())
            {
                // Converts the zero-based row index into the number shown to the user, so index 0
                // is reported as row 2.
                var rowNumber = dataTable.Rows.IndexOf(dataTableRow) + 2;
                var columnValue = dataTableRow[column];

                foreach (var scheduleCustomField in customFields)
                {
                    if (column.ColumnName != scheduleCustomField.Name)
                        continue;

                    if (string.IsNullOrWhiteSpace(columnValue?.ToString()))
                    {
                        // The extra Environment.NewLine on top of AppendLine leaves a blank line
                        // after each message.
                        messageErrorImportForm.AppendLine($"{_ls.Localize("ImportExcelCustomFieldNullValue", rowNumber, column.ColumnName)}" + Environment.NewLine);
                    }
                }
            }
        }
        return messageErrorImportForm;
    }

    /// <summary>
    /// Returns null if no insert or update run has created the list yet.
    /// </summary>
    public string? CheckDuplicatePoints()
    {
        return _duplicatePointsList?.ToString();
    }

    /// <summary>
    /// string.Equals(string) makes this an exact, case-sensitive match, and it throws if LoadData
    /// has not yet set _columns.
    /// </summary>
    public bool CheckExistingColumn(string name)
    {
        return _columns.Any(w => w.Equals(name));
    }

    public async Task<List<string>> LoadData(IXLRange range, List<string> datesFields, DataTable dataTable, Window window)
    {
        _logger.LogDebug($"Fill data");
        var columns = await _excelLoaderServices.LoadData(range, datesFields, dataTable, window);
        return _columns = columns;
    }


    /// <summary>
    /// Builds one new task per row and adds creation defaults and required-field checks. If any row
    /// has errors, no list is returned and all the messages are thrown together.
    /// </summary>
    public async Task<List<ImportedTask>> GetInsertTasks(DataTable dataTable,
        Dictionary<string, ExcelField> matchedFields, Dictionary<string, string> matchedGeomFields,
        int creatorOrganisationId, CancellationToken cancellationToken)
    {
        _logger.LogInformation($"Get created tasks");
        _duplicatePointsList = new StringBuilder();
        var result = new List<ImportedTask>();
        var isValid = true;
        var errorLog = new StringBuilder();

        // Contracts must be loaded first because the mapping service's Load receives them, and
        // IsValidContract checks against them below.
        _taskFieldsHelper.LoadContracts();

        _excelFieldsMapplingServices.Load(_taskFieldsHelper.Contracts, _fieldsService);

        // One processor serves every row of this call, with the matched field maps and the table's
        // column list fixed at this point.
        var excelRowProcessing = new ExcelRowProcessingService(
            _serviceProvider.GetService<ILogger<ExcelRowProcessingService>>(),
            _ls,
            _modelDictionariesProvider,
            matchedFields, matchedGeomFields, _fieldsService, dataTable.Columns.Cast<DataColumn>().ToList());

        foreach (DataRow dataTableRow in dataTable.Rows)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogDebug($"Get insert tasks cancelled");
                    break;
                }

                // A new collection for each row keeps one row's custom-field values from carrying
                // over into the next row.
                var customFieldsCollection =
                    new CustomFieldCollection(_modelDictionariesProvider.GetCustomFields(), _customFieldValueModelFabric);
                await customFieldsCollection.FillCustomFields();

                var importedTask = new ImportedTask();
                importedTask.TaskUnitCreate.OrganizationId = creatorOrganisationId;
                var rowNumber = dataTable.Rows.IndexOf(dataTableRow) + 2;
                importedTask.RowNumber = rowNumber;
                var rowErrorLog = new StringBuilder();

                var isDuplicate = await excelRowProcessing.ProcessingRow(_excelFieldsMapplingServices, 
                    dataTableRow,
                    importedTask, 
                    customFieldsCollection,
                    rowErrorLog, 
                    _duplicatePointsList);

                // A duplicate row is dropped completely: it is not added and none of its
                // validation messages are reported.
                if (isDuplicate)
                    continue;

                // A TaskDate of 0 is read as unset and replaced by the current UTC time in Unix
                // form.
                if (importedTask.TaskUnitCreate.TaskDate == 0)
                    importedTask.TaskUnitCreate.TaskDate = DateTime.Now.ToUniversalTime().GetUnixTime();


                // A missing Title is an error, but a missing Text is filled with "-" below instead
                // of being rejected.
                if (importedTask.TaskUnitCreate.Title == null)
                    rowErrorLog.AppendLine(LocalizationService.Current["ImportExcelValidationErrorNotFoundTitle"]);

                if (importedTask.TaskUnitCreate.Text == null)
                    importedTask.TaskUnitCreate.Text = "-";

                if (importedTask.TaskUnitCreate.PriorityId == 0)
                    rowErrorLog.AppendLine(LocalizationService.Current["ImportExcelValidationErrorNotFoundPriority"]);

                if (importedTask.TaskUnitCreate.WorkTypeId == 0)
                    rowErrorLog.AppendLine(LocalizationService.Current["ImportExcelValidationErrorNotFoundWorkType"]);


                if (!_taskFieldsHelper.IsValidContract(importedTask))
                    rowErrorLog.AppendLine(LocalizationService.Current["ImportExcelValidationErrorWrongByContractGroup"]);

                // The insert call passes false where the update call passes true. In the last
                // argument it always passes true, where the update call passes the caller's
                // resetEmptyFields.
                excelRowProcessing.GetCustomFieldsExcapedString(importedTask, customFieldsCollection, false, true);

                // The task is added even when it has errors, but any error makes the method throw
                // below, so the list is never returned in that case.
                result.Add(importedTask);

                if (rowErrorLog.Length <= 0) continue;
                // Puts a localized row header first, then indents each message: "Row 5\nNo
                // title\n" becomes "Row 5\n\tNo title\n\t".
                rowErrorLog.Insert(0, $"{LocalizationService.Current.Localize("ImportExcelValidationErrorRow", rowNumber)}{Environment.NewLine}");
                rowErrorLog.Replace(Environment.NewLine, $"{Environment.NewLine}\t");
                isValid = false;
                errorLog.AppendLine(rowErrorLog.ToString());
                errorLog.AppendLine();


            }
            catch (Exception)
            {
                // An exception from any row propagates unchanged and stops processing of the
                // remaining rows.
                throw;
            }
        }

        // A cancelled loop also reaches this point, so with no errors a partial list of the rows
        // processed so far is returned.
        if (!isValid)
            throw new ExcelImportException(errorLog.ToString(),
                LocalizationService.Current["ImportExcelValidationErrorMeta"]);

        _logger.LogDebug($"Tasks for creating. Count = {result.Count}");

        return result;
    }

    /// <summary>
    /// Works like GetInsertTasks but sets no organisation, fills no default date and checks no
    /// title, priority, work type or contract. Only errors the row processor logs can make it
    /// throw.
    /// </summary>
    public async Task<List<ImportedTask>> GetUpdateTasks(DataTable dataTable,
        Dictionary<string, ExcelField> matchedFields, Dictionary<string, string> matchedGeomFields, bool resetEmptyFields, 
        CancellationToken cancellationToken)
    {
        _logger.LogInformation($"Get update tasks");
        _duplicatePointsList = new StringBuilder();
        var result = new List<ImportedTask>();
        var isValid = true;
        var errorLog = new StringBuilder();

        _taskFieldsHelper.LoadContracts();

        _excelFieldsMapplingServices.Load(_taskFieldsHelper.Contracts, _fieldsService);

        var excelRowProcessing = new ExcelRowProcessingService(
            _serviceProvider.GetService<ILogger<ExcelRowProcessingService>>(),
            _ls,
            _modelDictionariesProvider,
            matchedFields, matchedGeomFields, _fieldsService, dataTable.Columns.Cast<DataColumn>().ToList());

        foreach (DataRow dataTableRow in dataTable.Rows)
        {
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.LogDebug($"Get update tasks cancelled");
                    break;
                }

                // The value-model fabric is resolved from the service provider for each row here,
                // while the insert path uses the injected instance.
                var customFieldsCollection =
                    new CustomFieldCollection(_modelDictionariesProvider.GetCustomFields(), _serviceProvider.GetRequiredService<ICustomFieldValueModelFabric>());
                await customFieldsCollection.FillCustomFields();

                var importedTask = new ImportedTask();
                var rowNumber = dataTable.Rows.IndexOf(dataTableRow) + 2;
                importedTask.RowNumber = rowNumber;
                var rowErrorLog = new StringBuilder();

                var isDuplicate = await excelRowProcessing.ProcessingRow(_excelFieldsMapplingServices, dataTableRow,
                    importedTask, customFieldsCollection,
                    rowErrorLog, _duplicatePointsList);

                if (isDuplicate)
                    continue;

                // resetEmptyFields is passed on to decide how empty cells affect the custom-field
                // values of the updated task.
                excelRowProcessing.GetCustomFieldsExcapedString(importedTask, customFieldsCollection, true, resetEmptyFields);

                result.Add(importedTask);

                if (rowErrorLog.Length <= 0) continue;
                rowErrorLog.Insert(0, $"{LocalizationService.Current.Localize("ImportExcelValidationErrorRow", rowNumber)}{Environment.NewLine}");
                rowErrorLog.Replace(Environment.NewLine, $"{Environment.NewLine}\t");
                isValid = false;
                errorLog.AppendLine(rowErrorLog.ToString());
                errorLog.AppendLine();


            }
            catch (Exception)
            {
                throw;
            }

        }

        // Errors from all rows are thrown together, so the caller sees every failing row at once.
        if (!isValid)
            throw new ExcelImportException(errorLog.ToString(),
                LocalizationService.Current["ImportExcelValidationErrorMeta"]);

        _logger.LogDebug($"Tasks for updating. Count = {result.Count}");
        return result;
    }
}
