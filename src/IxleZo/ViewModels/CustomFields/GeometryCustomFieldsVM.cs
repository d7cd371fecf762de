/*
 * Holds the list of geometry custom fields for a task, decides which ones are painted on the map,
 * and turns its commands into map editing modes. Init must run first: it builds the capability
 * rights that gate editing and gives the map control wrapper two callbacks, CreateGeom and
 * EditedGeom. Each callback receives a field id and a feature, serializes the geometry into that
 * field's value and marks it changed. ReloadData refills the checkable list, restoring each
 * field's visibility from a static dictionary shared by all instances, then repaints the checked
 * fields. Deleting a geometry, and replacing an existing one with a newly created one, both ask
 * the user to confirm in a dialog first.
 */
namespace IxleZo.ViewModels.CustomFields;

using ActiveMapLayersRestAPI.Services.Abstract;
using Avalonia.Controls;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Models.CustomFields;
using IxleZo.Services.ClipboardService;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapControlWrapper;
using IxleZo.Services.ViewsService;
using IxleZo.Tools;
using IxleZo.ViewModels;
using IxleZo.ViewModels.CustomFields;
using IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.Fabric;
using IxleZo.ViewModels.CustomFields.GeometryCustomFieldInfo.ViewModels;
using IxleZo.ViewModels.CustomFields.Interfaces;
using IxleZo.ViewModels.CustomFields.Tools;
using DesktopCoreLib.Services.LocalizationService;
using MapsuiLayerEdit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Mapsui.Nts;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;

internal class GeometryCustomFieldsVM : ViewModelBase, IGeometryCustomFieldsVM, IDisposable
{
    private readonly ILocalizationService _ls;
    /// <summary>
    /// Each entry wraps a field value in a Checkable; IsChecked decides whether that field is
    /// painted on the map.
    /// </summary>
    private readonly ObservableCollection<Checkable<GeometryCustomFieldValueM>> _geometryCustomFields;
    private readonly IDialogOpenService _dialogService;
    private bool _isOpenPanel;
    private readonly IClipboardService _clipboardService;
    private readonly ILogger<GeometryCustomFieldsVM> _logger;
    private readonly IGeometryServices _geometryServices;
    private readonly ICustomFieldsMapControl _mapControl;
    private readonly ICapabilitiesHelper _capabilitiesHelper;
    private readonly IViewsService _viewsService;
    private readonly IGeometryCustomFieldInfoFabric _geometryInfoFabric;
    /// <summary>
    /// Stays at its default until Init replaces it, so the permission checks below read it when
    /// they run, not when a command is built.
    /// </summary>
    private CapabilityRights _capabilityRights;
    private ReactiveCommand<Unit, Unit>? _editGeometryCmd;
    private ReactiveCommand<Unit, Unit>? _addNodeGeometryCmd;
    private ReactiveCommand<Unit, Unit>? _deleteNodeGeometryCmd;
    private ReactiveCommand<GeometryCustomFieldValueM, Unit>? _deleteCmd;
    private ReactiveCommand<GeometryCustomFieldValueM, Unit>? _addPointCmd;
    private ReactiveCommand<GeometryCustomFieldValueM, Unit>? _addLineCmd;
    private ReactiveCommand<GeometryCustomFieldValueM, Unit>? _addPolygonCmd;
    private ReactiveCommand<GeometryCustomFieldValueM, Unit>? _moveToObjectCmd;
    private ReactiveCommand<GeometryCustomFieldValueM, Unit>? _showInfoCmd;
    /// <summary>
    /// Static, so it is shared by every instance and outlives Dispose; it maps a custom field id to
    /// the last visibility the user chose, which lets that choice survive a reload.
    /// </summary>
    private static Dictionary<int, bool> _checkedLayers = new Dictionary<int, bool>();

