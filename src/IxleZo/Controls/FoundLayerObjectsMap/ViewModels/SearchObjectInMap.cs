/*
 * Drives a map-click search. When search is enabled and a layer provider exists, LoadFoundObjects
 * collects the ids of checked layers and asks the layer service for objects intersecting a polygon
 * built around the clicked point. It regroups the answer into one container per layer for binding.
 * OpenObject shows the results window with this instance as its data context and turns searching
 * off; SwitchSearchCmd toggles searching. OpenLayerObjectCmd opens one object's dialog and shows a
 * message box if that fails.
 */
using ActiveMapLayersRestAPI.Services.Abstract;
using IxleZo.Controls.FoundLayerObjectsMap.Fabric;
using IxleZo.Controls.FoundLayerObjectsMap.Models;
using IxleZo.Models.TaskModels.Map;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.ViewsService;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using IxleZo.Services.MapSurfer.Models;
using IxleZo.Controls.FoundLayerObjectsMap.Views;

namespace IxleZo.Controls.FoundLayerObjectsMap.ViewModels;

/// <summary>
/// Поиск объекта
/// </summary>
internal class SearchObjectInMap : ViewModelBase
{
    private readonly ILogger<SearchObjectInMap> _logger;
    private readonly ILayersService _layersService;
    private readonly IDialogOpenService _dialogOpenService;
    private readonly ILocalizationService _localizationService;
    /// <summary>
    /// Optional; while it is null, LoadFoundObjects returns without searching.
    /// </summary>
    private readonly IMapSurferLayersProvider _restLayers;
    private readonly IViewsService _viewsService;
    private readonly IFoundLayerObjectsMapViewFabric _foundLayerObjectsMapViewFabric;

    /// <summary>
    /// Starts as an empty collection so ObjectsCount and Clear work before any search.
    /// </summary>
    private ObservableCollection<MapObjectsContainer> _foundObjectsOnMap = new ObservableCollection<MapObjectsContainer>();

    /// <summary>
    /// Passed unchanged to every object dialog this instance opens.
    /// </summary>
    private readonly double[] _extent;
    private bool _isSearchEnabled;
    private bool _panelVisibility;

    public SearchObjectInMap(ILogger<SearchObjectInMap> logger,
        ILayersService layersService,
        IDialogOpenService dialogOpenService,
        ILocalizationService localizationService,
        IViewsService viewsService,
        IFoundLayerObjectsMapViewFabric foundLayerObjectsMapViewFabric,
        double[] extent,
        IMapSurferLayersProvider restLayers = null)
    {
        _logger = logger;
        _layersService = layersService;
        _dialogOpenService = dialogOpenService;
        _localizationService = localizationService;

        _extent = extent;
        _restLayers = restLayers;
        _viewsService = viewsService;
        _foundLayerObjectsMapViewFabric = foundLayerObjectsMapViewFabric;

        // Only raises a change notice; the flag stays false, so search starts disabled until
        // toggled.
        OnPropertyChanged(() => IsSearchEnabled);
    }

    /// <summary>
    /// Видимость панели со списком объектов
    /// </summary>
    public bool PanelVisibility
    {
        get => _panelVisibility;
        set => OnPropertyChanged(ref _panelVisibility, value, () => PanelVisibility);
    }

    /// <summary>
    /// Поиск работает или нет
    /// </summary>
    public bool IsSearchEnabled
    {
        get => _isSearchEnabled;
        set => OnPropertyChanged(ref _isSearchEnabled, value, () => IsSearchEnabled);
    }

    /// <summary>
    /// Найденные объекты
    /// </summary>
    public ObservableCollection<MapObjectsContainer> FoundObjectsOnMap
    {
        get => _foundObjectsOnMap;
        set => OnPropertyChanged(ref _foundObjectsOnMap, value, () => FoundObjectsOnMap);
    }

    /// <summary>
    /// Количество объектов - поиска
    /// </summary>
    public int ObjectsCount => FoundObjectsOnMap.Sum(w => w.Objects.Count());

