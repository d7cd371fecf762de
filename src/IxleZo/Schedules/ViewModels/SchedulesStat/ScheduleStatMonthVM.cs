/*
 * Builds a six-week grid of 42 DateSchedulesStatM cells for one month, starting on a Monday. Each
 * cell receives the grid's month and the owner's date-selected callback, and ClearDatesStat resets
 * the statistics of every cell.
 */
using IxleZo.Schedules.Models;
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace IxleZo.Schedules.ViewModels.SchedulesStat;

// Используется для построения календаря дат в календаре расписаний

internal class ScheduleStatMonthVM
{
    private ObservableCollection<DateSchedulesStatM> _dates;

    private DateTime _firstDate;

    private readonly Action<DateTime> _changeDateSelected;

    public ScheduleStatMonthVM(int year, int month, Action<DateTime> changeDateSelected)
    {
        _firstDate = new DateTime(year, month, 1);
        _changeDateSelected = changeDateSelected;

        GenerateDayes();
    }

    public ObservableCollection<DateSchedulesStatM> Dates => _dates;

    /// <summary>
    /// If DefaultThreadCurrentUICulture is null, the format provider is null and ToString falls
    /// back to the current culture.
    /// </summary>
    public string MonthName => _firstDate.ToString("MMMM", CultureInfo.DefaultThreadCurrentUICulture);

    public void ClearDatesStat()
    {
        foreach (var dateM in Dates)
        {
            dateM.ClearStat();
        }
    }

    private void GenerateDayes()
    {
        _dates = new ObservableCollection<DateSchedulesStatM>();

        // DayOfWeek counts Sunday as 0, so Sunday is mapped to 7 to make Monday the first column.
        // For example, a 1st on Wednesday gives diff 3 and from -2, so the grid starts on the
        // Monday before; a 1st on Sunday gives from -6.
        var diff = (int)_firstDate.DayOfWeek;

        diff = diff == 0 ? 7 : diff;

        var from = 1 - diff;

        // Six weeks are always enough: at most six leading days plus 31 days is 37 cells.
        for (int i = 0; i < 6 * 7; i++)
        {
            _dates.Add(new DateSchedulesStatM(_firstDate.Month, _firstDate.AddDays(from), _changeDateSelected));

            from++;
        }
    }
}
