/*
 * Turns a date filter keyword into a begin and end time based on the time service's Now.
 */
using System;
using DesktopCoreLib.Services.TimeService;

namespace DesktopCoreLib.Services.FilterDateServices
{
    public class FilterDateServices : IFilterDateServices
    {
        private readonly ITimeService _timeService;

        public FilterDateServices(ITimeService timeService)
        {
            _timeService = timeService;
        }

        public (DateTime? beginDate, DateTime? endDate) GetFilterDates(string dateType)
        {
            switch (dateType)
            {
                case "tomorrow":
                    // Day ranges run from midnight to midnight plus 86399 seconds, which is
                    // 23:59:59 of the same day; at 14:30 on the 10th, tomorrow is the 11th from
                    // 00:00:00 to 23:59:59.
                    return (_timeService.Now.Date.AddDays(1),
                        _timeService.Now.Date.AddDays(1).AddSeconds(86399));
                case "future":
                    return (_timeService.Now.Date.AddDays(1), null);
                case "yesterday":
                    return (_timeService.Now.Date.AddDays(-1), _timeService.Now.Date.AddSeconds(-1));
                case "2daysago":
                    // Keeps the time of day, giving the 48 hours up to now.
                    return (_timeService.Now.AddDays(-2), _timeService.Now);
                case "clear":
                    return (null, null);
                case "today":
                // Any other keyword, including null, gets today's range.
                default:
                    return (_timeService.Now.Date, _timeService.Now.Date.AddSeconds(86399));
            }
        }
    }
}
