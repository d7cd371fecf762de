/*
 * Exports the tasks of a timetable to an Excel stream held in memory. GetSchedulePeriod reports
 * through its bool result whether the timetable has dates and yields them as nullable out values.
 * HasCycleSchedule says whether the timetable can repeat. Export needs non-null start and finish
 * dates, the chosen export fields, the tasks, and two custom field collections: the CustomField
 * entities to export and the CustomFieldM list. Export can be cancelled, and its MemoryStream
 * result may be null.
 */
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.Services.ExportToExcelService.ExcelFieldsExport.Models;
using DesktopCoreLib.Models.TaskModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TaskM = IxleZo.Models.TaskModels.TaskM;

namespace IxleZo.Schedules.ExcelServices;

/// <summary>
/// The TaskM alias pins tasks to the IxleZo model type, whatever the other imported namespaces
/// contain.
/// </summary>
internal interface IScheduleExportServices
{
    /// <summary>
    /// Получить даты начала и окончания расписания
    /// </summary>
    /// <param name="timetable">Расписание</param>
    /// <param name="start">Дата начала</param>
    /// <param name="finish">Дата окончания</param>
    /// <returns>Есть ли даты</returns>
    bool GetSchedulePeriod(Timetable timetable, out DateTime? start, out DateTime? finish);

    /// <summary>
    /// Может ли существовать цикл
    /// </summary>
    /// <param name="timetable">Расписание</param>
    /// <returns>Имеются ли циклы</returns>
    bool HasCycleSchedule(Timetable timetable);
    
    /// <summary>
    /// Экспортировать задания в excel
    /// </summary>
    /// <param name="timetable">Расписание</param>
    /// <param name="start">Дата начала</param>
    /// <param name="finish">Дата окончания</param>
    /// <param name="exportFields">Параметры экспорта</param>
    /// <param name="exportedCustomFields">Экспортируемые пользовательские поля</param>
    /// <param name="tasks">Задания в расписании</param>
    /// <param name="customFields">Дополнительные поля</param>
    /// <param name="cancellationToken">Отмена</param>
    /// <returns>Файлы</returns>
    Task<MemoryStream?> Export(Timetable timetable,
                                 DateTime start,
                                 DateTime finish,
                                 ExportFieldsM exportFields,
                                 IEnumerable<CustomField> exportedCustomFields,
                                 IEnumerable<TaskM> tasks,
                                 List<CustomFieldM> customFields,
                                 CancellationToken cancellationToken);
}
