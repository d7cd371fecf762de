/*
 * Models a weekly schedule pattern as seven day check boxes plus an On flag. FillPatterns builds
 * the days in Monday-to-Sunday order from a saved pattern, whose days are upper-case English day
 * names such as "MONDAY". Two commands check either every day or only one part of the week.
 * GetEditPattern and GetCreatePattern turn the checked days back into that name list. HasChange
 * compares the current state with the saved pattern, or, for a new pattern, with an empty
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.ViewModels;
using DesktopCoreLib.Domain.Schedule;
using ReactiveUI;
using System.Linq;

namespace IxleZo.Schedules.Models;

public class WeeklyM : ViewModelBase, IDisposable
{
    private readonly bool _isWeekays;
    private readonly Action? _changeAction;
    private TimetablePattern? _pattern;
    private bool _on = true;
    private List<WeeklyPatternM> _weeklyPatterns;
    private ICommand? _selectAllCmd;
    private ICommand? _selectOnlyWeekdaysCmd;

    public WeeklyM(TimetablePattern? pattern = null, bool isWeekays = true, Action? changeAction = null)
    {
        _pattern = pattern;
        _isWeekays = isWeekays;
        _weeklyPatterns = new List<WeeklyPatternM>();
        _changeAction = changeAction;
        FillPatterns();
        if (pattern != null)
        {
            // Set after FillPatterns so that the saved flag replaces the default of true.
            On = pattern.On;
        }
    }

    public List<WeeklyPatternM> WeeklyPatterns => _weeklyPatterns;

    public bool On
    {
        get => _on;
        set => OnPropertyChanged(ref _on, value, () => On);
    }

    public bool IsWeekays => _isWeekays;

    public ICommand SelectAllCmd => _selectAllCmd ??= ReactiveCommand.Create(SelectAll);

    private void SelectAll()
    {
        foreach (var pattern in WeeklyPatterns)
        {
            pattern.IsChecked = true;
        }
    }

    public ICommand SelectOnlyWeekdaysCmd => _selectOnlyWeekdaysCmd ??= ReactiveCommand.Create(SelectOnlyWeekdays);

    private void SelectOnlyWeekdays()
    {
        // Relies on the Monday-first order from FillPatterns. With IsWeekays true, indexes 0 to 4
        // (Monday to Friday) are checked; otherwise only 5 and 6 (Saturday and Sunday) are
        // checked.
        for (var i = 0; i < 7; i ++)
        {
            WeeklyPatterns[i].IsChecked = IsWeekays ? i < 5 : i > 4;
        }
    }

    public void Dispose()
    {
        _pattern = null;
        _weeklyPatterns = null;
    }

    public TimetablePattern GetEditPattern()
    {
        var pattern = new TimetablePattern();
        // The Id stays null when the model was built without a saved pattern.
        pattern.Id = _pattern?.Id;
        pattern.On = On;
        var value = new List<string>();
        foreach (var weeklyPatternM in WeeklyPatterns)
        {
            if (weeklyPatternM.IsChecked)
            {
                // A checked Wednesday is written as "WEDNESDAY", the same form FillPatterns and
                // HasChange look up.
                value.Add(weeklyPatternM.DayOfWeek.ToString().ToUpper());
            }
        }

        pattern.Value = value;

        return pattern;
    }

    public CreatePattern GetCreatePattern()
    {
        var pattern = new CreatePattern();
        pattern.On = On;
        var value = new List<string>();
        foreach (var weeklyPatternM in WeeklyPatterns)
        {
            if (weeklyPatternM.IsChecked)
            {
                value.Add(weeklyPatternM.DayOfWeek.ToString().ToUpper());
            }
        }

        pattern.Value = value;
        return pattern;
    }

    public bool HasChange()
    {
        if (_pattern != null)
        {
            // For an existing pattern, a day counts as a change only when its checked state differs
            // from the saved selection.
            return On != _pattern.On || WeeklyPatterns.Any(w => w.IsChecked != _pattern.Value.Contains(w.DayOfWeek.ToString().ToUpper()));
        }

        // With no saved pattern, any checked day counts as a change. After Dispose the list is
        // null and this returns false.
        return WeeklyPatterns?.Any(w => w.IsChecked) == true;
    }

    private void FillPatterns()
    {
        // DayOfWeek numbers Sunday as 0, so the loop takes 1 to 6 (Monday to Saturday) and Sunday
        // is appended last.
        for (var i = 1; i < 7; i++)
        {
            var dayOfWeek = (DayOfWeek)i;
            var isChecked = _pattern?.Value.Contains(dayOfWeek.ToString().ToUpper()) == true;
            _weeklyPatterns.Add(new WeeklyPatternM(dayOfWeek, isChecked, _changeAction));
        }

        var isCheckedSunday = _pattern?.Value.Contains(DayOfWeek.Sunday.ToString().ToUpper()) == true;
        _weeklyPatterns.Add(new WeeklyPatternM(DayOfWeek.Sunday, isCheckedSunday, _changeAction));
    }
}
