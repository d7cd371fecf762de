/*
 * Wraps a Mapsui Avalonia MapControl for task work: Init adds a basemap, a task point layer, a
 * photo point layer, a video track layer and the currently visible MapSurfer WMS layers, then
 * positions the view right away or once the control is attached. The pointer position recorded on
 * each move is what the tap and double-tap handlers hit-test against the photo and track layers. A
 * double-tap either raises SelectedFileEvent for a hit photo or track, or moves the task point and
 * raises SelectedPointEvent. A tap clears highlights and raises TappedPointEvent, and the map Info
 * event highlights the hit feature. Dispose detaches the handlers attached in the constructor and
 * Init.
 */
using Avalonia.Layout;
using IxleZo.Controls.RestLayers.ViewModels;
using IxleZo.Extensions;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.Map;
using IxleZo.Models.VideoViewer;
using IxleZo.Services.MapServices;
using IxleZo.Services.MapSurfer;
using IxleZo.Tools;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Microsoft.Extensions.Logging;
using MapsuiLayerEdit;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Controls.Mixins;
using Avalonia.Input;
using ActiveMapLayersRestAPI.Models.Result;
using CerebellumRestLib.Queries.Providers.Abstract;
using DesktopCoreLib.Services.LocalizationService;
using Mapsui.Nts.Extensions;
using NetTopologySuite.Geometries;

namespace IxleZo.Services.MapControlWrapper
{
    class MapControlWrapper : IMapControl
    {
        private readonly ILogger<MapControlWrapper> _logger;
        private readonly Mapsui.UI.Avalonia.MapControl _mapControl;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IMapSurferLayersProvider _mapSurferLayersProvider;
        private readonly ILayersCreatorService _layersService;
        private readonly RestLayersVM _restLayersVM;
        private readonly ILocalizationService _ls;

        /// <summary>
        /// Created in Init and read as MemoryLayer by SetMapPoint; it holds at most the one current
        /// task point.
        /// </summary>
        private ILayer _taskLayer;
        /// <summary>
        /// Read as WritableLayer; each feature carries "id", "distanceType" and "Selected"
        /// attributes.
        /// </summary>
        private ILayer _photoPointsLayer;
        /// <summary>
        /// Read as WritableLayer; each track feature carries "id" and "Selected".
        /// </summary>
        private ILayer _videoTrackLayer;
        private LabelStyle _labelStyle;

        /// <summary>
        /// The point shown now; it starts as the point passed to Init and changes on SetMapPoint or
        /// a double-tap.
        /// </summary>
        private MapPoint? _mapPoint;
        /// <summary>
        /// The point passed to Init, kept to compare against in HasChange.
        /// </summary>
        private MapPoint? _oldTaskPoint;
        /// <summary>
        /// Last pointer position in control coordinates, set on every pointer move and used by both
        /// tap handlers as the hit position.
        /// </summary>
        private Avalonia.Point _point;
        private Mapsui.MPoint _currentCursorPosition;
        private Mapsui.MPoint _currentScreenCursorPosition;
        private EMapActionMode _currentCursor;
        /// <summary>
        /// Only the three info layers that exist, so hit-tests before Init search nothing instead
        /// of null entries.
        /// </summary>
        private IEnumerable<ILayer> InfoLayers => new[] { _taskLayer, _photoPointsLayer, _videoTrackLayer }.Where(w => w != null);

        /// <summary>
        /// Nullable equality: true only when the current point differs from the initial one.
        /// Example: Init(null) followed by a double-tap gives null vs a value, so true; two nulls
        /// give false.
        /// </summary>
        public bool HasChange => !_oldTaskPoint.Equals(_mapPoint);

        public Mapsui.UI.Avalonia.MapControl MapControl => _mapControl;

        public event Action<MapPoint> SelectedPointEvent;
        public event Action<MapPoint> TappedPointEvent;
        public event Action<Int32> SelectedFileEvent;

        public MapControlWrapper(ILogger<MapControlWrapper> logger, Mapsui.UI.Avalonia.MapControl mapControl, ICurrentUserProvider currentUserProvider, IMapSurferLayersProvider mapSurferLayersProvider,
            ILayersCreatorService layersService, RestLayersVM restLayersVM, ILocalizationService ls)
        {
            _logger = logger;
            _mapControl = mapControl;
            _currentUserProvider = currentUserProvider;
            _mapSurferLayersProvider = mapSurferLayersProvider;
            _layersService = layersService;
            _restLayersVM = restLayersVM;

            _mapControl.DoubleTapped += MapControlDoubleTapped;
            _mapControl.PointerMoved += MapPanel_PointerMoved;
            _mapControl.Tapped += MapControlTapped;

            _ls = ls;
        }

