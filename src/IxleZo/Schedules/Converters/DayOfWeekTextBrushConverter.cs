/*
 * Turns a bound DayOfWeek into a text brush: Saturday and Sunday get coral, and every other day,
 * or any value that is not a DayOfWeek, gets black. Both brushes are static, so all converter
 * instances share the same two objects.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace IxleZo.Schedules.Converters;

internal class DayOfWeekTextBrushConverter : IValueConverter
{
    private static Brush _black = new SolidColorBrush(Colors.Black);
    private static Brush _coral = new SolidColorBrush(Colors.Coral);
    
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if(value is DayOfWeek)
        {
            switch((DayOfWeek)value)
            {
                case DayOfWeek.Sunday:
                    return _coral;
                case DayOfWeek.Monday:
                    // Weekday cases only break out of the switch, so they fall through to the
                    // black brush below.
                    break;
                case DayOfWeek.Tuesday:
                    break;
                case DayOfWeek.Wednesday:
                    break;
                case DayOfWeek.Thursday:
                    break;
                case DayOfWeek.Friday:
                    break;
                case DayOfWeek.Saturday:
                    return _coral;
            }
        }
        return _black;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // No day is rebuilt from the brush; the incoming value is handed back wrapped in a
        // BindingNotification.
        return new BindingNotification(value);
    }
}
