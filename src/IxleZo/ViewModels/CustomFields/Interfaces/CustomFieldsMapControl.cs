/*
 * Draws geometry values of custom fields on a Mapsui map and lets the user create, move and
 * reshape them with the pointer. Point, line and polygon values each go in their own writable
 * layer, draggable vertex handles go in a fourth layer, and shapes being drawn are previewed in a
 * fifth layer. Init must run before anything else: it stores the map control wrapper, styles the
 * layers, adds four of them to the map and subscribes the pointer, tap, double tap and info
 * handlers, which Dispose unsubscribes. ChangeCursor picks the selected field and the action mode.
 * The handlers then use that mode together with the shared cursor positions, clicked coordinates
 * and drag target. Results go out through the EditedGeom and CreatedGeom callbacks as a field id
 * and a feature, and every feature is tagged with its field id so it can be found again.
 */
using IxleZo.Models.CustomFields;
using IxleZo.Models.TaskModels.CustomFields;
using IxleZo.Services.MapControlWrapper;
using IMapControl = IxleZo.Services.MapControlWrapper.IMapControl;
using IxleZo.ViewModels.CustomFields.Tools;
using DesktopCoreLib.Models.Enums;
using MapsuiLayerEdit;
using MapsuiLayerEdit.Extensions;
using Microsoft.Extensions.Logging;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts.Extensions;
using Mapsui.Styles;
using NetTopologySuite.Geometries;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Mapsui.Nts;
using Mapsui.UI;
using Newtonsoft.Json.Linq;
using Point = NetTopologySuite.Geometries.Point;
using Mapsui.UI.Avalonia.Extensions;
using DynamicData;
using Mapsui.Manipulations;
using Mapsui.Rendering;

namespace IxleZo.ViewModels.CustomFields.Interfaces
{
    /// <summary>
    /// All handlers share one selected field, one list of clicked coordinates and one drag target,
    /// so only one shape is drawn or edited at a time.
    /// </summary>
    internal class CustomFieldsMapControl : ICustomFieldsMapControl, IDisposable
    {
        /// <summary>
        /// Attribute key holding the owning field's id on every feature this class adds.
        /// GetGeometryFeature reads it back through int.Parse, so lookups depend on the key being
        /// present.
        /// </summary>
        private const string CUSTOM_FIELD_ID = "CustomFieldId";
        /// <summary>
        /// Attribute key on each vertex handle. RebuildEditGeomByVertexes groups handles by it into
        /// separate lines or polygons.
        /// </summary>
        private const string GEOM_NUM_NAME = "geomNum";
        /// <summary>
        /// Attribute key on each vertex handle giving its position. RebuildEditGeomByVertexes sorts
        /// handles by it before rebuilding the shape.
        /// </summary>
        private const string ORDER_NAME = "order";
        private readonly ILogger<CustomFieldsMapControl> _logger;
        private readonly IGeometryStyles _geometryStyles;
        private readonly WritableLayer _lineLayer;
        private readonly WritableLayer _pointLayer;
        private readonly WritableLayer _polygonLayer;
        private readonly WritableLayer _vertexesLayer;
        private readonly WritableLayer _createGeomLayer;
        /// <summary>
        /// Set only by Init. Every other public method and handler dereferences it, so Init must be
        /// called first.
        /// </summary>
        private IMapControl? _mapControl;
        /// <summary>
        /// Field being drawn or edited. ChangeCursor sets it, and finishing a line or polygon by
        /// double tap clears it back to null.
        /// </summary>
        private GeometryCustomFieldValueM? _selectedCustomField;
        /// <summary>
        /// World position before the latest pointer move. Move_object shifts a shape by the
        /// difference between this and the current position.
        /// </summary>
        private MPoint? _prevCursorPosition;
        private MPoint? _currentCursorPosition;
        /// <summary>
        /// Screen position of the latest pointer move. MapControlPointerPressed hit-tests here
        /// rather than at the press event's own position.
        /// </summary>
        private ScreenPosition _currentScreenCursorPosition;
        /// <summary>
        /// Points clicked so far for a line or polygon being drawn. These are world coordinates, in
        /// click order, without a closing repeat.
        /// </summary>
        private List<Coordinate> _coordinates;
        /// <summary>
        /// While true, single taps add no points and pointer moves draw no preview. It is set after
        /// a shape is finished and cleared on every pointer release.
        /// </summary>
        private bool _wasDbClick;
        /// <summary>
        /// True from any pointer press until the next release, whether or not the press hit a
        /// feature.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Hit result of the last press. It is kept only when the hit feature belongs to the
        /// selected field; moves and release act on it.
        /// </summary>
        private MapInfo? _draggingGeom;
        /// <summary>
        /// Tolerance in pixels used both for the press hit test and for inserting a vertex.
        /// </summary>
        private readonly int _vertexRadius = 12;
        /// <summary>
        /// Layers searched by hit tests, including the vertex handles and the preview. A new array
        /// is built on each access.
        /// </summary>
        private IEnumerable<ILayer> InfoLayers => new ILayer[] { _lineLayer, _pointLayer, _polygonLayer, _vertexesLayer, _createGeomLayer };

        /// <summary>
        /// Only builds and names the five layers. Styles are set and the layers attached to the map
        /// in Init, and the preview layer is attached later by ChangeCursor in a create mode.
        /// </summary>
        public CustomFieldsMapControl(ILogger<CustomFieldsMapControl> logger, IGeometryStyles geometryStyles)
        {
            _logger = logger;
            _geometryStyles = geometryStyles;
            _coordinates = new List<Coordinate>();
            _lineLayer = new WritableLayer()
            {
                Name = "LineLayerSys"
            };
            _pointLayer = new WritableLayer()
            {
                Name = "PointLayerSys"
            };
            _polygonLayer = new WritableLayer()
            {
                Name = "PolygonLayerSys"
            };
            _vertexesLayer = new WritableLayer()
            {
                Name = "VertexesLayerSys"
            };
            _createGeomLayer = new WritableLayer()
            {
                Name = "CreateGeomLayerSys"
            };
        }

