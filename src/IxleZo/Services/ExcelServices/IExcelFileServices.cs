using IxleZo.Services.ImportExcelService.Models;

namespace IxleZo.Services.ExcelServices
{
	/// <summary>
	/// Сервис для работы с excel файлом
	/// </summary>
	interface IExcelFileServices
	{
		/// <summary>
		/// Reads the spreadsheet at filePath into an ExcelFile model.
		/// </summary>
		ExcelFile GetExcelFile(string filePath);
	}
}
