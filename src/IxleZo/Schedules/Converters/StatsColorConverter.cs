/*
 * Maps a schedule status to a fill brush, accepting either a ScheduleStatM or a bare
 * ScheduleStatus. NotCreated, Completed, Planned and InWork each get their own brush, and anything
 * else gets transparent. The brushes are readonly instance fields, so each converter instance
 * parses its colors once at construction.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DesktopCoreLib.Models.Schedule;
using DesktopCoreLib.Models.Schedule.Import;

namespace IxleZo.Schedules.Converters;

internal class StatsColorConverter : IValueConverter
{
    private readonly SolidColorBrush transparentColor = new SolidColorBrush(Colors.Transparent);
    private readonly SolidColorBrush failColor = new SolidColorBrush(Color.Parse("#d9534f"));
    private readonly SolidColorBrush doneNotExpiredColor = new SolidColorBrush(Color.Parse("#5cb85c"));
    private readonly SolidColorBrush plannedColor = new SolidColorBrush(Color.Parse("#337ab7"));
    private readonly SolidColorBrush workingExpiredColor = new SolidColorBrush(Color.Parse("#5bc0de"));
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is ScheduleStatM)
        {
            // The cast cannot yield null here because the type was already checked above.
            var stat = value as ScheduleStatM;
            // A ScheduleStatM whose Stat matches none of the four cases skips the enum check
            // below, which fails for the wrapper, and ends at the transparent brush.
            switch (stat.Stat)
            {
                case ScheduleStatus.NotCreated:
                    return failColor;
                case ScheduleStatus.Completed:
                    return doneNotExpiredColor;
                case ScheduleStatus.Planned:
                    return plannedColor;
                case ScheduleStatus.InWork:
                    return workingExpiredColor;
            }
        }
        // The same mapping applies to a bare enum value, so bindings may pass either the model or
        // its status.
        if (value is ScheduleStatus)
        {
            switch((ScheduleStatus)value)
            {
                case ScheduleStatus.NotCreated:
                    return failColor;
                case ScheduleStatus.Completed:
                    return doneNotExpiredColor;
                case ScheduleStatus.Planned:
                    return plannedColor;
                case ScheduleStatus.InWork:
                    return workingExpiredColor;
            }
        }

        return transparentColor;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The brush is not turned back into a status; the value is returned inside a
        // BindingNotification.
        return new BindingNotification(value);
    }
}
