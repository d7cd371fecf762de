/*
 * Builds four timetable request types from one filter object: the timetable list, statistics, task
 * creation and the tasks of a timetable. Consumers such as ISchedulesStat.SetFilter can therefore
 * take a single IScheduleFilters and obtain whichever request they need.
 */
using CerebellumRestLib.Models.RequestParams;

namespace IxleZo.Schedules.ViewModels;

public interface IScheduleFilters
{
    /// <summary>
    /// Получить запрос на список расписаний с фильтрами
    /// </summary>
    TimetablesListRequest GetRequestList();

    /// <summary>
    /// Получить запрос на статистику расписания с фильтрами
    /// </summary>
    TimetablesStatsRequest GetScheduleStatRequest();

    /// <summary>
    /// Получить запрос на создание заданий расписания с фильтрами
    /// </summary>
    TimetableRunRequest GetScheduleRunRequest();

    /// <summary>
    /// Получить запрос на список заданий в расписании с фильтрами
    /// </summary>
    TimetableTaskRequest GetScheduleTaskRequest();
}
