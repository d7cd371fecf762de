/*
 * Edits a monthly timetable pattern whose Value lists day numbers as strings. The model lays out
 * 42 day cells starting on January 1 of the current year and checks each cell whose position
 * appears in the pattern. Cell toggles come back through ChangeDateSelected, which keeps
 * SelectedDates up to date. GetEditPattern and GetCreatePattern turn the selected dates back into
 * day-of-month strings, and HasChange compares them with the loaded pattern.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using System.Reactive;
using System.Linq;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using ReactiveUI;

namespace IxleZo.Schedules.Models;

internal class MonthlyM : MonthBase, IDisposable
{
    private readonly Action? _changeAction;
    private readonly TimetablePattern? _pattern;

    private readonly ObservableCollection<DateTime> _selectedDates;
    private readonly List<DateTime> _initDates;

    public ObservableCollection<DateTime> SelectedDates => _selectedDates;

    /// <summary>
    /// The base month is always January of the current year, so the grid runs from January 1 to
    /// February 11.
    /// </summary>
    public MonthlyM(
        TimetablePattern? pattern = null,
        Action? changeAction = null) : base(DateTime.Now.Year, 1)
    {
        _pattern = pattern;
        _changeAction = changeAction;

        _selectedDates = new ObservableCollection<DateTime>();
        _initDates = new List<DateTime>();

        if (pattern != null)
        {
            On = pattern.On;
        }

        FillPatterns();
    }


    private bool _on = true;

    public bool On
    {
        get => _on;
        set => this.OnPropertyChanged(ref _on, value, () => On);
    }

    public TimetablePattern? GetEditPattern()
    {
        return new TimetablePattern()
        {
            Id = _pattern?.Id,
            On = On,
            Value = _selectedDates.Select(w => w.Day.ToString()).ToList()
        };
    }

    public CreatePattern? GetCreatePattern()
    {
        return new CreatePattern()
        {
            On = On,
            Value = _selectedDates.Select(w => w.Day.ToString()).ToList()
        };
    }


    public bool HasChange()
    {
        if (_pattern != null)
        {
            // Reports a change when On differs or the selected days differ from the saved values.
            return On != _pattern.On
                   || !new HashSet<string>(SelectedDates.Select(w => w.Day.ToString())).SetEquals(_pattern.Value);
        }

        // With no loaded pattern, any selection counts as a change.
        return SelectedDates?.Any() == true;
    }

    #region Cmd

    private ReactiveCommand<string, Unit>? _clearAllCmd;

    public ReactiveCommand<string, Unit> ClearAllCmd => _clearAllCmd ??= ReactiveCommand.Create<string>(ClearAll);

    private void ClearAll(string obj)
    {
        // The parameter is text such as "True" or "False". Text that doesn't parse skips clearing,
        // but the change callback still runs.
        if (bool.TryParse(obj, out var all)) ClearDates(all);

        _changeAction?.Invoke();
    }

    #endregion

    public void Dispose()
    {
    }

    private void FillPatterns()
    {
        Dates.Clear();
        var start = 1;
        var day = 1 - start;
        // Cell i is FirstDate plus (i-1) days, so i=5 is January 5 and i=32 is February 1. A
        // pattern value "5" checks January 5. Each cell is given January as its month.
        for (int i = 1; i < 43; i++)
        {
            var newDat = FirstDate.AddDays(day);
            var isChkd = _pattern != null && _pattern.Value.Contains(i.ToString());
            var newDateM = new DateM(FirstDate.Month, newDat, ChangeDateSelected, isChkd, false);
            newDateM.IsOld = isChkd;

            if (isChkd)
            {
                _initDates.Add(newDat);
                _selectedDates.Add(newDat);
            }

            Dates.Add(newDateM);


            day++;
        }
    }

    private void ChangeDateSelected(DateTime date, bool isSelected)
    {
        if (isSelected)
        {
            // Guards against adding the same date twice when a cell reports selected again.
            if (_selectedDates.All(w => w.Date != date)) _selectedDates.Add(date);
        }
        else
        {
            var alreadyItem = _selectedDates.FirstOrDefault(w => w.Date == date);
            if (_selectedDates.Any(w => w.Date == date))
            {
                _selectedDates.Remove(alreadyItem);
            }
        }

        _changeAction?.Invoke();
    }

    private void ClearDates(bool all = false)
    {
        // When all is true the loaded dates are forgotten, so the selection and every cell end up
        // empty. Otherwise the selection returns to the loaded dates.
        if (all) _initDates.Clear();
        _selectedDates.Clear();

        if (!all)
        {
            _initDates.ForEach(w => { _selectedDates.Add(w); });
        }


        foreach (DateM monthly in Dates)
        {
            // Cells are re-synced from _initDates, so IsChecked and IsOld match the state that was
            // restored.
            monthly.IsChecked = this._initDates.Contains(monthly.Date);
            monthly.IsOld = this._initDates.Contains(monthly.Date);
        }
    }
}
