/*
 * Drives the window that creates or edits one object of a map layer or data table: its attributes,
 * its geometry on an embedded map, its attached files, the tasks linked to it and child objects of
 * other layers that refer to it. A null object id means create mode and a non-null id means edit
 * mode, and most methods branch on that. `Load` has to run first: it builds the attribute model,
 * the tasks view model, the child lists and the map search helper that the commands, the title and
 * the map handlers read later. `FilesLoad` builds the file view model that `Save`, `SaveFiles`,
 * `CreateNewLayerObject` and `EditLayerObject` read pending file changes from. The geometry is
 * drawn once, shortly after the map control joins the logical tree, and the map wrapper passed in
 * is disposed together with this view model.
 */
using Microsoft.Extensions.Logging;

using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ReactiveUI;
using System.Reactive;
using System.Threading.Tasks;
using IxleZo.Controls.MapSurferReportGenerator.ViewModels;
using IxleZo.Controls.MapSurferReportGenerator.View;
using System.Collections.ObjectModel;
using Mapsui.Nts;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ViewsService;
using IxleZo.Controls.FoundLayerObjectsMap.Fabric;
using IxleZo.Services.DialogOpenService;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.LayersDataEdit.Models;
using IxleZo.Models.TaskModels.Map;
using ReportGeneratorLibrary.Models;
using IxleZo.ViewModels;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Controls.FoundLayerObjectsMap.ViewModels;
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using DesktopCoreLib.Domain.Layers.Models;
using ActiveMapLayersRestAPI.Models;
using DesktopCoreLib.Services.ProcessService;
using ActiveMapLayersRestAPI.Services.Abstract;
using System.Web;
using IxleZo.Services.WindowOwner;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.MapSurfer;
using Mapsui.UI.Avalonia;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LayersDictionaryesProvider;
using System.Text.Json;
using DesktopCoreLib.Services.LayersDataServices.Models;
using DesktopCoreLib.Services.LocalizationService;
using MapsuiLayerEdit;

namespace IxleZo.LayersDataEdit.ViewModels
{
    /// <summary>
    /// Owns the map edit wrapper and the related-tasks view model and releases both in `Dispose`.
    /// It resolves most of its services from the service provider through `GetService`, which
    /// returns null for any service that is not registered.
    /// </summary>
    internal class LayerItemEditVM : ViewModelBase, IDisposable
    {
        private readonly ILogger<LayerItemEditVM> _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILayersService _layersService;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ILocalizationService _localizationService;
        private readonly IProgressBarService _progressBarService;
        private readonly ILayerMapEditWrapper _mapEditWrapper;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly IMapSurferLayersProvider _mapSurferLayers;
        private readonly Layer _layer;
        /// <summary>
        /// Null while a new object is being created. Code that casts it with `(int)_idObject`
        /// throws `InvalidOperationException` when it is null.
        /// </summary>
        private readonly int? _idObject;
        /// <summary>
        /// Extent used to frame the map when the geometry is painted from the attribute model
        /// rather than from a feature supplied to `Load`.
        /// </summary>
        private readonly double[] _initMapExtent;
        private readonly bool _isSelectMode;
        /// <summary>
        /// Handed on to `LayerObjectM` when the attribute model is built in `Load`.
        /// </summary>
        private readonly ChildFilterM? _childFilter;
        /// <summary>
        /// Passed to the first object and file queries so that they return the object as seen from
        /// this task. Later file reloads in `SaveFiles` do not pass it.
        /// </summary>
        private readonly long? _taskId;

        /// <summary>
        /// Only stores dependencies and subscribes to the map control's attach event. No data is
        /// fetched here, so the caller still has to await `Load` and `FilesLoad`. A non-null
        /// `isVisibleReportMenu` fixes the report menu visibility, and `SetReportMenuVisible` then
        /// never changes it.
        /// </summary>
        public LayerItemEditVM(IServiceProvider serviceProvider, IProgressBarService progressBarService, ILayerMapEditWrapper mapEditWrapper, Layer layer, int? idObject, double[] initMapExtent, bool isSelectMode = false, ChildFilterM? childFilter = null, bool? isVisibleReportMenu = null, long? taskId = null)
        {
            _serviceProvider = serviceProvider;
            _logger = _serviceProvider.GetService<ILogger<LayerItemEditVM>>();
            _layersService = _serviceProvider.GetService<ILayersService>();
            _dialogOpenService = _serviceProvider.GetService<IDialogOpenService>();
            _localizationService = _serviceProvider.GetService<ILocalizationService>();
            _modelDictionariesProvider = _serviceProvider.GetService<IAppDictionariesService>();
            _mapSurferLayers = _serviceProvider.GetService<IMapSurferLayersProvider>();
            _mapEditWrapper = mapEditWrapper;
            _progressBarService = progressBarService;
            _layer = layer;
            _idObject = idObject;
            _initMapExtent = initMapExtent;
            _isSelectMode = isSelectMode;
            _childFilter = childFilter;
            IsVisibleReportMenu = isVisibleReportMenu;
            _taskId = taskId;
            ChildItemsVMs = new ObservableCollection<LayerChildItemsVM>();

            _mapEditWrapper.MapControl.AttachedToLogicalTree += MapControl_AttachedToLogicalTree;
        }

        /// <summary>
        /// Unsubscribes the map tap handler before disposing the wrapper that raises the event.
        /// `_layerObjectTasksVM` is null for a new object, hence the null-conditional call.
        /// </summary>
        public void Dispose()
        {
            _mapEditWrapper.TappedPointEvent -= MapControlWrapTappedPointEvent;
            _layerObjectTasksVM?.Dispose();
            _mapEditWrapper.Dispose();
        }

        /// <summary>
        /// One entry per layer whose fields refer to this layer, filled by `LoadRelatedLayers` for
        /// existing objects only.
        /// </summary>
        private ObservableCollection<LayerChildItemsVM> _childItemsVMs;
        public ObservableCollection<LayerChildItemsVM> ChildItemsVMs
        {
            get => _childItemsVMs;
            set => this.OnPropertyChanged(ref _childItemsVMs, value, () => ChildItemsVMs);
        }


