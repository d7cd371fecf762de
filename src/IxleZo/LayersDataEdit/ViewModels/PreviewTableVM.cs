/*
 * Runs an import dialog that previews spreadsheet data and maps its columns onto a map layer's
 * fields. It serves three cases: inserting objects into an existing layer, updating them, or
 * creating a new layer. Load reads the file's first worksheet, and FillData turns a cell range
 * into a full DataTable, a preview capped at ROW_COUNT rows, and the column captions and types
 * offered for matching. CanApply checks the user's choices and writes the blocking reason into
 * CanCreateText. Apply, given the dialog window, may create the layer first, then stores the
 * matched and geometry fields and closes the window. GetLayerObjects relies on those stored
 * matches, so it must run after Apply.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Services.Abstract;
using ClosedXML.Excel;
using Avalonia.Controls;
using IxleZo.LayersDataEdit.Abstract;
using DesktopCoreLib.Services.Abstract;
using IxleZo.LayersDataEdit.Models;
using IxleZo.ViewModels;
using ReactiveUI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IxleZo.Services.ImportExcelService.Models;
using IxleZo.Tools;
using NLog;
using NetTopologySuite.Utilities;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using System.Xml.Linq;
using DynamicData;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ChangeClusterServices;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.AppDictionariesService;
using System.Threading;
using Attribute = ActiveMapLayersRestAPI.Models.Rest.Attribute;

namespace IxleZo.LayersDataEdit.ViewModels;

internal class PreviewTableVM : ViewModelBase
{
    /// <summary>
    /// Caps the rows copied into the preview table. RowCount still reports the full row count.
    /// </summary>
    private const int ROW_COUNT = 100;

    private readonly ILocalizationService _localizationService;
    private readonly ILayerObjectsImportService _layerObjectsImportService;
    private readonly IProgressBarService _progressBarService;
    private readonly ILayersService _layersService;
    private readonly IDialogOpenService _dialogOpenService;
    private readonly IAppDictionariesService _modelDictionariesProvider;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly IChangeClusterServices _changeClusterServices;

    /// <summary>
    /// Maps short type keys to display names for binding through FielDataTypes.
    /// </summary>
    private readonly Dictionary<string, string> _fielDataTypes;

    /// <summary>
    /// True when importing new objects, false when updating existing ones, which needs a
    /// primary-key column to be matched.
    /// </summary>
    private readonly bool _isInsert;
    /// <summary>
    /// When true, Apply creates a new layer from the spreadsheet columns before capturing the
    /// matches.
    /// </summary>
    private readonly bool _createLayer;

    /// <summary>
    /// Target fields the user can match columns to; only fields with ForUpsert set are kept.
    /// </summary>
    private IEnumerable<LayerField> _layerFields;

    private Layer _layer;

    /// <summary>
    /// _allDataTable holds every imported row and is what GetLayerObjects sends on; _dataTable is
    /// the preview copy shown in the grid.
    /// </summary>
    private DataTable _allDataTable;
    private DataTable _dataTable;
    /// <summary>
    /// One type key per preview column, in column order, as returned by the import service.
    /// </summary>
    private List<string> _dataTypes;

    private string _selectedGeomField;
    private string _selectedLatitudeField;
    private string _selectedLongitudeField;
    private string _selectedLatLonField;

    private DataAreaSelectionVM _dataAreaSelectionVM;

    private bool _geomVisible;
    private IEnumerable<string> _geomFields;
    /// <summary>
    /// The column-to-field matches read from the window in Apply and passed to GetLayerObjects;
    /// null until Apply succeeds.
    /// </summary>
    private Dictionary<string, LayerField> _closedMatchedFields;
    private Dictionary<string, LayerField> _matchedFields;
    /// <summary>
    /// Geometry role name to column caption, built by GetGeomMatchedField when Apply runs.
    /// </summary>
    private Dictionary<string, string> _matchedGeomFields;
    private IEnumerable<string> _latLonFields;
    private IEnumerable<string> _fields;

    private string _errors;
    private string _fileName;

    private bool _geoJsonFormat;
    private bool _latLonFormat;
    private bool _combinedLatLonFormat;
    private bool _resetEmptyFields;
    private string _canCreateText;
    private bool _addressGeocodingFormat;
    private string _selectedAddressField;
    private bool _hasChange;
    private string _repeatFieldsError;
    /// <summary>
    /// Kept so InitLayerCreateM can use the file name when building LayerCreateM.
    /// </summary>
    private ExcelFile _excelFile;

    private ICommand _applyCmd;
    private ICommand _fillDataCmd;
    private ICommand _cancelCmd;

    public PreviewTableVM(Layer layer, ILocalizationService localizationService, ILayerObjectsImportService layerObjectsImportService,
        IProgressBarService progressBarService, ILayersService layersService, IDialogOpenService dialogOpenService,
        IAppDictionariesService modelDictionariesProvider, ICurrentUserProvider currentUserProvider, 
        IChangeClusterServices changeClusterServices, bool isInsert = true, bool createLayer = false)
    {
        _geoJsonFormat = true;
        _layer = layer;
        _localizationService = localizationService;
        _layerObjectsImportService = layerObjectsImportService;
        _progressBarService = progressBarService;
        _layersService = layersService;
        _isInsert = isInsert;
        _createLayer = createLayer;
        _dialogOpenService = dialogOpenService;
        _modelDictionariesProvider = modelDictionariesProvider;
        _currentUserProvider = currentUserProvider;
        _changeClusterServices = changeClusterServices;

        // A null layer or null field list leaves _layerFields null rather than empty.
        _layerFields = _layer?.Fields?.Where(w => w.ForUpsert);
        // For updates, a synthetic integer field named after the layer's primary key is placed
        // first, so the user can match the column that identifies each existing object.
        if (_isInsert == false)
        {
            List<LayerField> list = _layerFields.ToList();
            list.Insert(0, new LayerField()
            {
                Title = _layer.PkField,
                FieldType = LayerFieldType.Integer,
                NameDb = _layer.PkField
            });
            _layerFields = list;
        }

        // Keys are the type names used for layer attributes; values are what the user sees.
        _fielDataTypes = new Dictionary<string, string>()
        {
            { "string", "String" }, { "int", "Int" }, { "boolean", "Boolean" }, { "num", "Double" },
            { "date", "Date" }, { "dateTime", "DateTime" }
        };
    }

    public DataTable DataTable => _dataTable;
    public IEnumerable<LayerField> LayerFields => _layerFields;
    public List<string> DataTypes => _dataTypes;
    /// <summary>
    /// Counts the full table, so a sheet of 250 data rows shows 250 here while the preview holds
    /// 100.
    /// </summary>
    public int? RowCount => _allDataTable?.Rows?.Count;
    public IEnumerable<string> Fields => _fields;
    public IEnumerable<string> LatLonFields => _latLonFields;
    public IEnumerable<string> GeomFields => _geomFields;
    public string SelectedGeomField
    {
        get => _selectedGeomField;
        set => this.OnPropertyChanged(ref _selectedGeomField, value, () => SelectedGeomField);
    }
    public string SelectedLatitudeField
    {
        get => _selectedLatitudeField;
        set => this.OnPropertyChanged(ref _selectedLatitudeField, value, () => SelectedLatitudeField);
    }
    public string SelectedLongitudeField
    {
        get => _selectedLongitudeField;
        set => this.OnPropertyChanged(ref _selectedLongitudeField, value, () => SelectedLongitudeField);
    }
    public string SelectedLatLonField
    {
        get => _selectedLatLonField;
        set => this.OnPropertyChanged(ref _selectedLatLonField, value, () => SelectedLatLonField);
    }
    public string MatchColumnsText => _localizationService.Loc("MatchColumnsLayerObjectsImport");
    public bool GeomVisible => _geomVisible;
    public string LayerName => _layer?.Title;
    public DataAreaSelectionVM DataAreaSelectionVM => _dataAreaSelectionVM;
    public string Errors
    {
        get => _errors;
        set => this.OnPropertyChanged(ref _errors, value, () => Errors);
    }
    public bool IsInsert => _isInsert;
    public string FileName => _fileName;
    public IProgressBarService ProgressBarService => _progressBarService;

    /// <summary>
    /// The four geometry formats are mutually exclusive: setting any one to true clears the other
    /// three through their setters. Setting one to false selects no other, so all four can end up
    /// false.
    /// </summary>
    public bool GeoJsonFormat
    {
        get => _geoJsonFormat;
        set
        {
            if (value)
            {
                LatLonFormat = false;
                CombinedLatLonFormat = false;
                AddressGeocodingFormat = false;
            }
            this.OnPropertyChanged(ref _geoJsonFormat, value, () => GeoJsonFormat);
        }
    }

    public bool LatLonFormat
    {
        get => _latLonFormat;
        set
        {
            if (value)
            {
                GeoJsonFormat = false;
                CombinedLatLonFormat = false;
                AddressGeocodingFormat = false;
            }
            this.OnPropertyChanged(ref _latLonFormat, value, () => LatLonFormat);
        }
    }

    public bool CombinedLatLonFormat
    {
        get => _combinedLatLonFormat;
        set
        {
            if (value)
            {
                GeoJsonFormat = false;
                LatLonFormat = false;
                AddressGeocodingFormat = false;
            }
            this.OnPropertyChanged(ref _combinedLatLonFormat, value, () => CombinedLatLonFormat);
        }
    }

    public bool AddressGeocodingFormat
    {
        get => _addressGeocodingFormat;
        set
        {
            if (value)
            {
                GeoJsonFormat = false;
                LatLonFormat = false;
                CombinedLatLonFormat = false;
            }
            this.OnPropertyChanged(ref _addressGeocodingFormat, value, () => AddressGeocodingFormat);
        }
    }

    public bool ResetEmptyFields
    {
        get => _resetEmptyFields;
        set => this.OnPropertyChanged(ref _resetEmptyFields, value, () => ResetEmptyFields);
    }

    public LayerCreateM LayerCreateM { get; set; }
    public bool CreateLayer => _createLayer;

    public Dictionary<string, string> FielDataTypes => _fielDataTypes;

    public int LayerId => _layer.Id;

    public string CanCreateText
    {
        get => _canCreateText;
        set => this.OnPropertyChanged(ref _canCreateText, value, () => CanCreateText);
    }

    public string SelectedAddressField
    {
        get => _selectedAddressField;
        set => this.OnPropertyChanged(ref _selectedAddressField, value, () => SelectedAddressField);
    }
    /// <summary>
    /// When creating a layer the answer comes from LayerCreateM and is false while it is null;
    /// otherwise it comes from the existing layer.
    /// </summary>
    public bool IsLayer => CreateLayer ? LayerCreateM?.IsLayer == true : _layer.IsLayer;

    public bool HasChange
    {
        get => _hasChange;
        set => this.OnPropertyChanged(ref _hasChange, value, () => HasChange);
    }
    public string RepeatFieldsError
    {
        get => _repeatFieldsError;
        set => this.OnPropertyChanged(ref _repeatFieldsError, value, () => RepeatFieldsError);
    }
    public Dictionary<string, LayerField> MatchedFields
    {
        get => _matchedFields;
        set
        {
            this.OnPropertyChanged(ref _matchedFields, value, () => MatchedFields);
        }
    }

    /// <summary>
    /// Returns false when the service returns no file or when the first worksheet has no used
    /// cells. Otherwise the whole used range is filled first, and the first and last used rows seed
    /// the area selector so the user can narrow it later.
    /// </summary>
    public async Task<bool> Load(string filePath)
    {
        ExcelFile excelFile = await _layerObjectsImportService.GetExcelFile(filePath);
        if (excelFile == null) return false;
        _excelFile = excelFile;
        _fileName = excelFile.FileName;
        IXLWorksheet worksheet = excelFile.Worksheets.FirstOrDefault();
        IXLRange range = worksheet.RangeUsed();
        if (range == null) return false;
        IXLRangeRow firstRow = range.FirstRowUsed();
        IXLRangeRow lastRow = range.LastRowUsed();
        _dataAreaSelectionVM = new DataAreaSelectionVM(excelFile.Worksheets, worksheet, firstRow, lastRow);
        await FillData(range);
        this.RaisePropertyChanged(nameof(CreateLayer));
        this.RaisePropertyChanged(nameof(DataAreaSelectionVM));
        this.RaisePropertyChanged(nameof(FileName));
        this.RaisePropertyChanged(nameof(IsInsert));
        this.RaisePropertyChanged(nameof(LayerCreateM));
        this.RaisePropertyChanged(nameof(FielDataTypes));

        return true;
    }

    /// <summary>
    /// Builds LayerCreateM only once, from the table, fields and types of the first fill. Later
    /// re-fills leave it unchanged.
    /// </summary>
    async private Task InitLayerCreateM()
    {
        if(LayerCreateM != null) return;

        var layerGroups = await _layersService.GetUserLayerGroups();
        LayerCreateM = new LayerCreateM(layerGroups, _excelFile.FileName, _dataTable, _fields, _dataTypes,
            _modelDictionariesProvider.GetClusters(), _currentUserProvider, _changeClusterServices);
        OnPropertyChanged(() => LayerCreateM);
    }

    /// <summary>
    /// Sends the full table, not the preview, together with the matches captured in Apply. Before
    /// Apply the matched-field arguments are still null.
    /// </summary>
    public async Task<List<Feature>> GetLayerObjects(IProgress<int> progress = null)
    {
        return await _layerObjectsImportService.GetLayerObjects(_allDataTable, _layer, _closedMatchedFields, _matchedGeomFields,
            _isInsert, progress);
    }

    /// <summary>
    /// Can-execute is recomputed whenever any of the nine watched properties changes. The selector
    /// ignores their values and calls CanApply, which also refreshes CanCreateText.
    /// </summary>
    public ICommand ApplyCmd => _applyCmd ??= ReactiveCommand.CreateFromTask<object>(Apply,
        this.WhenAny(w => w.RepeatFieldsError, w => w.HasChange, w => w.LatLonFormat, w => w.SelectedLatitudeField,
            w => w.Errors, w => w.SelectedLongitudeField, w => w.LayerCreateM.SelectedCluster, w=> w.LayerCreateM.SelectGeomType, 
            w => w.LayerCreateM.SelectLayerGroup,
            (_, _, _, _, _, _, _, _, _) => CanApply()));

    /// <summary>
    /// Checks run in a fixed order, and the first failure sets CanCreateText and returns false.
    /// Repeated-field errors block everything. With LatLonFormat set, only the coordinate choices
    /// are checked, and the method returns true before any later check runs. For a new layer only
    /// LayerCreateM validity counts. A null LayerCreateM passes because null == false is false.
    /// </summary>
    private bool CanApply()
    {
        this.RaisePropertyChanged("IsLayer");
        if (!string.IsNullOrWhiteSpace(RepeatFieldsError))
        {
            CanCreateText = string.Format(_localizationService["HasRepeatFields"], RepeatFieldsError);
            return false;
        }

        if (LatLonFormat)
        {
            if (SelectedLatitudeField == null)
            {
                CanCreateText = _localizationService["SelectLatField"];
                return false;
            }

            if (SelectedLongitudeField == null)
            {
                CanCreateText = _localizationService["SelectLonField"];
                return false;
            }

            // Latitude and longitude must come from different columns.
            if (SelectedLatitudeField.Equals(SelectedLongitudeField))
            {
                CanCreateText = _localizationService["RepeatLotLanField"];
                return false;
            }

            CanCreateText = "";
            return true;
        }

        if (CreateLayer)
        {

            if (LayerCreateM?.IsValid() == false)
            {
                CanCreateText = _localizationService["LayerGroupNotSelected"];
                return false;
            }
          

            CanCreateText = "";
            return true;
        }

        // A null MatchedFields passes here; only a non-null empty dictionary blocks.
        if (MatchedFields?.Any() == false)
        {
            CanCreateText = _localizationService["LeastOneAttributes"];
            return false;
        }

        // For updates, one matched value must be the field whose NameDb equals the layer's primary
        // key, such as the synthetic field added in the constructor.
        if (IsInsert == false)
        {
            if (MatchedFields?.Any() == true)
            {
                if (MatchedFields.FirstOrDefault((w 
                        => w.Value.NameDb == _layer.PkField)).Value == null)
                {
                    CanCreateText = _localizationService["IdLayerObjectNotSelected"];
                    return false;
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(Errors))
        {
            CanCreateText = Errors;
            return false;
        }


        CanCreateText = "";
        return true;
    }

    /// <summary>
    /// The command parameter must be the dialog window, which also implements IExportFieldsService;
    /// matched fields and data types are read from it through that interface.
    /// </summary>
    async private Task Apply(object obj)
    {
        if (CanApply())
        {
            // A new layer is built from the matched column types, saved, then read back by id.
            // This refreshes _layer and _layerFields with the server's fields.
            if (_createLayer)
            {
                var cancelTokenSource = new CancellationTokenSource();
                var completeProgress = new UserTask(_progressBarService, _localizationService.Loc("CreatingLayer"), cancelTokenSource);
                try
                {
                    _progressBarService.AddUserTask(completeProgress);

                    IEnumerable<string> mathedFieldDataType = (obj as IExportFieldsService).GetMathedFieldDataType();
                    var attributesLayer = LayerCreateM.GetLayerCreate();
                    attributesLayer.Attributes = GetLayerCreateAttributes(mathedFieldDataType.ToList());
                    
                    attributesLayer.TitleFields = GetTitleFields(attributesLayer.Attributes);
                    attributesLayer.ServiceObjects.TitleFields = attributesLayer.TitleFields.Fields;
                    attributesLayer.ServiceObjects.TitleFormat = attributesLayer.TitleFields.Format;

                    Layer layer = await _layersService.AddLayer(attributesLayer);
                    _layer = await _layersService.GetLayerById(layer.Id);
                    _layerFields = _layer?.Fields?.Where(w => w.ForUpsert);

                    _progressBarService.RemoveUserTask(completeProgress);
                }
                catch (Exception ex)
                {
                    _progressBarService.RemoveUserTask(completeProgress);
                    Window win = obj as Window;
                    await _dialogOpenService.Show(ex.Message, _localizationService["Error"],
                        EMessageBoxButton.OK, EMessageBoxImage.Error, win);
                    return;
                }
            }

            // Captured only after a layer has been created or already exists, so GetLayerObjects
            // sees the final layer.
            _closedMatchedFields = (obj as IExportFieldsService).GetMatchedFields();
            _matchedGeomFields = GetGeomMatchedField();
            Window window = obj as Window;
            // Closing with true signals acceptance; Cancel closes with false.
            if (window != null) window.Close(true);
        }
    }

    /// <summary>
    /// Enabled only when the area selector reports a changed range.
    /// </summary>
    public ICommand FillDataCmd => _fillDataCmd ??= ReactiveCommand.Create(FillData,
        this.WhenAny(w => w.DataAreaSelectionVM.HasChanged, _ => CanFillData()));

    private bool CanFillData()
    {
        return DataAreaSelectionVM?.HasChanged ?? false;
    }

    private void FillData()
    {
        if (!CanFillData()) return;

        UserTask completeProgress = new UserTask(_progressBarService, _localizationService["GetDataProcess"]);
        _progressBarService.AddUserTask(completeProgress);
        // Clears the grid first, so the old preview is not shown while the new range loads.
        _dataTable = null;
        this.RaisePropertyChanged(nameof(DataTable));

        IXLRange range = DataAreaSelectionVM.GetRows();
        FillData(range);
        _progressBarService.RemoveUserTask(completeProgress);
    }

    /// <summary>
    /// Any exception during the fill replaces Errors with a localized range error. In that case the
    /// preview-related properties are not re-raised.
    /// </summary>
    private async Task FillData(IXLRange range)
    {
        try
        {
            _allDataTable = new DataTable();
            // The service fills the table and returns error text; empty or whitespace text means
            // no error as far as CanApply is concerned.
            Errors = _layerObjectsImportService.FillDate(range, _allDataTable, _createLayer);

            // Clone copies only the columns; rows are then added until ROW_COUNT is reached. A
            // table of 30 rows is copied whole, one of 500 stops at 100.
            _dataTable = _allDataTable.Clone();
            foreach (DataRow row in _allDataTable.Rows)
            {
                _dataTable.Rows.Add(row.ItemArray);
                if (_dataTable.Rows.Count == ROW_COUNT) break;
            }

            // Fields and LatLonFields are deferred queries over _dataTable, so they are evaluated
            // each time they are enumerated.
            _fields = _dataTable.Columns.Cast<DataColumn>().Select((w => w.Caption));
            _dataTypes = _layerObjectsImportService.GetDataTypes(_dataTable);
            // A column is offered for latitude or longitude only when its detected type is "num"
            // or "int".
            _latLonFields = _dataTable.Columns.Cast<DataColumn>().Where((w =>
            {
                int index = _dataTable.Columns.IndexOf(w);
                string type = DataTypes.ToArray()[index];
                if (type == "num" || type == "int") return true;
                else return false;
            })).Select((w => w.Caption));
            // Geometry columns are found from the first preview row in which any cell contains
            // "coord", as in a GeoJSON "coordinates" member. Columns are then chosen by what that
            // single row holds. If no such row exists, no geometry columns are offered.
            var geoms = _dataTable.Rows.Cast<DataRow>()
                .Where((w => w.ItemArray.Any((i => i.ToString().Contains("coord")))))
                .FirstOrDefault()?.ItemArray;
            if (geoms != null)
            {
                // Each caption's position in Fields is used to index the cells of that single row.
                _geomFields = Fields.Where(w =>
                {
                    int index = Fields.IndexOf(w);
                    return geoms[index].ToString().Contains("coord");
                });
                // A column whose caption equals the localized "Geometry" is preselected; otherwise
                // nothing is selected.
                SelectedGeomField = GeomFields.FirstOrDefault((w => w.Equals(_localizationService.Loc("Geometry"))));
            }
            else
            {
                _geomFields = Enumerable.Empty<string>();
                SelectedGeomField = null;
            }

            // Latitude and longitude are preselected the same way, by captions that equal the
            // localized names.
            SelectedLatitudeField = LatLonFields.FirstOrDefault((w => w.Equals(_localizationService.Loc("Latitude"))));
            SelectedLongitudeField = LatLonFields.FirstOrDefault((w => w.Equals(_localizationService.Loc("Longitude"))));

            // Geometry choices are shown only when the layer's geometry type contains "point", in
            // any letter case; with no layer info they stay hidden.
            _geomVisible = _layer?.LayerInfo?.GeometryType?.ToLower()?.Contains("point") ?? false;
            await InitLayerCreateM();
            this.RaisePropertyChanged(nameof(DataTable));
            this.RaisePropertyChanged(nameof(LayerFields));
            this.RaisePropertyChanged(nameof(RowCount));
            this.RaisePropertyChanged(nameof(GeomFields));
            this.RaisePropertyChanged(nameof(SelectedGeomField));
            this.RaisePropertyChanged(nameof(LatLonFields));
            this.RaisePropertyChanged(nameof(Fields));
            this.RaisePropertyChanged(nameof(GeomVisible));
        }
        catch (Exception)
        {
            Errors = _localizationService["DataRangeCouldNotDefined"];
        }
        this.RaisePropertyChanged(nameof(Errors));
    }

    public ICommand CancelCmd => _cancelCmd ??= ReactiveCommand.Create<Window>(Cancel);

    private void Cancel(Window win)
    {
        win.Close(false);
    }

    /// <summary>
    /// Keys are the role names that the import service receives: the localized Geometry, Latitude
    /// and Longitude, or the fixed "CombinedLatLon" and "GeocodingFormat". Values are column
    /// captions. Returns an empty map when the target is not a layer, and only the selected format
    /// with a chosen column adds entries.
    /// </summary>
    private Dictionary<string, string> GetGeomMatchedField()
    {
        Dictionary<string, string> fields = new Dictionary<string, string>();
        if (!IsLayer)
            return fields;
        if (GeoJsonFormat && SelectedGeomField != null)
        {
            fields.Add(_localizationService.Loc("Geometry"), SelectedGeomField);
        }

        if (LatLonFormat)
        {
            if (SelectedLatitudeField != null)
            {
                fields.Add(_localizationService.Loc("Latitude"), SelectedLatitudeField);
            }
            if (SelectedLongitudeField != null)
            {
                fields.Add(_localizationService.Loc("Longitude"), SelectedLongitudeField);
            }
        }

        if (CombinedLatLonFormat && SelectedLatLonField != null)
        {
            fields.Add("CombinedLatLon", SelectedLatLonField);
        }

        if (AddressGeocodingFormat && SelectedAddressField != null)
        {
            fields.Add("GeocodingFormat", SelectedAddressField);
        }
        return fields;
    }

    /// <summary>
    /// Walks Fields with one index i shared with dataTypes, so dataTypes must hold an entry for
    /// every column position. Skipped columns still advance i, so Order keeps each column's
    /// original position. For columns A, Geometry and B, with Geometry matched, A gets order 1 and
    /// B order 3.
    /// </summary>
    private Attribute[] GetLayerCreateAttributes(List<string> dataTypes)
    {
        int i = 0;
        List<Attribute> attributes = new List<Attribute>();
        var geomField = GetGeomMatchedField();

        foreach (string field in Fields)
        {
            // Columns used as geometry or coordinates do not become attributes. An address column
            // for geocoding is kept as an ordinary attribute.
            if (geomField.Any((w) => w.Value == field))
            {
                if (geomField.FirstOrDefault((w) => w.Value == field).Key != "GeocodingFormat")
                {
                    i++;
                    continue;
                }
            }

            // A null type skips that column.
            if (dataTypes[i] == null)
            {
                i++;
                continue;
            }

            Attribute attribute = new Attribute()
            {
                Title = field,
                Name = field.ToLower().Translit(),
                View = true,
                ForUpsert = true,
                Order = i + 1,
                Type = dataTypes[i]
            };
            attributes.Add(attribute);
            i++;
        }

        return attributes.ToArray();
    }

    /// <summary>
    /// Uses a single-placeholder format, and the attribute names whose title equals the title field
    /// chosen in LayerCreateM. If nothing matches, Fields is an empty array.
    /// </summary>
    private TitleFields GetTitleFields(Attribute[] attributes)
    {

        return new TitleFields()
        {
            Format = "{0}",
            Fields = attributes.Where((w) => w.Title.Equals(LayerCreateM.TitleField)).Select((w) => w.Name).ToArray()
        };
    }
}
