using System;
using System.Globalization;
using Avalonia.Data.Converters;
using MapsuiLayerEdit;

namespace IxleZo.LayersDataEdit.Converters
{
    /// <summary>
    /// Checks a map tool button when the current map mode is the mode its parameter names
    /// ("Add" stands for drawing any new geometry).
    /// </summary>
    internal class MapCursorIsCheckedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not EMapActionMode mode || parameter is not string name)
                return false;
            if (name == "Add")
                return mode is EMapActionMode.AddPoint or EMapActionMode.AddLine or EMapActionMode.AddPolygon;
            return Enum.TryParse(name, out EMapActionMode expected) && mode == expected;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