        /// <summary>
        /// Point layer uses the point style and vertex handles use their own style. The lines and
        /// polygons share the default writable style. Every event subscribed here has a matching
        /// unsubscription in Dispose.
        /// </summary>
        public void Init(IMapControl mapControl)
        {
            _logger.LogInformation("Init custom fields map control");
            _mapControl = mapControl;
            _lineLayer.Style = _geometryStyles.GetWritableLayerStyle();
            _pointLayer.Style = _geometryStyles.GetWritableLayerStyle("POINT");
            _polygonLayer.Style = _geometryStyles.GetWritableLayerStyle();
            _vertexesLayer.Style = _geometryStyles.GetVertexLayerStyle();
            _mapControl.MapControl.Map?.Layers.Add(_lineLayer);
            _mapControl.MapControl.Map?.Layers.Add(_pointLayer);
            _mapControl.MapControl.Map?.Layers.Add(_polygonLayer);
            _mapControl.MapControl.Map?.Layers.Add(_vertexesLayer);
            _mapControl.MapControl.PointerReleased += MapControlPointerReleased;
            _mapControl.MapControl.PointerMoved += MapControlPointerMoved;
            _mapControl.MapControl.PointerPressed += MapControlPointerPressed;
            _mapControl.MapControl.Tapped += MapControlTapped;
            _mapControl.MapControl.Map.Info += MapControlInfo;
            _mapControl.MapControl.DoubleTapped += MapControlDoubleTapped;
        }

        /// <summary>
        /// Raised with the field id and its current feature after a shape is moved, after a vertex
        /// is inserted, and after the shape is rebuilt from dragged or deleted handles.
        /// </summary>
        public Action<(int iD, GeometryFeature feature)>? EditedGeom { get; set; }
        /// <summary>
        /// Raised with the field id and a new feature when a point is tapped or a line or polygon
        /// is finished by double tap. The new feature is not added to any layer here.
        /// </summary>
        public Action<(int iD, GeometryFeature feature)>? CreatedGeom { get; set; }
        public Action<GeometryFeature?>? MapClicked { get; set; }

        /// <summary>
        /// Does nothing when both the field and the mode are unchanged. A null fieldValue keeps the
        /// previous selection, so only the mode changes. The branch follows the mode the wrapper
        /// reports after the change, not the argument as passed.
        /// </summary>
        public void ChangeCursor(EMapActionMode cursor, GeometryCustomFieldValueM? fieldValue)
        {
            if (_selectedCustomField != fieldValue || _mapControl.CurrentCursor != cursor)
            {
                _logger.LogInformation($"Change custom field : {fieldValue?.CustomField?.Id}");
                _selectedCustomField = fieldValue ?? _selectedCustomField;
                _mapControl.ChangeCursor(cursor);
                var eCursor = _mapControl.CurrentCursor;
                _logger.LogInformation($"Change cursor : {eCursor}");
                if (eCursor == EMapActionMode.Move_vertex ||
                    eCursor == EMapActionMode.Create_point_vertex ||
                    eCursor == EMapActionMode.Delete_point_vertex ||
                    eCursor == EMapActionMode.Create_multipolygon_vertex)
                {
                    // Vertex-edit modes show handles on the selected field's shape so they can be
                    // dragged, deleted or added to.
                    PaintVertexes(_selectedCustomField);
                }
                else if (eCursor == EMapActionMode.Move_object)
                {
                    // Move_object zooms to the shape and drops any handles, preview and clicked
                    // points left from an earlier mode.
                    MoveToGeometry(_selectedCustomField);
                    _createGeomLayer.Clear();
                    _vertexesLayer.Clear();
                    _coordinates.Clear();
                    _createGeomLayer.DataHasChanged();
                    _vertexesLayer.DataHasChanged();
                }
                else if (eCursor == EMapActionMode.Create_point)
                {
                    // The preview layer joins the map here for point creation.
                    // PaintCustomFieldsInMap removes it again.
                    _createGeomLayer.Style = _geometryStyles.GetWritableLayerStyle("POINT");
                    _mapControl.MapControl.Map?.Layers.Add(_createGeomLayer);
                    _vertexesLayer.Clear();
                    _coordinates.Clear();
                    _vertexesLayer.DataHasChanged();
                }
                else if (eCursor == EMapActionMode.Create_multiline || eCursor == EMapActionMode.Create_polygon)
                {
                    // Lines and polygons are previewed in the default writable style. Clicked
                    // points start from empty for the new shape.
                    _createGeomLayer.Style = _geometryStyles.GetWritableLayerStyle();
                    _mapControl.MapControl.Map?.Layers.Add(_createGeomLayer);
                    _vertexesLayer.Clear();
                    _coordinates.Clear();
                    _vertexesLayer.DataHasChanged();
                }
                else
                {
                    // Any other mode drops the preview, the handles and the clicked points.
                    _createGeomLayer.Clear();
                    _vertexesLayer.Clear();
                    _coordinates.Clear();
                    _createGeomLayer.DataHasChanged();
                    _vertexesLayer.DataHasChanged();
                }
            }
        }

        /// <summary>
        /// Rebuilds the three geometry layers from scratch and detaches the preview layer, so a
        /// redraw also ends any preview. Each value is routed to its layer by SetGeometry.
        /// </summary>
        public void PaintCustomFieldsInMap(IEnumerable<GeometryCustomFieldValueM?> geometryes)
        {
            _pointLayer.Clear();
            _polygonLayer.Clear();
            _lineLayer.Clear();
            _createGeomLayer.Clear();
            _mapControl.MapControl.Map.Layers.Remove(_createGeomLayer);
            // With an empty input the layers stay cleared and the method returns before the change
            // notifications below.
            if (!geometryes.Any())
            {
                return;
            }
            foreach (var geom in geometryes)
            {
                SetGeometry(geom);
            }
            _pointLayer.DataHasChanged();
            _polygonLayer.DataHasChanged();
            _lineLayer.DataHasChanged();
        }

