/*
 * Builds an Excel import template for tasks and lets the user save it to disk. SaveExcelTemplate
 * gathers dictionaries scoped by the current user's role. It then builds one header row, with the
 * fixed fields of ExcelFieldsService followed by custom fields, and one example row for each
 * ETypeExample kind. GenerateBaseFieldValue supplies the fixed-field cells and
 * GetCustomFieldDescription supplies the custom-field cells, both in header order.
 * GenerateExcelTemplate writes everything to a Template sheet and turns any string-sequence value
 * into a dropdown backed by a hidden Values sheet.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ImportExcelService;
using IxleZo.Services.ViewsService;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.ProcessService;
using Microsoft.Extensions.Logging;

namespace IxleZo.Services.ExportToExcelService.ExportTemplate;
    
internal class ExcelTemplateService
{
	private readonly ILogger<ExcelTemplateService> _logger;
	private readonly IAppDictionariesService _modelDictionariesProvider;
    /// <summary>
    /// Built in the constructor from the current user provider rather than injected. It holds the
    /// fixed field definitions and their example values, which both the headers and the base rows
    /// read.
    /// </summary>
    private readonly ExcelFieldsService _fieldsService;
    private readonly ICurrentUserProvider _currentUserProvider;
	private readonly IDialogOpenService _dialogOpenService;
	private readonly IProcessService _processService;
    private readonly ICustomFieldValueModelFabric _customFieldValueModelFabric;
    private readonly IViewsService _viewsService;

	public ExcelTemplateService(
		ILogger<ExcelTemplateService> logger,
		IAppDictionariesService modelDictionariesProvider,
		ICurrentUserProvider currentUserProvider,
		IDialogOpenService dialogOpenService,
		IProcessService processService,
		ICustomFieldValueModelFabric customFieldValueModelFabric,
		IViewsService viewsService)
	{
		_logger = logger;
		_modelDictionariesProvider = modelDictionariesProvider;
		_currentUserProvider = currentUserProvider;
		_dialogOpenService = dialogOpenService;
		_processService = processService;
        _customFieldValueModelFabric = customFieldValueModelFabric;
        _viewsService = viewsService;

        _fieldsService =
			new(_currentUserProvider);
    }

    /// <summary>
    /// Cancellation is checked only during and after workbook generation. A cancelled token returns
    /// before the save dialog opens, but the dictionary loading and custom field filling before
    /// that still run.
    /// </summary>
    public async Task SaveExcelTemplate(CancellationToken token)
    {
		_logger.LogInformation("Save template task from excel");

		var rightCustomFields = _modelDictionariesProvider
			.GetCustomFields()
			.Where(w => w.Format != "geometry" ||
			w.Format != "dataTableObjects");
		var customFieldCollection = new CustomFieldCollection(
			rightCustomFields, _customFieldValueModelFabric);
		await customFieldCollection.FillCustomFields();

		var orgs = _modelDictionariesProvider.GetOrganisations()
			.OrderBy(w => w.Name);

		IEnumerable<DepUser>? depUsers = null;
		IEnumerable<WorkTypeM>? workTypes = null;
		var currentUser = _currentUserProvider.GetCurrentUser();
		// Administrators and super users get the users of every listed organisation and all work
		// types. Any other role is limited to its own department.
		if (currentUser.Role == UserRole.Adminstrator ||
			currentUser.Role == UserRole.SuperUser)
		{
			var org = orgs.FirstOrDefault();
			depUsers = _modelDictionariesProvider.GetDepUsers()
				.Where(w => orgs.Any(x => x.Id == w.DepartmentId))
				.ToArray()
				.OrderBy(w => w.Fio);

			workTypes = _modelDictionariesProvider.GetWorkTypes()
				.ToArray();
		}
		else
		{
			// Precondition: the current user's DepartamentId must have a value, because the work
			// type filter below reads DepartamentId.Value, which throws when it is null.
			var org = orgs.FirstOrDefault(w => w.Id == currentUser.DepartamentId);
			depUsers = _modelDictionariesProvider.GetDepUsers()
				.Where(w => w.DepartmentId == org.Id)
				.ToArray();

			workTypes = _modelDictionariesProvider.GetWorkTypes()
				.Where(w =>
				{
					// A work type flagged ForAll passes for every department. Otherwise the user's
					// department must appear in AvailableOrganisationIds.
					if (w.ForAll) return true;
					return w.AvailableOrganisationIds
						.Contains(currentUser.DepartamentId.Value);
				})
				.ToArray();
		}

		List<string> headers = new();
		Dictionary<ETypeExample, List<object>> values = new();

		// Required fields get a trailing "*", and GenerateExcelTemplate reads that marker to
		// decide whether a dropdown gets a blank choice. Sorting by Order matches
		// GenerateBaseFieldValue, so headers and values line up by index.
		headers.AddRange(_fieldsService.FieldsDictionary.Values
            .OrderBy(w => w.Order)
            .Select(w => w.Name + (w.IsRequired ? "*" : "")));

        // Runs before the GenerateBaseFieldValue calls below, which read each field's
        // ExampleValues.
        _fieldsService.FillExampleValues(
			_modelDictionariesProvider.GetPriorities().Select(w => w.Name).OrderBy(w => w),
			workTypes.Select(w => w.TypeName),
			orgs.Select(w => w.Name),
			depUsers.Select(w => w.Fio));

        // Each row list starts with the fixed-field values, and the custom-field values are
        // appended below in the same order as their headers.
        values.Add(ETypeExample.CorrectFull, GenerateBaseFieldValue(ETypeExample.CorrectFull));
        values.Add(ETypeExample.CorrectRequired, GenerateBaseFieldValue(ETypeExample.CorrectRequired));
        values.Add(ETypeExample.Empty, GenerateBaseFieldValue(ETypeExample.Empty));

		// This one list drives both the custom headers and the three value rows, so cell i of a
		// row stays paired with headers[i].
		var doubleCustomField = customFieldCollection.CustomFields
			.Where(w => w.CustomField != null)
            .Where(w => w.CustomField.Format != "geometry" && w.CustomField.Format != "dataTableObjects").ToList();

        headers.AddRange(doubleCustomField
			.Select(x => x.CustomField.NameRus + (x.CustomField.IsRequired ? "*" : "")))
            ;

		values[ETypeExample.CorrectFull]
			.AddRange(doubleCustomField
				.Select(x => GetCustomFieldDescription(x.CustomField, ETypeValueContent.Correct)));

        values[ETypeExample.CorrectRequired]
            .AddRange(doubleCustomField
                .Select(x => GetCustomFieldDescription(x.CustomField, ETypeValueContent.Required)));

        values[ETypeExample.Empty]
            .AddRange(doubleCustomField
                .Select(x => GetCustomFieldDescription(x.CustomField, ETypeValueContent.Empty)));

		var excel = GenerateExcelTemplate(headers, values, token);

		if (token.IsCancellationRequested)
			return;

		// An empty or whitespace path from the dialog leaves the workbook unsaved.
		var templateFile = await _dialogOpenService.SaveFileDialog("Template", "*.xlsx", "MS Excel", _viewsService.GetCurrentOwner(true));

		if (!string.IsNullOrWhiteSpace(templateFile))
		{
			excel.SaveAs(templateFile);
			var path = Path.GetDirectoryName(templateFile);
			// The directory of the saved file, not the file itself, is passed to the process
			// service.
			_processService.Start(path);
		}
    }

    /// <summary>
    /// Walks the fields in the same Order as the headers. For each field it uses the example for
    /// the requested kind, then the AllEqual example, then an empty string, so the row always has
    /// exactly one cell per fixed field.
    /// </summary>
    private List<object> GenerateBaseFieldValue (ETypeExample type)
    {
        var result = new List<object>();
        foreach (var item in _fieldsService.FieldsDictionary.OrderBy(w => w.Value.Order))
        {
            if (item.Value.ExampleValues.TryGetValue(type, out var val))
            {
                result.Add(val);
            }
            else
            {
                if (item.Value.ExampleValues.TryGetValue(ETypeExample.AllEqual, out var allEqualVal))
                {
                    result.Add(allEqualVal);
                }
                else
                    result.Add(string.Empty);
            }
        }
        return result;
    }

    private object GetCustomFieldDescription(
		CustomFieldM customFieldFormat, ETypeValueContent variant = ETypeValueContent.Correct)
	{
		_logger.LogDebug($"Get custom field description. Custom field ID = '{customFieldFormat.Id}'");

		object value = null;

        // A required field never gets a blank example. In the Empty row it falls back to the
        // Correct value, so that row still shows what a required column needs.
        if (customFieldFormat.IsRequired && variant == ETypeValueContent.Empty)
        {
            variant = ETypeValueContent.Correct;
        }

        // A format not listed in the chosen branch leaves value null, which GenerateExcelTemplate
        // writes as an empty cell.
        switch (variant)
        {
            case ETypeValueContent.Empty:
                switch (customFieldFormat.Format)
                {
                    case "bool":
                        value = "";
                        break;
                    case "date":
                        value = "";
                        break;
                    case "date-only":
                        value = "";
                        break;
                    case "list":
                        value = "";
                        break;
                    case "string":
                        value = "";
                        break;
                    case "telephone":
						value = "";
						break;
					case "int":
						value = "";
						break;
					case "text":
						value = "";
						break;
					case "float":
						value = "";
						break;
					case "bar-code":
						value = "";
						break;
				}
                break;
            case ETypeValueContent.Required:
                switch (customFieldFormat.Format)
                {
                    case "bool":
                        value = "False";
                        break;
                    case "date":
                        // Local time in day.month.year hour:minute:second form, matching the
                        // date-only format below without its time part.
                        value = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        break;
                    case "date-only":
                        value = DateTime.Now.ToString("dd.MM.yyyy");
                        break;
                    case "list":
                        // When Values is a string sequence, GenerateExcelTemplate turns it into a
                        // dropdown. The Empty branch returns "" for lists, so that row gets no
                        // dropdown.
                        value = customFieldFormat.Values;
                        break;
                    case "string":
                        value = "Строка";
                        break;
                    case "telephone":
                        value = "899911112233";
                        break;
                    case "int":
                        value = "0";
                        break;
                    case "text":
						value = "Строка 1" + System.Environment.NewLine + "Строка 2";
						break;
					case "float":
						value = "99.999";
						break;
					case "bar-code":
						value = "12345678";
						break;
				}
                break;
            case ETypeValueContent.Correct:
            default:
                switch (customFieldFormat.Format)
                {
                    case "bool":
                        value = "True";
                        break;
                    case "date":
                        value = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        break;
                    case "date-only":
                        value = DateTime.Now.ToString("dd.MM.yyyy");
                        break;
                    case "list":
                        value = customFieldFormat.Values;
                        break;
                    case "string":
                        value = "Строка";
                        break;
                    case "telephone":
                        value = "899911112233";
                        break;
                    case "int":
                        value = "99999";
                        break;
                    case "text":
						value = "Текст";
						break;
					case "float":
						value = "99.999";
						break;
					case "bar-code":
						value = "12345678";
						break;
				}
                break;
        }
		return value;
	}

	private XLWorkbook GenerateExcelTemplate(
		List<string> headers,
        Dictionary<ETypeExample, List<object>> values,
		CancellationToken token)
	{
		_logger.LogDebug($"Generate template sheet");

        // Template holds the headers in row 1 and the example rows from row 2 on. Values holds the
        // dropdown source lists.
        XLWorkbook wb = new XLWorkbook();
		var template = wb.Worksheets.Add("Template");
		var data = wb.Worksheets.Add("Values");
		// InsertData writes the list down one column. Transposing with MoveCells turns it into row
		// 1, with one header per column.
		var headersRange = template.Cell(1, 1).InsertData(headers);
		headersRange.Transpose(XLTransposeOptions.MoveCells);

		// columnVal moves one column to the right for every list value across all rows, so each
		// dropdown has its own source column in Values. That column's items start at the same row
		// number as the template row they serve.
		int columnVal = 1;
		int line = 2;
		foreach (var row in values) {
			for (int i = 0; i < row.Value.Count; i++)
			{
				// This break leaves only the current row's loop. The outer loop still advances
				// line, and each later row stops at this check straight away.
				if (token.IsCancellationRequested)
					break;
                var val = row.Value[i];
				if (val is IEnumerable<string> range)
				{
					int temp = line;
					foreach (var item in range)
					{
						if (token.IsCancellationRequested)
							break;
						// Text format "@" keeps values such as "899911112233" or "99.999" as
						// typed, instead of Excel converting them to numbers.
						data.Cell(temp, columnVal).Style.NumberFormat.Format = "@";
						data.Cell(temp, columnVal).Value = item;
						if ((range.Last() == item && !headers[i].EndsWith("*")) ||
							range.Last() != item)
							temp++;
					}
					template.Cell(line, i + 1).Style.NumberFormat.Format = "@";
					template.Cell(line, i + 1).CreateDataValidation().List(
						data.Range(data.Cell(line, columnVal), data.Cell(temp, columnVal)));
					// The first item pre-fills the cell. An empty sequence gives null here.
					template.Cell(line, i + 1).Value = range.FirstOrDefault();
					columnVal++;
				}
				else
				{
					template.Cell(line, i + 1).Style.NumberFormat.Format = "@";
					template.Cell(line, i + 1).Value = val?.ToString();
				}
			}
			line++;
		}

        var style = wb.Style;

        style.Font.Bold = true;
        style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Applies the bold, centered style to the header row only.
        headersRange.Style = style;
		// VeryHidden keeps the source lists out of Excel's normal unhide menu, while the dropdown
		// validations still read from them.
		data.Visibility = XLWorksheetVisibility.VeryHidden;

        template.Columns().AdjustToContents();

        return wb;
    }
}
