/*
 * Contract for turning the rows of a DataTable into imported tasks. Because it extends the Excel
 * loader contract, one object can both fill the table and read it. The insert and update paths
 * share the field mapping and the geometry-column mapping. Inserts also take a creator
 * organisation id, while updates take a flag for resetting empty fields.
 */
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.Services.ImportExcelService;

interface IExcelTaskImporter : ExcelServices.IExcelLoaderServices
{
	Task<List<ImportedTask>> GetInsertTasks(DataTable dataTable, Dictionary<string, ExcelField> matchedFields, Dictionary<string, string> matchedGeomFields, int creatorOrganisationId, CancellationToken cancellationToken);
	Task<List<ImportedTask>> GetUpdateTasks(DataTable dataTable, Dictionary<string, ExcelField> matchedFields, Dictionary<string, string> matchedGeomFields, bool resetEmptyFields, CancellationToken cancellationToken);
	/// <summary>
	/// Returns its findings about the table's values, checked against the given custom field
	/// definitions, as a StringBuilder.
	/// </summary>
	StringBuilder CheckCustomFields(DataTable dataTable, List<CerebellumRestLib.Models.JSON.Entities.CustomField> customFields, CancellationToken cancellationToken);
	bool CheckExistingColumn(string name);
	/// <summary>
	/// Takes no arguments, so its duplicate-point report must come from state the implementation
	/// kept from earlier calls.
	/// </summary>
	string CheckDuplicatePoints();
}