    public GeometryCustomFieldsVM(
        IServiceProvider serviceProvider,
        ILocalizationService ls,
        ICustomFieldsMapControl mapControl,
        ICapabilitiesHelper capabilitiesHelper,
        IViewsService viewsService,
        IGeometryCustomFieldInfoFabric geometryInfoFabric)
    {
        _ls = ls;
        // These four services come from the provider rather than the constructor; GetService
        // returns null when a service is not registered.
        _dialogService = serviceProvider.GetService<IDialogOpenService>();
        _mapControl = mapControl;
        _capabilitiesHelper = capabilitiesHelper;
        _geometryCustomFields = new ObservableCollection<Checkable<GeometryCustomFieldValueM>>();
        _clipboardService = serviceProvider.GetService<IClipboardService>();
        _logger = serviceProvider.GetService<ILogger<GeometryCustomFieldsVM>>();
        _geometryServices = serviceProvider.GetService<IGeometryServices>();
        _viewsService = viewsService;
        _geometryInfoFabric = geometryInfoFabric;
    }

    public ObservableCollection<Checkable<GeometryCustomFieldValueM>> GeometryCustomFields => _geometryCustomFields;

    public bool IsOpenPanel
    {
        get => _isOpenPanel;
        set => this.OnPropertyChanged(ref _isOpenPanel, value, () => IsOpenPanel);
    }


    public ReactiveCommand<Unit, Unit> EditGeometryCmd
    {
        // Built lazily on the first read and then cached; the command is enabled only while both
        // update rights, combined by GetCanEditGeometry, are true.
        get => _editGeometryCmd = _editGeometryCmd ?? ReactiveCommand.Create(EditGeometry, GetCanEditGeometry());
    }

    /// <summary>
    /// Watches both rights and maps any change to CanEditGeometry, giving ReactiveCommand its
    /// can-execute stream.
    /// </summary>
    private IObservable<bool> GetCanEditGeometry() =>
        this.WhenAny(w => w._capabilityRights.CanUpdateCustomFields, w => w._capabilityRights.CanUpdate, (_, _) => CanEditGeometry());

    private bool CanEditGeometry() =>
        _capabilityRights.CanUpdateCustomFields &&
        _capabilityRights.CanUpdate;

    private void EditGeometry()
    {
        _logger.LogDebug("Edit geometry");
        // The rights are checked again at run time, so a call made while editing is not allowed
        // does nothing.
        if (!CanEditGeometry())
        {
            return;
        }
        // Switches the map into vertex-move mode and closes the panel, as each edit-mode method
        // here does.
        _mapControl.ChangeCursor(EMapActionMode.Move_vertex);
        IsOpenPanel = false;
    }

    public ReactiveCommand<Unit, Unit> AddNodeGeometryCmd
    {
        get => _addNodeGeometryCmd = _addNodeGeometryCmd ?? ReactiveCommand.Create(AddNodeGeometry, GetCanEditGeometry());
    }

    private void AddNodeGeometry()
    {
        _logger.LogDebug("Add node geometry");
        if (!CanEditGeometry())
        {
            return;
        }
        _mapControl.ChangeCursor(EMapActionMode.AddNode);
        IsOpenPanel = false;
    }

    public ReactiveCommand<Unit, Unit> DeleteNodeGeometryCmd
    {
        get => _deleteNodeGeometryCmd = _deleteNodeGeometryCmd ?? ReactiveCommand.Create(DeleteNodeGeometry, GetCanEditGeometry());
    }

    private void DeleteNodeGeometry()
    {
        _logger.LogDebug("Delete node geometry");
        if (!CanEditGeometry())
        {
            return;
        }
        _mapControl.ChangeCursor(EMapActionMode.DeleteNode);
        IsOpenPanel = false;
    }


    public ReactiveCommand<GeometryCustomFieldValueM, Unit> DeleteCmd
    {
        // Has no can-execute stream; Delete gates itself through CanDelete, which also requires
        // the entry to hold a value.
        get => _deleteCmd = _deleteCmd ?? ReactiveCommand.CreateFromTask<GeometryCustomFieldValueM>(Delete);
    }

