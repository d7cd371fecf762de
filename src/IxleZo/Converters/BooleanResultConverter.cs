using System;
using System.Collections;
using System.Globalization;
using Avalonia.Data.Converters;

namespace IxleZo.Converters
{
    /// <summary>
    /// A condition on the bound value: "null" / "!null", "true" / "false", "empty" / "!empty", a number ("0" / "!0");
    /// without a parameter the value's truth (true, non-zero, non-empty).
    /// </summary>
    public class BooleanResultConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var condition = parameter as string ?? string.Empty;
            var negate = condition.StartsWith("!");
            if (negate)
                condition = condition.Substring(1);

            bool result = condition.ToLowerInvariant() switch
            {
                "null" => value == null,
                "true" => value is true,
                "false" => value is false,
                "empty" => IsEmpty(value),
                _ when double.TryParse(condition, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) =>
                    value is IConvertible n && value is not string && n.ToDouble(CultureInfo.InvariantCulture) == number,
                _ => !IsEmpty(value) && value is not false && !(value is IConvertible c && value is not string && c.ToDouble(culture) == 0)
            };
            return negate ? !result : result;
        }

        internal static bool IsEmpty(object value) => value switch
        {
            null => true,
            string s => string.IsNullOrWhiteSpace(s),
            ICollection collection => collection.Count == 0,
            IEnumerable enumerable => !enumerable.GetEnumerator().MoveNext(),
            _ => false
        };

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>True when the value holds something (not null, not blank, not an empty list).</summary>
    public class EmptyToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            !BooleanResultConverter.IsEmpty(value);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public class BoolInverterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;
    }

    /// <summary>Visible when the text is not blank (a file's sticker name).</summary>
    public class FileStickerNameVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            !string.IsNullOrWhiteSpace(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>
    /// Visible when the file type is the one named ("photo", "video", ...; "!photo" for any other).
    /// </summary>
    public class FileTypeToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var wanted = (parameter as string ?? string.Empty).ToLowerInvariant();
            var negate = wanted.StartsWith("!");
            if (negate)
                wanted = wanted.Substring(1);
            var type = value?.ToString().ToLowerInvariant();
            bool match = type == wanted || (wanted == "photo" && type == "image");
            return negate ? !match : match;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