    /// <summary>
    /// Заполнит найденные объекты по точке на карте
    /// </summary>
    /// <param name="point"></param>
    public async Task LoadFoundObjects(MapPoint point)
    {
        _logger.LogDebug("Select map object");

        if (!IsSearchEnabled || _restLayers is null)
        {
            return;
        }

        try
        {
            // Emptied first, so earlier results disappear even when no layer is checked, the
            // response is null or the query fails.
            FoundObjectsOnMap.Clear();

            var indexes = new List<int>();

            foreach (var group in _restLayers.GetGrouppedLayers())
            {
                // Ids of checked layers from all groups go into one list; duplicates are not
                // removed.
                indexes.AddRange(group.Layers.Where(l => l.IsChecked).Select(p => p.ID).ToList());
            }

            if (!indexes.Any())
            {
                return;
            }

            // заполняем список объектов нацело, по всем слоям
            var query = await _layersService.GetLayerObjectsByPolygon(indexes, new Dictionary<int, string>(), MapHelper.GetPolygon(point), "INTERSECTS");

            // A null response leaves the list empty.
            if (query is null)
                return;

            // Each response key is a layer type name, resolved through GetLayer(string); with no
            // match, layer is null and reading its Title throws into the catch below. The
            // container's id comes from the response's TableId, not from layer.Id.
            var objects = query.Select(w =>
            {
                var layer = GetLayer(w.Key);

                return new MapObjectsContainer(
                    layer.Title,
                    w.Value.TableId,
                    w.Value.Features.Select(f => new MapObject(GetTitle(f, layer), f, layer)).ToList());
            }).ToList();

            // A new collection replaces the cleared one; the setter and the next line both raise
            // notices.
            FoundObjectsOnMap = new ObservableCollection<MapObjectsContainer>(objects);
            OnPropertyChanged(() => FoundObjectsOnMap);
        }
        catch (Exception ex)
        {
            // Failures are only logged; the list stays as it was left, usually empty.
            _logger.LogError(ex, "Error in LoadFoundObjects");
        }
    }

    public void OpenObject()
    {
        // The window binds straight to this view model, and searching is switched off before it
        // opens.
        var view = _foundLayerObjectsMapViewFabric.GetView();
        view.DataContext = this;

        IsSearchEnabled = false;

        view.Show();
    }

    /// <summary>
    /// Получить слой
    /// </summary>
    /// <param name="layerName">Имя слоя</param>
    /// <returns></returns>
    private ActiveMapLayersRestAPI.Models.Rest.Layer GetLayer(string layerName)
    {
        // Only entries with IsLayer set are matched, by type name; null if none matches.
        return _restLayers.GetLayers().FirstOrDefault(l => l.IsLayer && l.LayerInfo.Info.TypeName == layerName);
    }

    private ActiveMapLayersRestAPI.Models.Rest.Layer GetLayer(int layerId)
    {
        // Matched by numeric id; null if no layer has it.
        return _restLayers.GetLayers().FirstOrDefault(l => l.Id == layerId);
    }

    /// <summary>
    /// Получить заголовок
    /// </summary>
    /// <param name="features"></param>
    /// <param name="layer"></param>
    /// <returns></returns>
    private string GetTitle(Dictionary<string, object> features, ActiveMapLayersRestAPI.Models.Rest.Layer layer)
    {
        // Without title fields the primary-key value is used, and a missing key throws. Otherwise
        // each title field's text fills the format, so "{0} ({1})" with "Road" and "12" gives
        // "Road (12)".
        if (layer.TitleFields is null)
        {
            return features[layer.PkField].ToString();
        }
        else
        {
            var values = layer.TitleFields.Fields.Select(w => (object)DesktopCoreLib.Helpers.LayerObjectHelper.GetLayerObjectText(features, w, layer)).ToArray();

            return string.Format(layer.TitleFields.Format, values);
        }
    }

    /// <summary>
    /// Created on first access and cached afterwards.
    /// </summary>
    public ReactiveCommand<MapObject, Unit> OpenLayerObjectCmd => _openLayerObjectCmd ?? (_openLayerObjectCmd = ReactiveCommand.CreateFromTask<MapObject>(OpenLayerObject));

    /// <summary>
    /// Инициализация открытия объекта
    /// </summary>
    /// <param name="mapObject"></param>
    private async Task OpenLayerObject(MapObject mapObject)
    {
        try
        {
            _logger.LogInformation("Open layer object");

            // A null Gid makes .Value throw; that error, like any from the dialog, is caught below
            // and shown to the user.
            await _dialogOpenService.OpenLayerObject(GetLayer(mapObject.LayerID), mapObject.Gid.Value, _extent);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OpenLayerObject");

            // The views service supplies the owner window for the error box.
            var owner = _viewsService.GetCurrentOwner(true);
            await _dialogOpenService.Show(ex.Message, _localizationService.Loc("Error"), EMessageBoxButton.OK, EMessageBoxImage.Error, owner);
        }
    }

    private ReactiveCommand<Unit, Unit> _switchSearch;

    private ReactiveCommand<MapObject, Unit> _openLayerObjectCmd;

    /// <summary>
    /// Created lazily and cached, like OpenLayerObjectCmd.
    /// </summary>
    public ReactiveCommand<Unit, Unit> SwitchSearchCmd => _switchSearch ?? (_switchSearch = ReactiveCommand.Create(SwitchSearch));

    public void SwitchSearch()
    {
        IsSearchEnabled = !IsSearchEnabled;
    }
}
