/*
 * Holds a workbook's file name together with its ClosedXML worksheets, so the name travels with
 * the sheets being imported.
 */
using System.Collections.Generic;
using ClosedXML.Excel;

namespace IxleZo.Services.ImportExcelService.Models
{
    class ExcelFile
    {
        /// <summary>
        /// Название
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// листы
        /// </summary>
        public IEnumerable<IXLWorksheet> Worksheets { get; set; }
    }
}
