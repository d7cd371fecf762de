using IxleZo.Services.ProgressBarService;

namespace IxleZo.Schedules.ViewModels.SchedulesStat
{
    /// <summary>
    /// The day's runs dialog as its view sees it: the progress of its own jobs.
    /// </summary>
    internal interface IScheduleStatsVM
    {
        IProgressBarService ProgressBarService { get; }
    }
}
