/*
 * Turns a ScheduleStatus into its localized name, using the enum member's name as the localization
 * key. Any other value gives an empty string, including a ScheduleStatM, null or an undefined enum
 * number.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using DesktopCoreLib.Models.Schedule;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Schedules.Converters;

internal class StatsToTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is ScheduleStatus)
        {
            switch((ScheduleStatus)value)
            {
                case ScheduleStatus.NotCreated:
                    return LocalizationService.Current["NotCreated"];
                case ScheduleStatus.Completed:
                    return LocalizationService.Current["Completed"];
                case ScheduleStatus.Planned:
                    return LocalizationService.Current["Planned"];
                case ScheduleStatus.InWork:
                    return LocalizationService.Current["InWork"];
                // Unknown enum numbers drop out here and share the empty-string result with
                // non-status values.
                default: break;
            }
        }
        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Text is not parsed back into a status; the value is returned inside a
        // BindingNotification.
        return new BindingNotification(value);
    }
}
