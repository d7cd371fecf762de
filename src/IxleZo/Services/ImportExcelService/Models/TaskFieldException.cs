/*
 * Exception carrying only a message, for field errors found during import.
 */
using System;

namespace IxleZo.Services.ImportExcelService.Models {
    internal class TaskFieldException : Exception {
        public TaskFieldException(string message)
            : base(message) {
        }
    }
}
