/*
 * Drives a one-year calendar for picking the dates of a timetable pattern. Saved dates are parsed
 * once into _initDates, and that list is shared with the twelve MonthVM instances built for each
 * year. Each MonthVM reports selected days through ChangeDateSelected, which keeps _selectedDates
 * as the running selection and fires the optional change callback. Switching years rebuilds every
 * month and re-checks the days already selected. The Get methods turn the selection back into
 * pattern objects with dd.MM.yyyy strings and drop past days.
 */
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.Schedules.Models;
using IxleZo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive;

namespace IxleZo.Schedules.ViewModels
{
    internal class CalendarVM : ViewModelBase
    {
        private readonly Action _changeAction;
        private readonly TimetablePattern _pattern;
        private readonly ObservableCollection<DateTime> _selectedDates;
        /// <summary>
        /// Every MonthVM holds this same list instance, so clearing it here also changes which days
        /// later-built months treat as initial.
        /// </summary>
        private readonly List<DateTime> _initDates;

        private ObservableCollection<MonthVM> _months;
        private int _year;
        private bool _on = true;

        public CalendarVM(int year, TimetablePattern pattern = null, Action changeAction = null)
        {
            _year = year;
            _pattern = pattern;
            _months = new ObservableCollection<MonthVM>();
            _selectedDates = new ObservableCollection<DateTime>();
            // Each saved string must match dd.MM.yyyy exactly or ParseExact throws; the parsed
            // dates have no time part.
            _initDates = pattern == null ? new List<DateTime>() : pattern.Value
                .Select(w => DateTime.ParseExact(w, "dd.MM.yyyy", new CultureInfo("ru-RU")))
                .ToList();
            if(pattern != null)
            {
                On = pattern.On;
            }
            // GenerateMonths runs before _changeAction is assigned, so initial dates reported by
            // each MonthVM fill _selectedDates without invoking the callback.
            GenerateMonths(_year);
            _changeAction = changeAction;
        }

        public int Year { get => _year; }
        public ObservableCollection<MonthVM> Months { get => _months; }
        public ObservableCollection<DateTime> SelectedDates { get => _selectedDates; }
        public bool On
        {
            get => _on;
            set => this.OnPropertyChanged(ref _on, value, () => On);
        }

        /// <summary>
        /// With no pattern, any selected date counts as a change; the set comparison ignores order
        /// and repeats in the saved Value.
        /// </summary>
        public bool HasChange
        {
            // For an existing pattern, this reports a change when On differs or when the selected
            // dates differ from the saved values.
            get => _pattern == null ?
                SelectedDates?.Any() == true :
                On != _pattern.On || !new HashSet<string>(SelectedDates.Select(w => w.ToString("dd.MM.yyyy"))).SetEquals(_pattern.Value);
        }

        public void Dispose()
        {
            _months?.Clear();
            _months = null;
        }

        #region Command

        private ReactiveCommand<string, Unit> _changeYearCmd;
        public ReactiveCommand<string, Unit> ChangeYearCmd
        {
            get => _changeYearCmd ??= ReactiveCommand.Create<string>(ChangeYear);
        }

        private void ChangeYear(string obj)
        {
            // "add" and "sub" move one year forward or back, and any other argument does nothing;
            // after the rebuild, selected dates that fall in the new year are checked again.
            if(obj == "add")
            {
                GenerateMonths(Year + 1);
                if(_selectedDates != null) SetDates(_selectedDates);
            }
            if (obj == "sub")
            {
                GenerateMonths(Year - 1);
                if (_selectedDates != null) SetDates(_selectedDates);
            }
        }

        private ReactiveCommand<string, Unit> _clearAllCmd;
        public ReactiveCommand<string, Unit> ClearAllCmd
        {
            get => _clearAllCmd ??= ReactiveCommand.Create<string>(ClearAll);
        }
        private void ClearAll(string obj)
        {
            // "true" in any casing also discards the initial dates, "false" resets the selection
            // to them, and unparseable text clears nothing but still fires the callback.
            if (bool.TryParse(obj, out bool result)) ClearDates(result);
            _changeAction?.Invoke();
        }
        #endregion

