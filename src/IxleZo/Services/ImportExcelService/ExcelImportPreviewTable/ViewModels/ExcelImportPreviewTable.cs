/*
 * Base view model for previewing an Excel sheet before importing tasks. LoadTasksFromExcel opens
 * the file, takes the first worksheet, builds a DataAreaSelectionVM over its used rows, and calls
 * the subclass's LoadFields. FillData then loads the selected rows into AllData and copies at most
 * ROW_COUNT of them into DataTable for display. On the first successful load, LoadExcelFields also
 * fills the organisation list. ApplyCmd runs CanApply, collects the field matches and
 * geometry-column mapping, and closes the dialog with true. FillDataCmd reloads after the selected
 * area changes, and it stays disabled until LoadTasksFromExcel has created the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using IxleZo.Services.ExcelServices;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.Models;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ViewsService;
using IxleZo.ViewModels;
using ClosedXML.Excel;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows.Input;
using DesktopCoreLib.Models.Schedule.Import;
using DesktopCoreLib.Models.TaskModels;
using CerebellumRestLib.Queries.Providers.Abstract;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Extensions;
using IxleZo.LayersDataEdit.ViewModels;

namespace IxleZo.Services.ImportExcelService.ExcelImportPreviewTable.ViewModels;

internal abstract class ExcelImportPreviewTable : ViewModelBase
{
    /// <summary>
    /// Cap on previewed rows. For example, a 250-row selection gives AllData 250 rows, DataTable
    /// 100 rows, and RowCount 250.
    /// </summary>
    private const int ROW_COUNT = 100;
    private readonly ILocalizationService _ls;
    private readonly IProgressBarService _progressHelper;
    private readonly IAppDictionariesService _dictionaryService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly IExcelLoaderServices _excelLoaderServices;
    private readonly IViewsService _viewsService;
    private readonly IExcelFileServices _excelFileServices;
    private readonly bool _isSetOrganization;
    private readonly bool _isInsert;
    private readonly ExportCoordinatesM _exportCoordinates;
    /// <summary>
    /// The same list instance for the whole lifetime; LoadFields refills it in place.
    /// </summary>
    private readonly List<ExcelField> _fields;

    /// <summary>
    /// Every loaded row lives in _allDataTable. _dataTable is a trimmed copy with the same schema,
    /// used only for display.
    /// </summary>
    private DataTable _allDataTable;
    private DataTable _dataTable;
    private string _errors;
    private string _fileName;
    private DataAreaSelectionVM _dataAreaSelectionVM;
    private Dictionary<string, ExcelField> _matchedFields;
    private Dictionary<string, string> _matchedGeomFields;
    private OrgM _selectedOrganisation;
    private bool _resetEmptyFields;
    private List<DataColumn> _columns;
    private string _canApplyErrorText;
    private bool _hasChange;
    private string _requiredFieldsError;
    private string _repeatFieldsError;

    protected ExcelImportPreviewTable(ILocalizationService ls, IProgressBarServiceFabric progressHelper,
        IAppDictionariesService dictionaryService, ICurrentUserProvider currentUserProvider,
        IExcelFileServices excelFileServices, IExcelLoaderServices excelLoaderServices, IViewsService viewsService,
        bool isInsert = true)
    {
        _ls = ls;
        // Each preview gets its own progress service from the fabric, exposed as
        // ProgressBarService.
        _progressHelper = progressHelper.CreateProgressBarService();
        _dictionaryService = dictionaryService;
        _currentUserProvider = currentUserProvider;
        _excelFileServices = excelFileServices;
        _excelLoaderServices = excelLoaderServices;
        _viewsService = viewsService;
        _isInsert = isInsert;
        _exportCoordinates = new ExportCoordinatesM();
        _fields = new List<ExcelField>();
        Organisations = new ObservableCollection<OrgM>();
    }

    public DataTable DataTable => _dataTable;

    public DataTable AllData => _allDataTable;

    public string Errors
    {
        get => _errors;
        protected set { this.OnPropertyChanged(ref _errors, value, () => Errors); }
    }

    public string FileName => _fileName;

    public DataAreaSelectionVM DataAreaSelectionVM => _dataAreaSelectionVM;

    public IProgressBarService ProgressBarService => _progressHelper;

    public List<ExcelField> Fields => _fields;

    public List<DataColumn> Columns => _columns;

    public Dictionary<string, ExcelField> MatchedFields => _matchedFields;

    public Dictionary<string, string> MatchedGeomFields => _matchedGeomFields;

    public ObservableCollection<OrgM> Organisations { get; }

    public OrgM SelectedOrganisation
    {
        get => _selectedOrganisation;
        set
        {
            this.OnPropertyChanged(ref _selectedOrganisation, value, () => SelectedOrganisation);
        }
    }

    public bool IsInsert => _isInsert;

    public bool ResetEmptyFields
    {
        get => _resetEmptyFields;
        set
        {
            this.OnPropertyChanged(ref _resetEmptyFields, value, () => ResetEmptyFields);
        }
    }

    public bool VisibleSelectedCreateOrg => IsInsert && _isSetOrganization;

    /// <summary>
    /// Null before the first successful load, since _allDataTable is unset until then.
    /// </summary>
    public int? RowCount => _allDataTable?.Rows?.Count;

    public ICommand ApplyCmd
    {
        get
        {
            // The apply button re-evaluates CanApply only when the organisation, either field
            // error or the load errors change; coordinate selections do not trigger it.
            _applyCmd ??= ReactiveCommand.Create<object>(Apply, this.WhenAny(w => w.SelectedOrganisation, w => w.RequiredFieldsError, w => w.RepeatFieldsError, w => w.Errors,
                (_, _, _, _) => CanApply()));
            return _applyCmd;
        }
    }

    private ICommand _applyCmd;

    public string CanApplyErrorText
    {
        get => _canApplyErrorText;
        set { this.OnPropertyChanged(ref _canApplyErrorText, value, () => CanApplyErrorText); }
    }

    public ExportCoordinatesM ExportCoordinates => _exportCoordinates;

    public bool HasChange
    {
        get => _hasChange;
        set { this.OnPropertyChanged(ref _hasChange, value, () => HasChange); }
    }

    public string RequiredFieldsError
    {
        get => _requiredFieldsError;
        set { this.OnPropertyChanged(ref _requiredFieldsError, value, () => RequiredFieldsError); }
    }

    public string RepeatFieldsError
    {
        get => _repeatFieldsError;
        set { this.OnPropertyChanged(ref _repeatFieldsError, value, () => RepeatFieldsError); }
    }

    /// <summary>
    /// Returns without any message if the file service yields null. A sheet with no used range sets
    /// Errors instead.
    /// </summary>
    public async Task LoadTasksFromExcel(string filePath, string startExcelCell = null)
    {
        var excelFile = _excelFileServices.GetExcelFile(filePath);

        if (excelFile == null) return;

        _fileName = excelFile.FileName;

        var worksheet = excelFile.Worksheets.FirstOrDefault();
        var range = worksheet.RangeUsed();
        if (range == null)
        {
            Errors = _ls["DataRangeCouldNotDefined"];
            return;
        }
        // With a start cell, the first row whose first address text equals it is used. For
        // example, "A3" matches only when the used range starts in column A, because each row's
        // first address lies in the range's first column.
        var firstRow = string.IsNullOrWhiteSpace(startExcelCell) ? range.FirstRowUsed() : range.FirstRow(w => w.RangeAddress.FirstAddress.ToString() == startExcelCell);
        var lastRow = range.LastRowUsed();

        _dataAreaSelectionVM = new DataAreaSelectionVM(excelFile.Worksheets, worksheet, firstRow, lastRow);

        // Lets the subclass fill Fields before the data is loaded and the property notices below
        // are raised.
        LoadFields();

        // The rows loaded are those the selection model returns, not the raw used range.
        range = DataAreaSelectionVM.GetRows();

        await FillData(range);

        this.RaisePropertyChanged(nameof(DataTable));
        this.RaisePropertyChanged(nameof(DataAreaSelectionVM));
        this.RaisePropertyChanged(nameof(FileName));
        this.RaisePropertyChanged(nameof(Organisations));
        this.RaisePropertyChanged(nameof(VisibleSelectedCreateOrg));
        this.RaisePropertyChanged(nameof(Columns));
    }

    /// <summary>
    /// Chooses one message in priority order: required-field errors, then repeat-field errors, then
    /// load Errors. For inserts, a missing organisation replaces that message. The result is true
    /// only when the final message is blank. CanApplyErrorText is also set as a side effect, so the
    /// view shows why Apply is disabled.
    /// </summary>
    private bool CanApply()
    {
        if (!string.IsNullOrWhiteSpace(RequiredFieldsError))
        {
            CanApplyErrorText = string.Format(_ls["RequiredFieldsErrorExcelImport"], RequiredFieldsError);
        }
        else if (!string.IsNullOrWhiteSpace(RepeatFieldsError))
        {
            CanApplyErrorText = string.Format(_ls["HasRepeatFields"], RepeatFieldsError);
        }
        else
        {
            CanApplyErrorText = Errors;
        }

        // For new tasks a missing creating organisation overrides any other message, and the
        // latitude and longitude check below is then skipped.
        if(IsInsert)
        {
            if (SelectedOrganisation is null)
            {
                CanApplyErrorText = _ls["TaskCreatorOrgRequired"];
                return string.IsNullOrWhiteSpace(CanApplyErrorText);
            }
        }

        // If only latitude is chosen, its name is compared with null and does not match, so the
        // check passes. If both point at the same column, the names match and the repeat-field
        // message is set.
        if (ExportCoordinates.LatLonFormat && ExportCoordinates.SelectedLatitudeField is not null)
        {
            if (ExportCoordinates.SelectedLatitudeField?.ColumnName == ExportCoordinates.SelectedLongitudeField?.ColumnName)
            {
                CanApplyErrorText = _ls.Localize("HasRepeatFields", ExportCoordinates.SelectedLatitudeField.Caption);
            }
        }

        return string.IsNullOrWhiteSpace(CanApplyErrorText);
    }

    /// <summary>
    /// The command parameter must implement IExportTaskFieldsService to supply the matches. If it
    /// is also a Window, it is closed with true so the caller can tell apply from cancel.
    /// </summary>
    private void Apply(object obj)
    {
        if (!CanApply()) return;

        _matchedFields = (obj as IExportTaskFieldsService).GetMatchedFields();
        _matchedGeomFields = AddGeomFields();

        if (obj is Window window)
        {
            window.Close(true);
        }
    }

    /// <summary>
    /// Maps source column names to localized target labels. Dictionary.Add throws on a duplicate
    /// column name, which is why CanApply rejects latitude and longitude sharing a column before
    /// this runs.
    /// </summary>
    private Dictionary<string, string> AddGeomFields()
    {
         var geomFields = new Dictionary<string, string>();

        if (ExportCoordinates.AddressGeocodingFormat && ExportCoordinates.SelectedAddressField is not null)
        {
            geomFields.Add(ExportCoordinates.SelectedAddressField.ColumnName, _ls.Loc("AddressGeocoding"));
        }

        if (ExportCoordinates.CombinedLatLonFormat && ExportCoordinates.SelectedLatLonField is not null)
        {
            geomFields.Add(ExportCoordinates.SelectedLatLonField.ColumnName, _ls.Loc("TaskCoordinates"));
        }

        if (ExportCoordinates.LatLonFormat)
        {
            if (ExportCoordinates.SelectedLatitudeField is not null)
            {
                geomFields.Add(ExportCoordinates.SelectedLatitudeField.ColumnName, _ls.Loc("Latitude"));
            }

            if (ExportCoordinates.SelectedLongitudeField is not null)
            {
                geomFields.Add(ExportCoordinates.SelectedLongitudeField.ColumnName, _ls.Loc("Longitude"));
            }
        }

        return geomFields;

    }

    public ICommand FillDataCmd
    {
        get
        {
            // Create wraps the parameterless FillData as a command whose result is the returned
            // Task. The command is enabled whenever the selection reports HasChanged.
            return _fillDataCmd ??= ReactiveCommand.Create<Task>(FillData, this.WhenAny(w => w.DataAreaSelectionVM.HasChanged, _ => CanFillData()));
        }
    }

    private bool CanFillData()
    {
        return DataAreaSelectionVM?.HasChanged ?? false;
    }

    /// <summary>
    /// The guard repeats the command's condition, so a direct call before any file is loaded does
    /// nothing. DataTable is cleared and announced first, so the grid empties while loading. A
    /// progress entry stays registered until the reload finishes.
    /// </summary>
    private async Task FillData()
    {
        if (!CanFillData())
        {
            return;
        }

        var userTask = new UserTask(_progressHelper, _ls["GetDataProcess"]);
        _progressHelper.AddUserTask(userTask);

        _dataTable = null;
        this.RaisePropertyChanged(nameof(DataTable));

        var rows = DataAreaSelectionVM.GetRows();

        await FillData(rows);

        _progressHelper.RemoveUserTask(userTask);
    }

    private ICommand _fillDataCmd;

    public ICommand CancelCmd
    {
        get
        {
            return _cancelCmd ??= ReactiveCommand.Create<Window>(Cancel);
        }
    }

    protected abstract void LoadFields();

    private ICommand _cancelCmd;

    private void Cancel(Window win)
    {
        win.Close(false);
    }

    /// <summary>
    /// A new AllData table is built on every call. Any exception from loading or copying is
    /// swallowed and replaced by the range-not-defined message. A successful pass clears Errors,
    /// removing any earlier message.
    /// </summary>
    private async Task FillData(IXLRange range)
    {
        try
        {
            _allDataTable = new DataTable();
            var owner = _viewsService.GetCurrentOwner(true);
            await _excelLoaderServices.LoadData(range, new List<string>(), _allDataTable, owner);

            // Clone copies only the columns. The loop then copies row values until the cap is
            // reached, so fewer source rows are copied in full.
            _dataTable = _allDataTable.Clone();
            foreach (DataRow dataRow in _allDataTable.Rows)
            {
                _dataTable.Rows.Add(dataRow.ItemArray);

                if (_dataTable.Rows.Count == ROW_COUNT)
                {
                    break;
                }
            }

            this.RaisePropertyChanged(nameof(DataTable));
            this.RaisePropertyChanged(nameof(RowCount));

            Errors = null;

            // Runs only after a successful load, so Columns reflects the freshly loaded table.
            LoadExcelFields();
        }
        catch (Exception)
        {
            Errors = _ls["DataRangeCouldNotDefined"];
        }

        // Raised after both paths so the view refreshes the error text even when its value did not
        // change.
        this.RaisePropertyChanged(nameof(Errors));
    }

    /// <summary>
    /// Refreshes Columns on every load; the rest runs once: after organisations are filled, later
    /// reloads return early.
    /// </summary>
    private void LoadExcelFields()
    {
        if (_dataTable != null)
        {
            // Rebuilt from the preview table, which shares AllData's schema, on every load.
            _columns = _dataTable.Columns.Cast<DataColumn>().ToList();
        }

        // A non-empty organisation list marks that the one-time setup below already ran.
        if (Organisations.Any())
        {
            OnPropertyChanged(() => Columns);
            return;
        }

        // Organisations come from the dictionary service and are added through the SortList
        // extension.
        var organisations = _dictionaryService.GetOrganisations().Select(x => new OrgM(x));
        Organisations.SortList(organisations);

        if (!_isSetOrganization)
        {
            // Preselects the organisation whose Id equals the current user's department. If none
            // matches, the selection stays null, and CanApply then blocks an insert.
            var departmentId = _currentUserProvider.GetCurrentUser().DepartamentId;

            SelectedOrganisation = Organisations.FirstOrDefault(w => w.Id == departmentId);
        }

        OnPropertyChanged(() => DataTable);
        OnPropertyChanged(() => DataAreaSelectionVM);
        OnPropertyChanged(() => FileName);
        OnPropertyChanged(() => Organisations);
        OnPropertyChanged(() => VisibleSelectedCreateOrg);
        OnPropertyChanged(() => Columns);
    }
}
