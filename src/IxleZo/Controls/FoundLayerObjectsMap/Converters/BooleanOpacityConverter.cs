/*
 * Maps a boolean to an opacity for one-way binding: true gives full opacity, false dims to 0.3,
 * and converting back throws.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace IxleZo.Controls.FoundLayerObjectsMap.Converters;

/// <summary>
/// Конвертер для видимости отдельных объектов найденного списка
/// </summary>
public class BooleanOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The int 1 is widened to double, so both branches box a double; a null or non-bool value
        // makes the cast throw.
        return (bool)value ? 1 : 0.3;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