    private bool CanDelete(GeometryCustomFieldValueM fieldValue) =>
        _capabilityRights.CanUpdateCustomFields
        && _capabilityRights.CanUpdate
        && fieldValue.CustomEntry.Value?.Value is not null;

    private async Task Delete(GeometryCustomFieldValueM fieldValue)
    {
        if (!CanDelete(fieldValue))
        {
            return;
        }
        _logger.LogDebug($"Delete geometry: {fieldValue.CustomField.Id}");

        // Marks the field as checked before the dialog opens.
        VisibleFieldObject(fieldValue);
        var owner = _viewsService.GetCurrentOwner(true);
        var dResult = await _dialogService.Show(
            _ls["DeletingGeometryText"],
            _ls["DeletingGeometryTitle"],
            EMessageBoxButton.YesNo,
            EMessageBoxImage.Question,
            owner);

        // Only a Yes answer removes the geometry from the map, clears the value and flags
        // HasGeomChange; any other answer leaves the field as it was.
        if (dResult == EMessageBoxResult.Yes)
        {
            _mapControl.RemoveGeometry(fieldValue);
            fieldValue.Value = null;
            fieldValue.HasGeomChange = true;
            this.RaisePropertyChanged(nameof(HasChange));
        }
    }

    public ReactiveCommand<GeometryCustomFieldValueM, Unit> AddPointCmd
    {
        get => _addPointCmd = _addPointCmd ?? ReactiveCommand.Create<GeometryCustomFieldValueM>(AddPoint, GetCanEditGeometry());
    }

    private void AddPoint(GeometryCustomFieldValueM fieldValue)
    {
        if (!CanEditGeometry())
        {
            return;
        }
        _logger.LogDebug($"Add point geometry: {fieldValue.CustomField.Id}");
        // Unlike the node modes, the add modes hand the target field to the map control together
        // with the mode.
        _mapControl.ChangeCursor(EMapActionMode.AddPoint, fieldValue);
        VisibleFieldObject(fieldValue);
        IsOpenPanel = false;
    }

    public ReactiveCommand<GeometryCustomFieldValueM, Unit> AddLineCmd
    {
        get => _addLineCmd = _addLineCmd ?? ReactiveCommand.Create<GeometryCustomFieldValueM>(AddLine, GetCanEditGeometry());
    }

    private void AddLine(GeometryCustomFieldValueM fieldValue)
    {
        if (!CanEditGeometry())
        {
            return;
        }
        _logger.LogDebug($"Add line geometry: {fieldValue.CustomField.Id}");
        _mapControl.ChangeCursor(EMapActionMode.AddLine, fieldValue);
        VisibleFieldObject(fieldValue);
        IsOpenPanel = false;
    }

    public ReactiveCommand<GeometryCustomFieldValueM, Unit> AddPolygonCmd
    {
        get => _addPolygonCmd = _addPolygonCmd ?? ReactiveCommand.Create<GeometryCustomFieldValueM>(AddPolygon, GetCanEditGeometry());
    }

    private void AddPolygon(GeometryCustomFieldValueM fieldValue)
    {
        if (!CanEditGeometry())
        {
            return;
        }
        _logger.LogDebug($"Add polygon geometry: {fieldValue.CustomField.Id}");
        _mapControl.ChangeCursor(EMapActionMode.AddPolygon, fieldValue);
        VisibleFieldObject(fieldValue);
        IsOpenPanel = false;
    }

    public ReactiveCommand<GeometryCustomFieldValueM, Unit> MoveToObjectCmd
    {
        // Has no can-execute stream; MoveToObject returns early when the entry has no value.
        get => _moveToObjectCmd = _moveToObjectCmd ?? ReactiveCommand.Create<GeometryCustomFieldValueM>(MoveToObject);
    }

