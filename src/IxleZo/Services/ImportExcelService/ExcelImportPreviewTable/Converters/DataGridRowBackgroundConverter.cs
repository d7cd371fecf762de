/*
 * Picks a striped background brush for a data grid row: a DataRowView whose row sits at an even
 * index in its DataView's table gets light gray, an odd index gets white, and any other input gets
 * white.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.Converters;

public class DataGridRowBackgroundConverter : IMultiValueConverter
{
    private readonly SolidColorBrush _whiteColor = new SolidColorBrush(Colors.White);
    private readonly SolidColorBrush _grayColor = new SolidColorBrush(Color.Parse("#EDEDED"));

    public object Convert(IList<object> values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values[0] is DataRowView row && values[1] is DataView view)
        {
            // The index comes from the backing table rather than the view, so after sorting or
            // filtering the stripes still follow table order.
            return view.Table.Rows.IndexOf(row.Row) % 2 == 0
                ? _grayColor
                : _whiteColor;
        }
        return _whiteColor;
    }
}
