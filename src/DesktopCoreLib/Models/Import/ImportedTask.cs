/*
 * Holds one parsed spreadsheet row: its row number, an optional point, a creation payload that is
 * never null at construction, and an existing task id; the schedule variant adds launch date and
 * time.
 */
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;

namespace DesktopCoreLib.Models.Import
{
    public class ImportedTask
    {
        public int RowNumber { get; set; }

        public TaskUnitPoint TaskUnitPoint { get; set; }

        public TaskCreate TaskUnitCreate { get; set; } = new TaskCreate();

        public int? TaskId { get; set; }
    }

    public class ScheduleImportedTask : ImportedTask
    {
        public System.DateTime LaunchDate { get; set; }
        public System.TimeSpan Time { get; set; }
    }
}
