/*
 * Formats a deadline given in seconds as a short localized string with a single unit. Anything
 * else gets a localized empty-deadline text. Unit suffixes are looked up through
 * LocalizationService.Current on every call, so the current language applies.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Schedules.Converters;

internal class ScheduleDeadlineConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Shows only the largest whole unit, truncated; 90061 seconds gives 1 day, and 3599
        // seconds gives 59 minutes.
        // The timetable's Worktime comes as an int of seconds.
        if (value is int worktime) value = (long)worktime;
        if (value is long seconds)
        {
            var minutes = (int)seconds / 60;
            var hours = minutes / 60;
            var days = hours / 24;
            // Days take priority over hours, and hours over minutes; anything under 60 seconds,
            // for example 45, gives 0 minutes.
            if (days != 0)
            {
                return $"{days} {LocalizationService.Current["DaysShort"]}";
            }
                
            if (hours != 0)
            {
                return $"{hours} {LocalizationService.Current["HoursShort"]}";
            }
                
            return $"{minutes} {LocalizationService.Current["MinutesShort"]}";
        }
            
        // Reached for any value that is neither int nor long, including null.
        return LocalizationService.Current["DeadlineTimerStringEmptyDeadline"];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way only: converting the text back to seconds throws.
        throw new NotSupportedException();
    }
}
