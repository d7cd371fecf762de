/*
 * Shows an imported DataTable in importGrid, with a picker in each column header, and reports how
 * the table's columns map to layer fields. For an existing layer, each header holds a
 * "fieldsCombobox" of layer fields. For a new layer, each header holds a "typesCombobox" of data
 * types. On opening, and again after each grid rebuild, the window fills these pickers
 * automatically: fields by case-insensitive caption match and types from the view model's
 * DataTypes. The GetMatchedFields and GetMathedFieldDataType methods then read the pickers back,
 * pairing picker i with table column i by their order in the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using IxleZo.Controls.Combobox;
using DesktopCoreLib.Services.Abstract;
using IxleZo.LayersDataEdit.ViewModels;
using DynamicData.Kernel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Models.Rest;
using Avalonia.VisualTree;

namespace IxleZo.LayersDataEdit.Views
{
    public partial class PreviewTableV : Window, IExportFieldsService
    {
        #region Props
        private string _repeatFieldsError;

        /// <summary>
        /// Comma-joined titles of layer fields picked by more than one column, or null when no
        /// field is repeated; HasRepeatFields is derived from it.
        /// </summary>
        public string RepeatFieldsError
        {
            get => _repeatFieldsError;
            set => SetAndRaise(RepeatFieldsErrorProperty, ref _repeatFieldsError, value);
        }

        public static readonly DirectProperty<PreviewTableV, string> RepeatFieldsErrorProperty =
            AvaloniaProperty.RegisterDirect<PreviewTableV, string>(
                nameof(RepeatFieldsError),
                w => w.RepeatFieldsError,
                (w, v) => w.RepeatFieldsError = v);



        private bool _hasChange;
        /// <summary>
        /// Its only writer here is SelectionChanged, which sets it true when any field picker has
        /// one of its first four items selected.
        /// </summary>
        public bool HasChange
        {
            get => _hasChange;
            set => SetAndRaise(HasChangeProperty, ref _hasChange, value);
        }
        public static readonly DirectProperty<PreviewTableV, bool> HasChangeProperty =
          AvaloniaProperty.RegisterDirect<PreviewTableV, bool>(
                nameof(HasChange),
                w => w.HasChange,
                (w, v) => w.HasChange = v);

        private bool _loaded;
        public bool _hasRepeatFields;
        public bool HasRepeatFields => !string.IsNullOrEmpty(RepeatFieldsError);

        Dictionary<string, LayerField> _matchedFields;

        /// <summary>
        /// Column name to chosen layer field, refreshed from the pickers whenever a field picker's
        /// selection changes.
        /// </summary>
        public Dictionary<string, LayerField> MatchedFields
        {
            get => _matchedFields;
            set => SetAndRaise(MatchedFieldsProperty, ref _matchedFields, value);
        }

        public static readonly DirectProperty<PreviewTableV, Dictionary<string, LayerField>> MatchedFieldsProperty =
          AvaloniaProperty.RegisterDirect<PreviewTableV, Dictionary<string, LayerField>>(
                nameof(MatchedFields),
                w => w.MatchedFields,
                (w, v) => w.MatchedFields = v);

        #endregion

        /// <summary>
        /// Opened is hooked before InitializeComponent, and the grid events after it, since
        /// importGrid exists only once the markup is loaded.
        /// </summary>
        public PreviewTableV()
        {
            this.Opened += PreviewTableV_Opened;
            InitializeComponent();
            #region Events for datagrid

            this.importGrid.LoadingRow += ImportGrid_LoadingRow;
            this.importGrid.AutoGeneratingColumn += ImportGrid_AutoGeneratingColumn;

            #endregion
        }

        ~PreviewTableV()
        {
            this.Opened -= PreviewTableV_Opened;
            this.importGrid.LoadingRow -= ImportGrid_LoadingRow;
            this.importGrid.AutoGeneratingColumn -= ImportGrid_AutoGeneratingColumn;
        }

        #region interface methods


        /// <summary>
        /// Get matched fields from LayerFields to DatatTable
        /// </summary>
        /// <returns>Dictionary of matches</returns>
        public Dictionary<string, LayerField> GetMatchedFields()
        {

            // Keys are DataColumn.ColumnName values, which are unique within a DataTable, so Add
            // does not meet a duplicate key.
            Dictionary<string, LayerField> result = new Dictionary<string, LayerField>();
            List<Combobox> comboboxes = this.GetDataGridComboBoxes("fieldsCombobox");
            PreviewTableVM vm = this.DataContext as PreviewTableVM;
            if (vm.DataTable == null)
            {
                return result;
            }
            // For a new layer there are no field pickers, so each column is matched by exact,
            // case-sensitive equality of its caption with a layer field title; the value is null
            // when no title matches.
            if (vm.CreateLayer)
            {
                for (int i = 0; i < vm.DataTable.Columns.Count; i++)
                {
                    var key = vm.DataTable.Columns[i].ColumnName;
                    var datatableCaption = vm.DataTable.Columns[i].Caption;
                    var value = vm.LayerFields.FirstOrDefault(w => w.Title.Equals(datatableCaption));
                    result.Add(key, value);
                }
                return result;
            }
            else
            {
                // If fewer field pickers than columns were found, for example before the headers
                // are built, an empty map is returned instead of a partial one.
                if (comboboxes.Count < vm.DataTable.Columns.Count) { return result; }
                for (int i = 0; i < comboboxes.Count & i < vm.DataTable.Columns.Count; i++)
                {
                    object selText;
                    selText = (comboboxes[i] as Combobox).SelectedValue;
                    // Columns whose picker has no selection are left out of the map, not stored
                    // with null.
                    if (selText != null)
                    {
                        var key = vm.DataTable.Columns[i].ColumnName;
                        result.Add(key, selText as LayerField);
                    }
                }
                return result;
            }


        }

        public IEnumerable<string> GetMathedFieldDataType()
        {
            // Each type picker yields one key in visual order. A picker with nothing selected
            // becomes a default KeyValuePair, so its entry is null, not skipped.
            return (from c in GetDataGridComboBoxes("typesCombobox").Select(w => w.SelectedValue ?? new KeyValuePair<string, string>()).Where(w => w != null).Cast<KeyValuePair<string, string>>() select c.Key).ToList();
        }

        #endregion

        #region Avalonia events  


        /// <summary>
        /// register changed event for control displayed is change and load data table
        /// </summary>
        private async void PreviewTableV_Opened(object sender, EventArgs e)
        {

            PreviewTableVM vm = (PreviewTableVM)DataContext;
            // Without a view model the window neither subscribes to changes nor builds columns.
            if (vm == null) { return; }
            vm.PropertyChanged += Vm_PropertyChanged;

            LoadDataTable(vm);
            // The matching steps locate pickers by walking the visual tree, so the delay gives the
            // grid time to render its headers first.
            await Task.Delay(300);
            SetMatchFieldInComboBox();
            SetMatchDataTableInCombobox();

        }




        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a replacement of the whole DataTable rebuilds the columns; a null table leaves
            // the current grid as it is.
            if (e.PropertyName == "DataTable")
            {
                PreviewTableVM vm = (PreviewTableVM)this.DataContext;
                if (vm.DataTable != null)
                {
                    LoadDataTable(vm);
                }
            }
        }

        private void LoadDataTable(PreviewTableVM vm)
        {
            if (vm.DataTable == null)
            {
                return;
            }
            // DefaultView.Table is the view model's DataTable itself, so the columns follow its
            // order; index i is passed on so each grid column binds to cell i of a row.
            var dataColumns = vm.DataTable.DefaultView.Table.Columns;
            this.importGrid.Columns.Clear();
            for (int i = 0; i < dataColumns.Count; i++)
            {
                this.importGrid.Columns.Add(GetDataColumn(dataColumns[i], i));
            }
            // Clearing the flag makes the next LoadingRow rerun the automatic matching against the
            // new header pickers.
            _loaded = false;
        }

        /// <summary>
        /// Create a new data grid colum using datatable column
        /// </summary>
        /// <param name="dataColumn">Column in the datatable</param>
        /// <param name="index">Index of the column in datatable</param>
        /// <returns>A DataGridColumn from datatable Caption</returns>
        private DataGridColumn GetDataColumn(DataColumn dataColumn, int index)
        {
            var column = new DataGridTextColumn();
            var vm = (PreviewTableVM)DataContext;

            // The header holds the caption and the column's picker that GetDataGridComboBoxes finds: the
            // layer field it fills, or, for a new layer, the data type of the field it becomes.
            var picker = vm.CreateLayer
                ? new Combobox { Name = "typesCombobox", ItemsSource = vm.FielDataTypes, ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<KeyValuePair<string, string>>((type, _) => new TextBlock { Text = type.Value }) }
                : new Combobox { Name = "fieldsCombobox", ItemsSource = vm.LayerFields, ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<LayerField>((field, _) => new TextBlock { Text = field?.Title }) };
            // Only field pickers report selection changes, since duplicate checking applies to
            // layer fields and not to types.
            picker.MinWidth = 120;
            if (!vm.CreateLayer)
                picker.SelectionChanged += fieldsCombobox_SelectionChanged;
            column.Header = new StackPanel { Children = { new TextBlock { Text = dataColumn.Caption }, picker } };
            column.MaxWidth = 200;
            // The binding is one-way, so the grid displays the imported values but does not write
            // edits back into the rows.
            column.Binding = new Avalonia.Data.Binding($"Row.ItemArray[{index}]") { Mode = Avalonia.Data.BindingMode.OneWay };
            return column;
        }

        /// <summary>
        /// When the combobox selection is change
        /// </summary>
        private void fieldsCombobox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Visible field pickers with a selection are grouped by the Id of the chosen layer
            // field, so a group with more than one picker means several columns target the same
            // field.
            var matches = this.GetDataGridComboBoxes("fieldsCombobox").Where(w => w.IsVisible && w.SelectedValue != null).GroupBy(w => (w.SelectedValue as LayerField).Id).ToList();

            MatchedFields = GetMatchedFields();

            if (matches.Any(w => w.Count() > 1))
            {


                var fieldsmatch = matches.Where(w => w.Count() > 1).ToList();

                // For example, if two columns pick "Name" and two pick "Code", the error becomes
                // "Name,Code", taken from the first picker of each group.
                RepeatFieldsError = String.Join(",", fieldsmatch.Select(w => (w.FirstOrDefault().SelectedValue as LayerField).Title));

            }
            else
            {
                RepeatFieldsError = null;

            }

        }



        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PreviewTableVM vm = this.DataContext as PreviewTableVM;
            List<Combobox> comboboxes = GetDataGridComboBoxes("fieldsCombobox");
            if (vm.DataTable == null) { return; }

            this.HasChange = !this.HasChange;

            // Each query lists the field pickers whose selected index is 0, 1, 2 or 3. A picker
            // with no selection has index -1 and falls in none of them.
            var r0 = from c in comboboxes where c.SelectedIndex == 0 select c;
            var r1 = from c in comboboxes where c.SelectedIndex == 1 select c;
            var r2 = from c in comboboxes where c.SelectedIndex == 2 select c;
            var r3 = from c in comboboxes where c.SelectedIndex == 3 select c;

            if (r0.Any() || r1.Any() || r2.Any() || r3.Any())
            {
                this.HasChange = true;
            }
            else
            {
                this.HasChange = false;
            }

        }

        List<Combobox> GetDataGridComboBoxes(string name)
        {
            List<Combobox> result = new List<Combobox>();
            // Pickers come back in visual-tree order, which the callers treat as the column order.
            var r0 = from c in this.importGrid.GetVisualDescendants().OfType<Combobox>()
                     where c.Name == name
                     select c;

            foreach (Combobox c in r0)
            {
                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// Make combobox match with DataTable header
        /// </summary>
        private void SetMatchFieldInComboBox()
        {

            var comboboxes = this.GetDataGridComboBoxes("fieldsCombobox");
            PreviewTableVM vm = this.DataContext as PreviewTableVM;
            if (vm.DataTable == null) { return; }
            for (int i = 0; i < comboboxes.Count && i < vm.DataTable.Columns.Count; i++)
            {
                // Disabled pickers keep their current selection.
                if (comboboxes[i].IsEnabled)
                {
                    // Matching ignores case, so caption "ROAD_NAME" selects title "Road_Name".
                    // When no title matches, FirstOrDefault gives null and the picker's selection
                    // is cleared.
                    comboboxes[i].SelectedItem = comboboxes[i].Items.Cast<LayerField>()
                        .FirstOrDefault(w => w.Title.ToLower().Equals(vm.DataTable.Columns[i].Caption.ToLower()));
                }

            }
        }


        /// <summary>
        /// Responsable to set width of columns in the wizard
        /// </summary>
        private void ImportGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            PreviewTableVM vm = this.DataContext as PreviewTableVM;
            if (vm.DataTable == null) { return; }
            // With more than four columns each gets a fixed 200 pixels and the grid can scroll.
            // With four or fewer they share the width equally.
            e.Column.Width = vm.DataTable.Columns.Count > 4 ? new DataGridLength(200) : new DataGridLength(1, DataGridLengthUnitType.Star);
        }

        
        private void SetMatchDataTableInCombobox()
        {
            PreviewTableVM vm = this.DataContext as PreviewTableVM;
            var comboboxes = this.GetDataGridComboBoxes("typesCombobox");

            // vm.DataTypes[i] holds a type key for column i. With no type pickers, as for an
            // existing layer, the loop does not run.
            for (int i = 0; i < comboboxes.Count & i < vm.DataTypes.Count; i++)
            {
                // When no entry has that key, the picker gets a default pair whose key is null.
                comboboxes[i].SelectedValue = vm.FielDataTypes.FirstOrDefault(w => w.Key == vm.DataTypes[i]);

            }

        }

        /// <summary>
        /// Responsable to set when the grid loading row
        /// </summary>
        private async void ImportGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {

            // The matching runs on the first row loaded after each rebuild. Since the flag is set
            // only after the delay, rows that load during the delay also start a pass.
            if (!_loaded)
            {
                await Task.Delay(300);
                SetMatchFieldInComboBox();
                SetMatchDataTableInCombobox();
                _loaded = true;
            }
        }
        #endregion
    }
}
