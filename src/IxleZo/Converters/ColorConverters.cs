using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace IxleZo.Converters
{
    /// <summary>A System.Drawing colour (stage colours of the dictionaries) as a brush.</summary>
    public class DrawingColorToMediaColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not System.Drawing.Color color)
                return null;
            var mediaColor = Color.FromArgb(color.A, color.R, color.G, color.B);
            return targetType == typeof(Color) ? mediaColor : new SolidColorBrush(mediaColor);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// The colour of a deadline shown as "dd.MM.yy HH:mm": red when it has passed, orange within a
    /// day, green later; none without a deadline.
    /// </summary>
    public class DeadlineColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!DateTime.TryParseExact(value as string, "dd.MM.yy HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var deadline))
                return Brushes.Transparent;
            var left = deadline - DateTime.Now;
            if (left < TimeSpan.Zero)
                return Brushes.Red;
            return left < TimeSpan.FromDays(1) ? Brushes.Orange : Brushes.LimeGreen;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// The colour of a photo's match with the sample, in percent: green from the task's threshold
    /// (the second value) up, red below it.
    /// </summary>
    public class SampleMatchingValueConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Count < 1 || values[0] is not double matching)
                return Brushes.Transparent;
            double threshold = values.Count > 1 && values[1] is double value ? value : SampleMatchingResultColorConverter.DefaultThreshold;
            return matching >= threshold ? Brushes.Green : Brushes.Red;
        }
    }

    /// <summary>The colour of a match in percent against the default threshold.</summary>
    public class SampleMatchingResultColorConverter : IValueConverter
    {
        public const double DefaultThreshold = 50;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not double matching)
                return Brushes.Transparent;
            return matching >= DefaultThreshold ? Brushes.Green : Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
