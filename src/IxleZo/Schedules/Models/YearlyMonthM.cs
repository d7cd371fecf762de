/*
 * Builds a 42-day grid for one month of the current year, ticking days whose "dd.MM" text appears
 * in an optional pattern, and reads ticked days back in that format. The constructor fills the
 * grid at once and reports each pre-ticked day through the callback.
 */
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxleZo.Schedules.Models
{
    // Упрощенная модель для одного месяца
    class YearlyMonthM : MonthBase
    {
        readonly TimetablePattern _pattern;
        readonly Action<DateTime, bool> _changeDateSelected;

        public YearlyMonthM(int month, Action<DateTime, bool> changeDateSelected, TimetablePattern pattern = null) : base(DateTime.Now.Year, month)
        {
            _pattern = pattern;
            _changeDateSelected = changeDateSelected;
            FillPatterns();
        }

        // Получение выбранных дней в формате даты "dd.MM"
        public List<string> GetMonthlyPattern()
        {
            List<string> dates = new();
            foreach (var date in Dates)
            {
                if (date.IsChecked)
                    dates.Add(date.Date.ToString("dd.MM"));
            }
            return dates;
        }

        void FillPatterns()
        {
            Dates.Clear();
            int startweek = 1;
            // Offset starts at 0, so the first cell is FirstDate itself.
            int week = 1 - startweek;
            // Forty-two cells, six rows of seven.
            for (int i = 1; i < 43; i++)
            {
                var day = FirstDate.AddDays(week);
                // Days in another year, such as January spillover on a December grid, stay
                // unticked even when their dd.MM matches.
                bool checkDate = _pattern != null && day.Year == FirstDate.Year && _pattern.Value.Contains(day.ToString("dd.MM"));
                var date = new DateM(FirstDate.Month, day, _changeDateSelected, checkDate, false) { IsOld = checkDate };

                if (checkDate)
                {
                    _changeDateSelected?.Invoke(day, checkDate);
                }
                Dates.Add(date);
                week++;
            }
        }
    }
}
