/*
 * Holds timetable statistics for a month view exposed as SchedulesStatMonth. SetFilter hands over
 * an IScheduleFilters, LoadStat fetches statistics with a request that defaults to null, and Clear
 * empties the statistics.
 */
using CerebellumRestLib.Models.RequestParams;
using IxleZo.Schedules.ViewModels.SchedulesStat;
using System.Threading.Tasks;

namespace IxleZo.Schedules.ViewModels;

internal interface ISchedulesStat
{
    /// <summary>
    /// ViewModel месяца статистики расписаний
    /// </summary>
    ISchedulesStatMonth SchedulesStatMonth { get; set; }
    
    /// <summary>
    /// Очищает статистику расписаний
    /// </summary>
    void Clear();

    /// <summary>
    /// Загрузить статистику за выбранный период
    /// </summary>
    /// <param name="timetablesStatsRequest">Запрос-фильтр статистики</param>
    Task LoadStat(TimetablesStatsRequest? timetablesStatsRequest = null);

    /// <summary>
    /// Установить запрос-фильтр
    /// </summary>
    /// <param name="scheduleFilterVM">Отфильтрованные расписания</param>
    void SetFilter(IScheduleFilters scheduleFilterVM);
}
