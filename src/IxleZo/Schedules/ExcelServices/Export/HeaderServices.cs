/*
 * Writes a two-row header into an Excel worksheet with the Open XML SDK. GenerateHeaders builds a
 * new SheetData and fills row 1 with group titles over merged ranges. It fills row 2 with column
 * titles from A to Q, then replaces the part's Worksheet and places the MergeCells element right
 * after SheetData. All text comes from the localization service passed to the constructor, and
 * every cell refers to style index 1.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml;
using System.Linq;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Schedules.ExcelServices.Export
{
    internal class HeaderServices
    {
        private readonly ILocalizationService _ls;
        public HeaderServices(ILocalizationService ls)
        {
            _ls= ls;
        }
        public void GenerateHeaders(DocumentFormat.OpenXml.Packaging.WorksheetPart worksheetPart)
        {
            var sheetData = new SheetData();
            MergeCells mergeCells = GenerateFirstHeaderRow(sheetData);
            GenerateSecondHearedRow(sheetData);

            // Assigning a new Worksheet discards whatever content the part held before.
            worksheetPart.Worksheet = new Worksheet(sheetData);
            // The spreadsheet schema requires mergeCells to follow sheetData, so it is inserted
            // after it rather than appended.
            worksheetPart.Worksheet.InsertAfter(mergeCells, worksheetPart.Worksheet.Elements<SheetData>().First());
        }

        private MergeCells GenerateFirstHeaderRow(SheetData sheetData)
        {
            var row = new Row { RowIndex = 1 }; 
            var mergeCells = new MergeCells();
            // Only the top-left cell of each range holds text. B1:D1 spans the Days, Hours and
            // Minutes columns of row 2, and G1:H1 spans From and To.
            AddMergeCell("B1", "B1:D1", _ls["DeadlineShort"], row, mergeCells);
            AddMergeCell("G1", "G1:H1", _ls["GenerationPeriod"], row, mergeCells);
            AddMergeCell("J1", "J1:M1", _ls["WorkingDays"], row, mergeCells);
            AddMergeCell("N1", "N1:Q1", _ls["Weekends"], row, mergeCells);
            sheetData.AppendChild(row);
            return mergeCells;
        }
        private void GenerateSecondHearedRow(SheetData sheetData)
        {
            var row = new Row { RowIndex = 2 };
            AddCell("A2", _ls["NameA"], row);
            AddCell("B2", _ls["Days"], row);
            AddCell("C2", _ls["Hours"], row);
            AddCell("D2", _ls["Minutes"], row);
            AddCell("E2", _ls["Organization"], row);
            AddCell("F2", _ls["Contract"], row);
            AddCell("G2", _ls["From"], row);
            AddCell("H2", _ls["To"], row);
            AddCell("I2", _ls["VideoPlayerTime"], row);
            AddCell("J2", _ls["Weekly"], row);
            AddCell("K2", _ls["Monthly"], row);
            AddCell("L2", _ls["Yearly"], row);
            AddCell("M2", _ls["AnyDates"], row);
            // Columns N to Q repeat the J to M titles under the weekends group.
            AddCell("N2", _ls["Weekly"], row);
            AddCell("O2", _ls["Monthly"], row);
            AddCell("P2", _ls["Yearly"], row);
            AddCell("Q2", _ls["AnyDates"], row);
            sheetData.AppendChild(row);
        }

        private void AddCell(string cell, string text, Row row)
        {
            // DataType String stores the text inline in the cell instead of in the shared string
            // table.
            var cell1 = new Cell { StyleIndex = 1, DataType = CellValues.String,CellReference = cell};
            cell1.Append(new CellValue{Text =text});
            row.AppendChild(cell1);
        }

        private void AddMergeCell(string cell,string mergeRange,string text, Row row, MergeCells mergeCells)
        {
            var cell1 = new Cell { StyleIndex = 1, DataType = CellValues.String, CellReference = cell };
            cell1.Append(new CellValue { Text = text });
            row.AppendChild(cell1);
            mergeCells.Append(new MergeCell{Reference = mergeRange});
        }
    }
}