        public MapPoint? GetMapPoint() => _mapPoint;

        /// <summary>
        /// The layers are added in order basemap, task, photo points, video track, then the checked
        /// WMS layers. If the control already has a height it is laid out and is positioned now;
        /// otherwise positioning waits for the attach event.
        /// </summary>
        public void Init(MapPoint? taskPoint)
        {
            _logger.LogDebug("InitMap");

            // basemap
            AddLayer(_layersService.CreateBaseMapTmsLayer(_restLayersVM.SelectedBaselayer));

            // task
            _taskLayer = _layersService.CreateTaskPointLayer();
            AddLayer(_taskLayer);

            // photo points
            _photoPointsLayer = _layersService.CreateTaskPhotoPointsLayer();
            AddLayer(_photoPointsLayer);

            // Video track layer
            _videoTrackLayer = _layersService.CreateVideoTrackLayer();
            AddLayer(_videoTrackLayer);

            _labelStyle = GetLabelStyle();

            // Both fields start equal, so HasChange is false until the point moves.
            _oldTaskPoint = taskPoint;
            _mapPoint = _oldTaskPoint;

            _mapControl.Info += OnMapInfo;
            AddCheckedLayers();
            _mapSurferLayersProvider.LayerChecked += MapSurferLayersProviderLayerChecked;
            _restLayersVM.ChangeBaselayer += RestLayersVM_ChangeBaselayer;

            if (MapControl.Height > 0)
            {
                SetStartPosition();
                return;
            }

            MapControl.AttachedToVisualTree += MapControlAttachedToVisualTree;
        }

        /// <summary>
        /// Отобрадить точку на карте
        /// </summary>
        public void SetMapPoint(MapPoint taskPoint)
        {
            _logger.LogDebug($"SetMapPoint: {taskPoint.X} {taskPoint.Y}");

            if (_taskLayer == null)
                return;

            var sphericalMercatorCoordinate = SphericalMercator.FromLonLat(taskPoint.X, taskPoint.Y);
            var point = new PointFeature(sphericalMercatorCoordinate.ToMPoint());
            // The "name" attribute is the column the label style reads, so the title is drawn as
            // the label.
            point["name"] = taskPoint.Title;
            point.Styles.Add(_labelStyle);

            (_taskLayer as MemoryLayer).Features = new List<IFeature>() { point };
            _mapPoint = taskPoint;
            _taskLayer.DataHasChanged();
            MapControl.Refresh();
        }
        
        /// <summary>
        /// Appends, so repeated calls for the same photo add duplicate points. Photos without an
        /// EXIF point are skipped. DistanceType 1 picks the green image and any other value the red
        /// one.
        /// </summary>
        public void SetPhotoPointInMap(PhotoFileM photo, bool mapRepaint = false)
        {
            _logger.LogDebug($"SetPhotoPointInMap: {photo.Id}");

            if (_photoPointsLayer == null || photo.ExifPoint == null)
                return;

            var sphericalMercatorCoordinate = SphericalMercator.FromLonLat(photo.ExifPoint.Lon, photo.ExifPoint.Lat);
            var point = new PointFeature(sphericalMercatorCoordinate.ToMPoint());
            point["id"] = photo.Id;
            // Stored so that the tap and Info handlers can rebuild the right unselected style
            // later.
            point["distanceType"] = photo.DistanceType;
            point.Styles.Add(CreatePointStyle(photo.DistanceType == 1));

            (_photoPointsLayer as WritableLayer).Add(point);
            _photoPointsLayer.DataHasChanged();
            MapControl.Refresh();
        }

        /// <summary>
        /// The file Description is expected to hold a VideoRecordInfoM as JSON. Blank text, a parse
        /// error or fewer than two points all draw nothing, since a line needs at least two
        /// vertices.
        /// </summary>
        public void SetVideoTrackInMap(FileM video, bool mapRepaint = false)
        {
            _logger.LogDebug($"SetVideoTrackInMap: {video.Id}");

            VideoRecordInfoM videoRecord = null;
            
            try
            {
                videoRecord = string.IsNullOrWhiteSpace(video.Description) ? null : JsonConvert.DeserializeObject<VideoRecordInfoM>(video.Description);
            }
            catch(Exception ex)
            {
                _logger.LogError(ex, "Ошибка при десериализации поля Description файла");
            }

            if (videoRecord == null || videoRecord.Points.Count() < 2)
                return;

            // Each recorded longitude/latitude is projected to spherical mercator and all of them
            // are joined in recorded order as one LineString.
            var trackFeature = new GeometryFeature(new LineString(videoRecord.Points.Select(w => SphericalMercator.FromLonLat(w.Lon, w.Lat).ToCoordinate()).ToArray()));
            trackFeature["id"] = video.Id;

            (_videoTrackLayer as WritableLayer).Add(trackFeature);
            _videoTrackLayer.DataHasChanged();
            MapControl.Refresh();
        }

