using System;
using System.Collections.Generic;
using System.Globalization;

using Avalonia.Data.Converters;
using Avalonia.Media;

namespace IxleZo.Services.ImageViewer.Converters
{
    /// <summary>
    /// Blue border when both values have equal string forms, otherwise transparent (also while
    /// either value is null). At least two values are expected; fewer throw.
    /// </summary>
    public class PhotoListBoxSelectedItemBorederBrushColorConverter : IMultiValueConverter
    {
        public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values[0] == null || values[1] == null)
            {
                return Brushes.Transparent;
            }
            if (!values[1].ToString().Equals(values[0].ToString()))
            {
                return Brushes.Transparent;
            }
            return Brushes.Blue;
        }
    }


}
