/*
 * Builds and caches the current user's map layer tree from the layer REST services and forwards
 * checkbox changes to listeners. Load runs under a semaphore. It remembers which layer IDs were
 * checked, discards the old groups, and fetches the base layers, all tables and the group list. It
 * then rebuilds LayerGroup objects holding RestLayer wrappers, with those IDs checked again. Each
 * RestLayer's change event goes to OnLayerCheckedStatusChanged, which raises LayerChecked except
 * while a load is running. The getters only return the cached results, so they have nothing to
 * return until Load has completed.
 */
using ActiveMapLayersRestAPI.Models.Result;
using ActiveMapLayersRestAPI.Services.Abstract;
using IxleZo.Extensions;
using IxleZo.Services.MapSurfer.Models;
using LayerGroup = IxleZo.Services.MapSurfer.Models.LayerGroup;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxleZo.Services.MapSurfer;

/// <summary>
///     Provides the map layers and base layers available to the current user.
/// </summary>
internal class MapSurferLayersProvider : IMapSurferLayersProvider
{
    #region Fields

    private readonly ILogger<MapSurferLayersProvider> _logger;
    private readonly ILayersService _layersService;
    private readonly IBaselayersService _baselayersService;

    /// <summary>
    ///     Список всех доступных слоев со всех групп слоев
    /// </summary>
    private IEnumerable<ActiveMapLayersRestAPI.Models.Rest.Layer> _allTables;

    /// <summary>
    /// Null before the first Load and after Clear, and GetVisibleLayers enumerates it without a
    /// null check, so that method needs a completed Load.
    /// </summary>
    private List<Models.LayerGroup> _layerGroups;
    /// <summary>
    /// Created once and then refilled in place, so the list returned earlier by GetBaselayers shows
    /// the results of later reloads.
    /// </summary>
    private List<Baselayer> _baselayers;

    /// <summary>
    /// Stays true for the whole of Load, and while it is true checkbox changes are not forwarded as
    /// LayerChecked.
    /// </summary>
    private bool _isLoad;
    /// <summary>
    /// A single-slot semaphore, so concurrent Load calls run one after another instead of
    /// rebuilding the lists at the same time.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new (1, 1);
    #endregion

    #region Events

    /// <summary>
    ///     Происходит пре проставлении чекбоксов.
    /// </summary>
    public event EventHandler<LayerCheckedEventArgs> LayerChecked;

    #endregion

    #region Ctor

    /// <summary>
    ///     .ctor
    /// </summary>
    public MapSurferLayersProvider(ILogger<MapSurferLayersProvider> logger, ILayersService layersService, IBaselayersService baselayersService)
    {
        _logger = logger;
        _layersService = layersService;
        _baselayersService = baselayersService;
    }

    #endregion

    #region Functions

    #region Privaye Functions

    /// <summary>
    /// Wraps a server layer for the tree, and TileSize falls back to 256 when the layer has no tile
    /// size. IsChecked is set from checkedLayers before the change handler is attached, so
    /// restoring a check raises no event.
    /// </summary>
    private RestLayer GetRestLayer(ActiveMapLayersRestAPI.Models.Rest.Layer glayer, IEnumerable<int> checkedLayers)
    {
        var rl = new RestLayer(glayer) { Name = glayer.Title };
        rl.Style = glayer.LayerInfo?.Info?.Style;
        rl.ServerLayerName = glayer.LayerInfo?.Info?.TypeName;
        rl.ID = glayer.Id;
        rl.TileSize = glayer.LayerInfo?.Info?.TileSize.HasValue is true ? glayer.LayerInfo.Info.TileSize.Value : 256;
        rl.IsChecked = checkedLayers is not null ? checkedLayers.Any(w => w == rl.ID) : false;
        rl.OnLayerCheckedStatusChanged += OnLayerCheckedStatusChanged;
        rl.SystemCode = glayer.SystemCode;
        return rl;
    }

    private async Task LoadBaselayers()
    {
        // The list is reused rather than replaced, so it is emptied first and then filled with the
        // fresh results.
        if (_baselayers is null) _baselayers = new List<Baselayer>();
        _baselayers.Clear();
        var baselayers = await _baselayersService.GetBaselayers("desktopCrossPlatform");
        foreach (var item in baselayers)
            _baselayers.Add(item);
    }

