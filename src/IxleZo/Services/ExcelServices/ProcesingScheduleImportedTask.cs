/*
 * Turns a flat list of imported task rows into schedules, each pairing one task with a set of
 * dates and launch times. Processing first picks one representative row per distinct task using
 * GetFilter, which compares task fields, coordinates (CheckCoordinate) and custom fields
 * (CheckCustomFields). For each representative it gathers the matching rows and splits off groups
 * in passes. Times found on every remaining date become one schedule covering all those dates.
 * When no time is shared, a single time is split off with its own dates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using DynamicData;
using Microsoft.Extensions.Logging;


namespace IxleZo.Services.ExcelServices
{
    internal class ProcesingScheduleImportedTask : IProcesingScheduleImportedTask
    {
        private readonly ILogger<ProcesingScheduleImportedTask> _logger;
        public ProcesingScheduleImportedTask(ILogger<ProcesingScheduleImportedTask> logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// Results are ordered by representative, then by pass. Cancellation is checked only while
        /// picking representatives, so rows after the stop get no schedule unless they match an
        /// earlier representative.
        /// </summary>
        public List<ImportSchedule> Processing(IEnumerable<ScheduleImportedTask> scheduleImportedTasks, CancellationTokenSource cancelTokenSource)
        {
            _logger.LogInformation("Processing schedule imported tasks");

            List<ScheduleImportedTask> scheduleImportedTaskClasses = new();
            List<ImportSchedule> result = new();

            foreach (var scheduleImportedTask in scheduleImportedTasks)
            {
                if (cancelTokenSource.IsCancellationRequested)
                {
                    break;
                }

                // The first row seen for each task becomes its representative and is the only
                // entry in Schedules for all of that task's schedules.
                if (!scheduleImportedTaskClasses.Any(GetFilter(scheduleImportedTask)))
                {
                    scheduleImportedTaskClasses.Add(scheduleImportedTask);
                }
            }

            foreach (var scheduleImportedTaskBase in scheduleImportedTaskClasses)
            {
                // This re-enumerates the whole input, so rows skipped by cancellation are still
                // included here when they match this representative.
                List<ScheduleImportedTask> scheduleImportedTasksAll = scheduleImportedTasks
                    .Where(GetFilter(scheduleImportedTaskBase))
                    .OrderBy(w => w.LaunchDate)
                    .ThenBy(w => w.Time)
                    .ToList();
                // Each pass either removes rows or breaks, so the loop ends. Example: rows Mon
                // 09:00, Mon 18:00, Tue 09:00 and Wed 09:00. Pass one adds {Mon, Tue, Wed} ×
                // {09:00} and removes those three rows. Pass two sees only Mon 18:00, approves it
                // and breaks.
                do
                {
                    var launchDatesAll = scheduleImportedTasksAll
                        .GroupBy(w => w.LaunchDate.Date)
                        .ToDictionary(w => w.Key, w => w.ToList());
                    var timesAll = scheduleImportedTasksAll
                        .GroupBy(w => w.Time)
                        .ToDictionary(w => w.Key, w => w.ToList());


                    // A time is approved when it occurs on every date still present; otherwise it
                    // goes to nonApproved. The two sets never overlap, and together they hold
                    // every distinct time.
                    HashSet<TimeSpan> approved = new();
                    HashSet<TimeSpan> nonApproved = new();
                    List<DateTime> dates = new();
                    foreach (var item in launchDatesAll)
                    {
                        dates.Add(item.Key);
                        foreach (var timesInDate in item.Value)
                        {
                            if (approved.Contains(timesInDate.Time))
                            {
                                continue;
                            }
                            if (launchDatesAll.All(w => w.Value.Any(v => v.Time == timesInDate.Time)))
                            {
                                approved.Add(timesInDate.Time);
                            }
                            else
                            {
                                if(!nonApproved.Contains(timesInDate.Time))
                                {
                                    nonApproved.Add(timesInDate.Time);
                                }                                
                            }
                        }                        
                    }

                    if (approved.Any())
                    {
                        result.Add(new ImportSchedule()
                        {
                            Schedules = new List<ScheduleImportedTask>() { scheduleImportedTaskBase },
                            Dates = dates,
                            Times = approved.ToList(),
                        });
                        foreach (var time in approved)
                        {
                            scheduleImportedTasksAll.RemoveAll(w => w.Time == time);
                        }
                    }

                    if (nonApproved.Any())
                    {
                        // Equal counts mean nothing was approved in this pass. For example, Mon
                        // 09:00 and Tue 10:00 give two non-approved times out of two.
                        if (timesAll.Count == nonApproved.Count)
                        {
                            // Ascending order picks the time group with the fewest rows. Its rows'
                            // dates become this schedule's dates.
                            var longestDateTime = timesAll.OrderBy(w => w.Value.Count).First();
                            result.Add(new ImportSchedule()
                            {
                                Schedules = new List<ScheduleImportedTask>() { scheduleImportedTaskBase },
                                Dates = longestDateTime.Value.Select(w => w.LaunchDate.Date).ToList(),
                                Times = new List<TimeSpan>() { longestDateTime.Key },
                            });
                            // Only this group is removed, so the next pass retests the remaining
                            // times against the dates that are left.
                            scheduleImportedTasksAll.RemoveMany(longestDateTime.Value);
                        }
                    }
                    else
                    {
                        // With no non-approved times, the approved removal has already emptied the
                        // list.
                        break;
                    }

                } while (scheduleImportedTasksAll.Any());
                
            }

            return result;
        }

        /// <summary>
        /// Two rows count as the same task when every listed field matches. The custom-field check
        /// requires the same set of fields on both rows, so the match holds in both directions.
        /// </summary>
        private Func<ScheduleImportedTask, bool> GetFilter(ScheduleImportedTask scheduleImportedTask)
        {
            return w => w.TaskUnitCreate.Title == scheduleImportedTask.TaskUnitCreate.Title
            && w.TaskUnitCreate.Text == scheduleImportedTask.TaskUnitCreate.Text
            && w.TaskUnitCreate.PriorityId == scheduleImportedTask.TaskUnitCreate.PriorityId
            && w.TaskUnitCreate.WorkTypeId == scheduleImportedTask.TaskUnitCreate.WorkTypeId
            && w.TaskUnitCreate.AssignedOrganizationId == scheduleImportedTask.TaskUnitCreate.AssignedOrganizationId
            && w.TaskUnitCreate.AssignedUserId == scheduleImportedTask.TaskUnitCreate.AssignedUserId
            && CheckCoordinate(w.TaskUnitPoint, scheduleImportedTask.TaskUnitPoint)
            && w.TaskUnitCreate.ServiceObjectLayerId == scheduleImportedTask.TaskUnitCreate.ServiceObjectLayerId
            && w.TaskUnitCreate.ServiceObjectId == scheduleImportedTask.TaskUnitCreate.ServiceObjectId
            && w.TaskUnitCreate.ContractId == scheduleImportedTask.TaskUnitCreate.ContractId
            && CheckCustomFields(w.TaskUnitCreate.Fields, scheduleImportedTask.TaskUnitCreate.Fields);
        }

        /// <summary>
        /// Exact equality with null-conditional access, so two rows without a point match each
        /// other.
        /// </summary>
        private bool CheckCoordinate(CerebellumRestLib.Models.JSON.Entities.TaskUnitPoint arg1, CerebellumRestLib.Models.JSON.Entities.TaskUnitPoint arg2)
        {
            return arg1?.Lat == arg2?.Lat &&
            arg1?.Lon == arg2?.Lon;
        }

        private bool CheckCustomFields(
            Dictionary<string, CerebellumRestLib.Models.JSON.Entities.V2.CustomFieldValue>? item1, 
            Dictionary<string, CerebellumRestLib.Models.JSON.Entities.V2.CustomFieldValue>? item2)
        {
            // A row with no custom fields matches only another row with no custom fields.
            if (item1 == null || item1.Count == 0) { return item2 == null || item2.Count == 0; }            
            // Values are compared by their ToString text, so values that print the same count as
            // equal.
            return item2 != null && item1.Count == item2.Count && item1.All(w => item2 != null && item2.TryGetValue(w.Key, out var val) 
            && (w.Value.Value == null && val.Value == null || w.Value.Value?.ToString() == val.Value?.ToString()));
        }

    }

}