        #region properties
        /// <summary>
        /// Attribute model built in `Load`. It stays null until then, so `CanSave`,
        /// `GetSelectedObject` and the save paths depend on `Load` having finished.
        /// </summary>
        private LayerObjectM _layerObjectM;

        public LayerObjectM LayerObjectM => _layerObjectM;


        public Layer Layer => _layer;

        /// <summary>
        /// True for both plain layers and data tables. Only these two kinds get the related-tasks
        /// tab.
        /// </summary>
        public bool IsLayerAndDataTable => _layer.SystemCode == SystemCode.Layer
                                 || _layer.SystemCode == SystemCode.DataTable;


        /// <summary>
        /// Holds an `EditLayerItemFileVM` for an existing object or a `NewFileLayerItemVM` for a
        /// new one. Several methods cast it to the concrete type their mode expects.
        /// </summary>
        private IFileLayerItemVM _fileVM;
        public IFileLayerItemVM FileVM => _fileVM;
        public string ViewTitle => GetTitle();

        public IProgressBarService ProgressHelper => _progressBarService;

        /// <summary>
        /// The add button shows only while the wrapper holds no geometry, so an object carries at
        /// most one drawn geometry. `Load` raises a change notification for it, but later edits on
        /// the map do not.
        /// </summary>
        public bool GeomAddBtnVisible => _mapEditWrapper.ObjectsCount() <= 0;

        /// <summary>
        /// Node editing is offered only for geometry layers whose type is neither point nor
        /// multipoint. For example, a "polygon" or "linestring" layer returns true and a "point"
        /// layer returns false.
        /// </summary>
        public bool GeomEditNodeBtnVisible
        {
            get
            {
                if (_layer.IsLayer == false)
                    return false;
                if (_layer.LayerInfo.GeometryType != "multipoint" && _layer.LayerInfo.GeometryType != "point")
                    return true;
                return false;
            }
        }
        public bool GeomMoveBtnVisible => true;
        /// <summary>
        /// This is the complement of the node-edit flag for geometry layers: it is true only for
        /// point and multipoint layers. Non-geometry tables get neither button.
        /// </summary>
        public bool EnterLocationBtnVisible
        {
            get
            {
                if (_layer.IsLayer == false)
                    return false;
                if (_layer.LayerInfo.GeometryType == "point" || _layer.LayerInfo.GeometryType == "multipoint")
                    return true;
                return false;
            }
        }


        /// <summary>
        /// Passes the wrapper's mode straight through. It raises no notification of its own, so
        /// each mode-changing command raises it by hand.
        /// </summary>
        public EMapActionMode CurrentMapCursor => _mapEditWrapper.Mode;

        private int _seletedIndex = 0;
        /// <summary>
        /// Tab index 1 is the related-tasks tab, and selecting it triggers a load of the linked
        /// tasks. That tab is enabled only when `RelatedTasksTabItemEnable` is true, which is the
        /// case only when `_layerObjectTasksVM` was created in `Load`.
        /// </summary>
        public int SeletedIndex
        {
            get => _seletedIndex;
            set
            {
                this.RaiseAndSetIfChanged(ref _seletedIndex, value);
                if (_seletedIndex == 1)
                {
                    _layerObjectTasksVM.Load();
                }
            }
        }


        /// <summary>
        /// Requires an existing object, because `LayerObjectTasksVM` is created in `Load` only when
        /// an id is present.
        /// </summary>
        public bool RelatedTasksTabItemEnable => _idObject.HasValue && IsLayerAndDataTable;


        private LayerObjectTasksVM _layerObjectTasksVM;
        public LayerObjectTasksVM LayerObjectTasksVM => _layerObjectTasksVM;
        public int? IdObject => _idObject;
        public bool IsSelectMode => _isSelectMode;

        /// <summary>
        /// Created at the end of `Load` with the map extent at that moment. Every map tap is routed
        /// to it.
        /// </summary>
        private SearchObjectInMap _searchObjectInMap;
        public SearchObjectInMap SearchObjectInMap
        {
            get => _searchObjectInMap;
            set => this.OnPropertyChanged(ref _searchObjectInMap, value, () => SearchObjectInMap);
        }


        #endregion

        /// <summary>
        /// Tells the caller after the window closes whether a save was attempted. `Save` sets it to
        /// true after either save path returns without throwing, and `Close` resets it to false.
        /// </summary>
        public bool HasChange { get; private set; }

        public MapControl MapControl => _mapEditWrapper.MapControl;


        /// <summary>
        /// Null means that the visibility has not been decided. `SetReportMenuVisible` leaves it
        /// null when the report service returns no reports at all.
        /// </summary>
        public bool? IsVisibleReportMenu { get; private set; }


        private ReactiveCommand<Window, Unit> _createTaskCmd;
        /// <summary>
        /// `IdObject` is read-only, so the can-execute value computed once by `WhenAny` stays
        /// fixed: the command is enabled only when an existing object is being edited.
        /// </summary>
        public ReactiveCommand<Window, Unit> CreateTaskCmd => _createTaskCmd ??= ReactiveCommand.CreateFromTask<Window>(CreateTask,
                                                                    this.WhenAny(w => w.IdObject, _ => CanCreateTask()));
        private bool CanCreateTask()
        {
            return IdObject.HasValue;
        }