        /// <summary>
        /// Swaps the field's drawn feature for a fresh one built from its current value. A value
        /// type with no layer leaves the map untouched.
        /// </summary>
        public void ReplaceCustomFieldInMap(GeometryCustomFieldValueM? geometryValueM)
        {
            if (geometryValueM.Value is not GeometryCustomField geometry)
            {
                return;
            }
            // The layer is chosen by the value's own type, so a value whose type changed is looked
            // up in its new type's layer.
            var layer = GetLayer(geometry);
            if (layer != null)
            {
                var geomFeature = GetGeometryFeature(layer, geometryValueM.CustomField.Id);
                layer.TryRemove(geomFeature);
                SetGeometry(geometryValueM);
                layer.DataHasChanged();
            }
        }

        /// <summary>
        /// True only when the layer for the value's type holds a feature tagged with this field's
        /// id.
        /// </summary>
        public bool CheckHasGeometry(GeometryCustomFieldValueM geometryValueM)
        {
            if (geometryValueM.Value is not GeometryCustomField geometry)
            {
                return false;
            }
            var layer = GetLayer(geometry);
            if (layer == null)
            {
                return false;
            }
            var geomFeature = GetGeometryFeature(layer, geometryValueM.CustomField.Id);
            return geomFeature != null;
        }

        /// <summary>
        /// Removes the field's feature from its type's layer. A non-geometry value or a type with
        /// no layer does nothing.
        /// </summary>
        public void RemoveGeometry(GeometryCustomFieldValueM fieldValue)
        {
            if (fieldValue.Value is not GeometryCustomField geometryField)
            {
                return;
            }
            var layer = GetLayer(geometryField);
            if (layer == null)
            {
                return;
            }
            var geomFeature = GetGeometryFeature(layer, fieldValue.CustomField.Id);
            layer.TryRemove(geomFeature);
            layer.DataHasChanged();
        }

        /// <summary>
        /// Unsubscribes the handlers added in Init. The layers stay on the map.
        /// </summary>
        public void Dispose()
        {
            _mapControl.MapControl.PointerReleased -= MapControlPointerReleased;
            _mapControl.MapControl.PointerMoved -= MapControlPointerMoved;
            _mapControl.MapControl.PointerPressed -= MapControlPointerPressed;
            _mapControl.MapControl.Tapped -= MapControlTapped;
            _mapControl.MapControl.Map.Info -= MapControlInfo;
            _mapControl.MapControl.DoubleTapped -= MapControlDoubleTapped;
        }

