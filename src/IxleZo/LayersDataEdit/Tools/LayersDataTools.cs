using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;

namespace IxleZo.LayersDataEdit.Tools
{
    /// <summary>
    /// Helpers for reading record IDs from DataGrid rows.
    /// </summary>
    internal static class LayersDataTools
    {
        /// <summary>Возвращает ID выбранной записи в DataGrid</summary>
        /// <exception cref="ArgumentException"></exception>
        public static int GetSelectedObjId(this ObservableCollection<object> selectedItems)
        {
            // Zero or several selected rows throw, so callers always act on exactly one record.
            if (selectedItems.Count != 1)
                throw new ArgumentException("SelectedItems Count is not 1");

            // The row's first column is read as the ID and converted to int.
            return GetObjId(selectedItems.FirstOrDefault() as DataRowView);
        }

        /// <summary><para>Возвращает ID записи</para>
        /// <para>ID предполагается первым элементом в массиве данных строки</para></summary>
        public static int GetObjId(this DataRowView row) => Convert.ToInt32(row.Row.ItemArray[0]);
    }
}
