/*
 * Holds a field name, an exception message key, a Filler that writes a string into an
 * ImportedTask, and an async Getter that resolves a TaskUnitPoint.
 */
using System;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities;

namespace IxleZo.Services.ImportExcelService.Models {
    internal class TaskField {
        public string Name { get; set; }
        public string ExceptionMessageKey { get; set; }
        public Action<ImportedTask, string> Filler { get; set; }
        public Func<string, Task<TaskUnitPoint>> Getter { get; set; }
    }
}
