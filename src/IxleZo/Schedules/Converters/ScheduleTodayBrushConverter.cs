/*
 * Gives today's calendar cell a half-transparent red brush and every other value a transparent
 * one. A BaseDateM is highlighted only when TrueMonth and IsTodayColor are both true.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using IxleZo.Schedules.Models;

namespace IxleZo.Schedules.Converters;

internal class ScheduleTodayBrushConverter : IValueConverter
{
    private static Brush _toDay = new SolidColorBrush(Color.FromArgb(125, 255, 0, 0));
    private static Brush _transporent = new SolidColorBrush(Colors.Transparent);
    
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is BaseDateM { TrueMonth: true, IsTodayColor: true } date)
        {
            // Only the date parts are compared against the local clock, so the time of day stored
            // in Date is ignored.
            if (date.Date != DateTime.Now.Date)
                return _transporent;
            else return _toDay;
        }
        else return _transporent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return new BindingNotification(value);
    }
}
