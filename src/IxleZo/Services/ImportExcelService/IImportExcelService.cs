/*
 * Contract that runs an Excel import of new tasks or an update of existing ones from a DataTable,
 * using the matched fields and the geometry mapping. Progress goes through the progress bar
 * service, and error text is read afterwards from Errors.
 */
using Avalonia.Controls;
using IxleZo.Services.ProgressBarService;
using DesktopCoreLib.Models.Schedule.Import;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace IxleZo.Services.ImportExcelService;

interface IImportExcelService
{
	/// <summary>
	/// isTemplate and creatorOrganisationId apply only to inserts. UpdateTasksFromExcel takes
	/// resetEmptyFields instead.
	/// </summary>
	Task ImportTasksFromExcel(DataTable dataTable, Dictionary<string, ExcelField> matchedFields, Dictionary<string, string> matchedGeomFields, Window window, int creatorOrganisationId, IProgressBarService progressBarService, bool isTemplate);
	Task UpdateTasksFromExcel(DataTable dataTable, Dictionary<string, ExcelField> matchedFields, Dictionary<string, string> matchedGeomFields, Window window, IProgressBarService progressBarService, bool resetEmptyFields);
	string Errors { get; }
}
