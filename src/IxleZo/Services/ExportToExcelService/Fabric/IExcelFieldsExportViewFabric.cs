/*
 * Contract that returns an Avalonia Window for the Excel fields export view.
 */
using Avalonia.Controls;

namespace IxleZo.Services.ExportToExcelService.Fabric
{
	interface IExcelFieldsExportViewFabric
	{
		Window GetExcelFieldsExportView();
	}
}