        /// <summary>
        /// Requires a current point; with none, .Value throws InvalidOperationException.
        /// </summary>
        public void RaiseTaskPointChange()
        {
            SelectedPointEvent?.Invoke(_mapPoint.Value);
        }

        /// <summary>
        /// Centers on the point, taken as longitude/latitude, and zooms to the resolution at index
        /// 15 of the navigator's list, so that list must have at least 16 entries.
        /// </summary>
        public void MoveToPoint(MapPoint value)
        {
            var sphericalMercatorCoordinate = SphericalMercator.FromLonLat(value.X, value.Y);
            var centerPoint = sphericalMercatorCoordinate.ToMPoint();
            _mapControl.Map.Navigator.CenterOnAndZoomTo(centerPoint, _mapControl.Map.Navigator.Resolutions[15]);
        }

        public void AddLayer(ILayer layer)
        {
            _logger.LogDebug($"Add layer: {layer.Id} - {layer.Name}");
            MapHelper.AddLayer(MapControl, layer);
        }

        /// <summary>
        /// Detaches every handler attached in the constructor and Init, then disposes the wrapped
        /// control.
        /// </summary>
        public void Dispose()
        {
            _mapSurferLayersProvider.LayerChecked -= MapSurferLayersProviderLayerChecked;
            _restLayersVM.ChangeBaselayer -= RestLayersVM_ChangeBaselayer;
            _mapControl.DoubleTapped -= MapControlDoubleTapped;
            _mapControl.PointerMoved -= MapPanel_PointerMoved;
            _mapControl.Tapped -= MapControlTapped;
            _mapControl.Info -= OnMapInfo;
            _mapControl.Dispose();
            MapControl.AttachedToVisualTree -= MapControlAttachedToVisualTree;
        }

        /// <summary>
        /// Returns [MinX, MinY, MaxX, MaxY] in map (projected) coordinates, or null when the map
        /// has no extent yet.
        /// </summary>
        public double[] GetMapExtent()
        {
            var extent = MapControl.Map.Extent;

            if (extent != null)
            {
                return new double[]
                    {
                        extent.MinX, extent.MinY, extent.MaxX, extent.MaxY
                    };
            }

            return null;
        }

        /// <summary>
        /// Any mode other than None makes double-taps do nothing.
        /// </summary>
        public void ChangeCursor(EMapActionMode cursor)
        {
            _currentCursor = cursor;
        }
        
        public EMapActionMode CurrentCursor => _currentCursor;

        #region private

        // Показать скрыть слои в карте
        private void MapSurferLayersProviderLayerChecked(object sender, LayerCheckedEventArgs e)
        {
            _logger.LogDebug($"MapSurferLayersProviderLayerChecked: {e.IsChecked} [{e.Layer.ID}] - {e.Layer.Name}");
            // Shows or hides the WMS layer for the MapSurfer layer whose check state changed.
            MapHelper.SetVisibleLayer(_layersService, MapControl, e.IsChecked, e.Layer.Layer);
        }

        /// <summary>
        /// Swaps the basemap in place: the old one is removed by the id "basemap" and the new one
        /// is inserted at index 0, so it stays below the other layers. A null selection keeps the
        /// current basemap.
        /// </summary>
        private void RestLayersVM_ChangeBaselayer(object sender, Baselayer baselayer)
        {
            if (baselayer == null) return;

            _logger.LogDebug($"RestLayersVM_ChangeBaselayer: [{baselayer.Id}] - {baselayer.Name}");

            MapHelper.RemoveLayer(_mapControl, "basemap");
            MapHelper.InsertLayer(_mapControl, _layersService.CreateBaseMapTmsLayer(baselayer), 0);
        }

