/*
 * Multi-value converter that yields true when the bound list item is in the bound selection
 * collection, letting an item template show whether that item is selected.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using DesktopCoreLib.Services.LayersDataServices.Models;

namespace IxleZo.Controls.MultiSelectCombobox.Converters
{
    public class IsSelectedConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Count >= 2)
            {
                // Needs the item first and the selection second; fewer than two values, or any
                // other types, give false. Contains relies on ListItemValueM equality.
                if (values[0] is ListItemValueM item && values[1] is ObservableCollection<ListItemValueM> selectedItems)
                {
                    return selectedItems.Contains(item);
                }
            }

            return false;
        }

    }
}