    private void OnLayerCheckedStatusChanged(object sender, EventArgs e)
    {
        // Changes made while Load is running are dropped here, not queued for later.
        if (!_isLoad)
        {
            // This handler is attached only in GetRestLayer, so the sender is the RestLayer that
            // raised its own event.
            var layer = sender as RestLayer;
            _logger.LogDebug($"ChangeLayerCheck: {layer.IsChecked} - [{layer.ID}] {layer.Name}");
            LayerChecked?.Invoke(this, new LayerCheckedEventArgs { IsChecked = layer.IsChecked, Layer = layer });
        }
    }
    #endregion
    #endregion
    /// <inheritdoc />
    public IEnumerable<RestLayer> GetVisibleLayers()
    {
        _logger.LogDebug("GetVisibleLayers");

        var res = new List<RestLayer>();
        foreach (var group in _layerGroups)
        {
            // Returns only checked layers whose system code is GIS, across all groups in group
            // order. A checked layer with another system code stays in the tree but is left out
            // here.
            foreach (var layer in group.Layers.Where(w => w.SystemCode == ActiveMapLayersRestAPI.Models.Rest.SystemCode.GIS && w.IsChecked))
            {
                res.Add(layer);
            }
        }
        return res;
    }


    public IEnumerable<ActiveMapLayersRestAPI.Models.Rest.Layer> GetLayers() => _allTables;

    /// <inheritdoc />
    public IEnumerable<Baselayer> GetBaselayers()
    {
        _logger.LogDebug("GetBaselayers");
        return _baselayers;
    }

    /// <inheritdoc />
    public void Clear()
    {
        _allTables = null;
        // Disposing a group detaches its handler from its layers, so the discarded groups stop
        // recomputing their state on checkbox changes.
        _layerGroups?.ForEach(w => w.Dispose());
        _layerGroups = null;
    }

    /// <inheritdoc />
    public IEnumerable<LayerGroup> GetGrouppedLayers() => _layerGroups;

    /// <inheritdoc />
    public async Task Load()
    {
        // The semaphore is taken before _isLoad is set and released in finally, so an exception
        // from any service call still lets the next Load proceed.
        await _semaphore.WaitAsync();
        _isLoad = true;
        try
        {
            // Collects the IDs checked in the previous tree before Clear discards it. They are
            // reapplied to layers with the same ID in the new tree, and IDs no longer present are
            // dropped.
            var allCheckedLayers = new List<int>();
            if (_layerGroups is not null)
            {
                foreach (var layerGroup in _layerGroups)
                {
                    allCheckedLayers.AddRange(layerGroup.Layers.Where(w => w.IsChecked).Select(w => w.ID));
                }
            }
            Clear();

            await LoadBaselayers();
            // Clear has just set _allTables to null, so the full table list is fetched on every
            // Load.
            if (_allTables is null)
                _allTables = await _layersService.GetDatatablesAll();
            var layerGroups = await _layersService.GetGroups();

            _layerGroups = new List<Models.LayerGroup>(); //Основной список слоёв с группами.
            // Groups keep the order returned by GetGroups, and only readable layers whose GroupId
            // matches the group are placed in it.
            foreach (var group in layerGroups)
            {
                var currentgroup = new Models.LayerGroup(group?.Name, isChecked: false);

                //получаем все слои из "слоёв", которые лежат в текущей группе 
                foreach (var glayer in _allTables.Where(w => w.Access.Read && w.GroupInfo.GroupId == group.Id))
                {
                    var restLayer = GetRestLayer(glayer, allCheckedLayers);
                    currentgroup.AddLayer(restLayer);
                }
                if (currentgroup.Layers.Any()) //если в группе есть хоть один слой - добавляем её. Если группа пустая - пропускаем.
                    _layerGroups.Add(currentgroup);
            }

            //после всех добавим группу "Без группы" 
            var lonelyGroup = new Models.LayerGroup(DesktopCoreLib.Services.LocalizationService.LocalizationService.Current["WithoutGroup"], isChecked: false);
            // Readable layers with no GroupId go to the localized WithoutGroup group. That group
            // is added after all named groups, and only when it is not empty.
            foreach (var glayer in _allTables.Where(w => w.Access.Read && w.GroupInfo.GroupId == null))
            {
                var restLayer = GetRestLayer(glayer, allCheckedLayers);
                lonelyGroup.AddLayer(restLayer);
            }
            if (lonelyGroup.Layers.Any())
                _layerGroups.Add(lonelyGroup);
        }
        finally
        {
            _isLoad = false;
            _semaphore.Release();
        }

    }
}
