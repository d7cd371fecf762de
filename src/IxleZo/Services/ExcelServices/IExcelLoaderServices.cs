/*
 * Contract for asynchronously loading a ClosedXML cell range into a DataTable, given the names of
 * the date fields and an Avalonia window. The result is a list of strings.
 */
using Avalonia.Controls;
using ClosedXML.Excel;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace IxleZo.Services.ExcelServices
{
	public interface IExcelLoaderServices
	{
		Task<List<string>> LoadData(IXLRange range, List<string> datesFields, DataTable dataTable, Window window);
	}
}