        /// <summary>
        /// Opens the task-creation dialog and seeds it with the object's attributes and the map's
        /// current scale. Errors are logged and shown in a message box owned by the given window.
        /// </summary>
        private async Task CreateTask(Window window)
        {
            _logger.LogDebug("CreateTask");

            try
            {
                if (CanCreateTask() == false)
                    return;

                // `GetSelectedObject` reads `_layerObjectM`, so this call relies on `Load` having
                // completed.
                var result = await _dialogOpenService.OpenTaskCreationVM(false, layer: _layer, serviceObjInfo: GetSelectedObject(), scale: _mapEditWrapper.GetScale());

                // When a task was created while the tasks tab is open, the list is reloaded so the
                // new task appears. On any other tab, the next selection of the tab loads the
                // list.
                if (result && SeletedIndex == 1)
                {
                    await _layerObjectTasksVM.LoadLayerObjectTasks();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка в CreateTask:" + ex.StackTrace);
                await _dialogOpenService.Show(_localizationService["Error"] + Environment.NewLine + ex.Message,
                                                _localizationService["Error"],
                                                EMessageBoxButton.OK,
                                                EMessageBoxImage.Error,
                                                window);
            }
        }


        private ReactiveCommand<Window, Unit> _saveCmd;
        /// <summary>
        /// Can-execute is recomputed from `WhenAny` over the layer, the attribute model's change
        /// flag and the wrapper's change flag, each routed through `CanSave`.
        /// </summary>
        public ReactiveCommand<Window, Unit> SaveCmd => _saveCmd ??= ReactiveCommand.CreateFromTask<Window>(Save, this.WhenAny(w => w._layer, w => w.LayerObjectM.HasChange, w => w._mapEditWrapper.HasChange, (_, _, _) => CanSave()));

        /// <summary>
        /// Saving needs write access and a loaded attribute model. It also needs either the
        /// geometry in the wrapper to have changed, or at least one changed attribute whose string
        /// indexer `w["Value"]` returns null or whitespace.
        /// </summary>
        private bool CanSave()
        {
            return _layer.Access.Write
                   && LayerObjectM != null
                   && LayerObjectM.AttributeValues is not null
                   && (LayerObjectM.AttributeValues.Any(w => w.HasChange && string.IsNullOrWhiteSpace(w["Value"])) || _mapEditWrapper.HasChange);
        }

        /// <summary>
        /// Picks between create and edit by whether an id exists and closes the window with a true
        /// dialog result only when that path reports success. In create mode, failures are handled
        /// inside `CreateNewLayerObject`, which returns false. In edit mode, exceptions from
        /// `EditLayerObject` reach the catch block below.
        /// </summary>
        private async Task Save(Window window)
        {
            try
            {
                if (CanSave() == false)
                    return;

                _logger.LogDebug("Save changes layer object");

                // Starts as false so that the window stays open unless a save path reports
                // success.
                bool res = false;
                // режим создания нового
                if (_idObject.HasValue == false)
                {
                    res = await CreateNewLayerObject(window);
                }
                else
                {
                    res = await EditLayerObject();
                }

                // Set even when `res` is false, so the caller sees that a save was attempted even
                // if the window stays open.
                HasChange = true;

                if (res)
                    window.Close(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Save");
                await _dialogOpenService.Show(ex.Message,
                                _localizationService.Loc("Error"),
                                EMessageBoxButton.OK,
                                EMessageBoxImage.Error,
                                window);
            }
        }

        private ReactiveCommand<Window, Unit> _closeCmd;
        public ReactiveCommand<Window, Unit> CloseCmd => _closeCmd ??= ReactiveCommand.Create<Window>(Close);

        /// <summary>
        /// Closes without a dialog result and clears `HasChange`, so the caller treats the window
        /// as closed without a save.
        /// </summary>
        private void Close(Window window)
        {
            HasChange = false;
            window.Close();
        }


        private ReactiveCommand<Unit, Unit> _geomSetAddModeCmd;
        /// <summary>
        /// Can-execute is reevaluated through `WhenAny` whenever the layer's geometry flag or the
        /// wrapper's mode changes.
        /// </summary>
        public ReactiveCommand<Unit, Unit> GeomSetAddModeCmd => _geomSetAddModeCmd ??= ReactiveCommand.Create(GeomSetAddMode, this.WhenAny(w => w._layer.IsLayer, w => w._mapEditWrapper.Mode, (_, _) => CanGeomSetAddMode()));

        /// <summary>
        /// Allowed only on writable geometry layers, while no add mode (generic, line or polygon)
        /// is active and the wrapper is still empty. Once one geometry exists, adding another is
        /// refused.
        /// </summary>
        private bool CanGeomSetAddMode()
        {
            if (_layer.IsLayer == false)
                return false;

            return _layer.Access.Write
                   && CurrentMapCursor != EMapActionMode.AddGeomObject
                   && CurrentMapCursor != EMapActionMode.AddLine
                   && CurrentMapCursor != EMapActionMode.AddPolygon
                   && _mapEditWrapper.ObjectsCount() == 0;
        }
        /// <summary>
        /// Checks the condition again inside the action because the command can also be run from
        /// code, and it refreshes the cursor binding after the wrapper switches mode.
        /// </summary>
        private void GeomSetAddMode()
        {
            if (CanGeomSetAddMode() == false)
                return;

            _mapEditWrapper.SetAddGeomCursor();
            this.RaisePropertyChanged(nameof(CurrentMapCursor));
        }



        private ReactiveCommand<Unit, Unit> _geomSetMoveModeCmd;
        /// <summary>
        /// `CanGeomSetMove` always returns true, so the observable only re-signals and the move
        /// mode can be entered whatever the access rights or the current mode.
        /// </summary>
        public ReactiveCommand<Unit, Unit> GeomSetMoveModeCmd => _geomSetMoveModeCmd ??= ReactiveCommand.Create(GeomSetMove, this.WhenAny(w => w._layer.Access.Write, w => w._mapEditWrapper.Mode, (_, _) => CanGeomSetMove()));

        private bool CanGeomSetMove()
        {
            return true;
        }
        private void GeomSetMove()
        {
            if (CanGeomSetMove() == false)
                return;

            _mapEditWrapper.SetGeomMoveCursor();
            this.RaisePropertyChanged(nameof(CurrentMapCursor));
        }


        private ReactiveCommand<Unit, Unit> _geomSetNodeMoveModeCmd;
        /// <summary>
        /// Created without a can-execute observable, so the button always looks enabled. The guard
        /// inside `GeomSetNodeMoveMode` turns a disallowed click into a no-op.
        /// </summary>
        public ReactiveCommand<Unit, Unit> GeomSetNodeMoveModeCmd => _geomSetNodeMoveModeCmd ??= ReactiveCommand.Create(GeomSetNodeMoveMode);
        /// <summary>
        /// Node editing needs a writable line or polygon layer with at least one geometry present,
        /// and it is refused while this mode is already active. The add-node and remove-node modes
        /// below follow the same rule.
        /// </summary>
        private bool CanGeomSetNodeMoveMode()
        {
            if (_layer.IsLayer == false)
                return false;

            return _layer.Access.Write
                   && _layer.LayerInfo.GeometryType != "multipoint"
                   && _layer.LayerInfo.GeometryType != "point"
                   && CurrentMapCursor != EMapActionMode.MoveNode
                   && _mapEditWrapper.ObjectsCount() > 0;
        }
        private void GeomSetNodeMoveMode()
        {
            if (CanGeomSetNodeMoveMode() == false)
                return;

            _mapEditWrapper.SetGeomNodeMoveCursor();
            this.RaisePropertyChanged(nameof(CurrentMapCursor));
        }


        private ReactiveCommand<Unit, Unit> _geomSetNodeAddModeCmd;
        /// <summary>
        /// Like the move-node command, this has no can-execute observable and relies on
        /// `CanGeomSetNodeAddMode` inside the action.
        /// </summary>
        public ReactiveCommand<Unit, Unit> GeomSetNodeAddModeCmd => _geomSetNodeAddModeCmd ??= ReactiveCommand.Create(GeomSetNodeAddMode);
        private bool CanGeomSetNodeAddMode()
        {
            if (_layer.IsLayer == false)
                return false;

            return _layer.Access.Write
                   && _layer.LayerInfo.GeometryType != "multipoint"
                   && _layer.LayerInfo.GeometryType != "point"
                   && CurrentMapCursor != EMapActionMode.AddNode
                   && _mapEditWrapper.ObjectsCount() > 0;
        }
        private void GeomSetNodeAddMode()
        {
            if (CanGeomSetNodeAddMode() == false)
                return;

            _mapEditWrapper.SetGeomNodeAddCursor();
            this.RaisePropertyChanged(nameof(CurrentMapCursor));
        }


        private ReactiveCommand<Unit, Unit> _geomSetNodeRemoveModeCmd;
        /// <summary>
        /// Also always enabled in the UI, and guarded by `CanGeomSetNodeRemoveMode` inside the
        /// action.
        /// </summary>
        public ReactiveCommand<Unit, Unit> GeomSetNodeRemoveModeCmd => _geomSetNodeRemoveModeCmd ??= ReactiveCommand.Create(GeomSetNodeRemoveMode);
        private bool CanGeomSetNodeRemoveMode()
        {
            if (_layer.IsLayer == false)
                return false;

            return _layer.Access.Write
                   && _layer.LayerInfo.GeometryType != "multipoint"
                   && _layer.LayerInfo.GeometryType != "point"
                   && CurrentMapCursor != EMapActionMode.RemoveNode
                   && _mapEditWrapper.ObjectsCount() > 0;
        }
        private void GeomSetNodeRemoveMode()
        {
            if (CanGeomSetNodeRemoveMode() == false)
                return;

            _mapEditWrapper.SetGeomNodeRemoveCursor();
            this.RaisePropertyChanged(nameof(CurrentMapCursor));
        }


        private ReactiveCommand<object, Unit> _openRelatedObjectCmd;
        public ReactiveCommand<object, Unit> OpenRelatedObjectCmd => _openRelatedObjectCmd ??= ReactiveCommand.CreateFromTask<object>(OpenRelatedObject);
        /// <summary>
        /// Follows a reference attribute to the object it points to and opens that object in its
        /// own edit dialog. The command parameter is a list whose element 0 is the attribute value
        /// model and whose element 1 is the owner window, used for the error message box.
        /// </summary>
        private async Task OpenRelatedObject(object obj)
        {
            try
            {
                _logger.LogInformation("Open related object");
                var values = obj as IList;
              
                // Only combo-box and data-table attribute values can hold references. Any other
                // value type makes the command do nothing.
                if (values[0] is ComboBoxLayerItemAttributesValueM || values[0] is DataTableLayerItemAttributesValueM)
                {
                    var item = values[0] as LayerItemAttributesValueM;
                    var layerAttibute = item.LayerField;
                    // Continues only when the attribute's field belongs to some known layer and
                    // its reference info names a target field.
                    if (layerAttibute != null
                        && _mapSurferLayers.GetLayers().FirstOrDefault(w => w.Fields.Any(a => a.Id == layerAttibute.Id)) != null
                        && layerAttibute.RefInfo?.FieldId != null)
                    {
                        // The referenced table is looked up among all known layers by the table id
                        // in the reference info. If it is not found, nothing opens.
                        var refTableLayer = _mapSurferLayers.GetLayers().FirstOrDefault(w => w.Id == layerAttibute.RefInfo.TableId);
                        if (refTableLayer != null)
                        {
                            // This finds the target field only when it is the referenced table's
                            // primary key. In that case the stored attribute value already is the
                            // target object's id.
                            var field = refTableLayer.Fields.FirstOrDefault(w => w.NameDb?.Equals(refTableLayer.PkField) == true && w.Id == layerAttibute.RefInfo.FieldId);
                            if (field != null)
                            {
                                // The attribute value is converted straight to the object id. For
                                // example, a stored value of 42 opens object 42 of the referenced
                                // table.
                                await _dialogOpenService.OpenLayerObject(refTableLayer, layerObjectId: Convert.ToInt32(item.GetValue()), mapExtent: _mapEditWrapper?.GetMapExtent());
                            }
                            else
                            {
                                // Here the reference points at a non-key field, so the target
                                // object has to be found by querying the referenced table for rows
                                // whose field equals the attribute value.
                                var refTableField = refTableLayer.Fields.FirstOrDefault(w => w.Id == layerAttibute.RefInfo.FieldId);
                                var layerObjects = await _layersService.GetLayerObjects(refTableLayer.Id, GetLayerRequestParam(item, refTableField));
                                // An empty or null result returns silently, without any message.
                                if (!(layerObjects is not null && layerObjects.Features.Any()))
                                    return;

                                // Only the first matching feature is opened. Its id is read from
                                // the referenced table's primary key column.
                                await _dialogOpenService.OpenLayerObject(refTableLayer, layerObjectId: Convert.ToInt32(layerObjects.Features.FirstOrDefault()[refTableLayer.PkField]), mapExtent: _mapEditWrapper?.GetMapExtent());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in OpenRelatedObject");
                // The window is taken from element 1 of the command parameter, the same list that
                // held the attribute in element 0.
                await _dialogOpenService.Show(ex.Message,
                                               _localizationService["Error"],
                                               EMessageBoxButton.OK,
                                               EMessageBoxImage.Error,
                                               (obj as IList)[1] as Window);
            }
        }


        //* Запрос сущестует атрибут объекта в таблице
        private LayerItemsRequestParams GetLayerRequestParam(LayerItemAttributesValueM attributesValueM, LayerField layerAttibute)
        {
            // The filter stays empty for any field type other than Item, Tag or MultiTag, so the
            // query is then sent without a condition.
            string cqlFilter = string.Empty;

            // Item and Tag fields compare with equality. For a combo value with id 42 on field
            // "street_id", the filter becomes ("street_id"=42) with the column name in double
            // quotes.
            if (layerAttibute.FieldType is LayerFieldType.Item or LayerFieldType.Tag)
            {
                if (attributesValueM is ComboBoxLayerItemAttributesValueM comboAttr)
                {
                    cqlFilter = $"(\"{layerAttibute.NameDb}\"={(comboAttr.Value as ListItemValueM).Id})";
                }
                else if (attributesValueM is DataTableLayerItemAttributesValueM tableAttr)
                {
                    cqlFilter = $"(\"{layerAttibute.NameDb}\"={tableAttr.GetValue()})";
                }
            }

            // MultiTag fields use an IN list holding one quoted id. For example, id 7 on field
            // "tags" gives ("tags" IN ('7')).
            if (layerAttibute.FieldType == LayerFieldType.MultiTag)
            {
                cqlFilter = $"(\"{layerAttibute.NameDb}\" IN ('{(attributesValueM.Value as ListItemValueM).Id}'))";
            }

            // The filter is URL-encoded with `HttpUtility.UrlEncode`, so spaces become '+' and
            // quotes are percent-escaped before the filter goes into the request parameters.
            return new LayerItemsRequestParams()
            {
                CqlFilter = HttpUtility.UrlEncode(cqlFilter)
            };
        }




        private ReactiveCommand<Window, Unit> _mapSurferReportsShowCmd;
        public ReactiveCommand<Window, Unit> MapSurferReportsShowCmd => _mapSurferReportsShowCmd ??= ReactiveCommand.CreateFromTask<Window>(MapSurferReportsShow);
        /// <summary>
        /// Opens the report generator dialog, filtered to this layer and this one object.
        /// </summary>
        private async Task MapSurferReportsShow(Window view)
        {
            _logger.LogInformation("MapSurfer reports show");

            var reportVM = new MapSurferReportGeneratorVM(_serviceProvider);
            try
            {
                var reportV = new MapSurferReportGenerator();

                reportV.DataContext = reportVM;
                // Casting the nullable id throws `InvalidOperationException` in create mode. The
                // catch block below then shows that error.
                int[] ids = new int[] { (int)_idObject };
                await reportVM.Load(new ReportFilters(layerId: _layer.Id, selectedLayerObjects: ids));
                await reportV.ShowDialog(view);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MapSurferReportsShow");
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, view);
            }
            finally
            {
                // Runs on success and on failure, so the report view model's socket connection
                // never outlives the dialog.
                reportVM.CloseWS(); // Подчищаем после себя подключение к socket-у
            }
        }

        //загрузка файлов объекта
        public async Task FilesLoad(Window window, IWindowOwner windowOwner, long? selectedObjectId = null)
        {
            // Builds `FileVM` for the current mode. In edit mode it loads the server's file list.
            // In create mode it can optionally copy the files of another object given by
            // `selectedObjectId`.
            _logger.LogDebug("FilesLoad");
            try
            {
                if (_idObject.HasValue)
                {
                    // The task id is passed so the listed files match the object version loaded in
                    // `Load`.
                    var downLoadedFiles = await _layersService.GetLayerObjectFiles(_layer.Id, (int)_idObject, _taskId);

                    // The `filesActions` callback points to `SaveFiles`, so file changes made in
                    // this view model are sent to the server through the full edit request.
                    var editLayerItemFileVM = new EditLayerItemFileVM(logger: _serviceProvider.GetService<ILogger<EditLayerItemFileVM>>(),
                                      serviceObjectFileService: _serviceProvider.GetService<IServiceObjectFileService>(),
                                      processService: _serviceProvider.GetService<IProcessService>(),
                                      dialogOpenService: _dialogOpenService,
                                      localizationService: _localizationService,
                                      progressBarService: _progressBarService,
                                      layerObjectFilesService: _serviceProvider.GetService<ILayerObjectFilesService>(),
                                      clipboardService: _serviceProvider.GetRequiredService<IClipboardService>(),
                                      windowOwner: windowOwner,
                                      layer: _layer,
                                      layerObjectId: (int)_idObject,
                                      filesActions: async () =>
                                      {
                                          await SaveFiles(window);
                                      }
                        );

                    _fileVM = editLayerItemFileVM;
                    await (_fileVM as EditLayerItemFileVM).Load(downLoadedFiles);
                }
                else
                {
                    // In create mode nothing is uploaded yet. The pending files are uploaded
                    // later, in `CreateNewLayerObject`.
                    _fileVM = new NewFileLayerItemVM(logger: _serviceProvider.GetService<ILogger<NewFileLayerItemVM>>(),
                                                     serviceObjectFileService: _serviceProvider.GetService<IServiceObjectFileService>(),
                                                     processService: _serviceProvider.GetService<IProcessService>(),
                                                     dialogOpenService: _dialogOpenService,
                                                     localizationService: _localizationService,
                                                     progressBarService: _progressBarService,
                                                     windowOwner: windowOwner,
                                                     clipboardService: _serviceProvider.GetRequiredService<IClipboardService>(),
                                                     layer: _layer);

                    // With a source object id, that object's file list is fetched and each file is
                    // downloaded, so the new object starts with copies of those files.
                    if (selectedObjectId.HasValue)
                    {
                        var layerObjectFilesService = _serviceProvider.GetService<ILayerObjectFilesService>();

                        IEnumerable<LayerObjectFile> layerObjectFiles = await _layersService.GetLayerObjectFiles(_layer.Id, (long)selectedObjectId);
                        var files = await layerObjectFilesService.DownloadLayerObjectFiles(layerObjectFiles, _layer.Id, (int)selectedObjectId, needDownloadFile: true);
                        (_fileVM as NewFileLayerItemVM).AddFiles(files);
                    }
                }
            }
            catch (Exception ex)
            {
                await _dialogOpenService.Show(ex.Message, _localizationService.Localize("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
            // Placed outside the try block so that the binding refreshes even after a failure,
            // when `FileVM` may still be null or hold an earlier instance.
            this.RaisePropertyChanged(nameof(FileVM));
        }

        //* Загрузить данные о объекте
        public async Task Load(IWindowOwner windowOwner, GeometryFeature geometryFeature = null)
        {           
            // Must complete before most other members are used, since it creates the attribute
            // model, the tasks view model, the child lists and the map search helper. Failures are
            // logged and rethrown to the caller, and the progress entry is always removed.
            _logger.LogDebug("Load layer object");

            var task = new UserTask(_progressBarService, _localizationService.Loc("LoadingServiceObject"));

            try
            {
                // Stored for the map attach handler, which paints this feature, if one is given,
                // instead of the geometry from the attribute model.
                _geometryFeature = geometryFeature;

                _progressBarService.AddUserTask(task);

                // The wrapper receives the layer before any cursor mode is set further down.
                _mapEditWrapper.Load(_layer);

                LayerObject layerObject = null;
                // Edit mode fetches the object and its linked-task model. Create mode on a
                // geometry layer instead starts straight in add-geometry mode, and a data table
                // without geometry does neither.
                if (_idObject.HasValue)
                {                    
                    await SetReportMenuVisible();
                    layerObject = await _layersService.GetLayerObject(_layer.Id, (int)_idObject, _taskId);
                    // A response without features means the object does not exist, for example
                    // when the id was deleted elsewhere. It surfaces as a localized "object not
                    // found" exception.
                    if (layerObject.Features == null)
                        throw new Exception(_localizationService.Loc("ObjectNotFound"));

                    _layerObjectTasksVM = new LayerObjectTasksVM(logger: _serviceProvider.GetService<ILogger<LayerObjectTasksVM>>(),
                                                     serviceProvider: _serviceProvider,
                                                     progressBarService: _progressBarService,
                                                     windowOwner: windowOwner,
                                                     layerId: _layer.Id,
                                                     objectId: (int)_idObject
                                                     );
                    this.RaisePropertyChanged(nameof(LayerObjectTasksVM));
                }
                else if (_layer.IsLayer)
                    _mapEditWrapper.SetAddGeomCursor();

                // `layerObject` is null in create mode, and the model is built with empty values
                // in that case.
                _layerObjectM = new LayerObjectM(_layer, 
                                                 layerObject, 
                                                 layersDictionaryesProvider: _serviceProvider.GetService<ILayersDictionaryesProvider>(), 
                                                 currentUserProvider: _serviceProvider.GetService<ICurrentUserProvider>(),
                                                 dialogOpenService: _dialogOpenService, 
                                                 mapSurferLayers: _mapSurferLayers, 
                                                 windowOwner : windowOwner, 
                                                 childFilter: _childFilter);

                // Заполняем значения атрибутов
                if (_layer.IsLayer)
                    await _layerObjectM.FillAttributes();
                else
                    await _layerObjectM.FillAttributes();

                // Needs the fetched object, because child filters take their reference values from
                // its features.
                await LoadRelatedLayers(layerObject, windowOwner.GetWindow());

                // Subscribed only after the search helper's inputs are ready. `Dispose` removes
                // this handler.
                _mapEditWrapper.TappedPointEvent += MapControlWrapTappedPointEvent;
                // The search helper captures the map extent as it is at this point.
                SearchObjectInMap = new SearchObjectInMap(_serviceProvider.GetService<ILogger<SearchObjectInMap>>(),
                                               _layersService, _dialogOpenService,
                                               _localizationService,
                                               _serviceProvider.GetService<IViewsService>(),
                                               _serviceProvider.GetService<IFoundLayerObjectsMapViewFabric>(),
                                               _mapEditWrapper.GetMapExtent(),
                                               _mapSurferLayers);

                // The title, tab and button bindings are computed from the newly built model, so
                // they are refreshed explicitly.
                this.RaisePropertyChanged(nameof(LayerObjectM));
                this.RaisePropertyChanged(nameof(ViewTitle));
                this.RaisePropertyChanged(nameof(RelatedTasksTabItemEnable));
                this.RaisePropertyChanged(nameof(GeomAddBtnVisible));
                this.RaisePropertyChanged(nameof(GeomEditNodeBtnVisible));
                this.RaisePropertyChanged(nameof(GeomMoveBtnVisible));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Load");
                // The error is logged here and then handed to the caller, which decides how to
                // report it.
                throw;
            }
            finally
            {                        
                // Runs even on failure, so the progress entry never remains in the list.
                _progressBarService.RemoveUserTask(task);
            }
        }

        // Загружеам связанные слои(отчеты только этого слоя которые ссылаются на выбранный слой)
        private async Task LoadRelatedLayers(LayerObject layerObject, Window window)
        {
            //Если не связанный объект
            if (_idObject.HasValue == false)
                return;

            // Create mode returns earlier because a new object cannot yet be the target of any
            // reference.
            try
            {
                // Collects the readable layers that have at least one field whose reference info
                // points at the current layer.
                var layerRelateds = _mapSurferLayers.GetLayers()
                    .Where(w => w.Access.Read && w.Fields.Any(q => q.RefInfo?.TableId == _layer.Id))
                    .ToList();

                foreach (var layer in layerRelateds)
                {
                    // The filter tells the child list which layer to query and which field links
                    // it to this object.
                    var childFilterM = new DesktopCoreLib.Services.LayersDataServices.Models.ChildFilterM()
                    {
                        LayerId = layer.Id,
                    };

                    // The same predicate as the query above, so each collected layer yields a
                    // field here. If a layer has several such fields, only the first one is used.
                    LayerField refFieldInfo = layer.Fields.FirstOrDefault(w => w.RefInfo?.TableId == _layer.Id);
                    if (refFieldInfo == null) break;

                    childFilterM.LayerRefRealValueFiledId = refFieldInfo.Id;

                    // The referencing field names a field of the current layer. When that field
                    // does not exist here, the layer is skipped.
                    LayerField layerFieldRef = _layer.Fields.FirstOrDefault(w => w.Id == refFieldInfo.RefInfo.FieldId);
                    if (layerFieldRef == null) continue;

                    childFilterM.LayerRefFieldId = refFieldInfo.Id;


                    // The current object's value in the referenced field becomes the filter value.
                    // For example, if buildings refer to this layer's "code" field and this object
                    // has code A12, the child list is filtered on "A12". A missing or null value
                    // leaves `RefValue` unset.
                    if (layerObject.Features.TryGetValue(layerFieldRef.NameDb, out object RefValue) && RefValue != null)
                        childFilterM.RefValue = RefValue.ToString();

                    // `Load` is called on each child without being awaited, so the child lists
                    // fill independently of this method finishing.
                    LayerChildItemsVM layerChildItemsVM = new LayerChildItemsVM(layer, childFilterM, _serviceProvider, _progressBarService);
                    layerChildItemsVM.Load();

                    _childItemsVMs.Add(layerChildItemsVM);
                }
            }
            catch (Exception ex)
            {
                // Errors here are shown and logged but not rethrown, so the main object still
                // loads when its child lists fail.
                await _dialogOpenService.Show(_localizationService["Error"] + ": " + ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                _logger.LogError(ex, "Error in LoadRelatedLayers");
            }
        }

        // Получить выбранный атрибут и его значение
        private Dictionary<string, object> GetSelectedObject()
        {
            // Builds the attribute map handed to the task-creation dialog.
            var attributes = new Dictionary<string, object>();

            // If the feature has no "sys_geom_center" entry, `TryGetValue` leaves `geomCenter`
            // null and the key is added with a null value.
            _layerObjectM.LayerObject.Features.TryGetValue("sys_geom_center", out object geomCenter);
            attributes.Add("sys_geom_center", geomCenter);

            // `Dictionary.Add` throws on a duplicate key, so the field values must not repeat
            // "sys_geom_center" or each other.
            foreach (var attribute in LayerObjectM?.GetFieldValue())
            {
                attributes.Add(attribute.Key, attribute.Value);
            }
            return attributes;
        }



        /// <summary>
        /// Callback of the edit-mode file view model. It sends the current attributes together with
        /// the file additions and removals in one edit request, then replaces the file list with
        /// the server's version.
        /// </summary>
        private async Task SaveFiles(Window window)
        {
            _logger.LogDebug($"Save changes layer object: {_idObject.Value}");

            var userTask = new UserTask(_progressBarService, _localizationService.Loc("SavingСhangeServiceObject"));

            try
            {
                _progressBarService.AddUserTask(userTask);

                // `isNew` is false because this path runs only for an existing object. The cast of
                // `_idObject` below relies on that too.
                var feature = LayerObjectM.GetFeature(false);
                feature.RemoveFiles = FileVM.GetRemoveFiles();
                feature.RemovePhotos = FileVM.GetRemovePhotos();
                feature.RemovePages = FileVM.GetRemovePages();
                feature.Files = FileVM.GetNewFiles();
                feature.Photos = FileVM.GetNewPhotos();
                feature.Pages = FileVM.GetNewPages();
                var editResult = await _layersService.EditFeature(_layer.Id, (int)_idObject, feature);

                // The reload shows server-assigned file entries, and its result is loaded into the
                // `EditLayerItemFileVM` that `FilesLoad` created.
                var files = await _layersService.GetLayerObjectFiles(_layer.Id, (int)_idObject);
                await (_fileVM as EditLayerItemFileVM).Load(files);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in SaveFiles");
                await _dialogOpenService.Show(ex.Message, _localizationService.Loc("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
            finally
            {
                _progressBarService.RemoveUserTask(userTask);
            }
        }


        /// <summary>
        /// Uploads pending files first and then posts the new feature with its attributes, geometry
        /// and file lists. It returns true when the request completes. Any exception is shown here
        /// and turns into false, so `Save` keeps the window open.
        /// </summary>
        private async Task<bool> CreateNewLayerObject(Window window)
        {
            _logger.LogDebug("Create new layer object");
            var task = new UserTask(_progressBarService, _localizationService.Localize("CreatingLayerObject", _layer.Id, _layer.Title));
            try
            {
                _progressBarService.AddUserTask(task);

                // Загружаем файлы на сервер
                await (_fileVM as NewFileLayerItemVM).UploadFiles();

                // Runs after the upload, so the file lists read from `FileVM` reflect the uploaded
                // state.
                var feature = LayerObjectM.GetFeature(isNew: true);
                feature.Geometry = _mapEditWrapper.GetGeometry();
                feature.RemoveFiles = FileVM.GetRemoveFiles();
                feature.RemovePhotos = FileVM.GetRemovePhotos();
                feature.Files = FileVM.GetNewFiles();
                feature.Photos = FileVM.GetNewPhotos();
                feature.Pages = FileVM.GetNewPages();

                var newLayer = await _layersService.AddFeature(_layer.Id, feature);
                // The response of `AddFeature` is not inspected. A request that completes without
                // an exception counts as success.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in CreateNewLayerObject");
                await _dialogOpenService.Show(ex.Message, _localizationService.Loc("CreatingObjectLayerError"), EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                return false;
            }
            finally
            {
                _progressBarService.RemoveUserTask(task);
            }
        }

        /// <summary>
        /// Sends attribute, geometry and file changes of an existing object in one request and
        /// returns the server's update flag. This flag decides whether `Save` closes the window.
        /// </summary>
        private async Task<bool> EditLayerObject()
        {
            _logger.LogDebug($"Save changes layer object: {_idObject.Value}");
            var task = new UserTask(_progressBarService, _localizationService.Loc("SavingСhangeServiceObject"));
            try
            {
                _progressBarService.AddUserTask(task);

                var feature = LayerObjectM.GetFeature(isNew: false);
                feature.RemoveFiles = FileVM.GetRemoveFiles();
                feature.RemovePhotos = FileVM.GetRemovePhotos();
                feature.RemovePages = FileVM.GetRemovePages();
                feature.Files = FileVM.GetNewFiles();
                feature.Photos = FileVM.GetNewPhotos();
                feature.Pages = FileVM.GetNewPages();
                feature.Geometry = _mapEditWrapper.GetGeometry();
                var editResult = await _layersService.EditFeature(_layer.Id, (int)_idObject, feature);

                return editResult.Update;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in EditLayerObject");
                // Rethrown so that `Save` logs the error and shows it to the user.
                throw;
            }
            finally
            {
                _progressBarService.RemoveUserTask(task);
            }
        }

        /// <summary>
        /// Set in `Load` and read once by the map attach handler.
        /// </summary>
        private GeometryFeature _geometryFeature;

        /// <summary>
        /// A supplied feature is repainted as given. Otherwise the geometry from the attribute
        /// model is painted and the map is framed with the initial extent. Afterwards, each child
        /// list receives the map extent that results.
        /// </summary>
        private void SetPoint(GeometryFeature geometryFeature = null)
        {
            if (geometryFeature != null)
                _mapEditWrapper.RePaintObject(geometryFeature);
            else
                _mapEditWrapper.RePaintObject(_layerObjectM.GetFeature(true).Geometry, _initMapExtent);

            // Child lists are updated after painting, so they get the extent produced by the
            // repaint rather than the extent before it.
            foreach (var layerChildItemsVM in _childItemsVMs)
            {
                layerChildItemsVM.SetInitMapExtent(_mapEditWrapper?.GetMapExtent());
            }
        }

        /// <summary>
        /// Chooses the create or change title. The change title also carries the value of the first
        /// attribute listed among the layer's title fields.
        /// </summary>
        private string GetTitle()
        {
            var titleFields = _layer.TitleFields;
            // Null-safe throughout, so the title can be computed before `Load` builds the model.
            // `valueM` is then null and the title shows no value.
            LayerItemAttributesValueM valueM = _layerObjectM?.AttributeValues?.FirstOrDefault(w => titleFields?.Fields?.Contains(w.FieldName) == true);

            if (!_idObject.HasValue)
                return _localizationService.Localize("CreatingLayerObject", _layer.Id, _layer.Title);
            else
                return _localizationService.Localize("ChangeLayerObject", _idObject, valueM?.Value, _layer.Id, _layer.Title);
        }

        /// <summary>
        /// Decides once whether the report menu applies to this layer by asking the report service
        /// for all reports.
        /// </summary>
        private async Task SetReportMenuVisible()
        {
            // A value supplied by the caller takes priority, and the service is not queried.
            if (IsVisibleReportMenu.HasValue)
                return;

            var reports = await _serviceProvider.GetService<IReportsService>().GetReports();
            // An empty report list leaves the flag null rather than setting it to false. Otherwise
            // the menu is shown only if some report references this layer's id.
            if (reports.Any())
            {
                IsVisibleReportMenu = reports.Any(w => w.References?.Contains(_layer.Id) == true);
            }

            // The notification is raised even when the value stays null.
            this.RaisePropertyChanged(nameof(IsVisibleReportMenu));
        }




        /// <summary>
        /// `async void` event handler: an exception escaping it could not be observed by any
        /// caller, so `SetPoint` runs inside a try block. The wait gives the map control time to
        /// initialize before drawing.
        /// </summary>
        private async void MapControl_AttachedToLogicalTree(object sender, Avalonia.LogicalTree.LogicalTreeAttachmentEventArgs e)
        {
            // Даем время на инициализацию MapControl
            await Task.Delay(300);
            try
            {
                SetPoint(_geometryFeature);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MapControl_AttachedToLogicalTree");
            }
            // Unsubscribed after the first call, so the geometry is painted only on the first
            // attach and not again if the control is re-attached.
            _mapEditWrapper.MapControl.AttachedToLogicalTree -= MapControl_AttachedToLogicalTree;
        }

        // Пришло событие клика на карте, если поиск по карте вкл. то ищем объекты слоев
        private async void MapControlWrapTappedPointEvent(MapPoint point)
        {
            // `async void` handler of the wrapper's tap event, so errors are only logged.
            try
            {
                // Objects are searched at every tapped point, even when map search is switched
                // off.
                await SearchObjectInMap.LoadFoundObjects(point);
                // The found object is opened only when search is enabled and the tap hit at least
                // one object.
                if (SearchObjectInMap.IsSearchEnabled && SearchObjectInMap.FoundObjectsOnMap.Count > 0)
                    SearchObjectInMap.OpenObject();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in MapControlWrapTappedPointEvent");
            }
        }
    }
}
