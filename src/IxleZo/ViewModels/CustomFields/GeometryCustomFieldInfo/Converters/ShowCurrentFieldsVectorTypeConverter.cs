/*
 * Decides in bindings whether the distance or the area block is shown for a geometry value. Lines
 * and multi-lines return true only for the parameter "Distance", polygons only for "Area", and
 * every other value returns false. Converting back produces a BindingNotification that wraps the
 * value.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using IxleZo.Models.CustomFields;
using System;
using System.Globalization;

namespace IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.Converters
{
    class ShowCurrentFieldsVectorTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
          if (value is GeometryCustomFieldLine line || value is GeometryCustomFieldMultiLine multiline)
                    return (parameter as string).Equals("Distance") ? true : false;

          if (value is GeometryCustomFieldPolygon polygon)
                return (parameter as string).Equals("Area") ? true : false;

            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
             new BindingNotification(value);
    }
}