    private bool CanMoveToObject(GeometryCustomFieldValueM fieldValue) =>
        fieldValue.CustomEntry.Value?.Value is not null;

    private void MoveToObject(GeometryCustomFieldValueM fieldValue)
    {
        if (!CanMoveToObject(fieldValue))
        {
            return;
        }
        _logger.LogDebug($"Move to onject. Geometry: {fieldValue.CustomField.Id}");
        _mapControl.ChangeCursor(EMapActionMode.Move_object, fieldValue);
    }

    public ReactiveCommand<GeometryCustomFieldValueM, Unit> ShowInfoCmd
    {
        get => _showInfoCmd = _showInfoCmd ?? ReactiveCommand.CreateFromTask<GeometryCustomFieldValueM>(ShowInfo);
    }

    private bool CanShowInfo(GeometryCustomFieldValueM fieldValue) =>
        fieldValue.CustomEntry.Value?.Value is not null;

    private async Task ShowInfo(GeometryCustomFieldValueM fieldValue)
    {
        if (!CanShowInfo(fieldValue))
        {
            return;
        }
        // A fresh info view model is built and loaded on every call before it becomes the
        // DataContext. The dialog is then awaited modally with the current owner window.
        var vm = new GeometryCustomFieldInfoVM(fieldValue, _clipboardService);
        vm.Load();
        var infoView = _geometryInfoFabric.GetGeometryCustomFieldInfoView();
        infoView.DataContext = vm;
        var owner = _viewsService.GetCurrentOwner(true);
        await infoView.ShowDialog(owner);
    }

    private void VisibleFieldObject(GeometryCustomFieldValueM fieldValue)
    {
        // Finds the list entry by CustomField.Id and sets IsChecked only when it is false.
        var customField = _geometryCustomFields.FirstOrDefault(w => w.Data.CustomField.Id == fieldValue.CustomField.Id);
        if (!customField.IsChecked)
        {
            customField.IsChecked = true;
        }
    }

    /// <summary>
    /// Stores the new state under the field id, updating or adding the key, then repaints every
    /// checked field rather than only the one that changed.
    /// </summary>
    private void CheckedFieldHandler(Checkable<GeometryCustomFieldValueM> obj)
    {
        if (_checkedLayers.ContainsKey(obj.Data.CustomField.Id))
        {
            _checkedLayers[obj.Data.CustomField.Id] = obj.IsChecked;
        }
        else
        {
            _checkedLayers.Add(obj.Data.CustomField.Id, obj.IsChecked);
        }
        _mapControl.PaintCustomFieldsInMap(_geometryCustomFields.Where(w => w.IsChecked).Select(w => w.Data));
    }

    /// <summary>
    /// Must run before the commands or ReloadData are used. It derives the rights from the task's
    /// capability and registers the create and edit callbacks on the wrapper.
    /// </summary>
    public void Init(TaskUnit task, IMapControl mapControl)
    {
        _capabilityRights = new CapabilityRights(_capabilitiesHelper.TaskUnitCapability(task));
        _mapControl.Init(mapControl);
        _mapControl.CreatedGeom = CreateGeom;
        _mapControl.EditedGeom = EditedGeom;
    }

    /// <summary>
    /// True once ReloadData has added at least one visible field.
    /// </summary>
    public bool IsVisible => GeometryCustomFields.Count != 0;

    /// <summary>
    /// True while any listed field has HasGeomChange set; Delete, CreateGeom and EditedGeom raise
    /// it after they change a value.
    /// </summary>
    public bool HasChange => _geometryCustomFields.Any(w => w.Data.HasGeomChange);

    public IEnumerable<GeometryCustomFieldValueM> GetGeometryCustomFieldsValue() =>
        _geometryCustomFields.Select(w => w.Data);

