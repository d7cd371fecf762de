/*
 * Presents one layer's objects as a paged, filtered and sorted grid linked to a map, and runs bulk
 * operations on them. Load fetches the layer and wires the map events. It then rebuilds the filter
 * rows from passed ids, from a filter parameter or from the saved default, and builds the table
 * columns and the sort options. Choosing the initial sort option starts the first LoadItems. Both
 * the paged query (LoadItems) and the map polygon query (GetSelectedObj) go through FillItems into
 * _items and _rowGeoms, which a debounced timer reads to highlight selected objects on the map.
 * Every server request is built by GetRequestParams from the current page, filters and sort, so
 * these must be set before any load. Commands delete, import, update from Excel, export, create
 * tasks and open edit windows, and each reports progress as a user task on the progress bar
 * service.
 */
using ActiveMapLayersRestAPI.Helpers;
using ActiveMapLayersRestAPI.Models;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using ActiveMapLayersRestAPI.Services.Abstract;
using Avalonia;
using Avalonia.Controls;
using ClosedXML.Excel;
using CerebellumRestLib.Models;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Controls.CreateTasksBySerivceObjects.ViewModels;
using IxleZo.Controls.CreateTasksBySerivceObjects.Views;
using IxleZo.Controls.FoundLayerObjectsMap.Fabric;
using IxleZo.Controls.FoundLayerObjectsMap.ViewModels;
using IxleZo.Controls.MapSurferReportGenerator.View;
using IxleZo.Controls.MapSurferReportGenerator.ViewModels;
using IxleZo.Extensions;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TasksVMFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.LayersDataEdit.Models;
using IxleZo.LayersDataEdit.Tools;
using IxleZo.LayersDataEdit.Views;
using IxleZo.Models.TaskModels.Map;
using IxleZo.Services.ChangeClusterServices;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.LayersDataDefaultFilterService;
using IxleZo.Services.LayersDataDefaultFilterService.Models;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ViewsService;
using IxleZo.TaskEdit.Models;
using IxleZo.ViewModels;
using DesktopCoreLib.Domain.Layers.Models;
using DesktopCoreLib.Models.Layers;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.FileService;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using DesktopCoreLib.Services.LayersDataServices.Models;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.ProcessService;
using Mapsui.Nts;
using Mapsui.UI.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MsBox.Avalonia;
using MapsuiLayerEdit;
using Newtonsoft.Json;
using ReactiveUI;
using ReportGeneratorLibrary.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using WebException = ActiveMapLayersRestAPI.Helpers.WebException;

namespace IxleZo.LayersDataEdit.ViewModels
{
    /// <summary>
    /// Holds the grid's DataTable, the per-row geometries and the filter rows, and keeps them in
    /// step with the map wrapper passed in. Dispose detaches the map handlers that Load adds and
    /// disposes the wrapper.
    /// </summary>
    internal class LayerItemsVM : ViewModelBase
    {
        /// <summary>
        /// Page size sent with every paged request. CanMovePage and the collect-all loops also
        /// treat a page of exactly this many rows as "full". Pages is derived from it: 250 objects
        /// give ceil(250 / 100) = 3 pages.
        /// </summary>
        private const int LIMIT_IN_PAGE = 100;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILayersService _layersService;
        private readonly ILogger<LayerItemsVM> _logger;
        private readonly ILayerMapWrapper _mapWrapper;
        private readonly IFileCacheCleanerService _fileCacheCleanerService;
        private readonly IDialogOpenService _dialogWindowsService;
        /// <summary>
        /// Id of the layer shown; every service call uses it, and _layer is fetched from it in
        /// Load.
        /// </summary>
        private readonly int _layerId;
        private readonly ILayerObjectsImportService _excelServiceObjectsService;
        private readonly ILocalizationService _ls;
        private readonly IProgressBarService _progressBarService;
        private readonly IDefaultFilterService _defaultFilterService;
        private readonly ILayerObjectsExportService _layerObjectsExportService;
        private readonly ILayersDictionaryesProvider _layersDictionaryesProvider;
        private readonly ITimerService _timerService;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IChangeClusterServices _changeClusterServices;
        private readonly IViewsService _viewsService;
        private readonly ITasksVMFabric _tasksVMFabric;
        private readonly IReportsService _reportsService;
        private readonly IProgressBarServiceFabric _progressBarServiceFabric;
        /// <summary>
        /// Task list that is reloaded after the batch task dialog confirms creation.
        /// </summary>
        private readonly ITasksVM _tasksVM;
        /// <summary>
        /// When true, SelectRow accepts any non-empty selection instead of exactly one row.
        /// </summary>
        private readonly bool _isMultySelectMode;

        /// <summary>
        /// Null until Load has run. Most members dereference it (CanCreate, IsLayer, MinWidth,
        /// WindowTitle), so they are meant to be used only after Load.
        /// </summary>
        private Layer _layer;
        /// <summary>
        /// Replaced by a new table on every CreateTable call. Its columns are the primary key
        /// first, then the visible fields.
        /// </summary>
        private DataTable? _items;
        /// <summary>
        /// Object id to geometry text for rows of the current table, filled only for spatial
        /// layers. The selection timer and GetAttributeValues use it to know which rows have a
        /// geometry.
        /// </summary>
        private Dictionary<int, string> _rowGeoms;
        /// <summary>
        /// Column name to field type, rebuilt with the table; FillItems uses it to convert each raw
        /// value.
        /// </summary>
        private Dictionary<string, LayerFieldType> _fieldTypes;
        /// <summary>
        /// 1-based page index sent in GetRequestParams.
        /// </summary>
        private int _pageNumber;
        private ObservableCollection<ItemFilterBaseM> _filters;
        /// <summary>
        /// Set when the window is opened for picking objects; it is forwarded to every edit view
        /// model created here.
        /// </summary>
        private bool _isSelectMode;
        /// <summary>
        /// 0 means ascending and any other value descending, as GetRequestParams sends ASC =
        /// SortDirection == 0.
        /// </summary>
        private int _sortDirection;
        /// <summary>
        /// True while the grid holds the result of a map polygon query instead of the paged query.
        /// LoadItems resets it. The delete, task-creation and export paths switch to the polygon
        /// query while it is set.
        /// </summary>
        private bool _existSelectedInMap;
        /// <summary>
        /// Polygon last drawn or clicked. GetSelectedObj and GetAllLayerObjects reuse it, so it
        /// must be set before either runs in map-selection mode.
        /// </summary>
        private MapClickEventArgs _lastMapClickEventArgs;
        private ObservableCollection<object> _selectedItems;
        private DataRowView? _selectedItem;
        private SortOption _selectedSortOptions;
        /// <summary>
        /// Only toggled, never set to a fixed value. Its meaning is the change notification, which
        /// makes ApplyFilterCmd re-check whether it can run.
        /// </summary>
        private bool _hasChange;
        private bool _isVisibleReportMenu;

        private SearchObjectInMap _searchObjectInMap;
        /// <summary>
        /// The command fields are created lazily by their getters with ??=, so each command is
        /// built once per instance.
        /// </summary>
        private ReactiveCommand<string, Unit> _movePageCmd;
        private ReactiveCommand<Unit, Unit> _addFilterCmd;
        private ReactiveCommand<ItemFilterBaseM, Unit> _removerFilterItemCmd;
        private ReactiveCommand<Unit, Unit> _clearFilterCmd;
        private ReactiveCommand<Unit, Unit> _applyFilterCmd;
        private ReactiveCommand<Window, Unit> _deleteRowCmd;
        private ReactiveCommand<Window, Unit> _closeCmd;
        private ReactiveCommand<Unit, Unit> _openCmd;
        private ReactiveCommand<Window, Unit> _selectRowCmd;
        private ReactiveCommand<Window, Unit> _createCmd;
        private ReactiveCommand<Window, Unit> _exportCmd;
        private ReactiveCommand<Window, Unit> _exportTemplateCmd;
        private ReactiveCommand<Window, Unit> _importCmd;
        private ReactiveCommand<Unit, Unit> _createTaskCmd;
        private ReactiveCommand<Window, Unit> _createTasksByAllCmd;
        private ReactiveCommand<Unit, Unit> _geomSetSelectModeCmd;
        private ReactiveCommand<Unit, Unit> _clearSelectedInMapCmd;
        private ReactiveCommand<Unit, Unit> _addCombinedConditionCmd;
        private ReactiveCommand<object, Unit> _removeChildFilterItemCmd;
        private ReactiveCommand<GroupItemFilterM, Unit> _addCombinedFilterCmd;
        private ReactiveCommand<Unit, Unit> _geomSetFilterRectangleInMapModeCmd;
        private ReactiveCommand<Unit, Unit> _geomSetFilterPolygonleInMapModeCmd;
        private ReactiveCommand<Unit, Unit> _geomSetAddModeCmd;
        private ReactiveCommand<Window, Unit> _updateLayerObjectsFromExcelCmd;
        private ReactiveCommand<Window, Unit> _removeObjectsByAllCmd;
        private ReactiveCommand<Window, Unit> _enterLayerObjectsPointCmd;
        private ReactiveCommand<Window, Unit> _mapSurferReportsShowCmd;

        /// <summary>
        /// Resolves the services from the provider and prepares the selection timer and the map
        /// hook. The layer itself is not loaded here; Load must be awaited before the grid or the
        /// commands are used.
        /// </summary>
        public LayerItemsVM(int layerId, IServiceProvider serviceProvider, ILayerMapWrapper mapWrapper, IProgressBarService progressBarService, ITasksVM tasksVM, bool isSelectMode = false, bool isMultySelectMode = false)
        {
            _layerId = layerId;
            _serviceProvider = serviceProvider;
            _layersService = _serviceProvider.GetService<ILayersService>();
            _logger = _serviceProvider.GetService<ILogger<LayerItemsVM>>();
            _mapWrapper = mapWrapper;
            _fileCacheCleanerService = _serviceProvider.GetService<IFileCacheCleanerService>();
            _dialogWindowsService = _serviceProvider.GetService<IDialogOpenService>();
            _excelServiceObjectsService = _serviceProvider.GetService<ILayerObjectsImportService>();
            _ls = _serviceProvider.GetService<ILocalizationService>();
            _defaultFilterService = _serviceProvider.GetService<IDefaultFilterService>();
            _layerObjectsExportService = _serviceProvider.GetService<ILayerObjectsExportService>();
            _layersDictionaryesProvider = _serviceProvider.GetService<ILayersDictionaryesProvider>();
            // Each instance gets its own timer service from the factory, so the selection debounce
            // is not shared between windows.
            _timerService = _serviceProvider.GetService<ITimerServiceFabric>().GetTimerService();
            _modelDictionariesProvider = _serviceProvider.GetService<IAppDictionariesService>();
            _currentUserProvider = _serviceProvider.GetService<ICurrentUserProvider>();
            _changeClusterServices = _serviceProvider.GetService<IChangeClusterServices>();
            _viewsService = _serviceProvider.GetService<IViewsService>();
            _tasksVMFabric = _serviceProvider.GetService<ITasksVMFabric>();
            _reportsService = _serviceProvider.GetService<IReportsService>();
            _progressBarServiceFabric = _serviceProvider.GetService<IProgressBarServiceFabric>();
            _tasksVM = tasksVM;
            _filters = new ObservableCollection<ItemFilterBaseM>();
            _progressBarService = progressBarService;
            _isSelectMode = isSelectMode;
            _isMultySelectMode = isMultySelectMode;
            _rowGeoms = new Dictionary<int, string>();
            // 300 ms debounce: SelectedItemsCollectionChanged restarts the timer on each change,
            // so a burst of selection changes produces one map update 300 ms after the last one.
            _timerService.InitTimer(TimerSelectedItemsTick, TimeSpan.FromMilliseconds(300));
            // Set through the property so bindings get the initial page number.
            PageNumber = 1;
            _selectedItems = new ObservableCollection<object>();
            SelectedItems.CollectionChanged += SelectedItemsCollectionChanged;
            // The handler unsubscribes itself after its first run, so the bounding box is fitted
            // once, when the map first becomes visible.
            _mapWrapper.MapControl.AttachedToVisualTree += MapControl_AttachedToVisualTree;
        }

