/*
 * Exception for a failed spreadsheet import, which carries the accumulated error log text apart
 * from its short message and optional inner exception.
 */
using System;

namespace DesktopCoreLib.Models.Schedule.Import
{
    public class ExcelImportException : Exception
    {
        public ExcelImportException(string errorLog, string message, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorLog = errorLog;
        }

        public string ErrorLog { get; }
    }
}
