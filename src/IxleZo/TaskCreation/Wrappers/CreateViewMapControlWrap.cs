/*
 * Wraps an Avalonia Mapsui map control for choosing a task location. It turns a double tap into a
 * longitude/latitude MapPoint that is stored and passed to SelectedPointEvent. It can also draw a
 * labelled marker into a named memory layer, pan to a point or zoom to an extent. Pointer moves
 * and double taps share the last pointer position, so a tap lands wherever the pointer last moved
 * over the control. Callers pass longitude and latitude, and the map works in spherical Mercator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Input;
using IxleZo.Models.TaskModels.Map;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI.Avalonia;
using Mapsui.Utilities;
using Microsoft.Extensions.Logging;

namespace IxleZo.TaskCreation.Wrappers
{
    // Обертка для элемента отображения карты.
    internal class CreateViewMapControlWrap : ICreateViewMapControlWrap
    {
        private readonly ILogger<CreateViewMapControlWrap> _logger;
        private readonly MapControl _mapControl;
        /// <summary>
        /// Stays null until the first double tap; SetMapPoint draws a marker but does not store it
        /// here.
        /// </summary>
        private MapPoint? _mapPoint;
        /// <summary>
        /// Last pointer position in control coordinates; it is written on every pointer move and
        /// read on each double tap.
        /// </summary>
        private Point _point;

        public CreateViewMapControlWrap(ILogger<CreateViewMapControlWrap> logger, MapControl mapControl)
        {
            _logger = logger;
            _mapControl = mapControl;
            // Both handlers stay subscribed for the wrapper's lifetime; nothing here removes them.
            _mapControl.DoubleTapped += MapContolDoubleTapped;
            _mapControl.PointerMoved += MapPanel_PointerMoved;
        }

        public MapControl MapControl => _mapControl;

        public MapPoint? GetMapPoint() => _mapPoint;

        /// <summary>
        /// Does nothing when no layer with this name exists; only the first match gets the marker.
        /// </summary>
        public void SetMapPoint(double x, double y, string pointTitle, string layerName, LabelStyle style)
        {
            IEnumerable<ILayer> layers = _mapControl.Map.Layers.FindLayer(layerName);
            if (!layers.Any())
            {
                return;
            }

            // x is longitude and y is latitude, converted to spherical Mercator for the map.
            PointFeature roadPoint = new(SphericalMercator.FromLonLat(x, y).ToMPoint());
            roadPoint["name"] = pointTitle;
            roadPoint.Styles.Add(style);

            // Replacing the whole feature list keeps at most one marker in the layer.
            ILayer layer = layers.FirstOrDefault();
            (layer as MemoryLayer).Features = new List<IFeature> { roadPoint };

            // Notifying the layer and refreshing the control together make the marker show at
            // once.
            layer.DataHasChanged();
            _mapControl.Refresh();
        }

        public void AddLayer(ILayer layer)
        {
            _logger.LogDebug($"Add layer: {layer.Id} - {layer.Name}");
            _mapControl.Map.Layers.Add(layer);
        }

        /// <summary>
        /// Extent is [minLon, minLat, maxLon, maxLat]; layout must already have given the parent a
        /// size, or the zoom is computed for zero bounds.
        /// </summary>
        public void SetMapExtent(double[] mapExtent)
        {
            (double minX, double minY) = SphericalMercator.FromLonLat(mapExtent[0], mapExtent[1]);
            (double maxX, double maxY) = SphericalMercator.FromLonLat(mapExtent[2], mapExtent[3]);
            MPoint minMPoint = new(minX, minY);
            MPoint maxMPoint = new(maxX, maxY);
            double width = Math.Abs(maxMPoint.X - minMPoint.X);
            double height = Math.Abs(maxMPoint.Y - minMPoint.Y);
            // A zero-size extent, such as equal min and max longitudes, gives no usable zoom, so
            // the view is left unchanged.
            if (width <= 0)
            {
                return;
            }

            if (height <= 0)
            {
                return;
            }

            ZoomHelper.ZoomToBoudingbox(minMPoint.X, minMPoint.Y, maxMPoint.X, maxMPoint.Y, MapControl.Parent.Bounds.Width, MapControl.Parent.Bounds.Height, out double x, out double y, out double resolution);
            // Snaps to one of the map's fixed resolutions on the coarser side, so the whole extent
            // still fits.
            resolution = ZoomHelper.ZoomOut(_mapControl.Map.Resolutions, resolution);
            _mapControl.Navigator.NavigateTo(new MPoint(x, y), resolution);
        }

        public void MoveToPoint(MapPoint value)
        {
            MPoint roadPoint = SphericalMercator.FromLonLat(value.X, value.Y).ToMPoint();
            // Only pans; the zoom level is kept, unlike the edit wrapper.
            _mapControl.Navigator.CenterOn(roadPoint);
        }

        public event Action<MapPoint> SelectedPointEvent;

        private void MapPanel_PointerMoved(object sender, PointerEventArgs e) {
            _point = e.GetPosition(_mapControl);
        }

        private void MapContolDoubleTapped(object sender, RoutedEventArgs e) {
            // The double-tap arguments are used without a position, so the remembered pointer
            // position stands in.
            MPoint viewportPostion = new() { X = _point.X, Y = _point.Y };
            MapInfo mapInfo = _mapControl.GetMapInfo(viewportPostion);
            var mapPoint = mapInfo.WorldPosition;
            // The world position is in Mercator; ToLonLat turns it back into X longitude and Y
            // latitude.
            MPoint sphmerc = SphericalMercator.ToLonLat(mapPoint);
            // Coordinates keep their sign. Unlike the edit wrapper, no marker is drawn here;
            // subscribers must call SetMapPoint themselves.
            _mapPoint = new MapPoint(sphmerc.X, sphmerc.Y, "Задание тут");
            SelectedPointEvent?.Invoke(_mapPoint.Value);
        }

        private double ConvertNegativePoint(double value) => value >= 0d ? value : Math.Abs(value);
    }
}
