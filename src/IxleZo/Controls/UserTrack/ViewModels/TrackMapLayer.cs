/*
 * Draws a user's track on a Mapsui map as three layers: a line through every point, a layer of
 * control points labelled with their time, and one highlighted current point with an icon and full
 * timestamp. The constructor adds the line and control-point layers and subscribes to pointer and
 * tap events, and callers then push data through the Redraw methods. A tap is resolved against the
 * control-point layer using the position last recorded by the pointer-move handler, and the hit
 * feature's stored id is raised through CurrentPointChanged. Dispose only unsubscribes the
 * handlers, so the layers stay on the map.
 */
using Avalonia.Input;
using Mapsui.Nts;
using IxleZo.Controls.UserTrack.Events;
using IxleZo.Controls.UserTrack.Models;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts.Extensions;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI.Avalonia;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxleZo.Controls.UserTrack.ViewModels
{
  internal class TrackMapLayer : IDisposable
  {
    private const String _trackLayerName = "track";
    private const String _pointLayerName = "trackPoint";
    private const String _trackPointsLayerName = "trackPoints";
    /// <summary>
    /// Key under which each control-point feature stores its TrackPoint.MapId; both tap handling
    /// and the selection lookup read it back.
    /// </summary>
    private const String MAP_ID = "MapId";
    /// <summary>
    /// Attribute that holds the label text; CreateLabelStyle points LabelColumn at it.
    /// </summary>
    private const String LABEL_NAME = "name";

    private readonly WritableLayer _trackLayer;
    private readonly WritableLayer _trackPointsLayer;
    private readonly MapControl _map;

    /// <summary>
    /// Last pointer position relative to the map control, written on every pointer move and read
    /// when a tap arrives.
    /// </summary>
    private Avalonia.Point _point;

    public event EventHandler<TrackPointSelectedEventArgs> CurrentPointChanged;
    public event EventHandler<Geo4MeUserSelectedEventArgs> CurrentUserChanged;

    public TrackMapLayer(
      MapControl map)
    {
      _map = map;

      _trackLayer = new WritableLayer
      {
        Name = _trackLayerName,
        Style = GetVectorStyle()
      };

      _trackPointsLayer = new WritableLayer
      {
        Name = _trackPointsLayerName,
        Style = GetPointVectorStyle()
      };

      // Layers render in the order they are added, so the control points are drawn above the route
      // line.
      _map.Map.Layers.Add(_trackLayer);
      _map.Map.Layers.Add(_trackPointsLayer);

      _map.Tapped += MapTapped;
      _map.PointerMoved += MapPanel_PointerMoved;
    }


    /// <summary>
    /// Replaces the route with a single line through all given points in their enumeration order,
    /// projected from longitude and latitude to spherical Mercator; an empty sequence leaves the
    /// layer empty, and DataHasChanged asks the map to repaint.
    /// </summary>
    public void RedrawTrack(
      IEnumerable<TrackPoint> trackPoints)
    {
      _trackLayer.Clear();

      // Materialised once so that Any and the line projection do not enumerate the source twice.
      List<TrackPoint> lstTrackPoints = trackPoints.ToList();

      if (lstTrackPoints.Any())
      {
        _trackLayer.Add(MapTrackPointsToLine(lstTrackPoints));
      }

      _trackLayer.DataHasChanged();
    }

    /// <summary>
    /// Rebuilds the control-point layer from only the points flagged IsControlPoint; all other
    /// points appear solely as part of the route line.
    /// </summary>
    public void RedrawTrackPoints(
      IEnumerable<TrackPoint> trackPoints)
    {
      _trackPointsLayer.Clear();

      foreach (TrackPoint trackPoint in 
        trackPoints.Where(w=> w.IsControlPoint).ToList())
      {
        GeometryFeature mapPoint = MakeMapTrackPoint(trackPoint);

        _trackPointsLayer.Add(mapPoint);
      }
      _trackPointsLayer.DataHasChanged();
    }

    public void RedrawSelectedTrackPoint(TrackPoint newTrackPoint)
    {
      if (newTrackPoint == null)
      {
        return;
      }

      // MAP_ID holds the value set in MakeMapTrackPoint, so its string form parses back to the
      // same Guid; only this layer is searched, so a point that is not a control point is never
      // found and the view stays where it is.
      IFeature featureItem = _trackPointsLayer.GetFeatures()
        .FirstOrDefault(w => Guid.Parse(w[MAP_ID].ToString()) == newTrackPoint.MapId);

      if (featureItem != null)
      {
        _map.Map.Navigator.CenterOnAndZoomTo(
          (featureItem as GeometryFeature).Geometry.Centroid.ToMPoint(),
          _map.Map.Navigator.Resolutions[15]);
      }
    }

    public void RedrawCurrentPoint(
      TrackPoint currentPoint)
    {
      // Removing the previous layer by name before adding a new one keeps at most one
      // current-point layer on the map, and passing null just clears the marker.
      ILayer layer = _map.Map.Layers
        .FirstOrDefault(w =>w.Name == _pointLayerName);

      if (layer != null)
      {
        _map.Map.Layers.Remove(layer);
      }

      if (currentPoint != null)
      {
        GeometryFeature mapPoint = MapTrackPointToObject(currentPoint);

        var pointsLayer = new MemoryLayer
        {
          Name = _pointLayerName,
          Style = CreateLabelStyle()
        };

        // The feature carries the icon style while the layer style supplies the label, so the
        // marker shows both the image and the full timestamp.
        mapPoint.Styles.Add(CreateBitmapStyle("Images.location.png", 0.7));

        pointsLayer.Features = new List<IFeature> { mapPoint };

        _map.Map.Layers.Add(pointsLayer);
      }
    }

    public void Dispose()
    {
      _map.Tapped -= MapTapped;
      _map.PointerMoved -= MapPanel_PointerMoved;
    }

    private ImageStyle CreateBitmapStyle(
      String embeddedResourcePath, 
      Double scale)
    {
      // Resolves the image embedded in this assembly to a bitmap id that the symbol style refers
      // to.
      var bitmapId = "embedded://" + typeof(TrackMapLayer).Assembly.GetName().Name + "." + embeddedResourcePath;
      return new ImageStyle
        {
          Image = bitmapId,
          SymbolScale = scale,
          Offset = new Offset(0, 32)
      };
    }

    private GeometryFeature MapTrackPointsToLine(
      IEnumerable<TrackPoint> trackPoints)
    {
      return new GeometryFeature(
        new LineString(
          trackPoints.Select(point =>
            SphericalMercator.FromLonLat(
              point.Longitude, 
              point.Latitude)
            .ToCoordinate()).ToArray()));
    }

    private GeometryFeature MakeMapTrackPoint(
      TrackPoint point)
    {
      var mapPoint = new Point(
        (SphericalMercator.FromLonLat(
          point.Longitude, 
          point.Latitude)).ToCoordinate());

      var feature = new GeometryFeature(mapPoint);
      feature[MAP_ID] = point.MapId;
      // Short label of day, month, hour and minute without the year; the current-point marker uses
      // a longer format that includes the year.
      feature[LABEL_NAME] = point.PointDateTime.ToString("dd.MM HH.mm");
      feature.Styles.Add(CreateLabelStyle());

      return feature;
    }

    private GeometryFeature MapTrackPointToObject(
      TrackPoint trackPoint)
    {
      var point = new Point(
        (SphericalMercator.FromLonLat(
          trackPoint.Longitude, 
          trackPoint.Latitude)).ToCoordinate());

      var feature = new GeometryFeature(point);

      feature[LABEL_NAME] = trackPoint.PointDateTime.ToString("dd.MM.yyyy HH:mm");

      return feature;
    }

    private void OnCurrentPointChanged(
      Guid mapId)
    {
      CurrentPointChanged?.Invoke(this, 
        new TrackPointSelectedEventArgs(mapId));
    }

    private void OnCurrentUserChanged(
      Int32 userId)
    {
      CurrentUserChanged?.Invoke(this, 
        new Geo4MeUserSelectedEventArgs(userId));
    }

    private LabelStyle CreateLabelStyle() 
    {
      return new LabelStyle
      {
        Font = new Font() { FontFamily = "Arial", Bold = false, Italic = true, Size = 12 },
        BackColor = new Brush(Color.Transparent),
        ForeColor = Color.White,
        Halo = new Pen(Color.DarkSlateGray, 1),
        HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Left,
        VerticalAlignment = LabelStyle.VerticalAlignmentEnum.Bottom,
        WordWrap = LabelStyle.LineBreakMode.TailTruncation,
        LabelColumn = LABEL_NAME,
        CollisionDetection = true
      };
    }

    private VectorStyle GetPointVectorStyle()
    {
      return new SymbolStyle
      {
        SymbolScale = 0.5,
        Fill = new Brush(new Color(50, 127, 190, 255)),
        Outline = new Pen(new Color(255, 255, 255, 240), 2)
      };
    }

    private VectorStyle GetVectorStyle()
    {
      return new VectorStyle
      {
        Fill = new Brush(new Color(126, 214, 214, 180)),
        Line = new Pen(new Color(50, 127, 190, 240), 2),
        Outline = new Pen(new Color(255, 255, 255, 240), 2),
      };
    }

    private void MapPanel_PointerMoved(object sender,PointerEventArgs e)
    {
      _point = e.GetPosition(_map);
    }

    private void MapTapped(object sender, TappedEventArgs e)
    {
      // The tap event's own position is not used; the point comes from the latest PointerMoved,
      // and before any pointer movement it is the default of zero.
      var screenPosition = new Mapsui.Manipulations.ScreenPosition(_point.X, _point.Y);

      var info = _map.GetMapInfo(screenPosition, new ILayer[] { _trackPointsLayer });

      // Only hits on the control-point layer raise an event; hits on the current-point layer are
      // ignored even though it is also a map-info layer.
      if (info.Layer == _trackPointsLayer)
      {
        if (info.Feature != null)
        {
          Object mapIdValue = info.Feature[MAP_ID];

          // The unboxing cast holds because every feature in this layer got its MAP_ID from
          // MakeMapTrackPoint.
          OnCurrentPointChanged((Guid)mapIdValue);
        }
      }

      return;
    }
  }
}
