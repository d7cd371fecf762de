/*
 * Shows an imported spreadsheet in a DataGrid window and lets the user map each file column to an
 * ExcelField through a combobox placed in that column's header. When the window opens, or the view
 * model's DataTable changes, LoadDataTable rebuilds the grid columns, and after a 300 ms delay
 * SetMatchFieldInComboBox preselects fields whose names match the column captions. Each picker's
 * selection change reruns CheckFields, which publishes duplicate and missing required field
 * messages through bindable properties and flips HasChange. GetMatchedFields later reads the
 * pickers back and pairs them with table columns by position.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Mixins;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using IxleZo.Controls.Combobox;
using DesktopCoreLib.Helpers;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Services.LocalizationService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.Views;
public partial class ExcelImportPreviewTableV : Window, IExportTaskFieldsService
{
    /// <summary>
    /// Comma-separated names of fields chosen by more than one column; null when there is no
    /// duplicate.
    /// </summary>
    string _repeatFieldsError;
    /// <summary>
    /// Comma-separated required field names that no column maps to; filled only for inserts.
    /// </summary>
    string _requiredFieldsError;
    List<string> _requiredFields;
    bool _hasChange;
    /// <summary>
    /// False means the next LoadingRow still has to run automatic matching; LoadDataTable resets it
    /// after each rebuild.
    /// </summary>
    bool _loaded;
    DataGrid importGrid;
    #region DependencyProerties

    /// <summary>
    /// Registered as direct properties with a two-way default binding, so the error strings and the
    /// HasChange toggle can be bound from markup.
    /// </summary>
    public static readonly DirectProperty<ExcelImportPreviewTableV, string> RepeatFieldsErrorProperty =
    Avalonia.AvaloniaProperty.RegisterDirect<ExcelImportPreviewTableV, string>(nameof(RepeatFieldsError),
    o => o.RepeatFieldsError,
    (o, v) => o.RepeatFieldsError = v,
    defaultBindingMode: BindingMode.TwoWay);

    public static readonly DirectProperty<ExcelImportPreviewTableV, string> RequiredFieldsErrorProperty =
    Avalonia.AvaloniaProperty.RegisterDirect<ExcelImportPreviewTableV, string>(nameof(RequiredFieldsError),
    o => o.RequiredFieldsError,
    (o, v) => o.RequiredFieldsError = v,
    defaultBindingMode: BindingMode.TwoWay);

    public static readonly DirectProperty<ExcelImportPreviewTableV, bool> HasChangeProperty =
    Avalonia.AvaloniaProperty.RegisterDirect<ExcelImportPreviewTableV, bool>(nameof(HasChange),
    o => o.HasChange,
    (o, v) => o.HasChange = v,
    defaultBindingMode: BindingMode.TwoWay);


    #endregion
    #region Properties

    public string RepeatFieldsError
    {
        get => _repeatFieldsError;
        set => SetAndRaise(RepeatFieldsErrorProperty, ref _repeatFieldsError, value);
    }

    public string RequiredFieldsError
    {
        get => _requiredFieldsError;
        set => SetAndRaise(RequiredFieldsErrorProperty, ref _requiredFieldsError, value);
    }

    public bool HasChange
    {
        get => _hasChange;
        set => SetAndRaise(HasChangeProperty, ref _hasChange, value);
    }

    #endregion
    #region Methods
    #region IExportTask
    public Dictionary<string, ExcelField> GetMatchedFields()
    {
        Dictionary<string, ExcelField> matchFields = [];
        List<Combobox> dataGridComboBoxes = GetDataGridComboBoxes();
        ViewModels.ExcelImportPreviewTable vm =
            DataContext as ViewModels.ExcelImportPreviewTable;
        // The loop stops at the shorter of the two counts, and pickers are paired with columns
        // purely by their position in visual-tree order.
        for (int i = 0; i < dataGridComboBoxes.Count && i < vm.DataTable.Columns.Count; i++)
        {
            object selectedValue = dataGridComboBoxes[i].SelectedValue;
            // Columns without a selection are left out, so the result can have fewer entries than
            // the table has columns; a DataTable keeps column names unique, so Add meets no
            // duplicate key.
            if (selectedValue != null)
            {
                string fileColumnName = vm.DataTable.Columns[i].ColumnName;
                matchFields.Add(fileColumnName, selectedValue as ExcelField);
            }
        }
        return matchFields;
    }
    #endregion

    private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        ViewModels.ExcelImportPreviewTable vm =
        (ViewModels.ExcelImportPreviewTable)DataContext;
        // Only a change of DataTable to a non-null table rebuilds the grid.
        if (e.PropertyName == nameof(vm.DataTable))
            if (vm.DataTable != null)
                LoadDataTable(vm);
    }

    /// <summary>
    /// Загружает данные в таблицу предпросмотра
    /// </summary>
    /// <param name="vm">Модель данных</param>
    void LoadDataTable(ViewModels.ExcelImportPreviewTable vm)
    {
        if (vm.DataTable == null)
        {
            return;
        }
        DataColumnCollection columns = vm.DataTable.DefaultView.Table.Columns;
        // Old columns are dropped first, so a reload replaces them rather than appending, and
        // every new column gets a fresh picker.
        importGrid.Columns.Clear();
        for (int i = 0; i < columns.Count; i++)
        {
            DataColumn col = columns[i];
            importGrid.Columns.Add(GetDataColumn(col, i));
        }
        // Resetting the flag makes the next LoadingRow rerun automatic matching for the new
        // columns.
        _loaded = false;
    }

    /// <summary>
    /// Получает колонку таблицы по данным из таблицы
    /// </summary>
    /// <param name="dataColumn">Столбец</param>
    /// <param name="index">Индекс столбца в столбцах таблицы</param>
    /// <returns>Колонка таблицы</returns>
    DataGridColumn GetDataColumn(DataColumn dataColumn, int index)
    {
        DataGridTextColumn col = new();
        // The header holds the column's caption and the field picker that GetDataGridComboBoxes finds.
        Combobox fieldPicker = new() { ItemsSource = (DataContext as ViewModels.ExcelImportPreviewTable)?.Fields, MinWidth = 120, IsClearButtonEnabled = true,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ExcelField>((field, _) => new TextBlock { Text = field?.Name }) };
        // Every selection change in this picker reruns CheckFields.
        fieldPicker.SelectionChanged += ColumnFieldSelectionChanged;
        col.Header = new StackPanel { Children = { new TextBlock { Text = dataColumn.Caption, TextWrapping = Avalonia.Media.TextWrapping.NoWrap, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }, fieldPicker } };
        col.MaxWidth = 200;
        // Cells show the value at this column's index in the row's ItemArray, one way only, so the
        // preview never writes back to the data.
        col.Binding = new Binding($"Row.ItemArray[{index}]") { Mode = BindingMode.OneWay };
        return col;
    }

    /// <summary>
    /// Проверка полей на повторения
    /// </summary>
    void CheckFields()
    {
        // Both messages are cleared up front, so each run reflects only the current selections.
        RepeatFieldsError = null;
        RequiredFieldsError = null;
        List<Combobox> dataGridComboBoxes = GetDataGridComboBoxes();
        if (dataGridComboBoxes == null)
        {
            return;
        }
        // Pickers with no selection are ignored, and the rest are grouped by the chosen field.
        // Example: columns picking Title, Priority and Priority form one group of two, so
        // RepeatFieldsError becomes "Priority".
        IEnumerable<IGrouping<ExcelField, Combobox>> comboboxes = dataGridComboBoxes.Where(w => w.SelectedValue != null)
            .GroupBy(w => w.SelectedValue as ExcelField);
        if (comboboxes.Any(w => w.Count() > 1))
        {
            IEnumerable<IGrouping<ExcelField, Combobox>> repeatedFields = comboboxes.Where(w => w.Count() > 1);
            RepeatFieldsError = string.Join(", ", repeatedFields.Select(w => w.Key.Name));
        }
        else if (RepeatFieldsError == null &&
        (DataContext as ViewModels.ExcelImportPreviewTable).IsInsert)
        {
            // Required fields are checked only when no field is repeated and the view model's
            // IsInsert is true.
            CheckRequiredFields(dataGridComboBoxes);
        }
        // HasChange is flipped rather than set, so every run changes its value and notifies
        // anything bound to it.
        HasChange = !HasChange;
    }
    void CheckRequiredFields(IEnumerable<Combobox> comboBoxlist)
    {
        // Keeps each required name that no picker's selected field matches exactly, with case
        // counting. Example: with Title and WorkType chosen, RequiredFieldsError becomes the
        // localized Priority name.
        IEnumerable<string> requiredFields = this._requiredFields.Where(w => !comboBoxlist.Any(c =>
        {
            ExcelField field = c.SelectedValue as ExcelField;
            return field != null && field.Name.Equals(w);
        }));
        if (requiredFields.Any())
        {
            RequiredFieldsError = string.Join(", ", requiredFields);
        }
    }

    private void ColumnFieldSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CheckFields();
    }


    /// <summary>
    /// Получает коллекцию элементов Combobox в grid
    /// </summary>
    /// <returns>Колекция</returns>
    List<Combobox> GetDataGridComboBoxes()
    {
        List<Combobox> comboboxes = [];
        // Pickers are found by walking the grid's visual tree, so only header controls present at
        // that moment are returned, in traversal order; if none are present the list is empty.
        foreach (Combobox child in importGrid.GetVisualDescendants().OfType<Combobox>())
        {
            comboboxes.Add(child);
        }
        return comboboxes;
    }

    /// <summary>
    /// Установка соответствия полей в ComboBox
    /// если колонки имеют названия как в DataBase то они сопоставляются автоматически
    /// </summary>
    void SetMatchFieldInComboBox()
    {
        List<Combobox> comboboxes = GetDataGridComboBoxes();
        ViewModels.ExcelImportPreviewTable dataContext =
            DataContext as ViewModels.ExcelImportPreviewTable;
        if (dataContext.DataTable == null)
        {
            return;
        }
        for (int i = 0; i < comboboxes.Count && i < dataContext.DataTable.Columns.Count; i++)
        {
            // Disabled pickers keep whatever they already show.
            if (comboboxes[i].IsEnabled)
            {
                // Matching ignores case, so a caption "PRIORITY" selects the field named
                // "Priority". When no name matches, FirstOrDefault yields null and the picker's
                // selection is cleared.
                comboboxes[i].SelectedItem = comboboxes[i].Items
                        .Cast<ExcelField>()
                        .FirstOrDefault(w => w.Name.ToLower().Equals(dataContext.DataTable.Columns[i].Caption.ToLower()));
            }
        }
    }

    private void ImportGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        ViewModels.ExcelImportPreviewTable vm = DataContext as ViewModels.ExcelImportPreviewTable;
        if (vm.DataTable == null) { return; }
        // More than four columns get a fixed 200-pixel width, and four or fewer share the width
        // equally. Example: with 5 columns each is 200 px; with 3 columns each takes a third.
        e.Column.Width = vm.DataTable.Columns.Count > 4 ? new DataGridLength(200) : new DataGridLength(1, DataGridLengthUnitType.Star);
    }
    #endregion
    #region Constructors
    /// <summary>
    /// Подписка на открытие окна и события таблицы, список обязательных полей (из конструктора)
    /// </summary>
    private void InitializeColumnMatching()
    {
        Opened += ExcelImportPreviewTableV_Opened;
        // Only a row load while _loaded is false starts matching. The 300 ms wait comes first, and
        // _loaded is set afterwards, so rows loaded later skip this branch.
        importGrid.LoadingRow += async (o, e) =>
        {
            if (!_loaded)
            {
                await Task.Delay(300);
                SetMatchFieldInComboBox();
                _loaded = true;
            }
        };
        importGrid.AutoGeneratingColumn += ImportGrid_AutoGeneratingColumn;
        // These names come from LocalizationService and are compared with ExcelField.Name, so they
        // must equal the field names in the current language.
        _requiredFields = new List<string>()
        {
            LocalizationService.Current["Title"],
            LocalizationService.Current["WorkType"],
            LocalizationService.Current["Priority"],
        };
    }

    private async void ExcelImportPreviewTableV_Opened(object sender, EventArgs e)
    {
        try
        {
            ViewModels.ExcelImportPreviewTable vm = (ViewModels.ExcelImportPreviewTable)this.DataContext;
            // Without a view model the window neither subscribes to its changes nor loads a table.
            if (vm == null) return;

            // This subscription lets later DataTable replacements rebuild the grid through
            // Vm_PropertyChanged.
            vm.PropertyChanged += Vm_PropertyChanged;
            LoadDataTable(vm);
            // Matching waits 300 ms after the columns are built, so the header pickers can be in
            // the visual tree that GetDataGridComboBoxes searches.
            await Task.Delay(300);
            SetMatchFieldInComboBox();
        }
        catch (Exception ex)
        {
            // The handler is async void, so exceptions, including an InvalidCastException from a
            // DataContext of another type, are written to the console here instead of escaping.
            Console.WriteLine(ex.ToString());
        }
    }
    #endregion
}
