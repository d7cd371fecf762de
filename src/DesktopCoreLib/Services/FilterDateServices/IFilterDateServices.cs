/*
 * Maps a date-type string to an optional begin date and an optional end date.
 */
using System;

namespace DesktopCoreLib.Services.FilterDateServices
{
    public interface IFilterDateServices
    {
        (DateTime? beginDate, DateTime? endDate) GetFilterDates(string dateType);
    }
}
