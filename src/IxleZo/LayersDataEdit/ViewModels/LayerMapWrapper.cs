/*
 * Drives a map that shows a layer's objects for browsing and filtering, on top of the shared layer
 * edit manager. Load stores the layer, puts the selected base map at index 0 and adds every
 * checked layer except the shown one. ReloadLayer draws the shown layer itself at index 1, with an
 * optional CQL filter. SelectObjectsInMap highlights objects given as geometry JSON, and the
 * cursor methods switch the manager's mode. Map clicks become a small square query polygon plus
 * the click coordinate for the MapClicked callback, and created geometries go straight to
 * CreatedGeom.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using IxleZo.Extensions;
using IxleZo.LayersDataEdit.Abstract;
using IxleZo.Services.MapServices;
using IxleZo.Tools;
using MapsuiLayerEdit;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Mapsui.Nts;
using System;
using Mapsui.Nts.Extensions;
using System.Collections.Generic;
using IxleZo.Services.MapSurfer;
using Mapsui.UI.Avalonia;
using IxleZo.Controls.RestLayers.ViewModels;
using ActiveMapLayersRestAPI.Models.Result;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using Microsoft.Extensions.DependencyInjection;
using CerebellumRestLib.Queries.Providers.Abstract;
using Mapsui.Layers;
using Layer = ActiveMapLayersRestAPI.Models.Rest.Layer;
using ActiveMapLayersRestAPI.Providers.Abstract;
using System.Linq;

namespace IxleZo.LayersDataEdit.ViewModels
{
    internal class LayerMapWrapper : ILayerMapWrapper, IDisposable
    {
        private readonly ILogger<LayerMapWrapper> _logger;
        private readonly IMapSurferUserProvider _mapSurferUserProvider;
        private readonly ILayersCreatorService _layersCreatorService;
        private readonly ILayerEditManager _layerEditManager;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IMapSurferLayersProvider _mapSurferLayersProvider;
        private readonly RestLayersVM _restLayersVM;

        private Layer _layer;

        /// <summary>
        /// All services other than the logger are resolved here. GetService yields null for
        /// anything unregistered, and the edit manager is used at once for subscriptions.
        /// </summary>
        public LayerMapWrapper(ILogger<LayerMapWrapper> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _mapSurferUserProvider = serviceProvider.GetService<IMapSurferUserProvider>();
            _mapSurferLayersProvider = serviceProvider.GetService<IMapSurferLayersProvider>();
            _layersCreatorService = serviceProvider.GetService<ILayersCreatorService>();
            _layerEditManager = serviceProvider.GetService<ILayerEditManager>();
            _currentUserProvider = serviceProvider.GetService<ICurrentUserProvider>();
            _restLayersVM = serviceProvider.GetRequiredService<RestLayersVM>();

            _layerEditManager.CreatedGeom += LayerEditManagerCreatedGeom;
            _layerEditManager.MapClicked += LayerEditManagerMapClicked;
        }

        /// <summary>
        /// Callbacks assigned by the owner; the handlers below invoke them only when they are set.
        /// </summary>
        public Action<GeometryFeature> CreatedGeom { get; set; }

        public Action<MapClickEventArgs> MapClicked { get; set; }

        public double[] GetMapExtent()
        {
            var extent = MapControl.Map.Extent;
            if (extent is not null)
            {
                return new double[] { extent.MinX, extent.MinY, extent.MaxX, extent.MaxY };
            }
            return null;
        }

        public void ReloadLayer(string cqlFilter = null)
        {
            // Only real layers are reloaded. The first map layer found under the layer's database
            // name is removed, and a new WMS layer built with the filter goes in at index 1,
            // directly above the base map.
            if (!_layer.IsLayer) return;

            var layers = MapControl.Map.Layers.FindLayer(_layer.NameDb);
            if (layers.Any())
            {
                var lastLayer = layers.FirstOrDefault();
                MapControl.Map.Layers.Remove(lastLayer);
            }
            var postgisLayer = _layersCreatorService.CreateLayerMapSurferWMS(cqlFilter, _layer);
            _layerEditManager.InsertLayer(postgisLayer, 1);

            // Both calls come after the insert, so the control redraws with the new layer already
            // in place.
            MapControl.Refresh();
            postgisLayer.DataHasChanged();
        }

        public void SelectObjectsInMap(Dictionary<int, string> objIdsWithGeomJson, bool moveToObj = true)
        {
            // Null clears the current selection instead of selecting nothing.
            if (objIdsWithGeomJson is null)
            {
                _layerEditManager.ClearSelectedGeometryes();
                return;
            }

            
            List<Geometry> points = new List<Geometry>();
            // Only the dictionary values are read. Each JSON string is parsed, entries that parse
            // to null are skipped, and the resulting geometries of any type are selected together,
            // with moveToObj passed on.
            foreach (var item in objIdsWithGeomJson)
            {
                var featureGeometry = MapHelper.GetFeatureGeom(item.Value);
                if (featureGeometry is not null)
                {
                    points.Add(MapHelper.GetGeometry(featureGeometry));
                }
            }

            _layerEditManager.SetSelectedGeometryes(points, moveToObj);
        }

        #region TapsGeomPainting

        /// <summary>
        /// Picks the drawing mode from the layer's geometry type, with multi types sharing the mode
        /// of their single type; unknown types leave the mode unchanged.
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
        /// Both properties pass straight through to the edit manager.
        /// </summary>
        public MapControl MapControl => _layerEditManager.MapControl;
        public EMapActionMode Mode => _layerEditManager.Mode;

        public void Load(Layer layer)
        {
            _logger.LogDebug("Init map");

            _layer = layer;

            _logger.LogDebug("Add base layers");
            var baseMap = _layersCreatorService.CreateBaseMapTmsLayer(_restLayersVM.SelectedBaselayer);
            // Index 0 keeps the base map below the WMS layers added next and below the shown layer
            // that ReloadLayer inserts at index 1.
            _layerEditManager.InsertLayer(baseMap, 0);

            AddCheckedLayers();

            _mapSurferLayersProvider.LayerChecked += MapSurferLayersProviderLayerChecked;
            _restLayersVM.ChangeBaselayer += RestLayersVM_ChangeBaselayer;
        }

        /// <summary>
        /// Falls back to the current user's map extent when no box is given, or when its MinX is
        /// -180 or 0. Otherwise the box is applied as [MinX, MinY, MaxX, MaxY].
        /// </summary>
        public void SetBbox(BoundingBox bbox)
        {
            if (bbox?.BBox is null)
            {
                MapHelper.SetMapExtent(MapControl, _currentUserProvider.GetCurrentUser().MapExtent);
                return;
            }

            if (bbox.BBox.MinX == -180 || bbox.BBox.MinX == 0)
            {
                MapHelper.SetMapExtent(MapControl, _currentUserProvider.GetCurrentUser().MapExtent);
                return;
            }

            var box = bbox.BBox;
            MapHelper.SetMapExtent(MapControl, new double[] { box.MinX, box.MinY, box.MaxX, box.MaxY });
        }

        public void SetFilterRectangleCursor()
        {
            SetMode(EMapActionMode.SelectObject);
        }

        public void SetFilterPolygonCursor()
        {
            SetMode(EMapActionMode.SelectPolygon);
        }

        public void SetMoveInMapCursor()
        {
            SetMode(EMapActionMode.MapMove);
        }

        public void SetNoneInMapCursor()
        {
            SetMode(EMapActionMode.None);
        }

        public double? GetScale()
        {
            return 1;
        }

        /// <summary>
        /// Removes the handlers added by Load and by the constructor, then disposes the edit
        /// manager.
        /// </summary>
        public void Dispose()
        {
            _mapSurferLayersProvider.LayerChecked -= MapSurferLayersProviderLayerChecked;
            _restLayersVM.ChangeBaselayer -= RestLayersVM_ChangeBaselayer;

            _layerEditManager.CreatedGeom -= LayerEditManagerCreatedGeom;
            _layerEditManager.MapClicked -= LayerEditManagerMapClicked;
            _layerEditManager.Dispose();
        }

        #endregion

        #region Handlers

        private void RestLayersVM_ChangeBaselayer(object sender, Baselayer baselayer)
        {
            if (baselayer is null)
                return;

            _logger.LogDebug($"RestLayersVM_ChangeBaselayer: [{baselayer.Id}] - {baselayer.Name}");

            // The old base map is removed by its name, and the new one goes in at index 0 below
            // all other layers.
            MapHelper.RemoveLayer(MapControl, "basemap");
            var layer = _layersCreatorService.CreateBaseMapTmsLayer(baselayer);
            MapHelper.InsertLayer(MapControl, layer, 0);
        }

        private void MapSurferLayersProviderLayerChecked(object sender, LayerCheckedEventArgs e)
        {
            _logger.LogDebug($"MapSurferLayersProviderLayerChecked: {e.IsChecked} [{e.Layer.ID}] - {e.Layer.Name}");

            // The shown layer is ignored here, because ReloadLayer manages its map layer
            // separately.
            if (e.Layer.ID == _layer.Id) return;

            MapHelper.SetVisibleLayer(_layersCreatorService, MapControl, e.IsChecked, e.Layer.Layer);
        }

        private void AddCheckedLayers()
        {
            _logger.LogDebug("AddCheckedLayers");

            // The shown layer is left out so it is not added twice; ReloadLayer adds it with its
            // filter.
            var visibleLayers = _mapSurferLayersProvider.GetVisibleLayers().Where(w => w.Layer.Id != _layer.Id);

            foreach (var visibleLayer in visibleLayers)
            {
                var wmsLayer = _layersCreatorService.CreateLayerMapSurferWMS(null, visibleLayer.Layer);
                AddLayer(wmsLayer);
            }
        }

        private void AddLayer(ILayer layer)
        {
            _logger.LogDebug($"Add layer: {layer.Id} - {layer.Name}");

            MapHelper.AddLayer(MapControl, layer);
        }

        /// <summary>
        /// Created geometries are not kept here; they are passed straight to the owner's
        /// CreatedGeom callback.
        /// </summary>
        private void LayerEditManagerCreatedGeom(GeometryFeature obj)
        {
            CreatedGeom?.Invoke(obj);
        }

        private void LayerEditManagerMapClicked(GeometryFeature obj)
        {
            if (obj is not null)
            {
                // A square of 100 map units in each direction is built around the click. For
                // example, a click at (1000, 2000) gives corners (900, 2100) and (1100, 1900), and
                // each corner is then converted with GetNormalPoint.
                var coordMin = new Coordinate(obj.Geometry.Coordinate.X - 100, obj.Geometry.Coordinate.Y + 100);
                var coordMax = new Coordinate(obj.Geometry.Coordinate.X + 100, obj.Geometry.Coordinate.Y - 100);

                var min = coordMin.GetNormalPoint();
                var max = coordMax.GetNormalPoint();
                var center = obj.Geometry.Coordinate.GetNormalPoint();

                // The polygon ring runs through the four corners and repeats the first one to
                // close. The click itself goes out as Lon and Lat, taken from its converted pair.
                MapClicked?.Invoke(new MapClickEventArgs
                {
                    Polygon = new List<double[]>
                    {
                        new double[] { min[0], min[1] },
                        new double[] { min[0], max[1] },
                        new double[] { max[0], max[1] },
                        new double[] { max[0], min[1] },
                        new double[] { min[0], min[1] }
                    },
                    ClickCoord = new Coords
                    {
                        Lon = center[0],
                        Lat = center[1]
                    }
                });
            }
        }

        /// <summary>
        /// The mode is written only when it differs from the current one.
        /// </summary>
        private void SetMode(EMapActionMode mode)
        {
            if (Mode != mode)
            {
                _layerEditManager.Mode = mode;
            }
        }

        #endregion
    }
}
