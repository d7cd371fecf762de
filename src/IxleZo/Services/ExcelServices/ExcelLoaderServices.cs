/*
 * Copies an Excel range into a DataTable: the first used row becomes the columns, and each later
 * used row becomes a DataRow of string values. The header pass builds a map from worksheet column
 * number to table column index, and the data pass uses it to place each value. The header pass
 * also marks the columns whose header is in datesFields, so their text is normalized as dates.
 * GetCellValue turns each cell into a string. Duplicate column names are reported through the
 * dialog service, with the given window as owner, and the load then goes on.
 */
using Avalonia.Controls;
using ClosedXML.Excel;
using IxleZo.Services.DialogOpenService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.Services.ExcelServices
{
    class ExcelLoaderServices : IExcelLoaderServices
    {
        private readonly ILogger<ExcelLoaderServices> _logger;
        private readonly ILocalizationService _ls;
        private readonly IDialogOpenService _dialogOpenService;

        public ExcelLoaderServices(ILogger<ExcelLoaderServices> logger, ILocalizationService ls, IDialogOpenService dialogOpenService)
        {
            _logger = logger;
            _ls = ls;
            _dialogOpenService = dialogOpenService;
        }

        public async Task<List<string>> LoadData(IXLRange range, List<string> datesFields, DataTable dataTable, Window window)
        {
            _logger.LogDebug("Fill excel data");
            // Maps a worksheet column number to the DataTable column index. Only headers that
            // became table columns get an entry, so cells of any other column are never written.
            var refDics = new Dictionary<int, int>();
            // Worksheet column numbers of the header cells found in datesFields. Data cells in
            // these columns are passed to GetCellValue with searchDate set.
            var dates = new List<int>();

            var columns = new List<string>();

            // Only the first used row is read as the header, and every later used row as data.
            // Rows with no used cells are not visited at all, so they add no DataRow.
            var firstRow = range.FirstRowUsed();
            foreach (var row in range.RowsUsed())
            {
                if (row == firstRow)
                {
                    var cellIndex = 0;
                    foreach (var cell in row.CellsUsed())
                    {
                        // Trailing asterisks are removed before the header is matched and stored.
                        // For example, "Date*" matches "Date" in datesFields and becomes the
                        // caption "Date".
                        var cellValue = GetCellValue(cell).TrimEnd('*');

                        if (datesFields.Contains(cellValue))
                            dates.Add(cell.Address.ColumnNumber);

                        _logger.LogDebug(cellValue);
                        // The header is added to the returned list before the table column is
                        // tried, so the list also keeps headers whose column failed with a
                        // duplicate name.
                        columns.Add(cellValue);
                        try
                        {
                            // The column name is the header with commas turned into dots and ^, [
                            // and ] removed, plus the column number. For example, "Price, USD" in
                            // column 3 becomes "Price. USD_3", while the caption keeps the
                            // original text.
                            var newColumn = new DataColumn($"{cellValue.Replace(",", ".").Replace("^", "").Replace("[", "").Replace("]", "")}_{cell.Address.ColumnNumber}")
                            {
                                Caption = cellValue
                            };
                            dataTable.Columns.Add(newColumn);

                            // cellIndex grows only when a column is really added, so the indices
                            // follow the table's column order. They count from zero, so they match
                            // only if the table had no columns before.
                            refDics.Add(cell.Address.ColumnNumber, cellIndex);
                            cellIndex++;
                        }
                        catch (DuplicateNameException)
                        {
                            // The error dialog is awaited, and the header is then skipped. It gets
                            // no map entry, so its data cells stay empty, and the loop goes on
                            // with the next header.
                            await _dialogOpenService.Show(_ls.Localize("DuplicateNameExceptionMessage", cellValue), _ls["DuplicateNameExceptionTittle"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                        }
                    }
                    continue;
                }

                // An empty row is added first and then filled through Rows.Count - 1, the row just
                // added.
                dataTable.Rows.Add();
                // Cells(false) gives every cell in the row, including empty ones. Cells whose
                // column is not in refDics are skipped.
                foreach (var cell in row.Cells(false))
                {
                    // Only columns that have a header in the map are written. The date flag is
                    // true for columns whose header was found in datesFields.
                    if (refDics.TryGetValue(cell.Address.ColumnNumber, out var columnIndex))
                        dataTable.Rows[dataTable.Rows.Count - 1][columnIndex] = GetCellValue(cell, dates.Any(x => x == cell.Address.ColumnNumber));
                }
            }

            // Header texts in sheet order, without trailing asterisks.
            return columns;
        }

        private string GetCellValue(IXLCell cell, bool searchDate = false)
        {
            // The cell value is turned into text, with line breaks changed to \r\n. Every data
            // type except Boolean, and except text that parses as a date, returns this text
            // unchanged.
            var value = (cell?.Value.ToString().Replace("\n", "\r\n")) ?? "";

            switch (cell.DataType)
            {
                case XLDataType.Text:
                    {
                        if (searchDate)
                        {
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    DateTime dateValue;
                                    // Only text cells in date columns are parsed. Both exact
                                    // formats, with and without seconds, are tried under the
                                    // current culture, with spaces allowed. For example,
                                    // "05.03.2021 14:30" becomes "05.03.2021 14:30:00", while text
                                    // that matches neither format is kept as it is.
                                    if (
                                        DateTime.TryParseExact(value, new string[] { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm" },
                                                               Thread.CurrentThread.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out dateValue))
                                    {
                                        value = dateValue.ToString("dd.MM.yyyy HH:mm:ss");
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    break;
                // Numbers, dates, time spans, errors and blanks keep the text built from Value
                // above.
                case XLDataType.Number:
                    break;
                case XLDataType.Boolean:
                    // A boolean cell whose value is false gives FALSE; otherwise TRUE.
                    if (!cell.GetBoolean())
                        value = "FALSE";
                    else
                        value = "TRUE";
                    break;
                case XLDataType.DateTime:
                    break;
                case XLDataType.TimeSpan:
                    break;
                case XLDataType.Error:
                    break;
                case XLDataType.Blank:
                    break;
                default:
                    break;
            }
            return value;
        }
    }
}
