/*
 * Converts rows of a DataTable read from Excel into ImportedTask objects. It uses the static field
 * mapping, the user-matched ExcelField columns and the geometry column mapping, and stamps each
 * task with the creating organisation id.
 */
using IxleZo.Services.ExcelServices;
using IxleZo.Services.ProgressBarService;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.Schedules.ExcelServices.Import;

/// <summary>
/// The result list is nullable and the work takes a CancellationToken, so callers must handle both
/// a null result and cancellation. The progress bar service may be null.
/// </summary>
internal interface IExcelProcessingServices
{
    /// <summary>
    /// Задания из excel документа
    /// </summary>
    /// <param name="staticFields">Сопоставления заданий</param>
    /// <param name="dataTable">Проверяемые данные</param>
    /// <param name="matchedFields">Сопоставленные поля</param>
    /// <param name="matchedGeomFields">Геометрические данные</param>
    /// <param name="creatorOrganisationId">Id организации создателя</param>
    /// <param name="cancellationToken">Отмена процесса</param>
    /// <param name="progressBarService">Для обновления окна прогресса бара</param>
    Task<List<ImportedTask>?> GetExcelTasks(
        ScheduleExcelFieldsMapplingServices staticFields,
        DataTable dataTable,
        Dictionary<string, ExcelField> matchedFields,
        Dictionary<string, string> matchedGeomFields,
        int creatorOrganisationId,
        CancellationToken cancellationToken,
        IProgressBarService? progressBarService);
}
