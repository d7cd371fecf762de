/*
 * Shows a layer's table rows in a data grid beside the view model's map control. Grid columns are
 * rebuilt from the table schema when the window opens and again whenever the view model reports a
 * change to Items. Grid selection is mirrored into the view model's SelectedItems collection. The
 * view model has to be the DataContext by the time the window opens, since that is the only place
 * the Items listener is attached.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using IxleZo.LayersDataEdit.ViewModels;
using IxleZo.Models;
using IxleZo.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;


namespace IxleZo.LayersDataEdit.Views
{

    public partial class LayerItemsV : Window, Services.WindowOwner.IWindowOwner, IDisposable
    {
        public LayerItemsV()
        {
            this.Opened += LayerItemsV_Opened;
            InitializeComponent();
            DataContextChanged += LayerItemsV_DataContextChanged;
            dataGrid.SelectionChanged += DataGrid_SelectionChanged;
            Icon = new WindowIcon(App.BrandProperties.AppIcon);
        }

        private void LayerItemsV_DataContextChanged(object? sender, EventArgs e)
        {
            if (DataContext is LayerItemsVM vm)
            {
                // The map control is hosted in the view, so it only appears once a LayerItemsVM
                // becomes the DataContext.
                mapPanel.Children.Add(vm.MapControl);
            }
        }

        private void LayerItemsV_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change to Items rebuilds the columns; other property changes are ignored.
            if (e.PropertyName == "Items")
            {
                LayerItemsVM vm = (LayerItemsVM)DataContext;
                LoadDataTable(vm);
            }
        }

        private void DataGrid_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            ObservableCollection<object> items = (DataContext as LayerItemsVM).SelectedItems;
            // Removals are applied before additions, and the Contains check keeps each row in
            // SelectedItems at most once.
            foreach (object item in e.RemovedItems)
            {
                items.Remove(item);
            }
            foreach (object item in e.AddedItems)
            {
                if (!items.Contains(item))
                {
                    items.Add(item);
                }
            }
        }

        public Window GetWindow()
        {
            return this;
        }

        private void LayerItemsV_Opened(object? sender, EventArgs e)
        {
            LayerItemsVM vm = (LayerItemsVM)DataContext;
            if (vm != null)
            {
                vm.PropertyChanged += LayerItemsV_PropertyChanged;
                LoadDataTable(vm);
            }
        }

        private void LoadDataTable(LayerItemsVM vm)
        {
            DataColumnCollection columns = vm.Items.Table.Columns;
            dataGrid.Columns.Clear();
            // The old selection refers to rows of the previous table, so it is dropped whenever
            // the columns are rebuilt.
            vm.SelectedItems.Clear();
            for (int i = 0;i < columns.Count;i++)
            {
                // One grid column per table column, in table order, so the loop index matches the
                // position in each row's ItemArray.
                dataGrid.Columns.Add(GetDataColumn(columns[i], i));
            }
        }

        private DataGridColumn GetDataColumn(DataColumn dataColumn, int index)
        {
            // Only bool columns get check boxes; every other data type is shown as text.
            if (dataColumn.DataType == typeof(bool))
            {
                return new DataGridCheckBoxColumn()
                {
                    Header = dataColumn.Caption,
                    MaxWidth = 200,
                    Binding = new Avalonia.Data.Binding($"Row.ItemArray[{index}]") { Mode = Avalonia.Data.BindingMode.TwoWay },
                };
            }
            // Binding is by position: the third table column, for example, binds to
            // Row.ItemArray[2].
            return new DataGridTextColumn()
            {
                Header = dataColumn.Caption,
                MaxWidth = 200,
                Binding = new Avalonia.Data.Binding($"Row.ItemArray[{index}]") { Mode = Avalonia.Data.BindingMode.TwoWay },
            };
        }

    }
}
