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
        if (value is double meters)
        {
            if (meters == 0d)
            {
                return "";
            }

            // Below 1000 only metres are shown, e.g. 250 gives "250 m"; 1500.5 gives "1 km 500.5
            // m".
            if ((int)(meters / 1000) == 0)
            {
                return $"{meters % 1000} m";
            }

            return $"{(int)(meters / 1000)} km {meters % 1000} m";
        }

        return "";
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return new BindingNotification(value);
    }
}
