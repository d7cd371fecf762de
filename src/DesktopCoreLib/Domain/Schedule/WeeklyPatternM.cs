/*
 * A day of the week with a check mark, used when editing weekly schedules. Changing IsChecked
 * updates bindings and then runs the optional callback supplied by the owner.
 */
using DesktopCoreLib.Helpers;
using System;

namespace DesktopCoreLib.Domain.Schedule
{
    /// <summary>
    /// Представление недельных расписаний в UI
    /// </summary>
    public class WeeklyPatternM : VMBase
    {
        private readonly DayOfWeek _dayOfWeek;
        private readonly Action _changeAction;
        private bool _isChecked;

        public WeeklyPatternM(DayOfWeek dayOfWeek, bool isChecked, Action changeAction)
        {
            _dayOfWeek = dayOfWeek;
            // Assigned directly, so setting the initial state neither notifies bindings nor runs
            // the callback.
            _isChecked = isChecked;
            _changeAction = changeAction;
        }

        public DayOfWeek DayOfWeek => _dayOfWeek;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                OnPropertyChanged(ref _isChecked, value,
                    () => IsChecked);

                // Runs on every assignment, even one with the same value. A null callback is
                // skipped.
                _changeAction?.Invoke();
            }
        }
    }
}
