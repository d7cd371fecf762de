// Stand-in for the task server's scheduler: computes the days and run times of a timetable from its
// patterns. Weekly patterns hold day names ("MONDAY"), monthly ones day numbers ("15"), yearly ones
// "dd.MM" and one-off (calendar) ones "dd.MM.yyyy"; times are "HH:mm". Holiday patterns remove days.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Results.Timetables;

namespace CerebellumRestLib.StandIn
{
    public static class TimetablePatterns
    {
        /// <summary>The run times of the timetable between the two days (both included).</summary>
        public static List<DateTime> RunTimes(Timetable timetable, DateTime from, DateTime to)
        {
            var holidays = Days(new Timetable { StartDateTime = timetable.StartDateTime, FinishDateTime = timetable.FinishDateTime, Weekdays = timetable.Holidays }, from, to)
                .ToHashSet();
            var runs = new List<DateTime>();
            foreach (var day in Range(timetable, from, to).Where(d => !holidays.Contains(d)))
            {
                foreach (var weekday in (timetable.Weekdays ?? new List<Day>()).Where(w => w.On && Matches(w, day)))
                {
                    var times = (weekday.Times ?? new List<Time>()).Where(t => t.On && TimeSpan.TryParse(t.Time, CultureInfo.InvariantCulture, out _)).ToList();
                    if (times.Count == 0)
                        runs.Add(day);
                    runs.AddRange(times.Select(t => day + TimeSpan.Parse(t.Time, CultureInfo.InvariantCulture)));
                }
            }

            return runs.Distinct().OrderBy(r => r).ToList();
        }

        /// <summary>The days between the two that one of the timetable's (week)day blocks selects.</summary>
        public static List<DateTime> Days(Timetable timetable, DateTime from, DateTime to) =>
            Range(timetable, from, to).Where(d => (timetable.Weekdays ?? new List<Day>()).Any(w => w.On && Matches(w, d))).ToList();

        private static IEnumerable<DateTime> Range(Timetable timetable, DateTime from, DateTime to)
        {
            var start = timetable.StartDateTime?.ToLocalTime().Date ?? from.Date;
            var finish = timetable.FinishDateTime?.ToLocalTime().Date ?? to.Date;
            for (var day = (from.Date > start ? from.Date : start); day <= to.Date && day <= finish; day = day.AddDays(1))
                yield return day;
        }

        private static bool Matches(Day day, DateTime date) =>
            On(day.WeeklyPatterns).Any(v => string.Equals(v, date.DayOfWeek.ToString(), StringComparison.OrdinalIgnoreCase)) ||
            On(day.MonthlyPatterns).Any(v => v == date.Day.ToString(CultureInfo.InvariantCulture)) ||
            On(day.YearlyPatterns).Any(v => v == date.ToString("dd.MM", CultureInfo.InvariantCulture)) ||
            On(day.RandomPatterns).Any(v => v == date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));

        private static IEnumerable<string> On(List<TimetablePattern> patterns) =>
            (patterns ?? new List<TimetablePattern>()).Where(p => p != null && p.On).SelectMany(p => p.Value ?? new List<string>());
    }
}
