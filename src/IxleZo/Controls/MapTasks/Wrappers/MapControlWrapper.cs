/*
 * Wraps a Mapsui map control so tasks are drawn, selected and opened from the map. MapInit must
 * run first: it builds the base, task and overlay layers and subscribes to layer-provider,
 * base-layer and pointer events. Callers then feed task points through PaintTask, and after
 * changes call DataHasChanged to redraw. Map clicks and SelectTask both keep the shared
 * _selectedObjects list in step with each feature's "selected" flag. A double-click on a single
 * selected feature loads that task and opens the edit dialog. A tap turns the last pointer
 * position into a world point and raises TappedPointEvent.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Avalonia;
using Avalonia.Input;

using Mapsui;
using Mapsui.Layers;
using Mapsui.Utilities;
using Mapsui.Extensions;
using Mapsui.Styles;
using Mapsui.UI.Avalonia;
using Mapsui.Projections;

using DesktopCoreLib.Services.LocalizationService;

using IxleZo.Extensions;
using IxleZo.Services.MapServices;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.DialogOpenService;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Services.WindowOwner;
using IxleZo.Controls.RestLayers.ViewModels;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Models.TaskModels.Map;
using IxleZo.Models.TaskModels;
using IxleZo.Tools;

namespace IxleZo.Controls.MapTasks.Wrappers
{
    class MapControlWrapper : IMapControlWrapper, IDisposable
    {
        private readonly ILogger<MapControlWrapper> _logger;
        private readonly IServiceProvider _serviceProvider;
        private readonly MapControl _mapControl;
        private readonly ILayersCreatorService _layersService;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ITasksServiceV2 _tasksService;
        private readonly ITaskModelFabric _taskModelFabric;
        private readonly ILocalizationService _ls;
        private readonly IMapSurferLayersProvider _mapSurferLayersProvider;
        private readonly RestLayersVM _restLayersVM;

        /// <summary>
        /// Created in MapInit, so members that use it must not run before MapInit.
        /// </summary>
        private WritableLayer _tasksLayer;
        /// <summary>
        /// One label style shared by every task feature; it reads the feature's "name" attribute.
        /// </summary>
        private LabelStyle _tasksLabelStyle;

        /// <summary>
        /// Features currently marked with "selected" = true; UnselectAll clears both the flags and
        /// this list.
        /// </summary>
        private ObservableCollection<IFeature> _selectedObjects;
        private IWindowOwner _owner;

        /// <summary>
        /// Passed unchanged to the edit dialog opened on double-click.
        /// </summary>
        private Func<bool, TaskM, Task> _savedEditTaskAction;

        public MapControlWrapper( IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            _logger = serviceProvider.GetRequiredService<ILogger<MapControlWrapper>>();
            _mapControl = serviceProvider.GetRequiredService<MapControl>();
            _layersService = serviceProvider.GetRequiredService<ILayersCreatorService>();
            _currentUserProvider = serviceProvider.GetRequiredService<ICurrentUserProvider>();
            _dialogOpenService = serviceProvider.GetRequiredService<IDialogOpenService>();
            _tasksService = serviceProvider.GetRequiredService<ITasksServiceV2>();
            _taskModelFabric = serviceProvider.GetRequiredService<ITaskModelFabric>();
            _ls = serviceProvider.GetRequiredService<ILocalizationService>();
            _mapSurferLayersProvider = serviceProvider.GetRequiredService<IMapSurferLayersProvider>();
            _restLayersVM = serviceProvider.GetRequiredService<RestLayersVM>();

            _selectedObjects = [];
        }

        public MapControl MapControl => _mapControl;

        public Func<bool, TaskM, Task> SavedEditTaskAction
        { 
            get 
            { 
                return _savedEditTaskAction;
            } 
            set 
            { 
                _savedEditTaskAction = value;
            }
        }

        /// <summary>
        /// Layer order matters: the base map goes in first so it sits beneath the task points, and
        /// the checked overlays are added after it.
        /// </summary>
        public void MapInit( IWindowOwner owner )
        {
            _owner = owner;

            AddLayer(_layersService.CreateBaseMapTmsLayer(_restLayersVM.SelectedBaselayer));

            _tasksLayer = _layersService.CreateMapTasksPointLayer();
            _tasksLabelStyle = CreateLabelStyle();
            AddLayer(_tasksLayer);

            AddCheckedLayers();

            _mapSurferLayersProvider.LayerChecked += MapSurferLayersProviderLayerChecked;
            _restLayersVM.ChangeBaselayer += RestLayersVM_ChangeBaselayer;
            _mapControl.Map.Info += MapInfoHandler;
            _mapControl.DoubleTapped += MapControlDoubleTapped;
            _mapControl.Tapped += MapControlTapped;
            _mapControl.PointerMoved += MapPanel_PointerMoved;

            // Before layout the control's height is not above zero, so the starting extent is
            // applied once the control is attached to the visual tree.
            if (_mapControl.Height > 0)
            {
                SetStartPosition();
            }
            else
            {
                _mapControl.AttachedToVisualTree += MapControlAttachedToVisualTree;
            }
        }

        public void ClearTasksLayer()
        {
            _logger.LogDebug("ClearTasksLayer");
            _tasksLayer.Clear();
        }

        /// <summary>
        /// Lon and Lat are nullable and read with Value, so both must be set. FromLonLat converts
        /// degrees to spherical mercator metres; for example lon 0, lat 0 gives (0, 0). The id,
        /// name and stage attributes are what selection, lookup and labels read later.
        /// </summary>
        public void PaintTask( TaskPoint taskPoint )
        {
            _logger.LogTrace($"PaintTask: {taskPoint.Id} {taskPoint.Title}");

            var pt = SphericalMercator.FromLonLat( taskPoint.Lon.Value, taskPoint.Lat.Value).ToMPoint();
            var pointFeature = new PointFeature(pt) 
            {
                ["id"] = taskPoint.Id,
                ["name"] = taskPoint.Title,
                ["stage"] = taskPoint.AssignedStatus,
            };
            pointFeature.Styles.Add(_tasksLabelStyle);
            // The feature is only added; nothing redraws until DataHasChanged is called.
            _tasksLayer.Add(pointFeature);
        }

        /// <summary>
        /// An unknown id leaves the current selection untouched. A found feature replaces the
        /// selection, and the map is redrawn.
        /// </summary>
        public void SelectTask( long taskId )
        {
            _logger.LogDebug($"SelectTask:{taskId}");

            var feature = FindTaskById( taskId );
            if (feature != null)
            {
                UnselectAll();
                SetSelected(feature);
                DataHasChanged();
            }
        }

        /// <summary>
        /// Removes the feature without a redraw; call DataHasChanged afterwards.
        /// </summary>
        public void RemoveTask( long taskId )
        {
            _logger.LogDebug($"RemoveTask: {taskId}");
            var feature = FindTaskById( taskId );
            if (feature is null)
            {
                return;
            }
            _tasksLayer.TryRemove( feature );
        }

        public void DataHasChanged()
        {
            _logger.LogTrace("DataHasChanged");

            _tasksLayer.DataHasChanged();
            _mapControl.Refresh();
        }

        /// <summary>
        /// Returns [minX, minY, maxX, maxY] in map coordinates, or null while the map has no
        /// extent.
        /// </summary>
        public double[]? GetMapExtent()
        {
            var mapExtent = MapControl.Map.Extent;
            if (mapExtent != null)
            {
                return [mapExtent.MinX,  mapExtent.MinY, mapExtent.MaxX, mapExtent.MaxY];
            }
            return null;
        }

        public event Action<MapPoint>? TappedPointEvent;

        public void Dispose()
        {
            _mapSurferLayersProvider.LayerChecked -= MapSurferLayersProviderLayerChecked;
            _restLayersVM.ChangeBaselayer -= RestLayersVM_ChangeBaselayer;
            _mapControl.AttachedToVisualTree -= MapControlAttachedToVisualTree;
            _mapControl.Map.Info -= MapInfoHandler;
            _mapControl.DoubleTapped -= MapControlDoubleTapped;
            _mapControl.Tapped -= MapControlTapped;
            _mapControl.PointerMoved -= MapPanel_PointerMoved;
        }
   

        #region private

        /// <summary>
        /// Adds a WMS layer for each overlay the provider already reports as visible, so the map
        /// starts in line with those checkboxes.
        /// </summary>
        private void AddCheckedLayers()
        {
            _logger.LogDebug("AddCheckedLayers");
            foreach (var visibleLayer in _mapSurferLayersProvider.GetVisibleLayers())
            {
                var layer = _layersService.CreateLayerMapSurferWMS( null, visibleLayer.Layer );
                AddLayer(layer);
            }
        }

        private void MapSurferLayersProviderLayerChecked(object sender, LayerCheckedEventArgs e)
        {
            _logger.LogDebug($"MapSurferLayersProviderLayerChecked: {e.IsChecked} [{e.Layer.ID}] - {e.Layer.Name}");
            MapHelper.SetVisibleLayer(_layersService, MapControl, e.IsChecked, e.Layer.Layer);
        }

        /// <summary>
        /// A null base layer is ignored. Otherwise the layer named "basemap" is removed and the new
        /// one is inserted at index 0, keeping it beneath the task and overlay layers.
        /// </summary>
        private void RestLayersVM_ChangeBaselayer(object? sender, ActiveMapLayersRestAPI.Models.Result.Baselayer? baselayer)
        {
            if (baselayer == null)
            {
                return;
            }

            _logger.LogDebug($"RestLayersVM_ChangeBaselayer: [{baselayer.Id}] - {baselayer.Name}");
            MapHelper.RemoveLayer(_mapControl, "basemap");
            MapHelper.InsertLayer(_mapControl, _layersService.CreateBaseMapTmsLayer(baselayer), 0);
        }

        private void AddLayer( ILayer layer)
        {
            _logger.LogDebug("AddLayer:" + layer.Name);
            MapHelper.AddLayer(MapControl, layer );
        }

        /// <summary>
        /// The cast unboxes the "id" attribute, so every feature in the layer must hold a boxed
        /// long there. A missing id throws.
        /// </summary>
        private IFeature? FindTaskById( long taskId )
        {
            return _tasksLayer
                .GetFeatures()
                .FirstOrDefault(w => (long)w["id"] == taskId );
        }

        /// <summary>
        /// Acts only when exactly one feature is selected. The task is fetched fresh from the
        /// service before the dialog opens. Because the handler is async void, any failure is
        /// caught here, logged and shown to the user in a message box.
        /// </summary>
        private async void MapControlDoubleTapped(object? sender, TappedEventArgs e)
        {
            _logger.LogDebug("MapControlDoubleTapped");
            if (_selectedObjects.Count == 1)
            {
                var feature = _selectedObjects.FirstOrDefault();
                if (feature is not null && feature["id"] is not null)
                {
                    try
                    {
                        var taskEntity = await _tasksService.GetTask((long)feature["id"]);
                        var taskM = _taskModelFabric.CreateTaskM(taskEntity);

                        await _dialogOpenService.OpenEditTask(taskM, _owner, null, SavedEditTaskAction);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error in MapControlDoubleTapped");

                        await _dialogOpenService.Show(
                            ex.Message, 
                            _ls["Error"],
                            EMessageBoxButton.OK,
                            EMessageBoxImage.Error,
                            _owner.GetWindow());
                    }
                }
            }
        }

        /// <summary>
        /// Used by SelectTask after UnselectAll, so the selection holds this one feature.
        /// </summary>
        private void SetSelected( IFeature obj )
        {
            obj["selected"] = true;
            _selectedObjects.Add(obj);
        }

        private void SetStartPosition()
        {
            MapHelper.SetMapExtent(_mapControl, _currentUserProvider.GetCurrentUser().MapExtent);
        }

        /// <summary>
        /// Any hit on a layer replaces the selection with the hit feature; a click on empty map
        /// only clears it. The map is redrawn either way.
        /// </summary>
        private void MapInfoHandler(object? sender, MapInfoEventArgs e)
        {
            var mapInfo = e.GetMapInfo(new ILayer[] { _tasksLayer });
            if (mapInfo.Layer is not null)
            {
                UnselectAll();
                mapInfo.Feature["selected"] = true;
                _selectedObjects.Add(mapInfo.Feature);
            }
            else
            {
                UnselectAll();
            }

            DataHasChanged();
        }

        /// <summary>
        /// Only flags that are boolean true are reset; the list is then emptied in all cases.
        /// </summary>
        private void UnselectAll()
        {
            foreach (var obj in _selectedObjects)
            {
                object value = obj["selected"];
                if (value is bool boolValue)
                {
                    if (boolValue)
                    {
                        obj["selected"] = false;
                    }
                }
            }
            _selectedObjects.Clear();
        }

        private async void MapControlAttachedToVisualTree( object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            _logger.LogDebug("MapControlAttachedToVisualTree IMapControlWrapper");
            _mapControl.AttachedToVisualTree -= MapControlAttachedToVisualTree;
            // Waits 50 ms after the attach event before applying the current user's stored map
            // extent.
            await Task.Delay(50);
            SetStartPosition();
        }
   

        private LabelStyle CreateLabelStyle()
        {
            var labelStyle = new LabelStyle
            {
                Font = new Font { FontFamily = "Courier New", Bold = false, Italic = false, Size = 14 },
                BackColor = new Brush(Mapsui.Styles.Color.Transparent),
                ForeColor = Mapsui.Styles.Color.White,
                Halo = new Mapsui.Styles.Pen(Mapsui.Styles.Color.DarkSlateGray, 1),
                HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Left,
                VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Bottom,
                WordWrap = LabelStyle.LineBreakMode.TailTruncation,
                LabelColumn = "name",
                CollisionDetection = true
            };
            // Labels show only at resolutions up to this value, taken from the navigator's
            // eleventh resolution entry, so zoomed-out views show points without labels. The
            // navigator must list at least eleven resolutions.
            labelStyle.MaxVisible = ZoomHelper.GetResolutionToZoomIn(_mapControl.Map.Navigator.Resolutions, _mapControl.Map.Navigator.Resolutions[10]);
            return labelStyle;
        }

        /// <summary>
        /// Last pointer position relative to the map control; updated on every move and read by the
        /// tap handler.
        /// </summary>
        private Avalonia.Point _point;
        private void MapPanel_PointerMoved(object? sender, PointerEventArgs e)
        {
            _point = e.GetPosition(_mapControl);
        }

        /// <summary>
        /// The tap position comes from the stored pointer position, not from the event arguments.
        /// The screen point is converted to world coordinates, then passed through GetNormalPoint;
        /// its first two values and the localized "SelectedPoint" label form the reported point.
        /// </summary>
        private void MapControlTapped(object? sender, TappedEventArgs e)
        {
            var screenPosition = new Mapsui.Manipulations.ScreenPosition(_point.X, _point.Y);

            _logger.LogInformation($"Tapped map control: {screenPosition}");

            var mapInfo = _mapControl.GetMapInfo(screenPosition, new ILayer[] { _tasksLayer });

            var point = _mapControl.Map.Navigator.Viewport.ScreenToWorld(mapInfo.ScreenPosition).GetNormalPoint();
            var mapPoint = new MapPoint(point[0], point[1], _ls["SelectedPoint"]);

            TappedPointEvent?.Invoke(mapPoint);
        }

        #endregion
    }
}
