/*
 * Keeps a one-month calendar of schedule statistics and lets the user step between months. Each
 * month change builds a new ScheduleStatMonthVM for the tracked year and month, raises
 * CurrentMonthVM, and then runs the callback supplied by the owner. SetSchedulesStat matches
 * incoming statistics to that view model's days by calendar date.
 */
using CerebellumRestLib.Models.JSON.Results.Timetables;
using IxleZo.Schedules.Models;
using IxleZo.ViewModels;
using ReactiveUI;
using System;
using System.Linq;
using System.Windows.Input;

namespace IxleZo.Schedules.ViewModels.SchedulesStat
{
    internal class SchedulesStatMonth : ViewModelBase, ISchedulesStatMonth
    {
        private readonly Action<DateTime> _changeDateSelected;
        private readonly Action _changeMonth;
        private int _currentMonth;
        private int _currentYear;
        private ScheduleStatMonthVM _currentMonthVM;
        private ICommand _changeMonthCmd;

        public SchedulesStatMonth(Action<DateTime> changeDateSelected, Action changeMonth)
        {
            _changeDateSelected = changeDateSelected;
            // _changeDateSelected is assigned first because SetMonth hands it to the new month
            // view model; ClearDates never calls _changeMonth, so it can be set afterwards.
            ClearDates();
            _changeMonth = changeMonth;
        }

        public ScheduleStatMonthVM CurrentMonthVM => _currentMonthVM;

        /// <summary>
        /// The predicate skips the leading and trailing days from neighbouring months that the grid
        /// also holds.
        /// </summary>
        public DateTime FirstDate => CurrentMonthVM.Dates.FirstOrDefault(w => w.TrueMonth).Date;
        public DateTime LastDate => CurrentMonthVM.Dates.LastOrDefault(w => w.TrueMonth).Date;

        public void SetSchedulesStat(TimetableStatResult scheduleStat)
        {
            // Stats are cleared before the empty check, so an empty result still removes the
            // previous values. Entries whose date fails to parse, or matches no shown day, are
            // ignored.
            CurrentMonthVM.ClearDatesStat();
            if (!scheduleStat.Stats.Any())
            {
                return;
            }

            foreach (var scheduleResultStat in scheduleStat.Stats)
            {
                if (DateTime.TryParse(scheduleResultStat.Date, out var date))
                {
                    var schedulesStatMonth = CurrentMonthVM.Dates.FirstOrDefault(w => w.Date.Date == date.Date);
                    schedulesStatMonth?.SetStat(scheduleResultStat);
                }
            }
        }

        public void ClearDates()
        {
            var date = DateTime.Now;
            _currentMonth = date.Month;
            _currentYear = date.Year;
            SetMonth(date.Year, date.Month);
        }

        public ICommand ChangeMonthCmd => _changeMonthCmd ??= ReactiveCommand.Create<string>(ChangeMonth);

        private void ChangeMonth(string obj)
        {
            // Any argument other than "add" or "sub" leaves the month unchanged but still runs the
            // callback.
            if (obj == "add")
            {
                ++_currentMonth;
                SetMonth(_currentYear, _currentMonth);
            }

            if (obj == "sub")
            {
                --_currentMonth;
                SetMonth(_currentYear, _currentMonth);
            }

            _changeMonth?.Invoke();
        }

        private void SetMonth(in int year, in int month)
        {
            int month1 = month;
            int year1 = year;
            // Wraps the month: stepping back from 1 gives 0, which becomes 12 of the previous
            // year; stepping forward from 12 gives 13, which becomes 1 of the next year.
            if (month <= 0)
            {
                _currentMonth = month1 = 12;
                year1 = --_currentYear;
            }

            if (month > 12)
            {
                _currentMonth = month1 = 1;
                year1 = ++_currentYear;
            }

            _currentMonthVM = new ScheduleStatMonthVM(year1, month1, _changeDateSelected);
            this.RaisePropertyChanged("CurrentMonthVM");
        }
    }
}
