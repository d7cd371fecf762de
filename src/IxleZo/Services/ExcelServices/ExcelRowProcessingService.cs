using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.ExportToExcelService;
using IxleZo.Services.ImportExcelService;
using Microsoft.Extensions.Logging;

namespace IxleZo.Services.ExcelServices;

/// <summary>
/// Reads one sheet row into an ImportedTask: each matched column goes through its task field (ExcelFieldsMapplingServices)
/// or into its custom field, each geometry column through the field named by its coordinate role. Faults of a cell are
/// written to the row's error log; the row goes on with the next cell.
/// </summary>
internal class ExcelRowProcessingService
{
    private readonly ILogger<ExcelRowProcessingService> _logger;
    private readonly ILocalizationService _ls;
    private readonly IAppDictionariesService _dictionaries;
    private readonly Dictionary<string, ExcelField> _matchedFields;
    private readonly Dictionary<string, string> _matchedGeomFields;
    private readonly ExcelFieldsService _fieldsService;
    private readonly List<DataColumn> _columns;

    /// <summary>
    /// Points already read in this run ("lat;lon" to the first row that had it), for the duplicate check.
    /// </summary>
    private readonly Dictionary<string, int> _points = new();

    public ExcelRowProcessingService(ILogger<ExcelRowProcessingService> logger, ILocalizationService ls,
        IAppDictionariesService dictionaries, Dictionary<string, ExcelField> matchedFields,
        Dictionary<string, string> matchedGeomFields, ExcelFieldsService fieldsService, List<DataColumn> columns)
    {
        _logger = logger;
        _ls = ls;
        _dictionaries = dictionaries;
        _matchedFields = matchedFields ?? new();
        _matchedGeomFields = matchedGeomFields ?? new();
        _fieldsService = fieldsService;
        _columns = columns;
    }

    /// <summary>
    /// Returns true when the row's point equals the point of an earlier row (the row is then noted in duplicatePoints).
    /// </summary>
    public async Task<bool> ProcessingRow(ExcelFieldsMapplingServices fields, DataRow row, ImportedTask task,
        CustomFieldCollection customFields, StringBuilder rowErrorLog, StringBuilder duplicatePoints)
    {
        foreach (var column in _columns)
        {
            var value = row[column]?.ToString();

            if (_matchedFields.TryGetValue(column.ColumnName, out var excelField) && excelField != null)
            {
                if (excelField.Type == ExcelFieldType.CustomField)
                    SetCustomField(customFields, excelField.Name, value, rowErrorLog);
                else if (!string.IsNullOrWhiteSpace(value))
                    await FillTaskField(fields.GetTaskFieldByName(excelField.Name), task, column.ColumnName, value, rowErrorLog);
            }

            if (_matchedGeomFields.TryGetValue(column.ColumnName, out var geomRole) && !string.IsNullOrWhiteSpace(value))
                await FillTaskField(fields.GetTaskFieldByName(geomRole), task, column.ColumnName, value, rowErrorLog);
        }

        if (task.TaskUnitPoint == null)
            return false;

        task.TaskUnitCreate.Point = new[] { task.TaskUnitPoint.Lon, task.TaskUnitPoint.Lat };
        var key = FormattableString.Invariant($"{task.TaskUnitPoint.Lat};{task.TaskUnitPoint.Lon}");
        if (_points.TryGetValue(key, out var firstRow))
        {
            duplicatePoints?.AppendLine($"[{task.RowNumber}] = [{firstRow}]: {task.TaskUnitPoint.Lat}, {task.TaskUnitPoint.Lon}");
            return true;
        }

        _points[key] = task.RowNumber;
        return false;
    }

    /// <summary>
    /// Writes the custom field values into TaskUnitCreate.Fields. With onlyMatched only the columns of the sheet are
    /// written (an update leaves the other fields as they are); withEmpty writes the empty cells of the sheet too (an
    /// empty value clears the field), other empty fields are left out.
    /// </summary>
    public void GetCustomFieldsExcapedString(ImportedTask task, CustomFieldCollection customFields, bool onlyMatched, bool withEmpty)
    {
        var matchedNames = _matchedFields.Values.Where(w => w?.Type == ExcelFieldType.CustomField).Select(w => w.Name).ToHashSet();
        foreach (var field in customFields.CustomFields.Where(w => w is not GroupCustomFieldValueM && w.CustomField != null))
        {
            var matched = matchedNames.Contains(field.CustomField.NameRus);
            if (onlyMatched && !matched)
                continue;
            var empty = string.IsNullOrWhiteSpace(field.Value?.ToString());
            if (empty && !(withEmpty && matched))
                continue;
            // A value its field refuses is already in the row's errors.
            if (!empty && !string.IsNullOrWhiteSpace(field.Error))
                continue;
            var entry = field.CustomEntry;
            task.TaskUnitCreate.Fields[entry.Key] = entry.Value;
        }
    }

    private void SetCustomField(CustomFieldCollection customFields, string name, string value, StringBuilder rowErrorLog)
    {
        var field = customFields.CustomFields.FirstOrDefault(w => w is not GroupCustomFieldValueM && w.CustomField?.NameRus == name);
        if (field == null)
            return;
        try
        {
            // A date cell holds the sheet's text; the fields' own ConvertValue reads the server's form.
            field.Value = field is DateCustomFieldValueM or DateOnlyCustomFieldValueM && !string.IsNullOrWhiteSpace(value)
                ? ExcelFieldsMapplingServices.ParseDate(value)
                : field.ConvertValue(value ?? string.Empty);
            // Required is checked per work type when the task is sent, not for each cell.
            var error = string.IsNullOrWhiteSpace(value) ? null : field.Error;
            if (!string.IsNullOrWhiteSpace(error))
                rowErrorLog.AppendLine($"{name}: {error.Trim()}");
        }
        catch (Exception ex)
        {
            rowErrorLog.AppendLine($"{name}: {ex.Message}");
        }
    }

    private async Task FillTaskField(TaskField taskField, ImportedTask task, string column, string value, StringBuilder rowErrorLog)
    {
        if (taskField == null)
            return;
        try
        {
            if (taskField.Filler != null)
                taskField.Filler(task, value);
            else if (taskField.Getter != null)
                task.TaskUnitPoint = await taskField.Getter(value) ?? task.TaskUnitPoint;
        }
        catch (TaskFieldException ex)
        {
            rowErrorLog.AppendLine($"{column}: {ex.Message}");
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Field {field} of row {row}", taskField.Name, task.RowNumber);
            var message = string.IsNullOrEmpty(taskField.ExceptionMessageKey) ? ex.Message : _ls[taskField.ExceptionMessageKey];
            rowErrorLog.AppendLine($"{column}: {message} '{value}'");
        }
    }
}
