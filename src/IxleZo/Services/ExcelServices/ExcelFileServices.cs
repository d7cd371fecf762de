/*
 * Opens an Excel workbook from a path with ClosedXML and wraps its worksheets, together with the
 * path, in an ExcelFile. A workbook with no worksheets is treated as an error. Every failure is
 * logged and rethrown to the caller.
 */
using ClosedXML.Excel;
using IxleZo.Services.ImportExcelService.Models;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace IxleZo.Services.ExcelServices
{
    class ExcelFileServices : IExcelFileServices
    {
        private readonly ILogger<ExcelFileServices> _logger;
        private readonly ILocalizationService _ls;

        public ExcelFileServices(ILogger<ExcelFileServices> logger, ILocalizationService ls)
        {
            _logger = logger;
            _ls = ls;
        }

        /// <summary>
        /// Получить Excel файл
        /// </summary>
        /// <param name="filePath">Путь к файлу</param>
        /// <returns>Объект <see cref="ExcelFile"/></returns>
        public ExcelFile GetExcelFile(string filePath)
        {
            try
            {
                _logger.LogDebug("Start import layer objects");
                _logger.LogDebug("Load file data");

                // Loading the workbook reads the whole file at once, so a missing or unreadable
                // file fails here and goes to the catch below.
                var workBook = new XLWorkbook(filePath);

                // The localized message becomes the text of the exception, so the caller can show
                // it to the user as is.
                if (!workBook.Worksheets.Any())
                    throw new Exception(_ls["ImportExcelWorksheetsIsEmpty"]);

                // FileName holds the full path exactly as passed in, not only the file name.
                return new ExcelFile()
                {
                    FileName = filePath,
                    Worksheets = workBook.Worksheets,
                };
            }
            catch (Exception e)
            {
                // The empty-workbook exception above is logged here too, and the bare throw
                // rethrows it with its original stack.
                _logger.LogError(e, "Error in GetExcelFile");
                throw;
            }
        }
    }
}
