/*
 * Drives a month calendar of timetable statistics. CurrentMonthVM is the month shown,
 * ChangeMonthCmd moves between months, and FirstDate and LastDate bound the dates the chart
 * covers. SetSchedulesStat supplies a TimetableStatResult to display, and ClearDates resets the
 * dates.
 */
using System;
using System.Windows.Input;
using CerebellumRestLib.Models.JSON.Results.Timetables;

namespace IxleZo.Schedules.ViewModels.SchedulesStat;

internal interface ISchedulesStatMonth
{
    /// <summary>
    /// ViewModel месяца статистики расписаний
    /// </summary>
    ScheduleStatMonthVM CurrentMonthVM { get; }

    /// <summary>
    /// Метод для перехода между месяцами
    /// </summary>
    ICommand ChangeMonthCmd { get; }

    /// <summary>
    /// Первая дата графика расписаний, от 29 предыдущего месяца
    /// </summary>
    DateTime FirstDate { get;  }
    
    /// <summary>
    /// Последняя дата графика расписаний
    /// </summary>
    DateTime LastDate { get;  }

    /// <summary>
    /// Очистить даты
    /// </summary>
    void ClearDates();

    /// <summary>
    /// Установить статистику расписаний
    /// </summary>
    /// <param name="scheduleStat">Статистика расписаний</param>
    void SetSchedulesStat(TimetableStatResult scheduleStat);
}
