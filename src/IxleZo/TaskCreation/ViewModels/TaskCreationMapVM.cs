/*
 * View model for the task creation map. It wraps a map control that holds a single task marker,
 * sets the map extent from the current user, sets up geometry custom fields for a new task unit,
 * and builds an object search helper. A tap on the map runs a search at that point and opens the
 * result. A selected point moves the marker only if the task rights allow it. Init must run before
 * taps can do anything, because it creates SearchObjectInMap. Dispose unhooks the tap handler and
 * disposes the wrapper and the custom fields.
 */
using ActiveMapLayersRestAPI.Services.Abstract;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Controls.FoundLayerObjectsMap.Fabric;
using IxleZo.Controls.FoundLayerObjectsMap.ViewModels;
using IxleZo.ViewModels;
using IxleZo.ViewModels.CustomFields;
using DesktopCoreLib.Services.LocalizationService;

using IxleZo.Models.TaskModels.Map;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapControlWrapper;
using IxleZo.Services.MapServices;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.MapSurfer.Models;
using IxleZo.Services.ViewsService;
using IxleZo.Tools;
using Mapsui.UI.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

namespace IxleZo.TaskCreation.ViewModels;
    internal class TaskCreationMapVM : ViewModelBase, IDisposable
    {
        private readonly ILogger<TaskCreationMapVM> _logger;
        private readonly IMapControl _mapControlWrap;
        private readonly ILayersCreatorService _layersService;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IMapSurferLayersProvider _mapSurferLayersProvider;
        /// <summary>
        /// Rights are computed once, from a blank TaskUnit, so they describe what the user may do
        /// with a new task.
        /// </summary>
        private readonly CapabilityRights _caps;
        private readonly ILocalizationService _ls;
        private readonly IGeometryCustomFieldsVM _customFieldsMapControl;
        private readonly IServiceProvider _serviceProvider;
        private SearchObjectInMap _searchObjectInMap;

        #region Properties

        /// <summary>
        /// Read from the wrapper on every access, so it always shows the current marker and may be
        /// null.
        /// </summary>
        public MapPoint? TaskPoint => _mapControlWrap.GetMapPoint();

        public MapControl MapControl => _mapControlWrap.MapControl;

        public IGeometryCustomFieldsVM CustomFieldsVM => _customFieldsMapControl;

        public SearchObjectInMap SearchObjectInMap
        {
            get => _searchObjectInMap;
            set => OnPropertyChanged(ref _searchObjectInMap, value, () => SearchObjectInMap);
        }

        #endregion
        public TaskCreationMapVM(ILogger<TaskCreationMapVM> logger,
            IMapControl mapControlWrap,
            ILayersCreatorService layersService,
            ICurrentUserProvider currentUserProvider,
            ICapabilitiesHelper capabilitiesHelper,
            IMapSurferLayersProvider mapSurferLayersProvider,
            ILocalizationService ls, IGeometryCustomFieldsVM customFieldsMapControl,
            IServiceProvider serviceProvider)
        {
            _logger = logger;
            _mapControlWrap = mapControlWrap;
            _layersService = layersService;
            _currentUserProvider = currentUserProvider;
            _mapSurferLayersProvider = mapSurferLayersProvider;
            // The TaskUnit built here has no data, so the rights do not depend on any existing
            // task.
            _caps = new CapabilityRights(capabilitiesHelper.TaskUnitCapability(new TaskUnit()));
            _ls = ls;
            _customFieldsMapControl = customFieldsMapControl;
            // The tap handler is attached here, but SearchObjectInMap is only created in Init. A
            // tap before Init reaches a null reference, which the handler's catch logs.
            _mapControlWrap.TappedPointEvent += MapControlWrapTappedPointEvent;
            _serviceProvider = serviceProvider;
        }

        public void Dispose()
        {
            // The handler is detached before the wrapper is disposed, so the disposed wrapper can
            // no longer call into this view model.
            _mapControlWrap.TappedPointEvent -= MapControlWrapTappedPointEvent;
            _mapControlWrap.Dispose();

            _customFieldsMapControl.Dispose();
        }

        public void Init(double? x = null, double? y = null, double? scale = null)
        {
            try
            {
                _logger.LogInformation("Add layers");

                // A starting marker is placed only when both x and y are given. For example, x=10
                // with y=null gives no marker.
                _mapControlWrap.Init(x != null && y != null ? new MapPoint(x.Value, y.Value, _ls["TaskIsHere"]) : null);
                _mapControlWrap.SelectedPointEvent += MapControlWrapSelectedPointEvent;

                MapHelper.SetMapExtent(_mapControlWrap.MapControl,
                    _currentUserProvider.GetCurrentUser().MapExtent);

                _customFieldsMapControl.Init(new TaskUnit(), _mapControlWrap);

                // The extent passed in is read after SetMapExtent has run, so the search starts
                // from the user's extent. GetService returns null for any service that is not
                // registered.
                SearchObjectInMap = new SearchObjectInMap(_serviceProvider.GetService<ILogger<SearchObjectInMap>>(),
                                                          _serviceProvider.GetService<ILayersService>(),
                                                          _serviceProvider.GetService<IDialogOpenService>(),
                                                          _ls,
                                                          _serviceProvider.GetService<IViewsService>(),
                                                          _serviceProvider.GetService<IFoundLayerObjectsMapViewFabric>(),
                                                          _mapControlWrap.GetMapExtent(),
                                                          _serviceProvider.GetService<IMapSurferLayersProvider>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Init");
                // The error is logged and then rethrown, so the caller still sees that setup
                // failed.
                throw;
            }
        }

        public void SetMapPoint(double x, double y)
        {
            // Unlike the selection handler, this places the marker without checking rights.
            _mapControlWrap.SetMapPoint(new MapPoint(x, y, _ls["TaskIsHere"]));
        }

        private void AddCheckedLayers()
        {
            _logger.LogDebug("AddCheckedLayers");

            var restLayers = _mapSurferLayersProvider.GetVisibleLayers();

            foreach (RestLayer restLayer in restLayers)
            {
                var layer = _layersService.CreateLayerMapSurferWMS(cqlFilter: null, layer: restLayer.Layer);
                _mapControlWrap.AddLayer(layer);
            }
        }

        private void MapControlWrapSelectedPointEvent(MapPoint obj)
        {
            // Either right alone is enough; the point is ignored only when both are missing.
            if (!_caps.CanEdit && !_caps.CanUpdatePoint)
            {
                return;
            }

            _mapControlWrap.SetMapPoint(new MapPoint(obj.X, obj.Y, obj.Title));
        }

        /// <summary>
        /// The handler is async void, so an exception cannot reach whoever raised the event. The
        /// catch below is the only place failures are recorded.
        /// </summary>
        private async void MapControlWrapTappedPointEvent(MapPoint point)
        {
            try
            {
                await SearchObjectInMap.LoadFoundObjects(point);
                // An object opens only when search is enabled and the tap found at least one
                // object.
                if (SearchObjectInMap.IsSearchEnabled && SearchObjectInMap.FoundObjectsOnMap.Count > 0)
                {
                    SearchObjectInMap.OpenObject();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in TappedPointEvent");
            }
        }
    }
