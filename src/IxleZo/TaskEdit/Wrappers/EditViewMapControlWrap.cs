/*
 * Wraps an Avalonia Mapsui control used to pick a task's point. InitMap adds the layers and
 * remembers the initial point. Once the control has a size, it centres on that point, or on the
 * current user's map extent if there is none. A double tap turns the last pointer position into
 * longitude and latitude, draws it as the task layer's only feature and raises SelectedPointEvent.
 * SetMapPoint does the same drawing for points set from outside.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Input;
using IxleZo.Models.TaskModels.Map;
using IxleZo.TaskCreation.Wrappers;
using CerebellumRestLib.Queries.Providers.Abstract;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI;
using Mapsui.UI.Avalonia;
using Mapsui.Utilities;
using Microsoft.Extensions.Logging;
using MPoint = Mapsui.MPoint;

namespace IxleZo.TaskEdit.Wrappers {
    // Обертка для элемента отображения карты.
    internal class EditViewMapControlWrap : IEditViewMapControlWrap {
        private readonly ILogger<EditViewMapControlWrap> _logger;
        private readonly MapControl _mapControl;
        private readonly ICurrentUserProvider _currentUserProvider;
        /// <summary>
        /// This is set by InitMap, and SetMapPoint does nothing until then. It must be a
        /// MemoryLayer, because SetMapPoint replaces its Features.
        /// </summary>
        private ILayer _taskLayer;
        private LabelStyle _labelStyle;
        private MapPoint? _mapPoint;
        private MapPoint? _oldTaskPoint;
        /// <summary>
        /// The last pointer position in control coordinates, recorded on PointerMoved because the
        /// double-tap handler uses it as the tap location.
        /// </summary>
        private Avalonia.Point _point;

        public EditViewMapControlWrap(ILogger<EditViewMapControlWrap> logger, MapControl mapControl, ICurrentUserProvider currentUserProvider) {
            _logger = logger;
            _mapControl = mapControl;
            _currentUserProvider = currentUserProvider;
            _mapControl.DoubleTapped += MapContolDoubleTapped;
            _mapControl.PointerMoved += MapPanel_PointerMoved;
        }

        /// <summary>
        /// Both values are nullable, so two nulls count as unchanged. The point is equal to the
        /// initial one right after InitMap.
        /// </summary>
        public bool HasChange => !_oldTaskPoint.Equals(_mapPoint);
        public MapControl MapControl => _mapControl;

        public MapPoint? GetMapPoint() => _mapPoint;

        public void InitMap(MapPoint? taskPoint, ILayer taskLayer, LabelStyle taskLabelStyle, IEnumerable<ILayer> layers) {
            _logger.LogDebug(nameof(InitMap));
            foreach (ILayer layer in layers) {
                AddLayer(layer);
            }

            // The task layer is added after the other layers, so it is last in the map's layer
            // list.
            AddLayer(taskLayer);
            _labelStyle = taskLabelStyle;
            _taskLayer = taskLayer;

            _oldTaskPoint = taskPoint;
            _mapPoint = _oldTaskPoint;

            // The parent's height shows whether layout has run. SetMapExtent also sizes its zoom
            // from the parent's bounds.
            if (MapControl.Parent.Bounds.Height > 0) {
                // Если карта уже появилась на экране, то она уже нарисована, установить начальное положение для карты можно сразу.
                SetStartPosition();
            } else {
                // Если события Loaded для карты еще не наступило, нужно дождаться его, чтобы установить начальное положение для карты.
                MapControl.AttachedToVisualTree += MapControlAttachedToVisualTree;
            }
        }

        public void AddLayer(ILayer layer) {
            _logger.LogDebug($"Add layer: {layer.Id} - {layer.Name}");
            _mapControl.Map.Layers.Add(layer);
        }

        public void SetMapPoint(MapPoint taskPoint) {
            _logger.LogDebug($"SetMapPoint: {taskPoint}");
            if (_taskLayer == null) {
                return;
            }

            // X is longitude and Y is latitude, projected to spherical mercator. The layer's
            // features are then replaced, so at most one task point is shown.
            PointFeature pointFeatur = new(SphericalMercator.FromLonLat(taskPoint.X, taskPoint.Y).ToMPoint());
            pointFeatur["name"] = taskPoint.Title;
            pointFeatur.Styles.Add(_labelStyle);
            (_taskLayer as MemoryLayer).Features = new List<IFeature> { pointFeatur };
            _mapPoint = taskPoint;

            // Marking the layer changed and refreshing the control makes the new feature draw at
            // once.
            _taskLayer.DataHasChanged();
            _mapControl.Refresh();
        }

        public event Action<MapPoint> SelectedPointEvent;

        private void SetStartPosition() {
            if (_oldTaskPoint.HasValue) {
                // Если у задания есть точка, то карта смотрит на задание.
                SetMapPoint(_oldTaskPoint.Value);
                MoveToPoint(_oldTaskPoint.Value);
            } else {
                // Иначе карта отображает область текущего пользователя.
                SetMapExtent(_currentUserProvider.GetCurrentUser().MapExtent);
            }
        }

        private async void MapControlAttachedToVisualTree(object sender, Avalonia.VisualTreeAttachmentEventArgs e) {
            _logger.LogDebug(nameof(MapControlAttachedToVisualTree));
            // Нужна задержка, иначе если документ или карта не успеют прогрузиться центровка карты не произойдет.
            await Task.Delay(300);
            SetStartPosition();
            // Unsubscribing here means the start position is set only on the first attachment.
            MapControl.AttachedToVisualTree -= MapControlAttachedToVisualTree;
        }

        /// <summary>
        /// Expects at least four values: minimum longitude, minimum latitude, maximum longitude and
        /// maximum latitude. If the corners project to a zero width or height, the view is left
        /// unchanged.
        /// </summary>
        private void SetMapExtent(double[] mapExtent) {
            (double minX, double minY) = SphericalMercator.FromLonLat(mapExtent[0], mapExtent[1]);
            (double maxX, double maxY) = SphericalMercator.FromLonLat(mapExtent[2], mapExtent[3]);
            MPoint minMPoint = new(minX, minY);
            MPoint maxMPoint = new(maxX, maxY);
            double width = Math.Abs(maxMPoint.X - minMPoint.X);
            double height = Math.Abs(maxMPoint.Y - minMPoint.Y);
            if (width <= 0) {
                return;
            }

            if (height <= 0) {
                return;
            }

            // Fits the box into the parent's size, which gives a centre and a resolution. ZoomOut
            // then moves to a coarser resolution from the map's list.
            ZoomHelper.ZoomToBoudingbox(minMPoint.X, minMPoint.Y, maxMPoint.X, maxMPoint.Y, MapControl.Parent.Bounds.Width, MapControl.Parent.Bounds.Height, out double x, out double y, out double resolution);
            resolution = ZoomHelper.ZoomOut(_mapControl.Map.Resolutions, resolution);
            _mapControl.Navigator.NavigateTo(new MPoint(x, y), resolution);
        }

        private void MoveToPoint(MapPoint value) {
            MPoint roadPoint = SphericalMercator.FromLonLat(value.X, value.Y).ToMPoint();
            // Uses the resolution at index 15, so the map needs at least sixteen resolutions.
            _mapControl.Navigator.NavigateTo(roadPoint, _mapControl.Map.Resolutions[15]);
        }

        private void MapPanel_PointerMoved(object sender, PointerEventArgs e) {
            _point = e.GetPosition(_mapControl);
        }

        private void MapContolDoubleTapped(object sender, Avalonia.Interactivity.RoutedEventArgs e) {
            _logger.LogDebug($"{e?.RoutedEvent?.Name} {_point.X}-{_point.Y}");
            // The position comes from the last PointerMoved event, not from the tap event itself.
            MPoint viewportPostion = new() { X = _point.X, Y = _point.Y };
            MapInfo mapInfo = _mapControl.GetMapInfo(viewportPostion);
            // Takes the world position of the tap before converting to longitude and latitude.
            var mapPoint = mapInfo.WorldPosition;
            MPoint sphmerc = SphericalMercator.ToLonLat(mapPoint);
            // Coordinates keep their sign. An existing task keeps its title; a new one gets a
            // default label.
            _mapPoint = new MapPoint(sphmerc.X, sphmerc.Y, _oldTaskPoint?.Title ?? "Задание тут");
            SetMapPoint(_mapPoint.Value);

            SelectedPointEvent?.Invoke(_mapPoint.Value);
        }

        private double ConvertNegativePoint(double value) => value >= 0d ? value : Math.Abs(value);
    }
}
