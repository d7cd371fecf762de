/*
 * Drives a map used to draw or edit the geometry of one object of a layer, on top of the shared
 * layer edit manager. Load stores the layer, puts the selected base map at the bottom and adds
 * every checked layer, then starts following base map and checkbox changes. Load must run before
 * the cursor methods and GetGeometry, because they read the layer. The manager's created and
 * edited events keep the current geometry in _geometry and set HasChange, and GetGeometry converts
 * that geometry to the layer's type. The Set...Cursor methods switch the manager's mode by
 * geometry type and by whether an object is already on the map.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.Extensions;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.Services.MapServices;
using IxleZo.Tools;
using IxleZo.ViewModels;
using MapsuiLayerEdit;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Mapsui.Nts;
using System;
using Mapsui.Nts.Extensions;
using IxleZo.Services.MapSurfer;
using Mapsui.UI.Avalonia;
using IxleZo.Controls.RestLayers.ViewModels;
using ActiveMapLayersRestAPI.Models.Result;
using ReactiveUI;
using Microsoft.Extensions.DependencyInjection;
using Mapsui.Layers;
using Layer = ActiveMapLayersRestAPI.Models.Rest.Layer;
using IxleZo.Models.TaskModels.Map;

namespace IxleZo.LayersDataEdit.ViewModels
{
    internal class LayerMapEditWrapper : ViewModelBase, ILayerMapEditWrapper, IDisposable
    {
        private readonly ILogger<LayerMapEditWrapper> _logger;
        private readonly ILayersCreatorService _layersCreatorService;
        private readonly ILayerEditManager _layerEditManager;
        private readonly IMapSurferLayersProvider _mapSurferLayersProvider;
        private readonly RestLayersVM _restLayersVM;

        private Layer _layer;
        /// <summary>
        /// Last geometry that was drawn, edited or repainted from a GeometryFeature; GetGeometry
        /// reads it. It is null until one of those runs.
        /// </summary>
        private Geometry _geometry;
        /// <summary>
        /// Set to true by the created and edited handlers. The setter is private and nothing in
        /// this class sets it back to false.
        /// </summary>
        private bool _hasChange;

        public LayerMapEditWrapper(IServiceProvider serviceProvider)
        {
            // GetService returns null for an unregistered service, while GetRequiredService
            // throws. The edit manager must be registered, because its events are subscribed just
            // below.
            _logger = serviceProvider.GetService<ILogger<LayerMapEditWrapper>>();
            _layerEditManager = serviceProvider.GetService<ILayerEditManager>();
            _layersCreatorService = serviceProvider.GetService<ILayersCreatorService>();
            _mapSurferLayersProvider = serviceProvider.GetRequiredService<IMapSurferLayersProvider>();
            _restLayersVM = serviceProvider.GetRequiredService<RestLayersVM>();

            // These subscriptions last from construction until Dispose. The provider and base
            // layer subscriptions are added later, by Load.
            _layerEditManager.CreatedGeom += LayerEditManagerCreatedGeom;
            _layerEditManager.EditedGeom += LayerEditManagerEditedGeom;
            _layerEditManager.MapClicked += LayerEditManagerMapClicked;
        }

        public event EventHandler Loaded;
        public event EventHandler CursorChange;
        public event Action<MapPoint> TappedPointEvent;

        public MapControl MapControl => _layerEditManager.MapControl;
        public EMapActionMode Mode => _layerEditManager.Mode;

        public bool HasChange
        {
            get => _hasChange;
            private set => this.RaiseAndSetIfChanged(ref _hasChange, value);
        }


        public void Load(Layer layer)
        {
            _layer = layer;

            _logger.LogDebug("Init map");

            _logger.LogDebug("Add base layers");
            // The base map goes in at index 0 so it lies under every layer added afterwards.
            var baseMap = _layersCreatorService.CreateBaseMapTmsLayer(_restLayersVM.SelectedBaselayer);
            _layerEditManager.InsertLayer(baseMap, 0);

            AddCheckedLayers();

            // These are subscribed only here, so a wrapper that was never loaded does not react to
            // checkbox or base layer changes.
            _mapSurferLayersProvider.LayerChecked += MapSurferLayersProviderLayerChecked;
            _restLayersVM.ChangeBaselayer += RestLayersVM_ChangeBaselayer;
        }

        public void Dispose()
        {
            _mapSurferLayersProvider.LayerChecked -= MapSurferLayersProviderLayerChecked;
            _restLayersVM.ChangeBaselayer -= RestLayersVM_ChangeBaselayer;

            _layerEditManager.CreatedGeom -= LayerEditManagerCreatedGeom;
            _layerEditManager.EditedGeom -= LayerEditManagerEditedGeom;
            _layerEditManager.MapClicked -= LayerEditManagerMapClicked;
            // Also disposes the edit manager that this wrapper got from the service provider.
            _layerEditManager.Dispose();
        }

        public FeatureGeom GetGeometry()
        {
            // For a record that is not a layer, an empty FeatureGeom comes back; otherwise
            // _geometry is converted to the layer's declared geometry type.
            if (!_layer.IsLayer) return new FeatureGeom();

            var type = _layer.LayerInfo.GeometryType;
            return _geometry.GetFeatureGeometry(type);
        }

        public double[] GetMapExtent()
        {
            // Returns [MinX, MinY, MaxX, MaxY] of the current map extent, or null while the map
            // has no extent.
            var extent = MapControl.Map.Extent;
            if (extent is not null)
            {
                return new double[] { extent.MinX, extent.MinY, extent.MaxX, extent.MaxY };
            }
            return null;
        }

        public double? GetScale()
        {
            return 1;
        }

        public int ObjectsCount()
        {
            return _layerEditManager.ObjectsCount();
        }

        public void RePaintObject(GeometryFeature geom)
        {
            // Stores the geometry so a later GetGeometry returns it, hands it to the manager as
            // the edit geometry and centres the map on its centroid.
            _geometry = geom.Geometry;
            var centroid = geom.Geometry.Centroid;

            _layerEditManager.SetEditGeom(geom.Geometry);
            _layerEditManager.MoveToPoint(centroid.ToMPoint());
        }

        /// <summary>
        /// Unlike the GeometryFeature overload, this one leaves _geometry untouched. With no
        /// geometry, only a non-null bbox is applied as the map extent; with neither, nothing
        /// changes.
        /// </summary>
        public void RePaintObject(FeatureGeom geom, double[] bbox)
        {
            if (geom == null)
            {
                if (bbox  != null)
                {
                    _layerEditManager.SetMapExtent(bbox);
                }
                return;
            }

            // The FeatureGeom is converted to an NTS geometry so its centroid can be taken for
            // centring.
            var geometry = MapHelper.GetGeometry(geom);
            var centroid = geometry.Centroid;

            _layerEditManager.SetEditGeom(geometry);
            _layerEditManager.MoveToPoint(centroid.ToMPoint());
        }

        /// <summary>
        /// Chooses the drawing mode from the layer's geometry type, treating multi types like their
        /// single types; any other type leaves the mode as it was.
        /// </summary>
        public void SetAddGeomCursor()
        {
            var geometryType = _layer.LayerInfo.GeometryType;
            switch (geometryType)
            {
                case "multipoint":
                case "point":
                    SetMode(EMapActionMode.NewPoint);
                    break;
                case "multilinestring":
                case "linestring":
                    SetMode(EMapActionMode.NewLine);
                    break;
                case "multipolygon":
                case "polygon":
                    SetMode(EMapActionMode.NewPolygon);
                    break;
            }
        }
        /// <summary>
        /// Moving is offered only once the manager holds at least one object.
        /// </summary>
        public void SetGeomMoveCursor()
        {
            if (_layerEditManager.ObjectsCount() > 0)
                SetMode(EMapActionMode.MoveObject);

        }

        /// <summary>
        /// Node editing needs an existing object and a line or polygon layer, so point layers keep
        /// their current mode. The two node methods below follow the same rule.
        /// </summary>
        public void SetGeomNodeAddCursor()
        {
            if (_layerEditManager.ObjectsCount() > 0)
            {
                var geometryType = _layer.LayerInfo.GeometryType;
                if (geometryType is "multipolygon" or "polygon"
                    or "multilinestring" or "linestring")
                {
                    SetMode(EMapActionMode.AddNode);
                }
            }
        }

        public void SetGeomNodeMoveCursor()
        {
            if (_layerEditManager.ObjectsCount() > 0)
            {
                var geometryType = _layer.LayerInfo.GeometryType;
                if (geometryType is "multipolygon" or "polygon"
                    or "multilinestring" or "linestring")
                {
                    SetMode(EMapActionMode.MoveNode);
                }
            }
        }

        public void SetGeomNodeRemoveCursor()
        {
            if (_layerEditManager.ObjectsCount() > 0)
            {
                var geometryType = _layer.LayerInfo.GeometryType;
                if (geometryType is "multipolygon" or "polygon"
                    or "multilinestring" or "linestring")
                {
                    SetMode(EMapActionMode.RemoveNode);
                }
            }
        }

        #region Handlers

        private void RestLayersVM_ChangeBaselayer(object sender, Baselayer baselayer)
        {
            if (baselayer is null)
                return;

            _logger.LogDebug($"RestLayersVM_ChangeBaselayer: [{baselayer.Id}] - {baselayer.Name}");

            // The old base map is removed by its name and the new one is inserted at index 0, so
            // it stays underneath the other layers.
            MapHelper.RemoveLayer(MapControl, "basemap");
            var layer = _layersCreatorService.CreateBaseMapTmsLayer(baselayer);
            MapHelper.InsertLayer(MapControl, layer, 0);
        }

        private void MapSurferLayersProviderLayerChecked(object sender, LayerCheckedEventArgs e)
        {
            _logger.LogDebug($"MapSurferLayersProviderLayerChecked: {e.IsChecked} [{e.Layer.ID}] - {e.Layer.Name}");

            // The checked state is passed on, so the same handler serves both checking and
            // unchecking.
            MapHelper.SetVisibleLayer(_layersCreatorService, MapControl, e.IsChecked, e.Layer.Layer);
        }

        private void AddCheckedLayers()
        {
            _logger.LogDebug("AddCheckedLayers");

            var visibleLayers = _mapSurferLayersProvider.GetVisibleLayers();
            foreach(var visibleLayer in visibleLayers)
            {
                // Each visible layer is created as a WMS layer with no filter and appended above
                // the base map.
                var wmsLayer = _layersCreatorService.CreateLayerMapSurferWMS(null, visibleLayer.Layer);
                AddLayer(wmsLayer);
            }
        }

        private void AddLayer(ILayer layer)
        {
            _logger.LogDebug($"Add layer: {layer.Id} - {layer.Name}");

            MapHelper.AddLayer(MapControl, layer);
        }

        private void LayerEditManagerCreatedGeom(GeometryFeature obj)
        {
            // A finished new geometry becomes the current one. The manager then leaves drawing
            // mode and gets the geometry back as its edit geometry.
            _geometry = obj.Geometry;
            SetMode(EMapActionMode.None);
            _layerEditManager.SetEditGeom(obj.Geometry);
            HasChange = true;
        }

        private void LayerEditManagerEditedGeom(GeometryFeature obj)
        {
            // Edits only replace the stored geometry and mark a change; the mode stays as it is.
            _geometry = obj.Geometry;
            HasChange = true;
        }

        private void SetMode(EMapActionMode mode)
        {
            // The mode is written only when it differs from the current one.
            if (Mode != mode)
            {
                _layerEditManager.Mode = mode;
            }
        }

        private void LayerEditManagerMapClicked(GeometryFeature obj)
        {
            if (obj is not null)
            {
                // Only the clicked feature's first coordinate is used. GetNormalPoint turns it
                // into a pair, read as [0] and [1] for the MapPoint.
                var coords = obj.Geometry.Coordinate.GetNormalPoint();
                TappedPointEvent?.Invoke(new MapPoint(coords[0], coords[1], ""));
            }
        }

        #endregion
    }
}
