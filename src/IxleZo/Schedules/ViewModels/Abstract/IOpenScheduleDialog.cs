/*
 * Opens a modal Timetable editor under an IWindowOwner and returns a bool outcome. The TaskM
 * templates are optional and default to null, so a caller editing an existing timetable can leave
 * them out.
 */
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.Models.TaskModels;
using IxleZo.Services.WindowOwner;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxleZo.Schedules.ViewModels.Abstract;

internal interface IOpenScheduleDialog
{
    /// <summary>
    /// Вызывает модальное окно редактирования расписания
    /// </summary>
    /// <param name="schedule">Редактируемое расписание</param>
    /// <param name="windowOwner">Окно родитель</param>
    /// <param name="newTemplates">шаблоны для нового расписания, для расписания заполнит форму с заданиями расписания</param>
    Task<bool> OpenScheduleEditModal(Timetable schedule, IWindowOwner windowOwner, IEnumerable<TaskM>? newTemplates = null);
}