        // Установка активных слоев MapSurfer.Net
        private void AddCheckedLayers()
        {
            _logger.LogDebug($"AddCheckedLayers");
            // Runs once during Init, so layers checked later arrive through the LayerChecked
            // handler instead.
            foreach (var layer in _mapSurferLayersProvider.GetVisibleLayers())
            {
                var mapLayer = _layersService.CreateLayerMapSurferWMS(null, layer.Layer);
                AddLayer(mapLayer);
            }
        }

        /// <summary>
        /// Стиль маркера на карте
        /// </summary>
        private LabelStyle GetLabelStyle()
        {
            // LabelColumn "name" matches the attribute that SetMapPoint sets on the task point.
            var labelStyle = new LabelStyle()
            {
                Font = new Mapsui.Styles.Font { FontFamily = "Courier New", Bold = false, Italic = false, Size = 14 },
                BackColor = new Mapsui.Styles.Brush(Mapsui.Styles.Color.Transparent),
                ForeColor = Mapsui.Styles.Color.White,
                Halo = new Mapsui.Styles.Pen(Mapsui.Styles.Color.Black, 1),
                HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Center,
                VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Bottom,
                WordWrap = LabelStyle.LineBreakMode.TailTruncation,
                MaxVisible = 10,
                LabelColumn = "name",
                CollisionDetection = true,
            };

            return labelStyle;
        }

        /// <summary>
        /// With an initial task point the map shows it and zooms to it; otherwise it fits the
        /// current user's stored map extent.
        /// </summary>
        private void SetStartPosition()
        {
            if (_oldTaskPoint.HasValue)
            {
                SetMapPoint(_oldTaskPoint.Value);
                MoveToPoint(_oldTaskPoint.Value);
            }
            else
            {
                MapHelper.SetMapExtent(MapControl, _currentUserProvider.GetCurrentUser().MapExtent);
            }
        }

        /// <summary>
        /// async void, so an exception thrown after the await is not seen by whoever raised the
        /// event. Positioning runs 100 ms after the control is attached rather than inside the
        /// handler.
        /// </summary>
        private async void MapControlAttachedToVisualTree(object sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            _logger.LogDebug("MapControlAttachedToVisualTree IMapControl");
            await Task.Delay(100);
            SetStartPosition();
        }

        private void MapPanel_PointerMoved(object sender, Avalonia.Input.PointerEventArgs e)
        {
            _point = e.GetPosition(_mapControl);
        }

        /// <summary>
        /// A hit on a photo point or track raises SelectedFileEvent with the feature's "id" and
        /// stops there. Any other spot becomes the new task point: it is shown and centered, then
        /// SelectedPointEvent is raised.
        /// </summary>
        private void MapControlDoubleTapped(object sender, RoutedEventArgs e)
        {
            _logger.LogDebug($"{e?.RoutedEvent?.Name} {_point.X}-{_point.Y}");

            var screenPoint = new Mapsui.Manipulations.ScreenPosition(_point.X, _point.Y);
            var info = _mapControl.GetMapInfo(screenPoint, InfoLayers);            

            if (_currentCursor != EMapActionMode.None)
                return;

            if (info.Layer == _photoPointsLayer)
            {
                var feature = info.Feature as PointFeature;
                SelectedFileEvent?.Invoke(Convert.ToInt32(feature["id"]));
                return;                
            }

            if(info.Layer == _videoTrackLayer)
            {
                var feature = info.Feature as GeometryFeature;
                SelectedFileEvent?.Invoke(Convert.ToInt32(feature["id"]));
                return;
            }

            // The screen hit position is turned into world coordinates, and the first two values
            // of GetNormalPoint are used as the MapPoint's X and Y.
            double[] point = _mapControl.Map.Navigator.Viewport.ScreenToWorld(info.ScreenPosition).GetNormalPoint();

            _mapPoint = new MapPoint(point[0], point[1], _ls["SelectedPoint"]);

            SetMapPoint(_mapPoint.Value);
            MoveToPoint(_mapPoint.Value);
            SelectedPointEvent?.Invoke(_mapPoint.Value);
        }

