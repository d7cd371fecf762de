/*
 * Holds the day cells of a month grid that starts at the first day of the given year and month.
 * Subclasses fill Dates. The two commands uncheck or check every cell whose month equals that
 * first day's month.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive;
using IxleZo.ViewModels;
using ReactiveUI;

namespace IxleZo.Schedules.Models;

internal class MonthBase : ViewModelBase
{
    private readonly List<DateM> _dates;
    private readonly DateTime _firstDate;

    public MonthBase(int year, int month)
    {
        _dates = new List<DateM>();
        _firstDate = new DateTime(year, month, 1);
    }

    #region Cmd

    private ReactiveCommand<Unit, Unit>? _clearCmd;

    public ReactiveCommand<Unit, Unit> ClearCmd => _clearCmd ??= ReactiveCommand.Create(() => Clear());


    private void Clear()
    {
        foreach (DateM monthly in Dates)
        {
            // Only the month number is compared, not the year, so cells of neighbouring months in
            // the grid keep their state.
            if (_firstDate.Month == monthly.Date.Month)
            {
                monthly.IsChecked = false;
            }
        }
    }

    #endregion

    #region Cmd

    private ReactiveCommand<Unit, Unit>? _selectMonthCmd;

    public ReactiveCommand<Unit, Unit> SelectMonthCmd => _selectMonthCmd ??= ReactiveCommand.Create(() => SelectMonth());


    private void SelectMonth()
    {
        foreach (DateM monthly in Dates)
        {
            if (_firstDate.Month == monthly.Date.Month)
            {
                monthly.IsChecked = true;
            }
        }
    }

    #endregion


    public List<DateM> Dates => _dates;

    /// <summary>
    /// When DefaultThreadCurrentUICulture is null, a null provider makes ToString use the current
    /// culture.
    /// </summary>
    public string MonthName => _firstDate.ToString("MMMM", CultureInfo.DefaultThreadCurrentUICulture);
    protected DateTime FirstDate => _firstDate;
}