    public void ReloadData(IEnumerable<GeometryCustomFieldValueM> customFields)
    {
        // An empty input returns before Clear, so the previous list and map painting stay as they
        // were.
        if (!customFields.Any())
        {
            return;
        }
        _logger.LogDebug($"ReloadData. Cusom fields count {customFields.Count()}");

        _geometryCustomFields.Clear();
        // Only fields with IsVisible are listed. Each starts checked unless the shared dictionary
        // holds a stored choice. For example, if field 5 was stored as false it starts unchecked,
        // while field 7, which has no entry, starts checked.
        customFields.Where(w=>w.IsVisible).ToList().ForEach(w =>
        {
            var startVisible = true;
            if (_checkedLayers.TryGetValue(w.CustomField.Id, out var value))
            {
                startVisible = value;
            }
            _geometryCustomFields.Add(new Checkable<GeometryCustomFieldValueM>(w, startVisible, CheckedFieldHandler));
        });

        // The list was replaced in place, so IsVisible and the collection are raised explicitly
        // for bindings.
        this.OnPropertyChanged(() => IsVisible);
        this.OnPropertyChanged(() => GeometryCustomFields);
        _mapControl.PaintCustomFieldsInMap(_geometryCustomFields.Where(w => w.IsChecked).Select(w => w.Data));
    }

    /// <summary>
    /// Drops the cached commands listed here and disposes the map control wrapper; the static
    /// visibility dictionary is kept.
    /// </summary>
    public void Dispose()
    {
        _addPointCmd = null;
        _addPolygonCmd = null;
        _editGeometryCmd = null;
        _moveToObjectCmd = null;
        _mapControl.Dispose();
    }

    /// <summary>
    /// Runs when the wrapper calls CreatedGeom with a tuple of field id and feature. Ids not in the
    /// list are ignored. As an async void handler, it returns to its caller at the dialog await.
    /// </summary>
    private async void CreateGeom((int, GeometryFeature) values)
    {
        var customfield = GeometryCustomFields.FirstOrDefault(w => w.Data.CustomField.Id == values.Item1);
        if (customfield is not null)
        {
            // If the field already has a geometry, the user must confirm replacing it; any answer
            // other than Yes leaves the old geometry and value untouched.
            if (_mapControl.CheckHasGeometry(customfield.Data))
            {
                var owner = _viewsService.GetCurrentOwner(true);
                var dResult = await _dialogService.Show(
                        _ls["ReplacingGeometryText"],
                        _ls["ReplacingGeometryTitle"],
                        EMessageBoxButton.YesNo,
                        EMessageBoxImage.Question,
                        owner);
                if (dResult != EMessageBoxResult.Yes)
                {
                    return;
                }
            }
            // The old geometry is removed from the map first. The feature is then serialized,
            // passing the current value as a GeometryCustomField, or null if it is some other
            // type. Finally the field is marked changed and redrawn.
            _mapControl.RemoveGeometry(customfield.Data);
            customfield.Data.Value = values.Item2.Geometry.SerializeToGeometryCustomField(customfield.Data.Value as GeometryCustomField);
            customfield.Data.HasGeomChange = true;
            _mapControl.ReplaceCustomFieldInMap(customfield.Data);
            this.RaisePropertyChanged(nameof(HasChange));
        }
    }

    /// <summary>
    /// Same steps as CreateGeom without the confirmation, since this callback reports changes to
    /// the field's own existing geometry.
    /// </summary>
    private void EditedGeom((int, GeometryFeature) values)
    {
        var customfield = GeometryCustomFields.FirstOrDefault(w => w.Data.CustomField.Id == values.Item1);
        if (customfield is not null)
        {
            _mapControl.RemoveGeometry(customfield.Data);
            customfield.Data.Value = values.Item2.Geometry.SerializeToGeometryCustomField(customfield.Data.Value as GeometryCustomField);
            customfield.Data.HasGeomChange = true;
            _mapControl.ReplaceCustomFieldInMap(customfield.Data);
            this.RaisePropertyChanged(nameof(HasChange));
        }
    }
}