        public void SetDates(IEnumerable<DateTime> dates)
        {
            foreach (var date in dates)
            {
                // Dates from other years are skipped; months are indexed by Month - 1, so a March
                // date goes to _months[2].
                if (date.Year == _year)
                {
                    _months[date.Month - 1].Dates.FirstOrDefault(w => w.Date == date.Date)
                    .IsChecked = true;
                }
            }
        }

        public TimetablePattern GetEditPattern()
        {
            // Dates before DateTime.Now.Date are dropped, so a pattern holding only past dates
            // comes back with an empty Value; Id is null when there was no pattern.
            return new TimetablePattern
            {
                Id = _pattern?.Id,
                On = On,
                Value = _selectedDates
                .Where(w => w >= DateTime.Now.Date)
                .Select(w => w.ToString("dd.MM.yyyy"))
                .ToList(),
            };
        }

        public CerebellumRestLib.Models.JSON.Entities.Timetables.CreatePattern GetCreatePattern()
        {
            // For an existing pattern, a TimetablePattern carrying its Id is cast to
            // CreatePattern, so the result keeps that Id.
            var result = _pattern != null ? (CerebellumRestLib.Models.JSON.Entities.Timetables.CreatePattern)new TimetablePattern { Id = _pattern.Id } :
                new CerebellumRestLib.Models.JSON.Entities.Timetables.CreatePattern();
            result.On = On;
            result.Value = _selectedDates
                .Where(w => w >= DateTime.Now.Date)
                .Select(w => w.ToString("dd.MM.yyyy"))
                .ToList();
            return result;
        }

        public bool GetHasChange()
        {
            return _pattern == null ?
                SelectedDates?.Any() == true :
                On != _pattern.On || !new HashSet<string>(SelectedDates.Select(w => w.ToString("dd.MM.yyyy"))).SetEquals(_pattern.Value);
        }

        private void GenerateMonths(int year)
        {
            _year = year;

            ObservableCollection<MonthVM> newMonthList = new ObservableCollection<MonthVM>();
            for (int i = 0; i < 12; i++)
            {
                newMonthList.Add(new MonthVM(
                    _year, 
                    i + 1,
                    _initDates,
                    ChangeDateSelected));
            }

            // The new list is published and announced before the old one is cleared; the
            // constructor seeds _months with an empty collection, so the first call has something
            // to clear.
            var old = _months;
            _months = newMonthList;
            OnPropertyChanged(() => Months);
            old.Clear();
            OnPropertyChanged(() => Year);
        }

        private void ClearDates(bool all = false)
        {
            if (all) _initDates.Clear();
            _selectedDates.Clear();

            // Without all, the selection is rebuilt from the initial dates, and each day cell is
            // checked and marked old exactly when it is an initial date.
            if (!all) _initDates.ForEach(w => _selectedDates.Add(w));
            foreach (var month in Months)
            {
                foreach (var dateM in month.Dates)
                {
                    dateM.IsChecked = _initDates.Contains(dateM.Date);
                    dateM.IsOld = _initDates.Contains(dateM.Date);
                }
            }
        }

        private void ChangeDateSelected(DateTime date, bool isSelected)
        {
            if (isSelected)
            {
                // Matching is by calendar day, so a day showing in two month grids, once as an
                // overflow cell and once as a regular cell, is added only once.
                if (!_selectedDates.Any(w =>w.Date == date))
                    _selectedDates.Add(date);
            }
            else
            {
                if (_selectedDates.Any(w => w.Date == date))
                {
                    var old = _selectedDates.FirstOrDefault(w => w.Date == date);
                    _selectedDates.Remove(old);
                }
            }
            // The callback fires on every call, even when nothing was added or removed.
            _changeAction?.Invoke();
        }
    }
}