        #region Public properties

        /// <summary>
        /// Read live from the map wrapper and not stored here. Every method in this class that
        /// changes the mode therefore raises PropertyChanged for this property itself.
        /// </summary>
        public EMapActionMode CurrMapOperation => _mapWrapper.Mode;

        /// <summary>
        /// The geometries (by object id) that this window shows on the map.
        /// </summary>
        public Dictionary<int, string> ObjectsOnMap => _rowGeoms;

        public bool IsSelectMode => _isSelectMode;

        /// <summary>
        /// A new DataTable is created on every fill, so bindings see the new rows only after
        /// PropertyChanged is raised for Items, which FillItems and GetSelectedObj do.
        /// </summary>
        public DataView? Items => _items.DefaultView;

        /// <summary>
        /// Rows on the current page (at most 100), not the server total; that total is
        /// ObjectsCount. It is null before any table exists.
        /// </summary>
        public int? ItemsCount => _items?.Rows.Count;

        public ObservableCollection<object> SelectedItems
        {
            get { return _selectedItems; }
            set { this.RaiseAndSetIfChanged(ref _selectedItems, value); }
        }

        public DataRowView? SelectedItem
        {
            get { return _selectedItem; }
            set { this.RaiseAndSetIfChanged(ref _selectedItem, value); }
        }

        /// <summary>
        /// Yields an id only when exactly one row is selected; zero or several selected rows give
        /// null.
        /// </summary>
        public int? SelectedObjectId
        {
            get
            {
                if (SelectedItems?.Count != 1)
                {
                    return null;
                }
                return LayersDataTools.GetSelectedObjId(SelectedItems);
            }
        }

        public int PageNumber
        {
            get { return _pageNumber; }
            set { this.RaiseAndSetIfChanged(ref _pageNumber, value); }
        }

        public int ObjectsCount { get; private set; }

        /// <summary>
        /// Example: ObjectsCount 0 gives 0 pages, 100 gives 1, and 101 gives 2. The value is only
        /// as fresh as the last LoadLayerObjectsCount.
        /// </summary>
        public int Pages => (int)Math.Ceiling(ObjectsCount / (double)LIMIT_IN_PAGE);

        public ObservableCollection<ItemFilterBaseM> Filters => _filters;

        public Layer Layer => _layer;

        public IProgressBarService ProgressBarService => _progressBarService;

        /// <summary>
        /// Changing the direction reloads the current page and refits the map. Both calls are
        /// started without being awaited, and PageNumber is left as it is.
        /// </summary>
        public int SortDirection
        {
            get { return _sortDirection; }
            set
            {
                this.RaiseAndSetIfChanged(ref _sortDirection, value);
                LoadItems();
                SetBbox();
            }
        }


        public ObservableCollection<SortOption> SortOptions { get; } = new ObservableCollection<SortOption>();

        /// <summary>
        /// The getter derives the choice from the IsChecked flags, not from a field. The setter
        /// marks the given option, clears the others and reloads, so the value passed must not be
        /// null.
        /// </summary>
        public SortOption SelectedSortOptions
        {
            get => SortOptions.FirstOrDefault(w => w.IsChecked);
            set
            {
                value.IsChecked = true;
                UnchekSortOptions(value);
                this.RaisePropertyChanged();
                LoadItems();
                SetBbox();
            }
        }

        public string WindowTitle
        {
            // Dereferences Layer, so it is valid only after Load.
            get => $"{Layer.Title} #{Layer.Id}";
        }

        public bool ExistSelectedInMap
        {
            get { return _existSelectedInMap; }
            set { this.RaiseAndSetIfChanged(ref _existSelectedInMap, value); }
        }

        public bool IsLayer => _layer.IsLayer;

        /// <summary>
        /// True for layers and plain tables; CreateTasksByAllCmd requires it.
        /// </summary>
        public bool IsLayerAndDataTable => _layer.SystemCode == SystemCode.Layer || _layer.SystemCode == SystemCode.Table;

        public bool HasChange
        {
            get { return _hasChange; }
            set { this.RaiseAndSetIfChanged(ref _hasChange, value); }
        }

        public MapControl MapControl => _mapWrapper.MapControl;

        /// <summary>
        /// 0 for non-spatial tables and 390 for spatial layers.
        /// </summary>
        public int MinWidth
        {
            get
            {
                if (!_layer.IsLayer)
                {
                    return 0;
                }
                return 390;
            }
        }


        public bool IsVisibleReportMenu => _isVisibleReportMenu;

        /// <summary>
        /// Created in Load with the current map extent, and used by the map click handler for point
        /// searches.
        /// </summary>
        public SearchObjectInMap SearchObjectInMap
        {
            get => _searchObjectInMap;
            set => this.OnPropertyChanged(ref _searchObjectInMap, value, () => SearchObjectInMap);
        }



        #region Commands


        public ReactiveCommand<string, Unit> MovePageCmd
        {
            get
            {
                return _movePageCmd ??= ReactiveCommand.CreateFromTask<string>(MovePage);
            }
        }


