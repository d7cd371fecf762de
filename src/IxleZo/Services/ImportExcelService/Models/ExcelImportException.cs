using System;

namespace IxleZo.Services.ImportExcelService.Models {
    /// <summary>
    /// Ошибка составления excel-файла
    /// </summary>
    class ExcelImportException : Exception {
        /// <summary>
        /// ErrorLog carries the log text for the failing file, separately from the exception
        /// message.
        /// </summary>
        public ExcelImportException(string errorLog, string message, Exception innerException = null) : base(message, innerException) {
            ErrorLog = errorLog;
        }

        /// <summary>
        /// Лог файла с ошибкой
        /// </summary>
        public string ErrorLog { get; }
    }
}
