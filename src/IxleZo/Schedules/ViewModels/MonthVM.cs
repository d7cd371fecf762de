/*
 * Builds the day cells for one month as a fixed grid of 42 cells, six weeks of seven days,
 * starting on the Monday on or before FirstDate. Days found in the shared initial list are marked
 * old and reported as selected through the callback as each cell is created.
 */
using IxleZo.Schedules.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxleZo.Schedules.ViewModels
{
    internal class MonthVM : MonthBase
    {
        private readonly List<DateTime> _initTimes;
        private readonly Action<DateTime, bool> _changeDateSelected;
        public MonthVM(int year, int month, List<DateTime> initTimes,
            Action<DateTime, bool> changeDateSelected) : base(year, month)
        {
            _initTimes = initTimes ?? new List<DateTime>();
            _changeDateSelected = changeDateSelected;

            GenerateDayes();
        }

        private void GenerateDayes()
        {
            Dates.Clear();
            var firstDayOfWeek = (int)FirstDate.DayOfWeek;
            // DayOfWeek gives Sunday as 0; mapping it to 7 makes the offset 1 - 7 = -6, so a grid
            // whose FirstDate is a Sunday opens on the previous Monday, and a Monday gives offset
            // 0.
            firstDayOfWeek = firstDayOfWeek == 0 ? 7 : firstDayOfWeek;
            var dayOfWeek = 1 - firstDayOfWeek;

            for (int i = 0; i < 42; i++)
            {
                var date = FirstDate.AddDays(dayOfWeek);
                var isContains = _initTimes.Contains(date);
                var dateM = new DateM(FirstDate.Month, date, _changeDateSelected, isContains, true);
                dateM.IsOld = isContains;
                if (isContains) _changeDateSelected?.Invoke(date, isContains);
                Dates.Add(dateM);
                
                dayOfWeek++;
            }
        }
    }
}
