/*
 * Contract that exposes the current mapping from keys to Excel fields, along with error text for
 * repeated fields and for required fields.
 */
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Models.Schedule.Import;
using System.Collections.Generic;

namespace IxleZo.Services.ImportExcelService.ExcelImportPreviewTable;

interface IExportTaskFieldsService
{
	Dictionary<string, ExcelField> GetMatchedFields();

	string RepeatFieldsError { get; }

	string RequiredFieldsError { get; }
}