        /// <summary>
        /// A tap that hits neither file layer resets every photo point to its distance-based icon
        /// and strips track styles, undoing any Info highlight. TappedPointEvent is raised on every
        /// tap, whether or not a feature was hit.
        /// </summary>
        private void MapControlTapped(object sender, TappedEventArgs e)
        {
            var screenPoint = new Mapsui.Manipulations.ScreenPosition(_point.X, _point.Y);

            _logger.LogInformation($"Tapped map control: {screenPoint}");

            var info = _mapControl.GetMapInfo(screenPoint, InfoLayers);

            if (info.Layer != _photoPointsLayer && info.Layer != _videoTrackLayer)
            {
                foreach (IFeature feature in (_photoPointsLayer as WritableLayer).GetFeatures())
                {
                    feature["Selected"] = false;
                    feature.Styles.Clear();
                    feature.Styles.Add(CreatePointStyle(Convert.ToInt32(feature["distanceType"]) == 1));

                    _photoPointsLayer.DataHasChanged();
                    MapControl.Refresh();
                }

                foreach (IFeature feature in (_videoTrackLayer as WritableLayer).GetFeatures())
                {
                    feature["Selected"] = false;
                    feature.Styles.Clear();

                    _videoTrackLayer.DataHasChanged();
                    MapControl.Refresh();
                }
            }            

            double[] point = _mapControl.Map.Navigator.Viewport.ScreenToWorld(info.ScreenPosition).GetNormalPoint();

            var mapPoint = new MapPoint(point[0], point[1], _ls["SelectedPoint"]);

            TappedPointEvent?.Invoke(mapPoint);
        }

        /// <summary>
        /// Treats each point's X and Y as longitude/latitude and builds one projected LineString in
        /// input order.
        /// </summary>
        private GeometryFeature MapTrackPointsToLine(IEnumerable<PointFeature> trackPoints)
        {
            return new GeometryFeature(new LineString(trackPoints.Select(point => SphericalMercator.FromLonLat(point.Point.X, point.Point.Y).ToCoordinate()).ToArray()));
        }

        /// <summary>
        /// Single selection per layer: every feature in the hit layer is reset first, then only the
        /// hit feature gets the highlight style. Layers are matched by their Name, "PhotoPoints" or
        /// "VideoTracks".
        /// </summary>
        private void OnMapInfo(object sender, MapInfoEventArgs e)
        {
            if ((e.GetMapInfo(InfoLayers)?.Layer?.Name == "PhotoPoints") && e.GetMapInfo(InfoLayers)?.Feature != null)
            {
                foreach (IFeature feature in (_photoPointsLayer as WritableLayer).GetFeatures())
                {
                    feature["Selected"] = false;
                    feature.Styles.Clear();
                    feature.Styles.Add(CreatePointStyle(Convert.ToInt32(feature["distanceType"]) == 1));
                }

                IFeature info = e.GetMapInfo(InfoLayers).Feature;
                info["Selected"] = true;
                info.Styles.Clear();
                info.Styles.Add(CreateSelectionStyle());

                _photoPointsLayer.DataHasChanged();
                MapControl.Refresh();
            }

            if ((e.GetMapInfo(InfoLayers)?.Layer?.Name == "VideoTracks") && e.GetMapInfo(InfoLayers)?.Feature != null)
            {
                foreach (IFeature feature in (_videoTrackLayer as WritableLayer).GetFeatures())
                {
                    feature["Selected"] = false;
                    feature.Styles.Clear();
                }

                IFeature info = e.GetMapInfo(InfoLayers).Feature;
                info["Selected"] = true;
                info.Styles.Clear();
                info.Styles.Add(GetVectorStyle());

                _photoPointsLayer.DataHasChanged();
                MapControl.Refresh();
            }
        }

        /// <summary>
        /// near selects the green photo icon, otherwise red; the blue icon is kept for selection.
        /// </summary>
        private ImageStyle CreatePointStyle(bool near)
        {
            string image;

            if (near)
                image = GetBitmapIdForFile("./Images/photo_green.png");
            else
                image = GetBitmapIdForFile("./Images/photo_red.png");

            return new ImageStyle
            {
                Image = image,
                SymbolScale = 1.0
            };
        }

        private IStyle CreateSelectionStyle()
        {                        
            return new ImageStyle
            {
                Image = GetBitmapIdForFile("./Images/photo_blue.png"),
                SymbolScale = 1.0
            };
        }

        /// <summary>
        /// Line style used to highlight a selected track: a single pen 2 units wide.
        /// </summary>
        private Mapsui.Styles.VectorStyle GetVectorStyle()
        {
            return new VectorStyle
            {
                Line = new Pen
                {
                    Color = new Mapsui.Styles.Color(0, 191, 255, 255),
                    Width = 2,
                }
            };
        }

        /// <summary>
        /// The image file as the map's image source; the map loads and caches it on first use.
        /// </summary>
        private string GetBitmapIdForFile(string imagePath)
        {
            // Path.GetFullPath resolves the relative path against the process's current directory,
            // not the application base directory.
            return "file://" + Path.GetFullPath(imagePath);
        }
        #endregion
    }
}
