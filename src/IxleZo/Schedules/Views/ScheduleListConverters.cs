using System;
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;
using CerebellumRestLib.Helpers;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Schedules.Views
{
    /// <summary>
    /// Shows a date (or unix time in seconds) as "dd.MM.yyyy HH:mm".
    /// </summary>
    public class DateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value switch
        {
            DateTime date => date.ToString("dd.MM.yyyy HH:mm"),
            long unixTime => unixTime.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            _ => string.Empty
        };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// A recurrence row of the schedule card is shown only when its day list has entries.
    /// </summary>
    public class TimesVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is IEnumerable items && items.GetEnumerator().MoveNext();

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// The card keeps three values of a pattern (TimetableM); "..." tells that the pattern has more.
    /// </summary>
    public class TimesThreePointsVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is int count && count > 3;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Localizes a value by its name (a week day of the card's weekly row).
    /// </summary>
    public class LocalizationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value == null ? string.Empty : LocalizationService.Current[value.ToString()] ?? value.ToString();

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
