using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Services.Abstract;
using CerebellumRestLib.Queries.Providers.Abstract;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Services.ExcelServices;
using IxleZo.Services.ExportToExcelService;
using IxleZo.Services.ImportExcelService;
using IxleZo.Services.ProgressBarService;
using Microsoft.Extensions.Logging;

namespace IxleZo.Schedules.ExcelServices.Import;

/// <summary>
/// Reads the rows of a schedule import sheet into tasks with their launch date and time (ScheduleImportedTask):
/// the row's fields through the matched columns, then the checks every new task takes (title, priority, work
/// type, contract). All rows are checked before a fault is thrown, with the errors of every bad row.
/// </summary>
internal class ExcelProcessingServices : IExcelProcessingServices
{
    private readonly ILogger<ExcelProcessingServices> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILocalizationService _ls;
    private readonly IAppDictionariesService _dictionaries;
    private readonly ICustomFieldValueModelFabric _customFieldValueModelFabric;
    private readonly ExcelFieldsService _fieldsService;
    private readonly TaskFieldsHelper _taskFieldsHelper;

    public ExcelProcessingServices(ILogger<ExcelProcessingServices> logger, ILoggerFactory loggerFactory, ILocalizationService ls,
        IAppDictionariesService dictionaries, IGeocodingSearchService geocodingSearchService, ICurrentUserProvider currentUserProvider,
        ICustomFieldValueModelFabric customFieldValueModelFabric)
    {
        _logger = logger;
        _loggerFactory = loggerFactory;
        _ls = ls;
        _dictionaries = dictionaries;
        _customFieldValueModelFabric = customFieldValueModelFabric;
        _fieldsService = new ExcelFieldsService(currentUserProvider);
        _taskFieldsHelper = new TaskFieldsHelper(_fieldsService, ls, dictionaries, geocodingSearchService, currentUserProvider);
    }

    public async Task<List<ImportedTask>?> GetExcelTasks(ScheduleExcelFieldsMapplingServices staticFields, DataTable dataTable,
        Dictionary<string, ExcelField> matchedFields, Dictionary<string, string> matchedGeomFields, int creatorOrganisationId,
        CancellationToken cancellationToken, IProgressBarService? progressBarService)
    {
        _logger.LogInformation("Get schedule tasks from excel");
        var result = new List<ImportedTask>();
        var errorLog = new StringBuilder();
        var duplicatePoints = new StringBuilder();

        _taskFieldsHelper.LoadContracts();
        staticFields.Load(_taskFieldsHelper.Contracts, _fieldsService);
        var rowProcessing = new ExcelRowProcessingService(_loggerFactory.CreateLogger<ExcelRowProcessingService>(), _ls, _dictionaries,
            matchedFields, matchedGeomFields, _fieldsService, dataTable.Columns.Cast<DataColumn>().ToList());

        foreach (DataRow row in dataTable.Rows)
        {
            if (cancellationToken.IsCancellationRequested)
                return null;

            var customFields = new CustomFieldCollection(_dictionaries.GetCustomFields(), _customFieldValueModelFabric);
            await customFields.FillCustomFields();

            var task = staticFields.GetImportedTask();
            task.TaskUnitCreate.OrganizationId = creatorOrganisationId;
            // Sheet row: the zero-based index, the header row and one-based numbering.
            task.RowNumber = dataTable.Rows.IndexOf(row) + 2;
            var rowErrors = new StringBuilder();
            // The rows of one schedule repeat its task (and point) for each launch: a repeated point is no fault here.
            await rowProcessing.ProcessingRow(staticFields, row, task, customFields, rowErrors, duplicatePoints);

            if (task.TaskUnitCreate.Title == null)
                rowErrors.AppendLine(_ls["ImportExcelValidationErrorNotFoundTitle"]);
            task.TaskUnitCreate.Text ??= "-";
            if (task.TaskUnitCreate.PriorityId == 0)
                rowErrors.AppendLine(_ls["ImportExcelValidationErrorNotFoundPriority"]);
            if (task.TaskUnitCreate.WorkTypeId == 0)
                rowErrors.AppendLine(_ls["ImportExcelValidationErrorNotFoundWorkType"]);
            if (!_taskFieldsHelper.IsValidContract(task))
                rowErrors.AppendLine(_ls["ImportExcelValidationErrorWrongByContractGroup"]);

            rowProcessing.GetCustomFieldsExcapedString(task, customFields, false, true);
            result.Add(task);

            if (rowErrors.Length > 0)
            {
                errorLog.AppendLine(_ls.Localize("ImportExcelValidationErrorRow", task.RowNumber));
                errorLog.AppendLine("\t" + rowErrors.ToString().TrimEnd().Replace(Environment.NewLine, Environment.NewLine + "\t"));
            }
        }

        if (errorLog.Length > 0)
            throw new ExcelImportException(errorLog.ToString(), _ls["ImportExcelValidationErrorMeta"]);

        return result;
    }
}
