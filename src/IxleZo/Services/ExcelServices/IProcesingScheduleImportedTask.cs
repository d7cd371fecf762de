/*
 * Contract that turns imported schedule tasks into a list of ImportSchedule objects without
 * awaiting. It takes a CancellationTokenSource rather than a token, so an implementation can both
 * observe and request cancellation.
 */
using DesktopCoreLib.Models.Import;
using DesktopCoreLib.Models.Schedule.Import;
using System.Collections.Generic;
using System.Threading;

namespace IxleZo.Services.ExcelServices;

interface IProcesingScheduleImportedTask
{
	List<ImportSchedule> Processing(IEnumerable<ScheduleImportedTask> scheduleImportedTasks, CancellationTokenSource cancelTokenSource);
}
