/*
 * Formats a distance in metres for display, one way only; non-double input and zero both become an
 * empty string.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace IxleZo.Controls.UserTrack.Converters;

internal class DistanceMeterToBeautyStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double devedOnInt)
        {
            if (devedOnInt == 0d)
            {
                return "";
            }

            // Below 1000 only metres are shown, e.g. 250 gives "250 m"; 1500.5 gives "1 km 500.5
            // m".
            if ((int)(devedOnInt / 1000) == 0)
            {
                return $"{devedOnInt % 1000} m";
            }

            return $"{(int)(devedOnInt / 1000)} km {devedOnInt % 1000} m";
        }

        return "";
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return new BindingNotification(value);
    }
}
