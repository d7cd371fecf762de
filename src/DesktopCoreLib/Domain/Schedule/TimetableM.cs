using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;

using CerebellumRestLib.Models.JSON.Results.Timetables;
using DesktopCoreLib.Helpers;

namespace DesktopCoreLib.Domain.Schedule
{
    /// <summary>
    /// Представление шаблона графика в UI
    /// </summary>
    public class TimetableM : VMBase, IDisposable
    {
        private readonly Timetable _timetable;
        private List<Time> _times;
        private IEnumerable<int> _months;
        private IEnumerable<DateTime> _yearlyes;
        private IEnumerable<DateTime> _randomDates;
        private IEnumerable<DayOfWeek> _weekly;
        private bool _isChecked;

        /// <summary>
        /// Wraps one schedule template for the UI; only the first weekday entry of the template is
        /// read, and any later entries are ignored.
        /// </summary>
        public TimetableM(Timetable timetable)
        {
            _timetable = timetable;

            // A null template or one without weekdays leaves times and all patterns null rather
            // than throwing, though Id, Title and the other pass-through properties still
            // dereference the template.
            FillTimes(_timetable?.Weekdays?.FirstOrDefault());
        }
        
        ///<inheritdoc/>
        public void Dispose()
        {
            _times = null;
            _months = null;
            _yearlyes = null;
            _randomDates = null;
            _weekly = null;

            // Clearing the patterns raises no change notification, so bound views keep showing the
            // old values until they re-read.
            Weekly = null;
            Monthly = null;
            Yearly = null;
            Randoms = null;
        }

        /// <summary>
        /// Id 
        /// </summary>
        public int Id => _timetable.Id;

        /// <summary>
        /// ФИО пользователя
        /// </summary>
        public string UserFio => _timetable.User?.Fio;

        /// <summary>
        /// Имя компании
        /// </summary>
        public string OrganizationName => _timetable.Organization?.Name;

        /// <summary>
        /// Количество расписаний
        /// </summary>
        public long TotalTemplateCount => _timetable.TotalTemplateCount;

        /// <summary>
        /// Заголовок шаблона расписания
        /// </summary>
        public string Title => _timetable.Title;

        /// <summary>
        /// Еженедельное расписание
        /// </summary>
        public TimetablePattern Weekly { get; private set; }

        /// <summary>
        /// Дни в неделе
        /// </summary>
        public IEnumerable<DayOfWeek> WeeklyDays => _weekly;

        /// <summary>
        /// Шаблон расписания
        /// </summary>
        public Timetable Timetable => _timetable;

        public List<Time> Times => _times;

        /// <summary>
        /// Месячное расписание
        /// </summary>
        public TimetablePattern Monthly { get; private set; }

        /// <summary>
        /// Числа месяца
        /// </summary>
        public IEnumerable<int> MonthDays => _months;

        /// <summary>
        /// Годовое расписание
        /// </summary>
        public TimetablePattern Yearly { get; private set; }

        /// <summary>
        /// Годовые даты
        /// </summary>
        public IEnumerable<DateTime> YearlyDays => _yearlyes;

        /// <summary>
        /// Случайное расписание
        /// </summary>
        public TimetablePattern Randoms { get; private set; }

        /// <summary>
        /// Случайные даты
        /// </summary>
        public IEnumerable<DateTime> RandomDates => _randomDates;

        /// <summary>
        /// Выбранный шаблон
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set {
                // The equality check skips notification when the value is unchanged, so re-ticking
                // an already ticked template raises nothing.
                if (_isChecked != value)
                {
                    OnPropertyChanged(ref _isChecked, value, 
                        () => IsChecked);
                }
            }
        }

        /// <summary>
        /// Each pattern takes only the first entry of its list; an empty list gives a null pattern
        /// and a null day collection.
        /// </summary>
        private void FillTimes(Day weekday)
        {
            _times = weekday?.Times;

            if (weekday != null)
            {
                Weekly = weekday.WeeklyPatterns.FirstOrDefault();
                // Day names are parsed ignoring case, so "monday" and "Monday" both work; an
                // unknown name makes Enum.Parse throw ArgumentException. Sorting follows
                // DayOfWeek, so Sunday comes first.
                _weekly = Weekly?.Value?.Select(w => (DayOfWeek)Enum.Parse(typeof(DayOfWeek), w, true))
                    .OrderBy(w => w).ToList();

                Monthly = weekday.MonthlyPatterns.FirstOrDefault();
                // Only the first three values are kept, then sorted: "15","3","28","1" gives 3,
                // 15, 28.
                _months = Monthly?.Value?.Take(3).Select(w => int.Parse(w))
                    .OrderBy(w => w).ToList();

                Yearly = weekday.YearlyPatterns.FirstOrDefault();
                // "dd.MM" has no year, so the current year is used; "29.02" keeps a leap year
                // when the current year has no such day. Only three dates are kept.
                _yearlyes = Yearly?.Value?.Take(3).Select(w =>
                    DateTime.ParseExact(w + ".2000", "dd.MM.yyyy",
                    new CultureInfo("ru-RU")))
                    .Select(d => d.Day <= DateTime.DaysInMonth(DateTime.Today.Year, d.Month)
                        ? new DateTime(DateTime.Today.Year, d.Month, d.Day) : d)
                    .OrderBy(w => w.Month).ThenBy(w => w.Day).ToList();

                Randoms = weekday.RandomPatterns.FirstOrDefault();
                // Full dates must match "dd.MM.yyyy" exactly or parsing throws; only the first
                // three values survive, sorted ascending.
                _randomDates = Randoms?.Value?.Take(3).Select(w =>
                    DateTime.ParseExact(w, "dd.MM.yyyy",
                    new CultureInfo("ru-RU")))
                    .OrderBy(w => w).ToList();
            }
        }
    }
}
