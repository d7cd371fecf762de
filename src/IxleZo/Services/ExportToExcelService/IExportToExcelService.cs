/*
 * Contract that asynchronously builds a spreadsheet workbook from a list of tasks and returns it
 * as a MemoryStream. It also takes an owner window and a cancellation source.
 */
using Avalonia.Controls;
using IxleZo.Models.TaskModels;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.Services.ExportToExcelService;

interface IExportToExcelService
{
	Task<MemoryStream> CreateSpreadsheetWorkbook(List<TaskM> tasks, Window owner, CancellationTokenSource cancellationTokenSource);
}
