using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Queries.Services.Abstract;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using IxleZo.Schedules.ExcelServices.Export;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Models;
using TaskM = IxleZo.Models.TaskModels.TaskM;

namespace IxleZo.Schedules.ExcelServices
{
    /// <summary>
    /// Writes a schedule to an Excel workbook: the sheet of the schedule (HeaderServices' two header rows and the
    /// schedule's row) and the sheet of its runs in the chosen period, one row a run and task.
    /// </summary>
    internal class ScheduleExportServices : IScheduleExportServices
    {
        private readonly ILocalizationService _ls;
        private readonly ITimetableServices _timetableServices;

        public ScheduleExportServices(ILocalizationService ls, ITimetableServices timetableServices)
        {
            _ls = ls;
            _timetableServices = timetableServices;
        }

        public bool GetSchedulePeriod(Timetable timetable, out DateTime? start, out DateTime? finish)
        {
            start = timetable.StartDateTime.ToLocalTime();
            finish = timetable.FinishDateTime.ToLocalTime();
            return start.HasValue && finish.HasValue;
        }

        /// <summary>
        /// Weekly, monthly and yearly patterns repeat; a schedule of random dates only does not.
        /// </summary>
        public bool HasCycleSchedule(Timetable timetable) =>
            (timetable.Weekdays ?? new List<Day>()).Where(d => d.On).Any(d =>
                new[] { d.WeeklyPatterns, d.MonthlyPatterns, d.YearlyPatterns }.Any(p => p != null && p.Any(x => x.On && x.Value?.Count > 0)));

        public async Task<MemoryStream?> Export(Timetable timetable, DateTime start, DateTime finish, ExportFieldsM exportFields,
            IEnumerable<CustomField> exportedCustomFields, IEnumerable<TaskM> tasks, List<CustomFieldM> customFields, CancellationToken cancellationToken)
        {
            // The runs of the period, month by month, as the server computes them from the patterns.
            var runs = new List<CerebellumRestLib.Models.JSON.Results.Timetables.Run>();
            for (var month = new DateTime(start.Year, start.Month, 1); month <= finish.Date; month = month.AddMonths(1))
            {
                if (cancellationToken.IsCancellationRequested)
                    return null;
                var preview = await _timetableServices.GetEditPreviewTimetable(timetable.Id, month, new CerebellumRestLib.Models.JSON.Entities.Timetables.TimetablesEdit { Id = timetable.Id });
                runs.AddRange(preview.Runs.Where(r => DateTime.TryParseExact(r.Date, new[] { "dd.MM.yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d >= start.Date && d <= finish.Date));
            }

            // The list loads the tasks' custom field values lazily.
            foreach (var task in tasks)
                await task.SetCustomFields(false, task.CapsRights, task.IdWorkType);

            var stream = new MemoryStream();
            using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook(new Sheets());
                AddStyles(workbookPart);

                var schedulePart = AddSheet(workbookPart, 1, timetable.Title ?? "Schedule");
                new HeaderServices(_ls).GenerateHeaders(schedulePart);
                schedulePart.Worksheet.GetFirstChild<SheetData>().AppendChild(ScheduleRow(timetable));

                var tasksPart = AddSheet(workbookPart, 2, _ls["Tasks"] ?? "Tasks");
                var sheetData = new SheetData();
                tasksPart.Worksheet = new Worksheet(sheetData);
                // The custom fields chosen in the fields window follow the task's own columns.
                var fields = exportedCustomFields.ToList();
                sheetData.AppendChild(TextRow(new[] { _ls["LaunchDate"], _ls["LaunchTime"], "Id", _ls["Title"], _ls["WorkType"], _ls["Priority"] }.Concat(fields.Select(f => f.Name))));
                foreach (var run in runs)
                {
                    foreach (var task in tasks)
                    {
                        sheetData.AppendChild(TextRow(new[] { run.Date, run.Time, task.Id.ToString(), task.Title, task.WorkTypeName, task.PriorityName }
                            .Concat(fields.Select(f => Services.ExportToExcelService.ExportToExcelService.CustomValue(task, f)))));
                    }
                }

                workbookPart.Workbook.Save();
            }

            stream.Position = 0;
            return stream;
        }

        private Row ScheduleRow(Timetable timetable)
        {
            var worktime = TimeSpan.FromSeconds(timetable.Worktime ?? 0);
            var weekday = timetable.Weekdays?.FirstOrDefault(d => d.On);
            var holiday = timetable.Holidays?.FirstOrDefault(d => d.On);
            return TextRow(new[]
            {
                timetable.Title, ((int)worktime.TotalDays).ToString(), worktime.Hours.ToString(), worktime.Minutes.ToString(),
                timetable.Organization?.Name, timetable.Contract?.Title,
                timetable.StartDateTime.ToLocalTime()?.ToString("dd.MM.yyyy"), timetable.FinishDateTime.ToLocalTime()?.ToString("dd.MM.yyyy"),
                string.Join(", ", weekday?.Times?.Where(t => t.On).Select(t => t.Time) ?? Enumerable.Empty<string>()),
                Patterns(weekday?.WeeklyPatterns), Patterns(weekday?.MonthlyPatterns), Patterns(weekday?.YearlyPatterns), Patterns(weekday?.RandomPatterns),
                Patterns(holiday?.WeeklyPatterns), Patterns(holiday?.MonthlyPatterns), Patterns(holiday?.YearlyPatterns), Patterns(holiday?.RandomPatterns),
            }, 3);
        }

        private static string Patterns(List<TimetablePattern>? patterns) =>
            string.Join(", ", patterns?.Where(p => p.On).SelectMany(p => p.Value) ?? Enumerable.Empty<string>());

        private static Row TextRow(IEnumerable<string?> values, uint? rowIndex = null)
        {
            var row = new Row();
            if (rowIndex.HasValue)
                row.RowIndex = rowIndex.Value;
            var column = 0;
            foreach (var value in values)
            {
                var cell = new Cell { DataType = CellValues.String, CellValue = new CellValue(value ?? string.Empty) };
                if (rowIndex.HasValue)
                    cell.CellReference = ColumnName(column) + rowIndex.Value;
                column++;
                row.AppendChild(cell);
            }

            return row;
        }

        private static string ColumnName(int index) => index < 26 ? ((char)('A' + index)).ToString() : ColumnName(index / 26 - 1) + (char)('A' + index % 26);

        private static WorksheetPart AddSheet(WorkbookPart workbookPart, uint id, string name)
        {
            var part = workbookPart.AddNewPart<WorksheetPart>();
            part.Worksheet = new Worksheet(new SheetData());
            var invalid = new[] { ':', '\\', '/', '?', '*', '[', ']' };
            var sheetName = new string(name.Where(c => !invalid.Contains(c)).Take(31).ToArray());
            workbookPart.Workbook.Sheets.AppendChild(new Sheet { Id = workbookPart.GetIdOfPart(part), SheetId = id, Name = sheetName.Length > 0 ? sheetName : "Sheet" + id });
            return part;
        }

        /// <summary>
        /// Style index 1 (the header rows' style) is bold text.
        /// </summary>
        private static void AddStyles(WorkbookPart workbookPart)
        {
            var styles = workbookPart.AddNewPart<WorkbookStylesPart>();
            styles.Stylesheet = new Stylesheet(
                new Fonts(new Font(), new Font(new Bold())),
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
                new Borders(new Border()),
                new CellFormats(new CellFormat(), new CellFormat { FontId = 1, ApplyFont = true }));
        }
    }
}
