/*
 * Holds one schedule entry for export: its date as text and as a value, its time text and its
 * repeat type.
 */
using System;

namespace DesktopCoreLib.Models.Schedule.Export
{
    public class ScheduleExportData
    {
        public string DateStr { get; set; }
        public DateTime Date { get; set; }
        public string Time { get; set; }
        public string RepeatType { get; set; }
    }
}
