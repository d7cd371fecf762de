/*
 * Models a yearly schedule pattern as twelve month grids of selectable dates plus an On flag.
 * Saved "dd.MM" values become _initDates. Each YearlyMonthM reports a date toggle through
 * ChangeDateSelected, which keeps SelectedDates free of duplicates and calls the change action.
 * ClearAllCmd either resets the selection to the saved dates or empties everything. GetEditPattern
 * and GetCreatePattern turn SelectedDates back into "dd.MM" strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.ViewModels;
using ReactiveUI;

namespace IxleZo.Schedules.Models;

class YearlyM : ViewModelBase, IDisposable
{
    private readonly Action? _changeAction;
    private readonly TimetablePattern? _pattern;
    private readonly List<YearlyMonthM> _months;
    private readonly ObservableCollection<DateTime> _selectedDates;
    private readonly List<DateTime> _initDates;
    private bool _on = true;
    private ICommand? _clearAllCmd;

    public YearlyM(TimetablePattern? pattern = null, Action? changeAction = null)
    {
        _pattern = pattern;
        _months = new List<YearlyMonthM>();
        _selectedDates = new ObservableCollection<DateTime>();
        // Saved dates are parsed with the ru-RU culture and get the current year, so comparisons
        // match on day and month only within that year; "29.02" keeps a leap year when the
        // current year has no such day.
        _initDates = pattern == null ? new List<DateTime>() : pattern.Value
            .Select(w => DateTime.ParseExact(w + ".2000", "dd.MM.yyyy", new CultureInfo("ru-RU")))
            .Select(d => d.Day <= DateTime.DaysInMonth(DateTime.Now.Year, d.Month) ? new DateTime(DateTime.Now.Year, d.Month, d.Day) : d).ToList();
        
        if (pattern != null)
        {
            On = pattern.On;
        }
        
        GenerateMonths();
        // A saved day the current year has no cell for stays selected.
        _initDates.Where(w => w.Year != DateTime.Now.Year).ToList().ForEach(w => _selectedDates.Add(w));
        // Assigned after the months are built, so no ChangeDateSelected call made during
        // construction invokes the change action.
        _changeAction = changeAction;
    }
    
    public List<YearlyMonthM> Months => _months;

    public ObservableCollection<DateTime> SelectedDates => _selectedDates;

    public bool On
    {
        get => _on;
        set => OnPropertyChanged(ref _on, value, () => On);
    }

    public void Dispose()
    {
    }

    public TimetablePattern GetEditPattern()
    {
        return new TimetablePattern
        {
            Id = _pattern?.Id, On = On, Value = _selectedDates.Select(w => w.ToString("dd.MM")).ToList()
        };
    }

    public CreatePattern GetCreatePattern()
    {
        return new CreatePattern { On = On, Value = _selectedDates.Select(w => w.ToString("dd.MM")).ToList() };
    }

    /// <summary>
    /// Order does not matter here. With saved ["05.03", "01.01"], 1 January and 5 March selected,
    /// and the same On value, the result is false.
    /// </summary>
    public bool HasChange()
    {
        if (_pattern != null)
        {
            // For an existing pattern, a change is reported when On differs or when the
            // selected dates differ from the saved set.
            return On != _pattern.On || !new HashSet<string>(_pattern.Value)
                .SetEquals(SelectedDates.Select(w => w.ToString("dd.MM")));
        }

        // With no saved pattern, any selected date counts as a change.
        return SelectedDates?.Any() == true;
    }

    public ICommand ClearAllCmd => _clearAllCmd ??= ReactiveCommand.Create<string>(ClearAll);

    private void ClearAll(string obj)
    {
        // The parameter is text such as "True" or "False". Any other text skips the clearing, but
        // the change action is still invoked.
        if (bool.TryParse(obj, out var all))
        {
            ClearDates(all);
        }
        _changeAction?.Invoke();
    }
    
    

    private void GenerateMonths()
    {
        for (var i = 1; i <= 12; i++)
        {
            // Each month gets the same callback and the saved pattern, and reports every date
            // toggle back through ChangeDateSelected.
            _months.Add(new YearlyMonthM(i, ChangeDateSelected, _pattern));
        }
    }

    private void ChangeDateSelected(DateTime date, bool isSelected)
    {
        if (isSelected)
        {
            // Matching is on the date part, so a date is added at most once however often it is
            // selected.
            if (!_selectedDates.Any(w => w.Date == date))
            {
                _selectedDates.Add(date);
            }
        }
        else
        {
            if (_selectedDates.Any(w => w.Date == date))
            {
                // Removes the stored entry itself, which may carry a time part that the .Date
                // comparison ignored.
                var rem = _selectedDates.FirstOrDefault(w => w.Date == date);
                _selectedDates.Remove(rem);
            }
        }
        
        _changeAction?.Invoke();
    }

    private void ClearDates(bool all = false)
    {
        // With all set to true, the saved dates are dropped as well, so the grid ends fully
        // unchecked and no cell stays marked as old.
        if (all)
        {
            _initDates.Clear();
        }
        _selectedDates.Clear();
        
        if (!all)
        {
            // Otherwise the selection returns to the saved dates. For example, saved 05.03 plus a
            // later pick of 10.04 leaves only 05.03 selected.
            _initDates.ForEach(w => _selectedDates.Add(w));
        }

        foreach (var month in Months)
        {
            foreach (var monthDate in month.Dates)
            {
                // Contains compares full DateTime values, year included, so a saved 29.02 kept in
                // year 2000 never matches a current-year cell.
                monthDate.IsChecked = _initDates.Contains(monthDate.Date);
                monthDate.IsOld = _initDates.Contains(monthDate.Date);
            }
        }
    }
}
