using Avalonia.Controls;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Views;

namespace IxleZo.Services.ExportToExcelService.Fabric
{
	/// <summary>
	/// Makes a new field chooser window for each export.
	/// </summary>
	internal class ExcelFieldsExportViewFabric : IExcelFieldsExportViewFabric
	{
		public Window GetExcelFieldsExportView() => new ExcelFieldsExportV();
	}
}
