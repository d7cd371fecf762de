/*
 * Returns the binding's list of source values unchanged, so several bound values reach the target
 * together as one list.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;

namespace IxleZo.LayersDataEdit.Converters
{
    internal class ArrayMultiValueConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return values;
        }
    }
}