        /// <summary>
        /// Deserializes the value through GeometryTools into an NTS geometry and adds it, tagged
        /// with the field id, to its type's layer. LINE and LINE_MULTI both go to the line layer. A
        /// type outside these four cases adds nothing.
        /// </summary>
        private void SetGeometry(GeometryCustomFieldValueM? geom)
        {
            if (geom.Value is GeometryCustomField geometry)
            {
                switch (geometry.Type)
                {
                    case VectorType.POINT:
                        {
                            var nGeom = GeometryTools.DeserializePointGeometry(geometry as GeometryCustomFieldPoint);
                            _pointLayer.Add(CreateGeometryFeature(nGeom, geom.CustomField.Id));
                            break;
                        }
                    case VectorType.LINE:
                        {
                            var nGeom = GeometryTools.DeserializeLineGeometry(geometry as GeometryCustomFieldLine);
                            _lineLayer.Add(CreateGeometryFeature(nGeom, geom.CustomField.Id));
                            break;
                        }
                    case VectorType.POLYGON:
                        {
                            var nGeom = GeometryTools.DeserializePolygonGeometry(geometry as GeometryCustomFieldPolygon);
                            _polygonLayer.Add(CreateGeometryFeature(nGeom, geom.CustomField.Id));
                            break;
                        }
                    case VectorType.LINE_MULTI:
                        {
                            var nGeom = GeometryTools.DeserializeMultiLineGeometry(geometry as GeometryCustomFieldMultiLine);
                            _lineLayer.Add(CreateGeometryFeature(nGeom, geom.CustomField.Id));
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Centers the map on the centroid of the selected field's drawn shape and zooms to the
        /// navigator's resolution at index 16. It returns quietly when the field has no layer or no
        /// drawn feature.
        /// </summary>
        private void MoveToGeometry(GeometryCustomFieldValueM? geom)
        {
            if (geom.Value is GeometryCustomField geometry)
            {
                var layer = GetLayer(geometry);
                if (layer == null)
                {
                    return;
                }
                var geomFeature = GetGeometryFeature(layer, _selectedCustomField.CustomField.Id);
                if (geomFeature == null)
                {
                    return;
                }
                _mapControl.MapControl.Map.Navigator.CenterOnAndZoomTo(geomFeature.Geometry.Centroid.ToMPoint(), _mapControl.MapControl.Map.Navigator.Resolutions[16], -1);
            }
        }


        /// <summary>
        /// Replaces the handles with one Point feature per vertex of the selected field's drawn
        /// shape. Each handle is tagged with the field id, so handle hits count as hits on that
        /// field.
        /// </summary>
        private void PaintVertexes(GeometryCustomFieldValueM? geom)
        {
            if (geom == null)
            {
                return;
            }
            _vertexesLayer.Clear();
            if (geom.Value is GeometryCustomField geometry)
            {
                var layer = GetLayer(geometry);
                if (layer == null)
                {
                    return;
                }
                var geomFeature = GetGeometryFeature(layer, _selectedCustomField.CustomField.Id);
                if (geomFeature == null)
                {
                    return;
                }
                // Both counters start at 1 and rise together, so each handle has equal geomNum and
                // order. For example, a three-vertex line gives handles (1,1), (2,2) and (3,3).
                int order = 1;
                int geomNum = 1;
                // Coordinates is read in the geometry's own order, and each is copied so that
                // dragging a vertex point never moves the stored geometry until it is rebuilt.
                // A polygon's ring repeats its first coordinate at the end; the rebuild closes the
                // ring again, so the repeat is not painted as a vertex of its own.
                var coordinates = geomFeature.Geometry is Polygon polygon
                    ? polygon.ExteriorRing.Coordinates.SkipLast(1)
                    : geomFeature.Geometry.Coordinates;
                foreach (var coordinate in coordinates)
                {
                    var vertexPoint = CreateGeometryFeature(new Point(coordinate.Copy()), _selectedCustomField.CustomField.Id);
                    vertexPoint[GEOM_NUM_NAME] = geomNum;
                    vertexPoint[ORDER_NAME] = order;
                    _vertexesLayer.Add(vertexPoint);
                    order++;
                    geomNum++;
                }
                _vertexesLayer.DataHasChanged();
            }
        }

        /// <summary>
        /// Maps a value type to the layer holding its features. LINE and LINE_MULTI share the line
        /// layer, and any other type returns null, which most callers check for.
        /// </summary>
        private WritableLayer? GetLayer(GeometryCustomField geometry)
        {
            switch (geometry.Type)
            {
                case VectorType.POINT:
                    {
                        return _pointLayer;
                    }
                case VectorType.POLYGON:
                    {
                        return _polygonLayer;
                    }
                case VectorType.LINE:
                case VectorType.LINE_MULTI:
                    {
                        return _lineLayer;
                    }
            }
            return null;
        }

        #region Event handlers for MapControl

        /// <summary>
        /// Ends the drag and clears _wasDbClick. In Move_vertex the shape is rebuilt from the
        /// handles. In Move_object the moved shape is reported through EditedGeom. Panning is
        /// unlocked last in every mode.
        /// </summary>
        private void MapControlPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            _logger.LogInformation($"MapControlPointerReleased: {_currentCursorPosition}");
            _dragging = false;
            _wasDbClick = false;
            if (_mapControl.CurrentCursor == EMapActionMode.Move_vertex)
            {
                if (_draggingGeom != null && _selectedCustomField != null)
                {
                    _draggingGeom = null;
                    RebuildEditGeomByVertexes();
                }
            }
            else if (_mapControl.CurrentCursor == EMapActionMode.Move_object)
            {
                if (_draggingGeom?.Layer != null)
                {
                    // Moves shift the feature's coordinates in place, so the feature found again
                    // by field id already carries its new position.
                    var createdGeom = GetGeometryFeature(_draggingGeom.Layer as WritableLayer, _selectedCustomField.CustomField.Id);
                    EditedGeom?.Invoke((_selectedCustomField.CustomField.Id, createdGeom));
                    _draggingGeom = null;
                }
            }
            _mapControl.MapControl.Map.Navigator.PanLock = false;
        }

        /// <summary>
        /// Keeps the previous world position as a copy, so the update below does not change it. The
        /// current position is taken from the event, and both the screen and world forms are
        /// stored.
        /// </summary>
        private void MapControlPointerMoved(object? sender, PointerEventArgs e)
        {
            _prevCursorPosition = _currentCursorPosition?.Copy();
            _currentScreenCursorPosition = e.GetPosition(_mapControl.MapControl).ToScreenPosition();
            _currentCursorPosition = _mapControl.MapControl.Map.Navigator.Viewport.ScreenToWorld(_currentScreenCursorPosition);
            if (_mapControl.CurrentCursor == EMapActionMode.Create_multiline)
            {
                if (!_wasDbClick && _coordinates.Count > 0)
                {
                    var lastPoint = _coordinates.LastOrDefault();
                    // The preview is rebuilt only when the cursor differs from the last clicked
                    // point in both X and Y.
                    if (lastPoint.X != _currentCursorPosition.X && lastPoint.Y != _currentCursorPosition.Y)
                    {
                        // Replaces the old preview with a line through the clicked points and the
                        // cursor. For example, clicks at (0,0) and (10,0) with the cursor at
                        // (15,5) give the line (0,0), (10,0), (15,5).
                        var currentGeom = GetGeometryFeature(_createGeomLayer, _selectedCustomField.CustomField.Id);
                        _createGeomLayer.TryRemove(currentGeom);
                        var tempLineString =
                            new LineString(_coordinates.Concat(new[]
                            {
                                new Coordinate()
                                {
                                    X = _currentCursorPosition.X,
                                    Y = _currentCursorPosition.Y
                                },
                            }).ToArray());
                        _createGeomLayer.Add(CreateGeometryFeature(tempLineString, _selectedCustomField.CustomField.Id));
                        _createGeomLayer.DataHasChanged();
                    }
                }
            }
            else if (_mapControl.CurrentCursor == EMapActionMode.Create_polygon || _mapControl.CurrentCursor == EMapActionMode.Create_multipolygon)
            {
                if (!_wasDbClick && _coordinates.Count > 0)
                {
                    var lastPoint = _coordinates.LastOrDefault();
                    if (lastPoint.X != _currentCursorPosition.X && lastPoint.Y != _currentCursorPosition.Y)
                    {
                        // With one clicked point no ring can be formed, so the preview is a line
                        // from that point to the cursor.
                        if (_coordinates.Count < 2)
                        {
                            var currentGeom = GetGeometryFeature(_createGeomLayer, _selectedCustomField.CustomField.Id);
                            _createGeomLayer.TryRemove(currentGeom);
                            var tempLineString =
                                new LineString(_coordinates.Concat(new[]
                                {
                                    new Coordinate()
                                    {
                                        X = _currentCursorPosition.X,
                                        Y = _currentCursorPosition.Y
                                    },
                                }).ToArray());
                            _createGeomLayer.Add(CreateGeometryFeature(tempLineString, _selectedCustomField.CustomField.Id));
                            _createGeomLayer.DataHasChanged();
                        }
                        else
                        {
                            // With two or more points the preview is a closed ring of the points,
                            // the cursor and the first point again. For example, (0,0) and (10,0)
                            // with the cursor at (10,10) give (0,0), (10,0), (10,10), (0,0), the
                            // four coordinates a closed LinearRing needs.
                            var currentGeom = GetGeometryFeature(_createGeomLayer, _selectedCustomField.CustomField.Id);
                            _createGeomLayer.TryRemove(currentGeom);
                            var firstPoint = _coordinates.First();
                            var tempPolygon =
                                new Polygon(new LinearRing(_coordinates
                                    .Concat(new[]
                                    {
                                        new Coordinate()
                                        {
                                            X = _currentCursorPosition.X,
                                            Y = _currentCursorPosition.Y
                                        },
                                        new Coordinate()
                                        {
                                            X = firstPoint.X,
                                            Y = firstPoint.Y
                                        }
                                    }).ToArray()));
                            _createGeomLayer.Add(CreateGeometryFeature(tempPolygon, _selectedCustomField.CustomField.Id));
                            _createGeomLayer.DataHasChanged();
                        }
                    }
                }
            }
            else if (_mapControl.CurrentCursor == EMapActionMode.Move_vertex)
            {
                // Moves only a handle that the press hit. The cursor position is written into the
                // handle's Point in place, and GeometryChanged drops NTS's cached envelope. The
                // field's stored shape changes only on release.
                if (_dragging)
                {
                    if (_draggingGeom?.Feature != null && _draggingGeom.Layer == _vertexesLayer)
                    {
                        var feature = _draggingGeom.Feature as GeometryFeature;
                        if (feature.Geometry.GeometryType == nameof(Point))
                        {
                            (feature.Geometry as Point).X = _currentCursorPosition.X;
                            (feature.Geometry as Point).Y = _currentCursorPosition.Y;
                            (feature.Geometry as Point).GeometryChanged();
                            feature.Modified();
                            _vertexesLayer.DataHasChanged();
                        }
                    }
                }
            }
            else if (_mapControl.CurrentCursor == EMapActionMode.Move_object)
            {
                // Needs a previous position so that there is a delta to apply.
                if (_prevCursorPosition != null && _dragging)
                {
                    if (_draggingGeom?.Feature != null)
                    {
                        var feature = _draggingGeom.Feature as GeometryFeature;
                        // A multipoint on the point layer has its first coordinate set to the
                        // cursor position, while its other members stay put. Only the four
                        // geometry type and layer pairs below move; any other pair is left as is.
                        if (feature.Geometry.GeometryType == nameof(MultiPoint) && _draggingGeom.Layer == _pointLayer)
                        {
                            var multiPoint = feature.Geometry as MultiPoint;
                            var point = multiPoint.Coordinates.FirstOrDefault();
                            point.X = _currentCursorPosition.X;
                            point.Y = _currentCursorPosition.Y;
                            multiPoint.GeometryChanged();
                            feature.Modified();
                            _pointLayer.DataHasChanged();
                        }
                        else if (feature.Geometry.GeometryType == nameof(LineString) && _draggingGeom.Layer == _lineLayer)
                        {
                            // Lines shift every coordinate by the cursor's movement since the last
                            // event. For example, a move from (100,100) to (103,98) adds (3,-2) to
                            // each coordinate.
                            var lenX = _currentCursorPosition - _prevCursorPosition;
                            var lineString = feature.Geometry as LineString;
                            foreach (var coordinate in lineString.Coordinates)
                            {
                                coordinate.X += lenX.X;
                                coordinate.Y += lenX.Y;
                            }
                            lineString.GeometryChanged();
                            feature.Modified();
                            _lineLayer.DataHasChanged();
                        }
                        else if (feature.Geometry.GeometryType == nameof(MultiLineString) && _draggingGeom.Layer == _lineLayer)
                        {
                            // Each part of a multiline is shifted by the same delta, so the parts
                            // keep their relative placement.
                            var lenX = _currentCursorPosition - _prevCursorPosition;
                            var multiLineString = feature.Geometry as MultiLineString;
                            foreach (var geometry in multiLineString.Geometries)
                            {
                                foreach (var coordinate in geometry.Coordinates)
                                {
                                    coordinate.X += lenX.X;
                                    coordinate.Y += lenX.Y;
                                }
                            }
                            multiLineString.GeometryChanged();
                            feature.Modified();
                            _lineLayer.DataHasChanged();
                        }
                        else if (feature.Geometry.GeometryType == nameof(Polygon) && _draggingGeom.Layer == _polygonLayer)
                        {
                            // The exterior ring and every hole move by the same delta, so the
                            // holes stay inside the shell.
                            var lenX = _currentCursorPosition - _prevCursorPosition;
                            var polygon = feature.Geometry as Polygon;
                            foreach (var coordinate in polygon.ExteriorRing.Coordinates)
                            {
                                coordinate.X += lenX.X;
                                coordinate.Y += lenX.Y;
                            }
                            foreach (var linearRing in polygon.Holes)
                            {
                                foreach (var coordinate in linearRing.Coordinates)
                                {
                                    coordinate.X += lenX.X;
                                    coordinate.Y += lenX.Y;
                                }
                            }
                            polygon.GeometryChanged();
                            feature.Modified();
                            _polygonLayer.DataHasChanged();
                        }
                    }
                }
            }
        }

        private void MapControlPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            _logger.LogInformation($"MapControlPointerPressed: {_currentCursorPosition}");
            // Hit test within _vertexRadius pixels (12) of the last screen position. A hit on the
            // selected field is kept as the drag target until release; any other press drags nothing.
            _draggingGeom = DefaultRendererFactory.GetRenderer().GetMapInfo(_currentScreenCursorPosition, _mapControl.MapControl.Map.Navigator.Viewport, InfoLayers, _mapControl.MapControl.Map.RenderService, _vertexRadius);
            if (_draggingGeom?.Feature != null && _selectedCustomField != null &&
                int.Parse(_draggingGeom.Feature[CUSTOM_FIELD_ID].ToString()) == _selectedCustomField.CustomField.Id)
            {
                // Panning is locked only in the two move modes, so the drag moves the shape
                // instead of the map. The next pointer release unlocks it.
                _mapControl.MapControl.Map.Navigator.PanLock =
                    _mapControl.CurrentCursor == EMapActionMode.Move_object ||
                    _mapControl.CurrentCursor == EMapActionMode.Move_vertex;
            }
            else
            {
                _draggingGeom = null;
            }
            // Set on every press, even when nothing was hit. The move handlers therefore also
            // check _draggingGeom before acting.
            _dragging = true;
        }

        /// <summary>
        /// Only Create_point acts. Lines and polygons collect their points through MapControlInfo
        /// instead.
        /// </summary>
        private void MapControlTapped(object? sender, TappedEventArgs e)
        {
            _logger.LogInformation($"MapControlTapped: {_currentCursorPosition}");
            if (_mapControl.CurrentCursor == EMapActionMode.Create_point)
            {
                // The tap's own screen position, turned into world coordinates as in
                // MapControlPointerMoved.
                var screenPos = _mapControl.MapControl.Map.Navigator.Viewport.ScreenToWorld(e.GetPosition(_mapControl.MapControl).ToScreenPosition());
                // The new point is tagged with the selected field and handed to CreatedGeom; it is
                // not drawn here.
                var geometryFeature = CreateGeometryFeature(screenPos.ToPoint(), _selectedCustomField.CustomField.Id);
                _logger.LogInformation($"AddPoint: {geometryFeature.Geometry}");
                CreatedGeom?.Invoke((_selectedCustomField.CustomField.Id, geometryFeature));
                // The mode is reset through the wrapper directly, so this class's ChangeCursor
                // clearing does not run. _wasDbClick stays set until the next release.
                _mapControl.ChangeCursor(EMapActionMode.Default);
                _wasDbClick = true;
            }
        }

        /// <summary>
        /// In the drawing modes each single tap adds the world position from the latest pointer
        /// move, not the event's own position.
        /// </summary>
        private void MapControlInfo(object? sender, MapInfoEventArgs e)
        {
            _logger.LogInformation($"MapControlInfo: {_currentCursorPosition} {e.GestureType}");
            if (_mapControl.CurrentCursor == EMapActionMode.Create_multiline ||
                _mapControl.CurrentCursor == EMapActionMode.Create_polygon ||
                _mapControl.CurrentCursor == EMapActionMode.Create_multipolygon)
            {
                if (e.GestureType == GestureType.SingleTap && !_wasDbClick)
                {
                    var lastPoint = _coordinates.LastOrDefault();
                    // The first tap is always added. A later tap is added only if it differs from
                    // the last point in both X and Y. For example, with the last point at (5,5), a
                    // tap at (5,9) is skipped because X is unchanged.
                    if (lastPoint == null ||
                        (lastPoint.X != _currentCursorPosition.X && lastPoint.Y != _currentCursorPosition.Y))
                    {
                        _logger.LogInformation($"MapControlInfo Add Point: {_currentCursorPosition}");
                        _coordinates.Add(new Coordinate()
                        {
                            X = _currentCursorPosition.X,
                            Y = _currentCursorPosition.Y,
                        });
                    }
                }
            }
            else if (_mapControl.CurrentCursor == EMapActionMode.Create_point_vertex)
            {
                // Only the selected field's shape takes the new vertex.
                var mapInfo = e.GetMapInfo(InfoLayers);
                // The coordinate is inserted only when the tap hits the selected field's feature
                // and TryInsertCoordinate succeeds within the vertex radius. The layer and handles
                // are then refreshed and the shape is reported.
                if (mapInfo.Feature != null && int.Parse(mapInfo.Feature[CUSTOM_FIELD_ID].ToString()) == _selectedCustomField?.CustomField.Id &&
                    mapInfo.TryInsertCoordinate(_vertexRadius))
                {
                    if (_selectedCustomField.Value is not GeometryCustomField geometry)
                    {
                        return;
                    }
                    var layer = GetLayer(geometry);
                    layer.DataHasChanged();
                    PaintVertexes(_selectedCustomField);
                    var createdGeom = GetGeometryFeature(layer, _selectedCustomField.CustomField.Id);
                    EditedGeom?.Invoke((_selectedCustomField.CustomField.Id, createdGeom));
                }
            }
            else if (_mapControl.CurrentCursor == EMapActionMode.Delete_point_vertex)
            {
                // Only a tap on a handle can delete a vertex.
                if (e.GetMapInfo(InfoLayers).Layer == _vertexesLayer)
                {
                    // Handles are counted before any removal.
                    var verticesCount = _vertexesLayer.GetFeatures().Count();
                    if (_selectedCustomField.Value is not GeometryCustomField geometry)
                    {
                        return;
                    }
                    var layer = GetLayer(geometry);
                    layer.DataHasChanged();
                    var geomFeature = GetGeometryFeature(layer, _selectedCustomField.CustomField.Id);
                    // A line keeps at least two vertices and a polygon at least three. For
                    // example, a triangle has three handles, because the ring's closing repeat is
                    // not painted, so 3 > 3 fails and nothing is removed. A square's fourth handle
                    // can go, which leaves a triangle. A normalized type name containing neither
                    // "line" nor "polygon" allows no deletion.
                    if (geomFeature.NormalizeGeomType().Contains("line") && verticesCount > 2 ||
                        geomFeature.NormalizeGeomType().Contains("polygon") && verticesCount > 3)
                    {
                        // The shape is rebuilt only when the tapped handle was actually removed.
                        if (_vertexesLayer.TryRemove(e.GetMapInfo(InfoLayers).Feature))
                        {
                            RebuildEditGeomByVertexes();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each feature this class adds to a layer is made here, which is what lets
        /// GetGeometryFeature find features by field id.
        /// </summary>
        private GeometryFeature? CreateGeometryFeature(Geometry geometry, int customFieldId)
        {
            var res = new GeometryFeature();
            res[CUSTOM_FIELD_ID] = customFieldId;
            res.Geometry = geometry;
            return res;
        }

        /// <summary>
        /// Returns the first feature in the layer whose field id tag equals customFieldId, or null
        /// when there is none. The tag is read back through ToString and int.Parse.
        /// </summary>
        private GeometryFeature? GetGeometryFeature(WritableLayer layer, int customFieldId)
        {
            return layer.GetFeatures().FirstOrDefault(w => int.Parse(w[CUSTOM_FIELD_ID].ToString()) == customFieldId) as GeometryFeature;
        }

        /// <summary>
        /// Finishes the shape being drawn. A line needs at least two clicked points and a polygon
        /// at least three; with fewer, the points are kept and drawing can go on.
        /// </summary>
        private void MapControlDoubleTapped(object? sender, TappedEventArgs e)
        {
            _logger.LogInformation($"MapControlDoubleTapped: {_currentCursorPosition}");
            if (_mapControl.CurrentCursor == EMapActionMode.Create_multiline)
            {
                if (_coordinates.Any() && _coordinates.Count >= 2)
                {
                    // The finished line uses the clicked points in click order. It is not added to
                    // a layer here but handed to CreatedGeom.
                    var lineString = new LineString(_coordinates.ToArray());
                    var createdGeom = CreateGeometryFeature(lineString, _selectedCustomField.CustomField.Id);
                    _logger.LogInformation($"AddLine: {createdGeom.Geometry}");
                    CreatedGeom?.Invoke((_selectedCustomField.CustomField.Id, createdGeom));
                    _coordinates.Clear();
                    _mapControl.ChangeCursor(EMapActionMode.Default);
                    _wasDbClick = true;
                    _selectedCustomField = null;
                }
            }
            else if (_mapControl.CurrentCursor == EMapActionMode.Create_polygon || _mapControl.CurrentCursor == EMapActionMode.Create_multipolygon)
            {
                // The ring is closed by appending a copy of the first point. For example, (0,0),
                // (10,0) and (10,10) become (0,0), (10,0), (10,10), (0,0).
                if (_coordinates.Any() && _coordinates.Count >= 3)
                {
                    var firstPoint = _coordinates.First();
                    var polygon =
                        new Polygon(new LinearRing(_coordinates
                            .Concat(new[]
                            {
                                new Coordinate()
                                {
                                    X = firstPoint.X,
                                    Y = firstPoint.Y
                                }
                            }).ToArray()));
                    var createdGeom = CreateGeometryFeature(polygon, _selectedCustomField.CustomField.Id);
                    _logger.LogInformation($"AddPolygon: {createdGeom.Geometry}");
                    CreatedGeom?.Invoke((_selectedCustomField.CustomField.Id, createdGeom));
                    _coordinates.Clear();
                    // As with a tapped point, the mode is reset through the wrapper, not through
                    // this class's ChangeCursor.
                    _mapControl.ChangeCursor(EMapActionMode.Default);
                    _wasDbClick = true;
                    _selectedCustomField = null;
                }
            }
            // Runs on every double tap whatever the mode and drops the preview. The field selection
            // is dropped above only when a shape was finished, so the next creation needs
            // ChangeCursor with a field again.
            _createGeomLayer.Clear();
            _createGeomLayer.DataHasChanged();
        }

        /// <summary>
        /// Turns the current handles back into a geometry of the same NTS type as the field's drawn
        /// feature. It replaces that feature in its layer and reports the result through
        /// EditedGeom. It returns without change when the field has no drawn feature.
        /// </summary>
        private void RebuildEditGeomByVertexes()
        {
            _logger.LogInformation("RebuildEditGeomByVertexes");
            // Handles carrying a holenum value are treated as hole vertices. The second OrderBy
            // sets the final key, and because LINQ sorting is stable, handles with equal Order
            // keep their GeomNum order.
            var vertexes = _vertexesLayer.GetFeatures().Select(w => w as GeometryFeature).Select(w => new VertexInfo()
            {
                Point = w.Geometry as Point,
                Order = Convert.ToInt32(w[ORDER_NAME]),
                GeomNum = Convert.ToInt32(w[GEOM_NUM_NAME]),
                HoleNum = w["holenum"] != null ? Convert.ToInt32(w["holenum"]) : (int?)null
            }).OrderBy(w => w.GeomNum).OrderBy(w => w.Order).ToList();
            var editedGeomWLayer = GetLayer(_selectedCustomField.Value as GeometryCustomField);
            var editedGeom = GetGeometryFeature(editedGeomWLayer, _selectedCustomField.CustomField.Id);
            if (editedGeom == null)
            {
                return;
            }
            // The old feature is removed before the new one is built. Each branch below adds
            // exactly one replacement through AddGeomToWritableLayer.
            editedGeomWLayer.TryRemove(editedGeom);
            if (editedGeom.Geometry is Point)
            {
                // A single point takes the first handle's position, and any other handles are
                // ignored.
                var geometry = new Point(vertexes.First().Point.Coordinate.Copy());
                AddGeomToWritableLayer(geometry, editedGeomWLayer);
            }
            else if (editedGeom.Geometry is MultiPoint)
            {
                // A multipoint gets one member per handle, in sorted order.
                var geometry = new MultiPoint(vertexes.Select(w => new Point(w.Point.Copy().Coordinate)).ToArray());
                AddGeomToWritableLayer(geometry, editedGeomWLayer);
            }
            else if (editedGeom.Geometry is LineString)
            {
                var geometry = new LineString(vertexes.Select(w => w.Point.Coordinate.Copy()).ToArray());
                AddGeomToWritableLayer(geometry, editedGeomWLayer);
            }
            else if (editedGeom.Geometry is MultiLineString)
            {
                // A multiline gets one line per GeomNum group, with each line's vertices in sorted
                // order.
                var geometry = new MultiLineString(vertexes.GroupBy(w => w.GeomNum).Select(w => new LineString(w.Select(a => a.Point.Coordinate.Copy()).ToArray())).ToArray());
                AddGeomToWritableLayer(geometry, editedGeomWLayer);
            }
            else if (editedGeom.Geometry is Polygon)
            {
                // Handles without holenum form the exterior ring. Hole handles are grouped by hole
                // number, and a group with fewer than three vertices is dropped.
                var exVertexes = vertexes.Where(w => w.HoleNum == null).ToList();
                var interVertexes = vertexes.Where(w => w.HoleNum != null).GroupBy(w => w.HoleNum.Value).ToDictionary(w => w.Key, q => q.ToList());
                var interGeom = new List<LinearRing>();
                foreach (var innerRing in interVertexes)
                {
                    if (innerRing.Value.Count >= 3)
                    {
                        var linearRingVertexes = innerRing.Value;
                        var firstLinearRingVertex = linearRingVertexes.First();
                        var linearRing =
                            new LinearRing(linearRingVertexes
                                .Select(w => w.Point.Coordinate.Copy())
                                .Concat(new[]
                                {
                                    new Coordinate()
                                    {
                                        X = firstLinearRingVertex.Point.X,
                                        Y = firstLinearRingVertex.Point.Y
                                    }
                                }).ToArray());
                        interGeom.Add(linearRing);
                    }
                }
                // The exterior ring is closed by repeating its first vertex, as in the double tap
                // path. For example, handles (0,0), (10,0) and (10,10) give the ring (0,0),
                // (10,0), (10,10), (0,0).
                var firstPoint = exVertexes.First();
                var geometry =
                            new Polygon(new LinearRing(exVertexes
                                .Select(w => w.Point.Coordinate.Copy())
                                .Concat(new[]
                                {
                                    new Coordinate()
                                    {
                                        X = firstPoint.Point.X,
                                        Y = firstPoint.Point.Y
                                    }
                                }).ToArray()), interGeom.ToArray());
                AddGeomToWritableLayer(geometry, editedGeomWLayer);
            }
            else if (editedGeom.Geometry is MultiPolygon)
            {
                // For a multipolygon each GeomNum group becomes one polygon. Holes are matched to
                // their polygon by the same GeomNum and then split by hole number.
                var exVertexes = vertexes.Where(w => w.HoleNum == null).GroupBy(w => w.GeomNum).ToDictionary(w => w.Key, q => q.ToList());
                var interVertexes = vertexes.Where(w => w.HoleNum != null).GroupBy(w => w.GeomNum).ToDictionary(w => w.Key,
                q => q.ToList().GroupBy(g => g.HoleNum.Value).ToDictionary(k => k.Key, v => v.ToList()));
                var polygons = new List<Polygon>();
                foreach (var innerPolygon in exVertexes)
                {
                    var interGeom = new List<LinearRing>();
                    if (interVertexes.TryGetValue(innerPolygon.Key, out var value))
                    {
                        foreach (var innerRing in value)
                        {
                            if (innerRing.Value.Count >= 3)
                            {
                                var linearRingVertexes = innerRing.Value;
                                var firstLinearRingVertex = linearRingVertexes.First();
                                var linearRing =
                                    new LinearRing(linearRingVertexes
                                        .Select(w => w.Point.Coordinate.Copy())
                                        .Concat(new[]
                                        {
                                            new Coordinate()
                                            {
                                                X = firstLinearRingVertex.Point.X,
                                                Y = firstLinearRingVertex.Point.Y
                                            }
                                        }).ToArray());
                                interGeom.Add(linearRing);
                            }
                        }
                    }
                    var firstPoint = innerPolygon.Value.First();
                    var polygon =
                                new Polygon(new LinearRing(innerPolygon.Value
                                    .Select(w => w.Point.Coordinate.Copy())
                                    .Concat(new[]
                                    {
                                        new Coordinate()
                                        {
                                            X = firstPoint.Point.X,
                                            Y = firstPoint.Point.Y
                                        }
                                    }).ToArray()), interGeom.ToArray());
                    polygons.Add(polygon);
                }
                var geometry = new MultiPolygon(polygons.ToArray());
                AddGeomToWritableLayer(geometry, editedGeomWLayer);
            }
            else
            {
                // Any geometry type not handled above throws NotImplementedException.
                throw new NotImplementedException(editedGeom.Geometry.GeometryType + " is not Implemented");
            }
            // The replacement is looked up again by field id so the callback gets the feature that
            // now sits in the layer.
            var createdGeom = GetGeometryFeature(editedGeomWLayer, _selectedCustomField.CustomField.Id);
            EditedGeom?.Invoke((_selectedCustomField.CustomField.Id, createdGeom));
        }

        /// <summary>
        /// Tags the geometry with the selected field's id, adds it and refreshes the layer. It
        /// needs _selectedCustomField to be set.
        /// </summary>
        private void AddGeomToWritableLayer(Geometry geom, WritableLayer layer)
        {
            var result = CreateGeometryFeature(geom, _selectedCustomField.CustomField.Id);
            layer.Add(result);
            layer.DataHasChanged();
        }
        #endregion
    }
}
