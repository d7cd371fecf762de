using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using DesktopCoreLib.Models.Files;

namespace IxleZo.Services.ImageViewer.Converters
{
    /// <summary>
    /// The background of a photo's beacon badge: green when every beacon was also seen by the
    /// parent photo, red when one of the parent's is missing, amber for beacons new to this photo.
    /// </summary>
    public class BeaconStatusToSolidColorBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
        {
            EBeaconStatus.Find => Brushes.LightGreen,
            EBeaconStatus.NotFind => Brushes.IndianRed,
            EBeaconStatus.NewBeacon => Brushes.Gold,
            _ => Brushes.Transparent,
        };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
