/*
 * Holds the result of a schedule import: the imported task rows together with the dates and times
 * read alongside them.
 */
using System;
using System.Collections.Generic;
using DesktopCoreLib.Models.Import;

namespace DesktopCoreLib.Models.Schedule.Import
{
    public class ImportSchedule
    {
        public List<ScheduleImportedTask> Schedules { get; set; }
        public List<DateTime> Dates { get; set; }
        public List<TimeSpan> Times { get; set; }
    }
}