        /// <summary>
        /// Forward and last are allowed only when the current page is full (100 rows); the total
        /// count is not consulted. For example, with 250 objects page 3 holds 50 rows, so forward
        /// is refused. Back and first need PageNumber above 1. Any other string, or a missing
        /// table, returns false.
        /// </summary>
        bool CanMovePage(string obj)
        {
            if(_items == null)
            {
                return false;
            }
            if (obj == "forward" || obj == "last")
            {
                if (_items.Rows.Count == LIMIT_IN_PAGE)
                {
                    return true;
                }
                return false;
            }
            if (obj == "back" || obj == "first")
            {
                if (PageNumber == 1)
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// The command has no can-execute observable, so this guard is the only check. Paging
        /// leaves the CQL filter unchanged, so the map layer is not reloaded (LoadItems(false)).
        /// </summary>
        private async Task MovePage(string obj)
        {
            if (!CanMovePage(obj))
            {
                return;
            }
            if (obj.ToString() == "forward")
            {
                PageNumber++;
            }
            else if (obj.ToString() == "last")
            {
                // Uses Pages from the last count request; CanMovePage has already ensured that at
                // least one page exists.
                PageNumber = Pages;
            }
            else if (obj.ToString() == "back")
            {
                PageNumber--;
            }
            else if (obj.ToString() == "first")
            {
                PageNumber = 1;
            }

            await LoadItems(false);
        }



        public ReactiveCommand<Unit, Unit> AddFilterCmd
        {
            get
            {
                return _addFilterCmd ??= ReactiveCommand.Create(AddFilter);
            }
        }
        /// <summary>
        /// Adds an empty condition row. The callback flips HasChange, and that notification is one
        /// of ApplyFilterCmd's triggers.
        /// </summary>
        private void AddFilter()
        {
            _filters.Add(new ItemFilterM(_layer, _ls, _layersDictionaryesProvider, _dialogWindowsService, _layersService, () => HasChange = !HasChange));
        }

        public ReactiveCommand<ItemFilterBaseM, Unit> RemoverFilterItemCmd
        {
            get
            {
                return _removerFilterItemCmd ??= ReactiveCommand.Create<ItemFilterBaseM>(RemoverFilterItem);
            }
        }
        /// <summary>
        /// At least one row always stays in the list: removing the last filter adds a fresh empty
        /// one. The flip of HasChange re-evaluates the apply command.
        /// </summary>
        private void RemoverFilterItem(ItemFilterBaseM itemFilterBaseM)
        {
            _filters.Remove(itemFilterBaseM);
            if (_filters.Count == 0)
            {
                AddFilter();
            }
            HasChange = !HasChange;
        }


        public ReactiveCommand<Unit, Unit> ClearFilterCmd
        {
            get
            {
                return _clearFilterCmd ??= ReactiveCommand.Create(ClearFilter, this.WhenAny(w => w._filters, _ => CanClearFilter()));
            }
        }
        private bool CanClearFilter()
        {
            return _filters.Any();
        }
        /// <summary>
        /// Resets the list to one empty row with the title field preselected. It neither reloads
        /// the grid nor touches the saved default; that happens on the next ApplyFilter.
        /// </summary>
        private void ClearFilter()
        {
            if (!CanClearFilter())
            {
                return;
            }
            _filters.Clear();
            AddFilter();
            SetTitleFilter();
        }

        public ReactiveCommand<Unit, Unit> ApplyFilterCmd
        {
            get
            {
                return _applyFilterCmd ??= ReactiveCommand.CreateFromTask(ApplyFilter, this.WhenAny(w => w._filters, w => w.HasChange, (_, _) => CanApplyFilter()));
            }
        }
        /// <summary>
        /// A single row passes even if incomplete, because BuildFilter skips invalid rows and the
        /// query is then unfiltered. With two or more rows, every one of them must be valid.
        /// </summary>
        private bool CanApplyFilter()
        {
            if (_filters.Count == 1)
            {
                return true;
            }
            return !_filters.Any(w => !w.IsValid());
        }
        /// <summary>
        /// Goes back to page 1, saves the complete rows as this layer's default filter, then
        /// reloads the grid and the map layer.
        /// </summary>
        private async Task ApplyFilter()
        {
            if (!CanApplyFilter())
            {
                return;
            }
            PageNumber = 1;

            // Only complete rows are saved: a plain row needs a field and an operator, and a group
            // needs them in all its children. Any other filter type is dropped.
            _defaultFilterService.SetDefalutFilter(_layerId, _filters.Where(w =>
            {
                if (w is ItemFilterM item)
                {
                    return item.SelectedField != null && item.SelectedOperator != null;
                }
                if (w is GroupItemFilterM group)
                {
                    return group.Filters.All(f => f.SelectedField != null && f.SelectedOperator != null);
                }
                return false;
            }).Select(w =>
            {
                if (w is not ItemFilterM fi)
                {
                    // A group is saved as an item that has only ChildItems; Load recognises groups
                    // by ChildItems being non-null. The group's own condition is not stored.
                    return new DefaultFilterItem { ChildItems = (w as GroupItemFilterM).Filters.Select(f => GetDefaultFilteritem(f)) };
                }
                return GetDefaultFilteritem(fi);
            }).ToArray());
            await LoadItems();
        }

        /// <summary>
        /// Stores field id, operator name and condition as an int, but not the typed value.
        /// GetFilter later restores the condition by matching that int and leaves the value empty.
        /// </summary>
        private static DefaultFilterItem GetDefaultFilteritem(ItemFilterM filter)
        {
            return new DefaultFilterItem()
            {
                FieldId = filter.SelectedField.Id,
                OperatorName = filter.SelectedOperator.OperatorName,
                Condition = (int)filter.Condition.FilterCondition,
            };
        }

        public ReactiveCommand<Window, Unit> DeleteRowCmd
        {
            get
            {
                // Enabled only with write access and at least one selected row.
                return _deleteRowCmd ??= ReactiveCommand.CreateFromTask<Window>(DeleteRow, this.WhenAny(w => w._layer, w => w.SelectedItems, w => w.SelectedItems.Count, (_, _, _) => CanDeleteRow()));
            }
        }
        private bool CanDeleteRow()
        {
            return _layer?.Access != null && _layer.Access.Write && (SelectedItems != null && SelectedItems.Any());
        }
        /// <summary>
        /// A single selected row is deleted after a yes/no prompt. Several rows go through
        /// RemoveSelectRows, which has its own prompt, progress and error summary.
        /// </summary>
        private async Task DeleteRow(Window window)
        {
            if (!CanDeleteRow())
                return;
            if (SelectedItems.Count == 1)
            {
                var yesNo = await _dialogWindowsService.Show(_ls["LayerDataDeleteRow"], _ls["TitleDelete"], EMessageBoxButton.YesNo, EMessageBoxImage.Question, window);
                if (yesNo == EMessageBoxResult.Yes)
                {
                    _logger.LogDebug($"Delete layer objcet {_layerId}");
                    try
                    {
                        var fid = LayersDataTools.GetSelectedObjId(SelectedItems);
                        // A failure here is shown to the user, and the grid is still refreshed
                        // afterwards.
                        await _layersService.DeleteObject(_layerId, fid);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in DeleteRow. " + ex.Message + Environment.NewLine + ex.StackTrace);
                        await _dialogWindowsService.Show(ex.Message, _ls.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                    }
                    // In map-selection mode the polygon query is rerun so the grid keeps showing
                    // the map selection, and the map layer is refreshed separately. Otherwise
                    // LoadItems refreshes both.
                    if (!ExistSelectedInMap)
                    {
                        await LoadItems();
                    }
                    else
                    {
                        await GetSelectedObj(false);
                        ReloadLayer(GetRequestParams());
                    }
                }
            }
            else
            {
                await RemoveSelectRows(window);
            }
        }

        /// <summary>
        /// Deletes the selected objects one request at a time. Cancelling the progress task stops
        /// the loop before the next id. A 502 or 504 response shows a dialog and stops the loop.
        /// Any other error is recorded per id, and the loop goes on. The grid and the map extent
        /// are refreshed at the end.
        /// </summary>
        private async Task RemoveSelectRows(Window window)
        {
            var yesNo = await _dialogWindowsService.Show(_ls["RemovingLayerObjectsDialog"],
                _ls["RemovingLayerObjects"], EMessageBoxButton.YesNo,
                EMessageBoxImage.Question, window);

            if (yesNo == EMessageBoxResult.No)
                return;

            CancellationTokenSource cts = new CancellationTokenSource();
            var deleteTask = new UserTask(_progressBarService, _ls["RemovingLayerObjects"], cts);
            try
            {
                _progressBarService.AddUserTask(deleteTask);
                // A deferred query over SelectedItems, so it is read again by Count() and by the
                // foreach.
                var ids = SelectedItems.Select(w => LayersDataTools.GetObjId(w as DataRowView));
                StringBuilder errorList = new StringBuilder();
                int deleted = 0;
                var count = ids.Count();
                foreach (var id in ids)
                {
                    try
                    {
                        if (cts.IsCancellationRequested)
                            break;
                        _logger.LogDebug($"Remove layer object: {id}");
                        // Counted before the request, so the caption shows the attempt number and
                        // failed ids are included. With 4 ids, the third step shows progress 3 / 4
                        // = 0.75.
                        deleted++;
                        deleteTask.Caption = _ls.Localize("DeletingLayerObjects", deleted, count);
                        deleteTask.Progress = deleted / (double)count;
                        await _layersService.DeleteObject(_layerId, id);
                    }
                    catch (WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                    {
                        await _dialogWindowsService.Show(ex.Message, _ls["RemovingLayerObjects"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                        break;
                    }
                    catch (Exception ex)
                    {
                        errorList.AppendLine($"ID #{id}:{Environment.NewLine}\t{ex.Message}");
                    }
                }

                // The summary line uses the attempt count; if any errors were collected, the error
                // list is shown with it instead of the plain message.
                var text = _ls.Localize("RemovedObjectsLayer", deleted, count);
                if (errorList.Length > 0)
                {
                    text += "\n" + _ls.Loc("ImportExcelErrorText2");
                    await _dialogWindowsService.ShowErrors(window, errorList.ToString(), _ls["RemovingLayerObjects"], text);
                }
                else
                {
                    await _dialogWindowsService.Show(text, _ls["RemovingLayerObjects"], EMessageBoxButton.OK, EMessageBoxImage.Information, window);
                }
                await LoadItems();
                await SetBbox();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RemoveObjectsByAll");
                await _dialogWindowsService.Show(_ls["Error"] + Environment.NewLine + ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
            finally
            {
                _progressBarService.RemoveUserTask(deleteTask);
            }
        }

        public ReactiveCommand<Window, Unit> CloseCmd
        {
            get
            {
                return _closeCmd ??= ReactiveCommand.Create<Window>(Close);
            }
        }
        /// <summary>
        /// Closes with the result false, while SelectRow closes with true, so a caller that shows
        /// this window as a dialog can tell a pick from a cancel.
        /// </summary>
        private void Close(Window window)
        {
            window.Close(false);
        }

        public ReactiveCommand<Unit, Unit> OpenCmd
        {
            get
            {
                return _openCmd ??= ReactiveCommand.CreateFromTask(OpenSelectRow, this.WhenAny(w => w.SelectedItem, w => w.SelectedItems.Count, (_, _) => CanOpenSelectRow()));
            }
        }
        private bool CanOpenSelectRow()
        {
            return SelectedItem != null;
        }
        /// <summary>
        /// Opens a non-modal edit window for the focused row, with its own map wrapper. The view
        /// model loads before it becomes the DataContext. Files load once the window has opened. On
        /// close, the map and view are disposed and ClosedView refreshes the grid if anything
        /// changed.
        /// </summary>
        private async Task OpenSelectRow()
        {
            if (!CanOpenSelectRow())
            {
                return;
            }
            // The owner window comes from the views service, because this command takes no window
            // parameter.
            var window = _viewsService.GetCurrentOwner(true);
            try
            {
                LayerItemEditV view = new LayerItemEditV();
                LayerMapEditWrapper map = new LayerMapEditWrapper(_serviceProvider);
                var data = GetLayerItemEditVM(map, LayersDataTools.GetObjId(SelectedItem));
                await data.Load(view);
                view.DataContext = data;
                view.Opened += async (object? o, EventArgs e) =>
                {
                    await data.FilesLoad(window, view);
                };
                view.Closed += async (object? o, EventArgs e) =>
                {
                    map.Dispose();
                    view.Dispose();
                    await ClosedView(data);
                };
                view.Show(window);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in OpenSelectRow: " + ex.Message + Environment.NewLine + ex.StackTrace);
                await _dialogWindowsService.Show(ex.Message, _ls.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
        }

        public ReactiveCommand<Window, Unit> SelectRowCmd
        {
            get
            {
                return _selectRowCmd ??= ReactiveCommand.Create<Window>(SelectRow, this.WhenAny(w => w.SelectedItem, w => w.SelectedItems.Count, (_, _) => CanSelectRow()));
            }
        }
        private bool CanSelectRow()
        {
            // Exactly one row, or, in multi-select mode, any non-empty selection. For example, 3
            // selected rows are accepted only in multi-select mode.
            return (SelectedItems.Count == 1) || (_isMultySelectMode && (SelectedItems.Count > 0));
        }
        private void SelectRow(Window win)
        {
            if(!CanSelectRow())
            {
                return;
            }
            win.Close(true);
        }

        public ReactiveCommand<Window, Unit> CreateCmd
        {
            get
            {
                return _createCmd ??= ReactiveCommand.CreateFromTask<Window>(Create, this.WhenAny(w => w._layer.Access.Write, _ => CanCreate()));
            }
        }

        private bool CanCreate()
        {
            return _layer.Access.Write;
        }

        /// <summary>
        /// Same window set-up as OpenSelectRow, but without an object id, so the edit view model
        /// starts a new object. The command's window parameter is the owner.
        /// </summary>
        private async Task Create(Window window)
        {
            try
            {
                LayerMapEditWrapper map = new LayerMapEditWrapper(_serviceProvider);
                LayerItemEditV view = new LayerItemEditV();
                var data = GetLayerItemEditVM(map);
                await data.Load(view);
                view.DataContext = data;
                view.Opened += async (object? o, EventArgs e) =>
                {
                    await data.FilesLoad(window, view);
                };
                view.Closed += async (object? o, EventArgs e) =>
                {
                    map.Dispose();
                    view.Dispose();
                    await ClosedView(data);
                };
                view.Show(window);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in OpenSelectRow: " + ex.Message + Environment.NewLine + ex.StackTrace);
                await _dialogWindowsService.Show(ex.Message, _ls.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
        }

        /// <summary>
        /// Each edit window gets its own progress bar service and the current user's map extent. A
        /// null idObject means a new object.
        /// </summary>
        private LayerItemEditVM GetLayerItemEditVM(ILayerMapEditWrapper map, int? idObject = null)
        {
            User user = _currentUserProvider.GetCurrentUser();
            return new LayerItemEditVM(_serviceProvider, _progressBarServiceFabric.CreateProgressBarService(), map, _layer, idObject, user.MapExtent, IsSelectMode, null, IsVisibleReportMenu);
        }

        public ReactiveCommand<Window, Unit> ExportCmd
        {
            get
            {
                return _exportCmd ??= ReactiveCommand.CreateFromTask<Window>(Export, this.WhenAny(w => w.ObjectsCount, _ => CanExport()));
            }
        }

        /// <summary>
        /// Checks the server total from the last count request, not the rows on the current page.
        /// </summary>
        private bool CanExport()
        {
            return ObjectsCount > 0;
        }

        /// <summary>
        /// Asks for a target file, named after the layer title with dots replaced by underscores.
        /// It then loads every matching object through GetAllLayerObjects and hands them to the
        /// export service. An AggregateException is unwrapped so the dialog shows the first inner
        /// message.
        /// </summary>
        private async Task Export(Window view)
        {
            if (!CanExport())
            {
                return;
            }
            string? fileName = await _dialogWindowsService.SaveFileDialog(_layer.Title.Replace('.', '_'), "*.xlsx", "MS Excel", view);
            if (string.IsNullOrWhiteSpace(fileName))
                return;
            var cts = new CancellationTokenSource();
            UserTask userTask = new UserTask(_progressBarService, _ls.Loc("ExcelExport"), cts);
            try
            {
                _progressBarService.AddUserTask(userTask);
                await Task.Delay(500);
                var data = await GetAllLayerObjects(cts.Token);
                // Cancelling the export's progress task while pages are loading stops before any
                // file is written.
                if (cts.IsCancellationRequested)
                    return;
                var excelUserTask = new UserTask(_progressBarService, _ls.Loc("ProcessingLayerObjects"));
                try
                {
                    _progressBarService.AddUserTask(excelUserTask);
                    await _layerObjectsExportService.ExportLayerObjects(fileName, _layer, data, cts.Token);
                }
                catch (AggregateException ex)
                {
                    _progressBarService.RemoveUserTask(excelUserTask);
                    // Rethrows the first inner exception, or the aggregate itself when it has
                    // none, so the outer catch logs it and shows its message.
                    throw ex.InnerExceptions.FirstOrDefault() ?? ex;
                }
                catch
                {
                    _progressBarService.RemoveUserTask(excelUserTask);
                    throw;
                }
                finally
                {
                    _progressBarService.RemoveUserTask(excelUserTask);
                }
            }
            catch (Exception ex)
            {
                _progressBarService.RemoveUserTask(userTask);
                _logger.LogError(ex, "Error in Export");
                await _dialogWindowsService.Show(ex.Message, _ls.Loc("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, view);
            }
            finally
            {
                _progressBarService.RemoveUserTask(userTask);
            }
        }

        public ReactiveCommand<Window, Unit> ExportTemplateCmd
        {
            get
            {
                return _exportTemplateCmd ??= ReactiveCommand.CreateFromTask<Window>(ExportTemplate);
            }
        }

        /// <summary>
        /// Builds an empty Excel template for this layer with a fresh workbook; no access right is
        /// checked.
        /// </summary>
        private async Task ExportTemplate(Window window)
        {
            ExcelLayerObjectTemplateVM vm = new ExcelLayerObjectTemplateVM(
                _serviceProvider.GetService<ILogger<ExcelLayerObjectTemplateVM>>(),
                _dialogWindowsService,
                _ls,
                new XLWorkbook(),
                _serviceProvider.GetService<IProcessService>(),
                _serviceProvider.GetService<ICurrentUserProvider>(),
                _layersDictionaryesProvider
            );

            await vm.ExportTemplate(_layer, window);
        }

        public ReactiveCommand<Window, Unit> ImportCmd
        {
            get
            {
                return _importCmd ??= ReactiveCommand.CreateFromTask<Window>(Import, this.WhenAny(w => w._layer.Access.Write, _ => CanImport()));
            }
        }

        private bool CanImport()
        {
            return _layer.Access.Write;
        }

        /// <summary>
        /// Reads an .xlsx file into a preview dialog. After the user confirms, the rows become
        /// features, and each feature is created on the server in order. Conversion errors reported
        /// by the import service abort before any object is created. A 502 or 504 stops the loop,
        /// and other errors are collected and shown together with the summary.
        /// </summary>
        private async Task Import(Window window)
        {
            if (!CanImport())
            {
                return;
            }
            string[]? fileNames = await _dialogWindowsService.OpenFileDialog(false, "*.xlsx", "MS Excel");
            if (fileNames == null)
                return;
            var cts = new CancellationTokenSource();
            UserTask importTask = new UserTask(_progressBarService, _ls.Loc("ObjectsImport"), cts);
            try
            {
                var view = new PreviewTableV();
                var vm = new PreviewTableVM(_layer, _ls, _excelServiceObjectsService, _progressBarServiceFabric.CreateProgressBarService(), _layersService, _dialogWindowsService, _modelDictionariesProvider, _currentUserProvider, _changeClusterServices, true, false);
                view.DataContext = vm;
                // Load returning false, or the preview closing with false, ends the import without
                // a message.
                if (!await vm.Load(fileNames.FirstOrDefault()))
                    return;
                if (!await view.ShowDialog<bool>(window))
                    return;
                var processRowsTask = new UserTask(_progressBarService, _ls.Loc("ProcessingRows"));
                List<Feature>? features = null;
                try
                {
                    _progressBarService.AddUserTask(processRowsTask);
                    // Progress<int> reports conversion progress; for example, 40 of 200 rows gives
                    // 0.2.
                    features = await vm.GetLayerObjects(new Progress<int>((int count) =>
                    {
                        processRowsTask.Caption = $"{_ls.Loc("ProcessingRows")} {count}/{vm.RowCount} ...";
                        processRowsTask.Progress = count / (double)vm.RowCount.Value;
                    }));
                    _progressBarService.RemoveUserTask(processRowsTask);
                    if (features == null)
                        return;
                }
                catch
                {
                    _progressBarService.RemoveUserTask(processRowsTask);
                    throw;
                }
                // Errors are read from the shared import service after conversion; any error
                // cancels the whole import, so nothing is created from a partly bad file.
                if (_excelServiceObjectsService.Errors?.Length > 0)
                {
                    await _dialogWindowsService.ShowErrors(window, _excelServiceObjectsService.Errors, _ls.Loc("CreatingLayerObjects"), _ls.Loc("ErrorCreatingLayerObjects") + "\n" + _ls.Loc("ImportExcelErrorText2"));
                    return;
                }
                _progressBarService.AddUserTask(importTask);
                int created = 0;
                StringBuilder errors = new StringBuilder();
                foreach (var feature in features)
                {
                    try
                    {
                        if (cts.IsCancellationRequested)
                            break;
                        // IndexOf gives the 1-based position for the caption; the 3rd of 10
                        // features shows progress 0.3.
                        var index = features.IndexOf(feature) + 1;
                        importTask.Caption = _ls.Localize("ImportLayerObjectsProgress", index, features.Count());
                        importTask.Progress = index / (double)features.Count();
                        await _layersService.AddFeature(_layerId, feature);
                        // Only successful creations are counted here, so failed rows do not raise
                        // the created total.
                        created++;
                    }
                    catch (WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                    {
                        await _dialogWindowsService.Show(ex.Message, _ls.Loc("ObjectsImport"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                        break;
                    }
                    catch (Exception ex)
                    {
                        errors.AppendLine(ex.Message);
                    }
                }

                var text = _ls.Localize("CreatedLayerObjects", created, features.Count());
                if (errors.Length > 0)
                {
                    text += "\n" + _ls.Loc("ImportExcelErrorText2");
                    await _dialogWindowsService.ShowErrors(window, errors.ToString(), _ls.Loc("CreatingLayerObjects"), text);
                }
                else
                {
                    await _dialogWindowsService.Show(text, _ls.Loc("CreatingLayerObjects"), EMessageBoxButton.OK, EMessageBoxImage.Information, window);
                }
                // The grid reloads only when the current page had fewer than 100 rows; a full page
                // is left as it is.
                if (_items.Rows.Count < LIMIT_IN_PAGE)
                {
                    await LoadItems();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Import");
                await _dialogWindowsService.Show(ex.Message, "", EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
            finally
            {
                _progressBarService.RemoveUserTask(importTask);
            }
        }

        public ReactiveCommand<Unit, Unit> CreateTaskCmd
        {
            get
            {
                return _createTaskCmd ??= ReactiveCommand.CreateFromTask(CreateTask, this.WhenAny(w => w.SelectedItem, _ => CanCreateTask()));
            }
        }

        private bool CanCreateTask()
        {
            return SelectedItem != null;
        }

        /// <summary>
        /// Needs a focused row. With several selected rows it opens the batch dialog for all their
        /// ids and reloads the task list on confirm. Otherwise it opens the single-task editor with
        /// the map scale, the layer and the focused object's attributes.
        /// </summary>
        private async Task CreateTask()
        {
            _logger.LogDebug("CreateTask");
            if (!CanCreateTask())
            {
                return;
            }
            Window view = _viewsService.GetCurrentOwner(true);
            if (SelectedItems.Count > 1)
            {
                try
                {
                    var frm = new CreateTasksV();
                    CreateTasksVM data = new CreateTasksVM(_serviceProvider, _layer, SelectedItems.Select(w => LayersDataTools.GetObjId(w as DataRowView)).ToArray());
                    await data.Load();
                    frm.DataContext = data;
                    if (await frm.ShowDialog<bool>(view))
                    {
                        await _tasksVM.ReloadTasks(true);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ошибка в CreateTask:" + ex.StackTrace);
                    await _dialogWindowsService.Show(_ls["Error"] + Environment.NewLine + ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, view);
                }
            }
            else
            {
                try
                {
                    await _dialogWindowsService.OpenTaskCreationVM(false, scale: _mapWrapper.GetScale(), layer: _layer,
                        serviceObjInfo: await GetSelectedObject());
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ошибка в CreateTask:" + ex.StackTrace);
                    await _dialogWindowsService.Show(_ls["Error"] + Environment.NewLine + ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, view);
                }
            }

        }

        public ReactiveCommand<Window, Unit> CreateTasksByAllCmd
        {
            get
            {
                return _createTasksByAllCmd ??= ReactiveCommand.CreateFromTask<Window>(CreateTasksByAll, this.WhenAny(w => w.ItemsCount, w => w.IsLayerAndDataTable, (_, _) => CanCreateTasksByAll()));
            }
        }

        private bool CanCreateTasksByAll()
        {
            return ItemsCount > 0 && IsLayerAndDataTable;
        }

        /// <summary>
        /// Collects the primary keys of every object that matches the current filter, or of the map
        /// selection, and then opens the batch task dialog for them. The task list reloads only if
        /// the dialog returns true.
        /// </summary>
        private async Task CreateTasksByAll(Window window)
        {
            if(!CanCreateTasksByAll())
            {
                return;
            }
            List<int> ids = new List<int>();
            var pageItemCount = 0;
            var page = 1;
            var userTask = new UserTask(_progressBarService, _ls["GetDataProcess"]);
            try
            {
                _progressBarService.AddUserTask(userTask);
                // Fetches every page with the current filter and sort, stopping at the first page
                // that is not full. When the total is an exact multiple of 100, one extra request
                // returns an empty page. A map selection repeats the polygon query once instead.
                do
                {

                    pageItemCount = 0;
                    var param = GetRequestParams();
                    param.PageNumber = page;
                    var features = ExistSelectedInMap ? await GetAllLayerObjects(CancellationToken.None) : await _layersService.GetLayerObjects(_layerId, param);
                    foreach (var item in features.Features)
                    {
                        // The key is read from the layer's primary-key field and converted to int;
                        // a value that cannot be converted throws and ends the collection through
                        // the catch below.
                        ids.Add(Convert.ToInt32(item[_layer.PkField]));
                    }
                    page++;
                    pageItemCount = features.Features.Count();
                } while (!ExistSelectedInMap && pageItemCount == LIMIT_IN_PAGE);
                _progressBarService.RemoveUserTask(userTask);
            }
            catch (Exception ex)
            {
                _progressBarService.RemoveUserTask(userTask);
                _logger.LogError(ex, "Error in CreateTasksByAll. " + ex.Message + Environment.NewLine + ex.StackTrace);
                await _dialogWindowsService.Show(ex.Message ?? "", _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                return;
            }
            try
            {
                var frm = new CreateTasksV();
                CreateTasksVM data = new CreateTasksVM(_serviceProvider, _layer, ids);
                await data.Load();
                frm.DataContext = data;
                if (await frm.ShowDialog<bool>(window))
                {
                    await _tasksVM.ReloadTasks(true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка в CreateTask:" + ex.StackTrace);
                await _dialogWindowsService.Show(_ls["Error"] + Environment.NewLine + ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
        }

        public ReactiveCommand<Unit, Unit> GeomSetSelectModeCmd
        {
            get
            {
                return _geomSetSelectModeCmd ??= ReactiveCommand.Create(GeomSetSelectMode);
            }
        }

        /// <summary>
        /// Switches the map to plain navigation and notifies the bound mode.
        /// </summary>
        private void GeomSetSelectMode()
        {
            _mapWrapper.SetMoveInMapCursor();
            this.RaisePropertyChanged(nameof(CurrMapOperation));
        }
        public ReactiveCommand<Unit, Unit> ClearSelectedInMapCmd
        {
            get
            {
                return _clearSelectedInMapCmd ??= ReactiveCommand.CreateFromTask(ClearSelectedInMap);
            }
        }

        /// <summary>
        /// Leaves map-selection mode: LoadItems resets ExistSelectedInMap and refills the grid from
        /// the paged query without reloading the map layer.
        /// </summary>
        private async Task ClearSelectedInMap()
        {
            await LoadItems(false);
        }

        public ReactiveCommand<Unit, Unit> AddCombinedConditionCmd
        {
            get
            {
                return _addCombinedConditionCmd ??= ReactiveCommand.Create(AddCombinedCondition);
            }
        }
        /// <summary>
        /// Adds a group row after calling its AddCombinedCondition once. Its change callback flips
        /// HasChange like a plain row does.
        /// </summary>
        private void AddCombinedCondition()
        {
            var groupItemFilter = new GroupItemFilterM(_layer, _ls, _layersDictionaryesProvider, _dialogWindowsService, _layersService, () => HasChange = !HasChange);
            groupItemFilter.AddCombinedCondition();

            _filters.Add(groupItemFilter);
        }

        public ReactiveCommand<object, Unit> RemoveChildFilterItemCmd
        {
            get
            {
                return _removeChildFilterItemCmd ??= ReactiveCommand.Create<object>(RemoveChildFilterItem);
            }
        }
        /// <summary>
        /// Expects an IList whose item 0 is the child filter and item 1 its group; any other
        /// argument does nothing.
        /// </summary>
        private void RemoveChildFilterItem(object @object)
        {
            var values = @object as IList;
            if (values != null)
            {
                (values[1] as GroupItemFilterM).RemoveFilterItem(values[0] as GrouppedItemFilterM);
                HasChange = !HasChange;
            }
        }

        public ReactiveCommand<GroupItemFilterM, Unit> AddCombinedFilterCmd
        {
            get
            {
                return _addCombinedFilterCmd ??= ReactiveCommand.Create<GroupItemFilterM>(AddCombinedFilter);
            }
        }
        private void AddCombinedFilter(GroupItemFilterM groupItem)
        {
            groupItem.AddCombinedCondition();
        }

        public ReactiveCommand<Unit, Unit> GeomSetFilterRectangleInMapModeCmd
        {
            get
            {
                return _geomSetFilterRectangleInMapModeCmd ??= ReactiveCommand.Create(GeomSetFilterRectangleInMapMode);
            }
        }

        private void GeomSetFilterRectangleInMapMode()
        {
            _mapWrapper.SetFilterRectangleCursor();
            this.RaisePropertyChanged(nameof(CurrMapOperation));
        }

        public ReactiveCommand<Unit, Unit> GeomSetFilterPolygonleInMapModeCmd
        {
            get
            {
                return _geomSetFilterPolygonleInMapModeCmd ??= ReactiveCommand.Create(GeomSetFilterPolygonleInMapMode);
            }
        }

        private void GeomSetFilterPolygonleInMapMode()
        {
            _mapWrapper.SetFilterPolygonCursor();
            this.RaisePropertyChanged(nameof(CurrMapOperation));
        }

        public ReactiveCommand<Unit, Unit> GeomSetAddModeCmd
        {
            get
            {
                return _geomSetAddModeCmd ??= ReactiveCommand.Create(GeomSetAddMode, this.WhenAny(w => w._layer.Access.Edit, w => w._layer.Access.Write, (x, y) => CanGeomSetAddMode()));
            }
        }
        /// <summary>
        /// Adding geometry is allowed with either edit or write access.
        /// </summary>
        private bool CanGeomSetAddMode()
        {
            var access = _layer.Access;
            return access.Edit || access.Write;
        }

        private void GeomSetAddMode()
        {
            _mapWrapper.SetAddGeomCursor();
            this.RaisePropertyChanged(nameof(CurrMapOperation));
        }

        public ReactiveCommand<Window, Unit> UpdateLayerObjectsFromExcelCmd
        {
            get
            {
                return _updateLayerObjectsFromExcelCmd ??= ReactiveCommand.CreateFromTask<Window>(UpdateLayerObjectsFromExcel, this.WhenAny(w => w._layer.Access.Write, _ => CanUpdateLayerObjects()));
            }
        }
        private bool CanUpdateLayerObjects()
        {
            return _layer.Access.Write;
        }
        /// <summary>
        /// Updates existing objects from an .xlsx file. Rows without an id are skipped, and each
        /// remaining row is compared with the server copy of its object. Only attributes whose
        /// values differ are sent, so unchanged fields are not rewritten. A 502 or 504 stops the
        /// loop, and other errors are listed by id in the summary.
        /// </summary>
        private async Task UpdateLayerObjectsFromExcel(Window window)
        {
            if (!CanUpdateLayerObjects())
            {
                return;
            }
            string[]? fileNames = await _dialogWindowsService.OpenFileDialog(false, "*.xlsx", "MS Excel");
            if (fileNames == null)
                return;
            var cts = new CancellationTokenSource();
            UserTask importTask = new UserTask(_progressBarService, _ls.Loc("LayerObjectUpdate"), cts);
            try
            {
                var view = new PreviewTableV();
                var vm = new PreviewTableVM(_layer, _ls, _excelServiceObjectsService, _progressBarServiceFabric.CreateProgressBarService(), _layersService, _dialogWindowsService, _modelDictionariesProvider, _currentUserProvider, _changeClusterServices, false, false);
                view.DataContext = vm;
                if (!await vm.Load(fileNames.FirstOrDefault()))
                    return;
                if (!await view.ShowDialog<bool>(window))
                    return;
                var processRowsTask = new UserTask(_progressBarService, _ls.Loc("ProcessingRows"));
                List<Feature>? features = null;
                try
                {
                    _progressBarService.AddUserTask(processRowsTask);
                    features = await vm.GetLayerObjects(new Progress<int>((int count) =>
                    {
                        processRowsTask.Caption = $"{_ls.Loc("ProcessingRows")} {count}/{vm.RowCount} ...";
                        processRowsTask.Progress = count / (double)vm.RowCount.Value;
                    }));
                    _progressBarService.RemoveUserTask(processRowsTask);
                }
                catch
                {
                    _progressBarService.RemoveUserTask(processRowsTask);
                    throw;
                }

                if (_excelServiceObjectsService.Errors?.Length > 0)
                {
                    await _dialogWindowsService.ShowErrors(window, _excelServiceObjectsService.Errors, _ls.Loc("CreatingLayerObjects"), _ls.Loc("ErrorCreatingLayerObjects") + "\n" + _ls.Loc("ImportExcelErrorText2"));
                    return;
                }
                if (features == null)
                    return;

                _progressBarService.AddUserTask(importTask);
                StringBuilder errorList = new StringBuilder();
                int created = 0;
                foreach (var feature in features)
                {
                    try
                    {
                        if (cts.IsCancellationRequested)
                            break;
                        var index = features.IndexOf(feature) + 1;
                        importTask.Caption = _ls.Localize("LayerObjectUpdateProgress", index, features.Count());
                        importTask.Progress = index / (double)features.Count();
                        if (!feature.Id.HasValue)
                            continue;
                        // A new geometry, or a request to remove it, counts as a change even when
                        // no attribute differs.
                        bool hasHanges = feature.Geometry != null || feature.RemoveGeometry;
                        LayerObject layerObject = await _layersService.GetLayerObject(_layerId, feature.Id.Value);
                        // Objects that the server returns without attributes are skipped without
                        // an error entry.
                        if (layerObject.Features == null)
                            continue;
                        // With ResetEmptyFields, every row is sent, empty cells can overwrite
                        // values, and the geometry-removal flag is cleared.
                        if (vm.ResetEmptyFields)
                        {
                            hasHanges = true;
                            feature.RemoveGeometry = false;
                        }
                        List<AttributeValue> attributes = new List<AttributeValue>();
                        foreach (var field in _layer.Fields)
                        {
                            // Excel columns are matched to layer fields by exact database name;
                            // fields absent from the file are left alone.
                            var attribute = feature.Attributes.FirstOrDefault(w => w.Name.Equals(field.NameDb));
                            if (attribute == null)
                                continue;

                            if (layerObject.Features.TryGetValue(field.NameDb, out var val))
                            {
                                // Both sides are compared as upper-case strings after
                                // GetServerValue, so a server value "abc" and a cell "ABC" count
                                // as equal and nothing is sent for that field.
                                if (!object.Equals((await GetServerValue(field, val))?.ToString()?.ToUpper(), attribute.Value?.ToString()?.ToUpper()))
                                {
                                    // A differing but empty cell is ignored unless
                                    // ResetEmptyFields is set.
                                    if (!string.IsNullOrWhiteSpace(attribute.Value?.ToString()) || vm.ResetEmptyFields)
                                    {
                                        hasHanges = true;
                                        attributes.Add(attribute);
                                    }
                                }
                            }
                            else
                            {
                                // A field that the server object does not contain is always sent.
                                hasHanges = true;
                                attributes.Add(attribute);
                            }
                        }

                        if (hasHanges)
                        {
                            // Only the changed attributes are sent, so the edit request leaves the
                            // others as they are.
                            feature.Attributes = attributes;
                            await _layersService.EditFeature(_layerId, feature.Id.Value, feature);
                        }
                        // Counts every processed row, including rows where nothing changed.
                        created++;
                    }
                    catch (WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                    {
                        await _dialogWindowsService.Show(ex.Message, _ls.Loc("LayerObjectUpdate"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                        break;
                    }
                    catch (Exception ex)
                    {
                        errorList.AppendLine($"ID #{feature.Id.Value}:{Environment.NewLine}\t{ex.Message}");
                    }
                }

                var text = _ls.Localize("UpdateLayerObjects", created, features.Count());
                if (errorList.Length > 0)
                {
                    text += "\n" + _ls.Loc("ImportExcelErrorText2");
                    await _dialogWindowsService.ShowErrors(window, errorList.ToString(), _ls.Loc("LayerObjectUpdate"), text);
                }
                else
                {
                    await _dialogWindowsService.Show(text, _ls.Loc("LayerObjectUpdate"), EMessageBoxButton.OK, EMessageBoxImage.Information, window);
                }
                await LoadItems();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in UpdateLayerObjectsFromExcel");
                await _dialogWindowsService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
            finally
            {
                _progressBarService.RemoveUserTask(importTask);
            }
        }

        /// <summary>
        /// Turns a raw server value into the text form the Excel cell is compared with. Date fields
        /// are epoch milliseconds converted to local time and formatted as "MM.dd.yyyy". DateTime
        /// values are returned unchanged. Any other type goes through ConvertValue. Null and empty
        /// values give null.
        /// </summary>
        private async Task<object> GetServerValue(LayerField field, object value)
        {
            if (value == null)
                return null;
            object serverValue;
            if (field.FieldType == LayerFieldType.Date)
            {
                if (!string.IsNullOrWhiteSpace(value?.ToString()))
                {
                    serverValue = Convert.ToInt64(value).ToLocalTimeFromMS().ToString("MM.dd.yyyy");
                }
                else
                {
                    serverValue = null;
                }
            }
            else if (field.FieldType == LayerFieldType.DateTime)
            {
                serverValue = value;
            }
            else if (field.FieldType == LayerFieldType.Double)
            {
                if (!string.IsNullOrWhiteSpace(value?.ToString()))
                {
                    // Parses with the current culture after replacing '.' with ',', then swaps ','
                    // back to '.'. In a comma-decimal culture, "3.50" becomes "3,50", which parses
                    // to 3.5 and is written back as "3.5".
                    serverValue = double.Parse(value?.ToString()?.Replace('.', ',')).ToString().Replace(',', '.');
                }
                else
                {
                    serverValue = null;
                }
            }
            else
            {
                serverValue = await ConvertValue(value, field.FieldType.Value);
            }
            return serverValue;
        }

        public ReactiveCommand<Window, Unit> RemoveObjectsByAllCmd
        {
            get
            {
                return _removeObjectsByAllCmd ??= ReactiveCommand.CreateFromTask<Window>(RemoveObjectsByAll, this.WhenAny(w => w.ItemsCount, w => w.Layer.Access.Edit, (_, _) => CanRemoveObjectsByAll()));
            }
        }
        /// <summary>
        /// Requires rows on the current page and edit access.
        /// </summary>
        private bool CanRemoveObjectsByAll()
        {
            return ItemsCount > 0 && _layer.Access.Edit;
        }
        /// <summary>
        /// Collects the keys of every object that matches the filter, or of the map selection, in
        /// the same way as CreateTasksByAll. It then deletes them one by one with the same cancel,
        /// gateway-stop and error-collection rules as RemoveSelectRows.
        /// </summary>
        private async Task RemoveObjectsByAll(Window window)
        {
            if (!CanRemoveObjectsByAll())
            {
                return;
            }
            var yesNo = await _dialogWindowsService.Show(_ls["RemovingAllLayerObjectsDialog"],
                _ls["RemovingLayerObjects"], EMessageBoxButton.YesNo,
                EMessageBoxImage.Question, window);

            if (yesNo == EMessageBoxResult.No)
                return;

            CancellationTokenSource cts = new CancellationTokenSource();
            List<int> ids = new List<int>();
            var pageItemCount = 0;
            var page = 1;
            var userTask = new UserTask(_progressBarService, _ls["GetDataProcess"]);
            try
            {
                _progressBarService.AddUserTask(userTask);
                do
                {
                    pageItemCount = 0;
                    var param = GetRequestParams();
                    param.PageNumber = page;
                    // The same token source serves both the polygon query and the deletion
                    // progress task, so cancelling either stops both.
                    var features = ExistSelectedInMap ? await GetAllLayerObjects(cts.Token) : await _layersService.GetLayerObjects(_layerId, param);
                    foreach (var item in features.Features)
                    {
                        ids.Add(Convert.ToInt32(item[_layer.PkField]));
                    }
                    page++;
                    pageItemCount = features.Features.Count();
                } while (!ExistSelectedInMap && pageItemCount == LIMIT_IN_PAGE);
                _progressBarService.RemoveUserTask(userTask);
            }
            catch (Exception ex)
            {
                _progressBarService.RemoveUserTask(userTask);
                _logger.LogError(ex, "Error in RemoveObjectsByAll");
                await _dialogWindowsService.Show(ex.Message ?? "", _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                return;
            }
            var deleteTask = new UserTask(_progressBarService, _ls["RemovingLayerObjects"], cts);
            try
            {

                _progressBarService.AddUserTask(deleteTask);
                StringBuilder errorList = new StringBuilder();
                int deleted = 0;
                var count = ids.Count();
                foreach (var id in ids)
                {
                    try
                    {
                        if (cts.IsCancellationRequested)
                            break;
                        _logger.LogDebug($"Remove layer object: {id}");
                        deleted++;
                        deleteTask.Caption = _ls.Localize("DeletingLayerObjects", deleted, count);
                        deleteTask.Progress = deleted / (double)count;
                        await _layersService.DeleteObject(_layerId, id);
                    }
                    catch (WebException ex) when (ex.StatusCode == HttpStatusCode.BadGateway || ex.StatusCode == HttpStatusCode.GatewayTimeout)
                    {
                        await _dialogWindowsService.Show(ex.Message, _ls["RemovingLayerObjects"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                        break;
                    }
                    catch (Exception ex)
                    {
                        errorList.AppendLine($"ID #{id}:{Environment.NewLine}\t{ex.Message}");
                    }
                }

                var text = _ls.Localize("RemovedObjectsLayer", deleted, count);
                if (errorList.Length > 0)
                {
                    text += "\n" + _ls.Loc("ImportExcelErrorText2");
                    await _dialogWindowsService.ShowErrors(window, errorList.ToString(), _ls["RemovingLayerObjects"], text);
                }
                else
                {
                    await _dialogWindowsService.Show(text, _ls["RemovingLayerObjects"], EMessageBoxButton.OK, EMessageBoxImage.Information, window);
                }
                await LoadItems();
                await SetBbox();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in RemoveObjectsByAll");
                await _dialogWindowsService.Show(_ls["Error"] + Environment.NewLine + ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
            finally
            {
                _progressBarService.RemoveUserTask(deleteTask);
            }
        }

        /// <summary>
        /// Copies the focused object's attribute values into an edit view model by field name,
        /// converted by each attribute. SelectedItem must be set, because GetSelectedObject returns
        /// null otherwise.
        /// </summary>
        private async Task CopyFields(LayerItemEditVM data)
        {
            var objValues = await GetSelectedObject();
            foreach (var item in data.LayerObjectM.AttributeValues)
            {
                if (objValues.TryGetValue(item.FieldName, out var value))
                {
                    item.Value = item.ConvertValue(value);
                }
            }
        }

        /// <summary>
        /// Disposes the edit view model first. Nothing is refreshed when it reports no change. In
        /// map-selection mode only the map layer reloads and the grid keeps its polygon result;
        /// otherwise the grid and the map reload.
        /// </summary>
        private async Task ClosedView(LayerItemEditVM data)
        {
            data.Dispose();
            if (!data.HasChange)
                return;

            if (ExistSelectedInMap)
            {
                ReloadLayer(GetRequestParams());
            }
            else
            {
                await LoadItems();
            }
        }

        public ReactiveCommand<Window, Unit> EnterLayerObjectsPointCmd
        {
            get
            {
                return _enterLayerObjectsPointCmd ??= ReactiveCommand.CreateFromTask<Window>(EnterLayerObjectsPoint);
            }
        }

        private async Task EnterLayerObjectsPoint(Window window)
        {
            try
            {
                var param = GetRequestParams();
                await _layersService.GetBoundingBox(_layerId, param);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in EnterLayerObjectsPoint");
                await _dialogWindowsService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
        }
        public ReactiveCommand<Window, Unit> MapSurferReportsShowCmd
        {
            get
            {
                return _mapSurferReportsShowCmd ??= ReactiveCommand.CreateFromTask<Window>(MapSurferReportsShow);
            }
        }

        /// <summary>
        /// Passes the selected object ids, or null when nothing is selected, to the report
        /// generator for this layer. The finally block calls CloseWS even when loading or the
        /// dialog throws.
        /// </summary>
        private async Task MapSurferReportsShow(Window view)
        {
            _logger.LogInformation("MapSurfer reports show");
            var reportVM = new MapSurferReportGeneratorVM(_serviceProvider);
            try
            {
                var reportV = new MapSurferReportGenerator { DataContext = reportVM };
                int[]? objectIds = null;
                if (SelectedItems.Count > 0)
                {
                    objectIds = SelectedItems.Select(w => LayersDataTools.GetObjId(w as DataRowView)).ToArray();
                }
               
                await reportVM.Load(new ReportFilters(_layer.Id, objectIds));
                await reportV.ShowDialog(view);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MapSurferReportsShow");
                await _dialogWindowsService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, view);
            }
            finally
            {
                reportVM.CloseWS();
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// The order matters: the layer must be fetched before the map, the filters and the
        /// columns, because all of them read _layer. The filters come from explicit object ids,
        /// from a single field filter, from the saved default, or are one empty row. Exceptions are
        /// only logged, so a failed load leaves the window without data and without a dialog.
        /// </summary>
        public async Task Load(IEnumerable<int> layerObjectsIds = null, FilterParamM filterParam = null)
        {
            try
            {
                _layer = await _layersService.GetLayerById(_layerId);
                _mapWrapper.Load(_layer);
                // The handlers are attached once per Load and removed in Dispose; calling Load
                // twice would attach them twice.
                _mapWrapper.CreatedGeom += MapWrapperNewObjectCreatedEvent;
                _mapWrapper.MapClicked += MapWrapperMapClickedEvent;
                await SetReportMenuVisible();

                if (layerObjectsIds != null)
                {
                    ItemFilterM filter = new ItemFilterM(_layer, _ls, _layersDictionaryesProvider, _dialogWindowsService, _layersService, () => HasChange = !HasChange);
                    // Ids are matched against the layer's serial field and joined with commas: ids
                    // 5, 7 and 9 give the value "5,7,9".
                    filter.SelectedField = filter.Fields
                    .FirstOrDefault(w => w.FieldType == LayerFieldType.Serial);
                    // The operator is found by its localized display name, so the lookup relies on
                    // the localization string matching the operator list.
                    filter.SelectedOperator = filter.Operators.FirstOrDefault(o => o.OperatorName == _ls["IncludedIn"]);
                    filter.Value = string.Join(",", layerObjectsIds);
                    _filters.Add(filter);
                }
                else if (filterParam != null)
                {
                    ItemFilterM filter = new ItemFilterM(_layer, _ls, _layersDictionaryesProvider, _dialogWindowsService, _layersService, () => HasChange = !HasChange);
                    filter.SelectedField = filter.Fields.FirstOrDefault(w => w.Id == filterParam.LayerFieldId);
                    filter.SelectedOperator = filter.Operators.FirstOrDefault(o => o.OperatorName == _ls["OperationEqual"]);
                    filter.Value = filterParam.FieldNameValue?.ToString();
                    filter.RefValue = filterParam.FieldRefValue.ToString();
                    _filters.Add(filter);
                }
                else
                {
                    // A saved default restores field, operator and condition, but not the typed
                    // values, which GetFilter clears.
                    var _defaultFilter = _defaultFilterService.GetDefaultFilter(_layerId);
                    if (_defaultFilter != null && _defaultFilter.Any())
                    {
                        foreach (var item in _defaultFilter)
                        {
                            if (item.ChildItems != null)
                            {
                                var group = new GroupItemFilterM(_layer, _ls, _layersDictionaryesProvider, _dialogWindowsService, _layersService, () => HasChange = !HasChange);
                                foreach (var child in item.ChildItems)
                                {
                                    GrouppedItemFilterM childItem = GetGrouppedFilter(child);
                                    group.AddDefaultFilter(childItem);
                                }
                                _filters.Add(group);
                            }
                            else
                            {
                                ItemFilterM filter = GetFilter(item);

                                _filters.Add(filter);
                            }
                        }
                    }
                    else
                    {
                        AddFilter();
                        SetTitleFilter();
                    }
                }

                // CreateTable must come before FillSortOptions, which reads the new columns.
                // Setting the initial sort option starts the first LoadItems and SetBbox without
                // awaiting them.
                CreateTable();
                FillSortOptions();
                SearchObjectInMap = new SearchObjectInMap(
                    _serviceProvider.GetService<ILogger<SearchObjectInMap>>(),
                    _layersService,
                    _dialogWindowsService,
                    _ls,
                    _viewsService,
                    _serviceProvider.GetService<IFoundLayerObjectsMapViewFabric>(),
                    _mapWrapper.GetMapExtent(),
                    _serviceProvider.GetService<IMapSurferLayersProvider>()
                );

                this.RaisePropertyChanged(nameof(IsLayer));
                this.RaisePropertyChanged(nameof(IsSelectMode));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in {nameof(Load)}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Reads the focused row's object, not the multi-selection; returns null when no row is
        /// focused.
        /// </summary>
        public async Task<Dictionary<string, object>> GetSelectedObject()
        {
            if (SelectedItem == null)
            {
                return null;
            }
            Dictionary<string, object> obj = new Dictionary<string, object>();
            var objId = LayersDataTools.GetObjId(SelectedItem);
            return await GetAttributeValues(objId);
        }

        /// <summary>
        /// Sends one server request per selected row, in order, and keys each result by object id;
        /// an empty selection gives null.
        /// </summary>
        public async Task<Dictionary<int, Dictionary<string, object>>> GetSelectedObjects()
        {
            if (SelectedItems == null || SelectedItems.Count == 0)
            {
                return null;
            }
            Dictionary<int, Dictionary<string, object>> resultObj = new Dictionary<int, Dictionary<string, object>>();
            foreach (var item in SelectedItems)
            {
                var objId = LayersDataTools.GetObjId(item as DataRowView); 
                var dict = await GetAttributeValues(objId);
                resultObj.Add(objId, dict);
            }
            return resultObj;
        }

        /// <summary>
        /// Works only with exactly one selected row. The title is the values of the layer's title
        /// fields joined by spaces, in the order the server returns them, so values "A" and "12"
        /// give "A 12". Without title fields the object id is returned as text.
        /// </summary>
        public async Task<string> GetSelectedObjectTitle()
        {
            if (SelectedItems?.Count != 1)
            {
                return null;
            }
            var fid = LayersDataTools.GetSelectedObjId(SelectedItems);
            var layerObject = await _layersService.GetLayerObject(_layerId, fid);
            if (layerObject == null)
            {
                return null;
            }
            if (_layer?.TitleFields != null)
            {
                return string.Join(" ", layerObject.Features
                    .Where(w => _layer.TitleFields.Fields.Contains(w.Key))
                    .Select(w => w.Value));
            }
            return fid.ToString();
        }

        public void Dispose()
        {
            _mapWrapper.CreatedGeom -= MapWrapperNewObjectCreatedEvent;
            _mapWrapper.MapClicked -= MapWrapperMapClickedEvent;
            _mapWrapper.Dispose();
        }

        /// <summary>
        /// Builds the attribute dictionary for one object: the primary key first, then
        /// sys_geom_center, then every other server attribute. The centre is taken from the server
        /// only when the object had a geometry on this page; otherwise it is null. Keys already
        /// present are not overwritten, so the server's own primary-key entry is skipped.
        /// </summary>
        private async Task<Dictionary<string, object>> GetAttributeValues(int objId)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            result.Add(_layer.PkField, objId);
            var objAttributes = await _layersService.GetLayerObject(_layerId, objId);
            if (_rowGeoms.ContainsKey(objId))
            {
                result.Add("sys_geom_center", objAttributes.Features.TryGetValue("sys_geom_center", out var geom) ? geom : null);
            }
            else
            {
                result.Add("sys_geom_center", null);
            }
            foreach (var item in objAttributes.Features)
            {
                if (!result.ContainsKey(item.Key))
                {
                    result.Add(item.Key, item.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs once per debounce, because it stops the timer first. An empty selection clears the
        /// map highlight. Selected rows without a geometry on this page are left out of the
        /// highlight.
        /// </summary>
        private void TimerSelectedItemsTick(object? sender, EventArgs e)
        {
            _timerService.Stop();
            if (!SelectedItems.Any())
            {
                _mapWrapper.SelectObjectsInMap(null, true);
                return;
            }
            var selectedIds = SelectedItems
                .Where(w => _rowGeoms.ContainsKey(LayersDataTools.GetObjId(w as DataRowView)))
                .Select(w => LayersDataTools.GetObjId(w as DataRowView))
                .ToDictionary(k => k, q => _rowGeoms[q]);

            // In the rectangle selection mode (SelectObject) the map stays where it is. The other
            // modes move it to the selected objects.
            _mapWrapper.SelectObjectsInMap(selectedIds, CurrMapOperation != EMapActionMode.SelectObject);
        }

        /// <summary>
        /// Restarting on every change is what makes the 300 ms timer a debounce.
        /// </summary>
        private void SelectedItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            _timerService.Stop();
            _timerService.Start();
        }

        /// <summary>
        /// Rebuilds a saved condition row; the value and the combobox value are cleared, so the
        /// user enters them again.
        /// </summary>
        private ItemFilterM GetFilter(DefaultFilterItem w)
        {
            var filter = new ItemFilterM(_layer, _ls, _layersDictionaryesProvider, _dialogWindowsService, _layersService, () => HasChange = !HasChange);
            filter.SelectedField = filter.Fields.FirstOrDefault(f => f.Id == w.FieldId);
            filter.SelectedOperator = filter.Operators.FirstOrDefault(o => o.OperatorName == w.OperatorName);
            filter.SelectedComboboxValue = null;
            filter.Value = null;
            filter.Condition = filter.FilterConditions.FirstOrDefault(f => (int)f.FilterCondition == w.Condition);
            return filter;
        }

        private GrouppedItemFilterM GetGrouppedFilter(DefaultFilterItem w)
        {
            var filter = new GrouppedItemFilterM(_layer, _ls, _layersDictionaryesProvider, _dialogWindowsService, _layersService, () => HasChange = !HasChange);
            filter.SelectedField = filter.Fields.FirstOrDefault(f => f.Id == w.FieldId);
            filter.SelectedOperator = filter.Operators.FirstOrDefault(o => o.OperatorName == w.OperatorName);
            filter.SelectedComboboxValue = null;
            filter.Value = null;
            filter.Condition = filter.FilterConditions.FirstOrDefault(f => (int)f.FilterCondition == w.Condition);
            return filter;
        }

        /// <summary>
        /// Handles geometry finished on the map. In the new point, line or polygon modes it opens
        /// an edit window for a new object with that geometry and returns the cursor to none. In
        /// polygon-selection mode it takes the outer ring (the first ring of the first polygon of a
        /// multipolygon, or the first ring of a polygon) as the selection area and runs the polygon
        /// query. If the geometry is neither, the previous area is reused.
        /// </summary>
        private async void MapWrapperNewObjectCreatedEvent(GeometryFeature geometryFeature)
        {
            Window view = _viewsService.GetCurrentOwner(true);
            if (CurrMapOperation == EMapActionMode.NewPoint || CurrMapOperation == EMapActionMode.NewLine || CurrMapOperation == EMapActionMode.NewPolygon)
            {
                try
                {
                    var map = new LayerMapEditWrapper(_serviceProvider);
                    var editView = new LayerItemEditV();
                    LayerItemEditVM itemVM = GetLayerItemEditVM(map);
                    editView.DataContext = itemVM;
                    // Here Load receives the drawn geometry and runs after the DataContext is set.
                    await itemVM.Load(editView, geometryFeature);       
                    editView.Opened += async(object? o, EventArgs e) =>
                    {
                        await itemVM.FilesLoad(view ,editView);
                    };
                    editView.Closed += async (object? o, EventArgs e) =>
                    {
                        map.Dispose();
                        editView.Dispose();
                        await ClosedView(itemVM);
                    };
                    editView.Show(view);
                    _mapWrapper.SetNoneInMapCursor();
                    this.RaisePropertyChanged(nameof(CurrMapOperation));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in MapWrapperNewObjectCreatedEvent: " + ex.Message + Environment.NewLine + ex.StackTrace);
                    await _dialogWindowsService.Show(ex.Message, _ls.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, view);
                }
            }
            else if (CurrMapOperation == EMapActionMode.SelectPolygon)
            {
                string geomType = _layer.LayerInfo.GeometryType;

                var geom = geometryFeature.Geometry.GetFeatureGeometry(geomType);

                var feature = geom as MultiPolygonFeatureGeom;
                if (feature != null && feature.Coordinates.Any())
                {
                    _lastMapClickEventArgs = new MapClickEventArgs()
                    {
                        Polygon = feature.Coordinates.First().FirstOrDefault().ToList()
                    };
                }
                else
                {
                    var feat = geom as PolygonFeatureGeom;
                    if (feat != null && feat.Coordinates.Any())
                    {
                        _lastMapClickEventArgs = new MapClickEventArgs()
                        {
                            Polygon = feat.Coordinates.FirstOrDefault().ToList()
                        };
                    }
                }

                _mapWrapper.SetNoneInMapCursor();
                this.RaisePropertyChanged(nameof(CurrMapOperation));
                await GetSelectedObj(false);
            }
        }

        /// <summary>
        /// In rectangle-selection mode the click event's polygon becomes the selection area and the
        /// polygon query runs. In any other mode it searches for objects at the clicked point and
        /// opens the result when search is enabled and something was found. Errors in the search
        /// are only logged.
        /// </summary>
        private async void MapWrapperMapClickedEvent(MapClickEventArgs e)
        {
            if (CurrMapOperation == EMapActionMode.SelectObject)
            {
                _mapWrapper.SetNoneInMapCursor();
                this.RaisePropertyChanged(nameof(CurrMapOperation));
                _lastMapClickEventArgs = e;
                await GetSelectedObj(false);

                return;
            }   

            try
            {
                await SearchObjectInMap.LoadFoundObjects(new MapPoint(e.ClickCoord.Lon, e.ClickCoord.Lat, null));
                if (SearchObjectInMap.IsSearchEnabled && SearchObjectInMap.FoundObjectsOnMap.Count > 0)
                {
                    SearchObjectInMap.OpenObject();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MapWrapperMapClickedEvent");
            }
        }
        /// <summary>
        /// Queries the current selection area, restricted by the current filter when one exists.
        /// The response is keyed by type name, and only the entry for this layer's type fills the
        /// grid; an empty response leaves an empty table with the same columns. ExistSelectedInMap
        /// is then set, so later reloads and bulk operations follow the polygon.
        /// </summary>
        private async Task GetSelectedObj(bool selectFirstRow = true)
        {
            try
            {
                Dictionary<int, string> obj = new Dictionary<int, string>();
                string filter = BuildFilter();
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    obj.Add(_layerId, filter);
                }
                var features = await _layersService.GetLayerObjectsByPolygon(new[] { _layerId }, obj, _lastMapClickEventArgs.Polygon);
                if (features == null || (features != null && !features.Any()))
                {
                    _items.Clear();
                    _rowGeoms.Clear();
                    CreateTable();
                    this.RaisePropertyChanged(nameof(Items));
                }
                else
                {
                    foreach (var feature in features)
                    {
                        if (feature.Key == this.Layer.LayerInfo.Info.TypeName)
                        {
                            await FillItems(feature.Value);
                            break;
                        }
                    }

                }
                this.RaisePropertyChanged(nameof(ItemsCount));
                // With selectFirstRow, the first row is added to the selection, which starts the
                // timer and the map highlight.
                if (_items.Rows.Count > 0 & selectFirstRow)
                {
                    var item = _items.DefaultView[0];
                    SelectedItems.Add(item);
                }
                ExistSelectedInMap = true;
            }
            catch (Exception ex)
            {
                Window view = _viewsService.GetCurrentOwner(true);
                await _dialogWindowsService.Show(ex.Message, _ls.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, view);
            }
        }

        /// <summary>
        /// Preselects the first layer field that is listed among the title fields on the first
        /// plain filter row. Field order follows _layer.Fields.
        /// </summary>
        private void SetTitleFilter()
        {
            var titleField = _layer.Fields.FirstOrDefault(w => _layer.TitleFields?.Fields?.Contains(w.NameDb) == true);
            if (titleField != null)
            {
                (_filters.FirstOrDefault(w => w is ItemFilterM) as ItemFilterM).SelectedField = titleField;
            }
        }

        /// <summary>
        /// The primary-key column comes first, followed by every visible field except the key.
        /// FillSortOptions relies on this order to treat the first column as the id sort.
        /// </summary>
        private void CreateTable()
        {
            _items = new DataTable();
            _fieldTypes = new Dictionary<string, LayerFieldType>();
            var pk = _layer.Fields.FirstOrDefault(w => w.NameDb == _layer.PkField);
            if (pk != null)
            {
                _fieldTypes.Add(pk.NameDb, pk.FieldType.Value);
                DataColumn column = new DataColumn();
                column.ColumnName = pk.NameDb;
                column.Caption = pk.Title;
                column.DataType = ConvertFieldTypeToType(pk.FieldType.Value);
                _items.Columns.Add(column);
            }
            foreach (var item in _layer.Fields.Where(w => w.View && w.NameDb != _layer.PkField))
            {
                _fieldTypes.Add(item.NameDb, item.FieldType.Value);
                DataColumn column = new DataColumn();
                column.ColumnName = item.NameDb;
                column.Caption = item.Title;
                column.DataType = ConvertFieldTypeToType(item.FieldType.Value);
                _items.Columns.Add(column);
            }
        }

        /// <summary>
        /// Boolean fields get bool columns so the grid can show check boxes; every other type is
        /// stored as display text.
        /// </summary>
        private Type ConvertFieldTypeToType(LayerFieldType type)
        {
            if (type == LayerFieldType.Boolean)
            {
                return typeof(bool);
            }
            return typeof(string);
        }

        /// <summary>
        /// Requests the total count with the same filter. The result drives Pages, the "last" page
        /// move and CanExport.
        /// </summary>
        private async Task LoadLayerObjectsCount()
        {
            var param = GetRequestParams();
            ObjectsCount = await _layersService.GetLayerObjectsCount(_layerId, param);
            this.RaisePropertyChanged(nameof(ObjectsCount));
            this.RaisePropertyChanged(nameof(Pages));
        }

        /// <summary>
        /// Leaves map-selection mode and loads the current page with the current filter and sort.
        /// It refreshes the map layer unless reloadLayer is false, which the paging and
        /// clear-selection paths pass because their filter is unchanged. The count request comes
        /// last, so Pages updates after the rows. Errors show a dialog and leave the previous table
        /// in place.
        /// </summary>
        private async Task LoadItems(bool reloadLayer = true)
        {
            _logger.LogDebug("Load layer object items");
            var loadTask = new UserTask(_progressBarService, _ls["LoadingServiceObject"]);
            _progressBarService.AddUserTask(loadTask);
            try
            {
                ExistSelectedInMap = false;
                var param = GetRequestParams();
                var response = await _layersService.GetLayerObjects(_layerId, param);

                await FillItems(response);

                if (reloadLayer)
                {
                    ReloadLayer(param);
                }

                this.RaisePropertyChanged(nameof(ItemsCount));
                await LoadLayerObjectsCount();
                this.RaisePropertyChanged(nameof(MapControl));

                _progressBarService.RemoveUserTask(loadTask);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in LoadItems");
                _progressBarService.RemoveUserTask(loadTask);
                Window view = _viewsService.GetCurrentOwner(true);
                await _dialogWindowsService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, view);
            }
            finally
            {
                _progressBarService.RemoveUserTask(loadTask);
            }
        }


        /// <summary>
        /// Only the CQL filter reaches the map layer; page and sort do not apply to it.
        /// </summary>
        private void ReloadLayer(LayerItemsRequestParams request)
        {
            _mapWrapper.ReloadLayer(request.CqlFilter);
        }

        /// <summary>
        /// Builds a fresh table and fills it column by column from each feature's values, matched
        /// by column name and converted by field type. Columns missing from a feature stay empty.
        /// For spatial layers the geometry is stored by object id when the response's geometry
        /// field is present.
        /// </summary>
        private async Task FillItems(LayerObjects items)
        {
            CreateTable();
            _items.Rows.Clear();
            _rowGeoms.Clear();
            foreach (var item in items.Features)
            {
                DataRow row = _items.NewRow();
                for (int i = 0; i < row.ItemArray.Length; i++)
                {
                    var column = _items.Columns[i];

                    if (_items.PrimaryKey.Contains(column))
                    {
                        row[i] = await ConvertValue(item[_layer.PkField].ToString(), LayerFieldType.Int);
                    }
                    else if (item.TryGetValue(column.ColumnName, out object val) && val != null)
                    {
                        row[i] = await ConvertValue(val.ToString(), _fieldTypes[column.ColumnName]);
                    }
                }
                if (_layer.IsLayer && item.TryGetValue(items.GeomFieldName, out object geom))
                {
                    _rowGeoms.Add(Convert.ToInt32(item[_layer.PkField]), geom.ToString());
                }
                _items.Rows.Add(row);
            }
            this.RaisePropertyChanged(nameof(Items));
        }

        /// <summary>
        /// Sorting by the primary key sends no OrderBy, so only other columns are passed to the
        /// server by name.
        /// </summary>
        private LayerItemsRequestParams GetRequestParams()
        {
            return new LayerItemsRequestParams
            {
                Limit = LIMIT_IN_PAGE,
                PageNumber = PageNumber,
                CqlFilter = BuildFilter(),
                OrderBy = SelectedSortOptions?.PropertyPath == _layer.PkField ? null : SelectedSortOptions?.PropertyPath,
                ASC = SortDirection == 0
            };
        }

        /// <summary>
        /// Joins each valid row as "&lt;condition&gt; (&lt;cql&gt;)", then cuts everything before
        /// the first '(' so the first row's condition word is dropped. For two rows with conditions
        /// C1 and C2 the text "C1 (x)C2 (y)" becomes "(x)C2 (y)". The result is URL-encoded; with
        /// no valid rows it stays null.
        /// </summary>
        private string BuildFilter()
        {
            string? result = null;
            foreach (var item in _filters)
            {
                if (item.IsValid())
                {
                    result += $"{item.Condition?.FilterCondition} ({item.GetCqlFilter()})";
                }
            }
            if (result != null)
            {
                result = result.Trim();
                var index = result.IndexOf('(');
                result = result.Substring(index, result.Length - index);
            }
            return HttpUtility.UrlEncode(result);

        }

        /// <summary>
        /// Turns raw server text into the value shown in the grid. Blank text gives null, and value
        /// must not be null because ToString is called on it.
        /// </summary>
        private async Task<object> ConvertValue(object value, LayerFieldType fieldType)
        {
            if (string.IsNullOrWhiteSpace(value.ToString()))
            {
                return null;
            }
            switch (fieldType)
            {
                case LayerFieldType.Int:
                case LayerFieldType.Text:
                case LayerFieldType.File:
                    return value;
                case LayerFieldType.Double:
                    // '.' is replaced with the culture's decimal separator before parsing, so
                    // "2.5" parses as 2.5 in both dot and comma cultures; text that still fails to
                    // parse is returned as it is.
                    if (double.TryParse(value.ToString().Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out double doubleValue))
                    {
                        return doubleValue;
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(value.ToString()))
                        {
                            return value;
                        }
                        return null;
                    }
                case LayerFieldType.Date:
                case LayerFieldType.DateTime:
                    try
                    {
                        // Dates arrive as epoch milliseconds and are shown as local "dd.MM.yyyy",
                        // or "dd.MM.yyyy HH:mm" for DateTime fields; text that is not a number
                        // gives null.
                        var val = Convert.ToInt64(value).ToLocalTimeFromMS();
                        return val.ToString(fieldType == LayerFieldType.Date ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm");
                    }
                    catch
                    {
                        return null;
                    }
                case LayerFieldType.Boolean:
                    try
                    {
                        return Convert.ToBoolean(value);
                    }
                    catch
                    {
                        // A value that cannot be read as a boolean is shown as false rather than
                        // left empty.
                        return false;
                    }
                case LayerFieldType.dictionary:
                case LayerFieldType.extendeddictionary:
                case LayerFieldType.Reference:
                case LayerFieldType.ListReferencePanel:
                case LayerFieldType.ListReferenceListBox:
                case LayerFieldType.ListReferenceCheckBox:
                case LayerFieldType.ListReferenceLink:
                case LayerFieldType.ListReferenceTree:
                case LayerFieldType.ListReferenceScalList:
                    try
                    {
                        // Single references arrive as a JSON object, and the grid shows its
                        // RefValueName; malformed JSON gives null.
                        return JsonConvert.DeserializeObject<LayerDictionaryValue>(value.ToString()).RefValueName;
                    }
                    catch
                    {
                        return null;
                    }
                case LayerFieldType.MultipleReference:
                case LayerFieldType.MultipleListReferenceListBox:
                case LayerFieldType.MultipleListReferenceCheckBox:
                case LayerFieldType.MultipleListReferenceLink:
                case LayerFieldType.MultipleListReferenceTree:
                case LayerFieldType.MultipleListReferenceScalList:
                    try
                    {
                        // Multiple references arrive as a JSON array, and the names are joined
                        // with ", ": two values "A" and "B" show as "A, B".
                        var val = JsonConvert.DeserializeObject<IEnumerable<LayerDictionaryValue>>(value.ToString());
                        return string.Join(", ", val.Select(w => w.RefValueName));
                    }
                    catch
                    {
                        return null;
                    }
                default:
                    return value;
            }
        }

        /// <summary>
        /// Creates one sort option per column, with the first column (the primary key) checked.
        /// Assigning SelectedSortOptions then triggers LoadItems and SetBbox, so this call starts
        /// the first load. CreateTable must have produced at least one column.
        /// </summary>
        private void FillSortOptions()
        {
            SortOptions.Clear();
            var columns = _items.Columns.OfType<DataColumn>();
            var firstColumn = columns.FirstOrDefault();
            SortOption idColumn = new SortOption(firstColumn.Caption, firstColumn.ColumnName, true);
            SortOptions.Add(idColumn);
            var withoutId = columns.Skip(1);
            foreach (var item in withoutId)
            {
                SortOption opt = new SortOption(item.Caption, item.ColumnName, false);
                SortOptions.Add(opt);
            }

            SelectedSortOptions = SortOptions.FirstOrDefault(w => w.IsChecked);
        }

        /// <summary>
        /// Paged mode requests pages 1 to Pages with the current filter and sort. It keeps the
        /// first response as the container and replaces its features with the accumulated list: 250
        /// objects take 3 requests of 100, 100 and 50. In map-selection mode it runs the polygon
        /// query once. The result can be null, and either the caller's token or this method's own
        /// progress task stops the paging.
        /// </summary>
        private async Task<LayerObjects?> GetAllLayerObjects(CancellationToken token)
        {
            LayerObjects? layerObjects = null;
            List<Dictionary<string, object>> features = new List<Dictionary<string, object>>();
            var param = GetRequestParams();
            CancellationTokenSource cts = new CancellationTokenSource();
            using UserTask userTask = new UserTask(_progressBarService, _ls.Loc("LoadingLayerObjects"), cts);
            _progressBarService.AddUserTask(userTask);
            try
            {
                if (!ExistSelectedInMap)
                {
                    int page = 1;
                    while (page <= Pages)
                    {
                        param.PageNumber = page;
                        var response = await _layersService.GetLayerObjects(_layerId, param);
                        if (layerObjects == null)
                        {
                            layerObjects = response;
                        }
                        if (response != null)
                        {
                            features.AddRange(response.Features);
                        }
                        // Progress is loaded features over the last known total; 150 of 250 gives
                        // 0.6.
                        userTask.Caption = $"Загружено {features.Count()} из {ObjectsCount}";
                        userTask.Progress = features.Count() / (double)this.ObjectsCount;
                        if (token.IsCancellationRequested || cts.IsCancellationRequested)
                            break;
                        page++;
                    }
                    layerObjects.Features = features;
                }
                else
                {
                    Dictionary<int, string> obj = new();
                    string filter = BuildFilter();
                    if (!string.IsNullOrWhiteSpace(filter))
                    {
                        obj.Add(_layerId, filter);
                    }
                    var response = await _layersService.GetLayerObjectsByPolygon(new[] { _layerId }, obj, _lastMapClickEventArgs.Polygon);
                    if (response == null || (response != null && !response.Any()))
                    {
                        _items.Clear();
                        _rowGeoms.Clear();
                    }
                    else
                    {
                        foreach (var feature in response)
                        {
                            if (feature.Key == this.Layer.LayerInfo.Info.TypeName)
                            {
                                layerObjects = feature.Value;
                            }
                        }
                    }
                }
            }
            finally
            {
                _progressBarService.RemoveUserTask(userTask);
            }
            return layerObjects;
        }

        private void UnchekSortOptions(SortOption value)
        {
            foreach (var item in SortOptions.Where(w => w != value))
            {
                item.IsChecked = false;
            }
        }
        /// <summary>
        /// Shows the report menu only when a returned report lists this layer among its references.
        /// When no reports come back, the field keeps its previous value.
        /// </summary>
        private async Task SetReportMenuVisible()
        {
            var reports = await _reportsService.GetReports(layerIds: new[] { _layerId });
            if (reports.Any())
            {
                _isVisibleReportMenu = reports.Any(w => w.References?.Contains(_layerId) == true);
            }
            this.RaisePropertyChanged(nameof(IsVisibleReportMenu));
        }

        /// <summary>
        /// Fits the map to the bounding box of the objects that match the current filter; for
        /// non-spatial tables it returns at once. Errors show a dialog instead of propagating.
        /// </summary>
        private async Task SetBbox()
        {
            try
            {
                if (!_layer.IsLayer)
                    return;
                var param = GetRequestParams();

                var box = await _layersService.GetBoundingBox(_layerId, param);
                _mapWrapper.SetBbox(box);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in SetBbox");
                Window view = _viewsService.GetCurrentOwner(true);
                await _dialogWindowsService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, view);
            }
        }

        /// <summary>
        /// Runs on the first attach only, because the handler removes itself after the bounding box
        /// is fitted.
        /// </summary>
        private async void MapControl_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            await SetBbox();
            _mapWrapper.MapControl.AttachedToVisualTree -= MapControl_AttachedToVisualTree;
        }
    }
}
