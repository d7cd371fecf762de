/*
 * Turns mouse and touch input on an Avalonia Mapsui map into drawing and editing of one geometry
 * at a time, using three private layers: the edit layer holding the geometry being drawn or
 * edited, a vertex layer of markers for its vertices, and a selection layer for highlighted
 * geometries. The Mode property chooses what each gesture does and clears or repaints the layers
 * when it changes. Pointer-move keeps the current world and screen cursor positions, and press,
 * tap, double-tap, release and Map.Info handlers all read them. Finished or changed geometries go
 * out through the CreatedGeom, EditedGeom and MapClicked callbacks. Vertex edits change the marker
 * points first, and RebuildEditGeomByVertexes then builds the edit geometry again from their
 * attributes.
 */
using Avalonia.Input;
using MapsuiLayerEdit.Extensions;

using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.Nts.Extensions;
using Mapsui.Projections;
using Mapsui.Rendering;
using Mapsui.Styles;
using Mapsui.Styles.Thematics;
using Mapsui.UI.Avalonia;
using Mapsui.UI.Avalonia.Extensions;
using Mapsui.Utilities;

using NetTopologySuite.Geometries;

using Nts = Mapsui.Nts;

namespace MapsuiLayerEdit;

/// <summary>
/// Owns the three system layers and the input subscriptions on the MapControl it is given. Dispose
/// removes those subscriptions.
/// </summary>
public class LayerEditManager : ILayerEditManager, IDisposable
{
    /// <summary>
    /// Style settings are static, so every instance shares them. Init changes all of them except
    /// this selection fill colour.
    /// </summary>
    private static Mapsui.Styles.Color _selectedFillEditModeColor = new Mapsui.Styles.Color(126, 214, 214, 180);

    private static Mapsui.Styles.Color _fillEditModeColor = new Mapsui.Styles.Color(124, 22, 111, 180);
    private static Mapsui.Styles.Color _lineEditModeColor = new Mapsui.Styles.Color(240, 40, 40, 240);
    private static Mapsui.Styles.Color _outlineEditModeColor = new Mapsui.Styles.Color(150, 150, 150, 240);
    private static double _pointSize = 0.5;
    private static double _penWidth = 2.0;
    private static double _outlineWidth = 2.0;

    /// <summary>
    /// The vertex layer's SymbolStyle is built once in the constructor from these four fields, so
    /// Init must run before construction to affect vertex markers. Edit and selection styles read
    /// their fields each time their theme function runs.
    /// </summary>
    private static Mapsui.Styles.Color _vertexFillEditModeColor = new Mapsui.Styles.Color(124, 22, 111, 180);
    private static Mapsui.Styles.Color _vertexOutlineEditModeColor = new Mapsui.Styles.Color(150, 150, 150, 240);
    private static double _vertexPointSize = 0.5;
    private static double _vertexOutlineWidth = 2.0;

    public Action<string>? LogEvent { get; set; }
    public Action<Nts.GeometryFeature>? EditedGeom { get; set; }
    public Action<Nts.GeometryFeature>? CreatedGeom { get; set; }
    public Action<Nts.GeometryFeature>? MapClicked { get; set; }

    private readonly MapControl _mapControl;
    private EMapActionMode _mode;
    private WritableLayer _selectedLayer;
    private WritableLayer _writableLayer;
    private WritableLayer _vertexesLayer;
    /// <summary>
    /// Position from the pointer-move before the latest one. It is null until the second move, and
    /// MoveObject needs it to compute the drag offset.
    /// </summary>
    private MPoint? _prevCursorPosition;
    /// <summary>
    /// Last pointer position in world coordinates. Taps record it into _coordinates and drags move
    /// geometry to it.
    /// </summary>
    private MPoint _currentCursorPosition;
    /// <summary>
    /// Last pointer position in screen units. Pointer-press hit-tests here.
    /// </summary>
    private ScreenPosition _currentScreenCursorPosition;

    /// <summary>
    /// Points clicked so far for a line or polygon being drawn. A double-tap empties it once the
    /// shape is finished, and so does any mode change.
    /// </summary>
    private readonly List<Coordinate> _coordinates;

    /// <summary>
    /// Set by a double-tap and cleared on pointer release. While set, taps add no points and moves
    /// redraw no preview.
    /// </summary>
    private bool _wasDbClick;
    /// <summary>
    /// True from pointer press to release. MoveVertex and MoveObject only drag while it is set.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Hit-test result taken at pointer press. Its Feature and Layer decide whether a later move
    /// drags a vertex marker or the edit geometry.
    /// </summary>
    private MapInfo? _draggingGeom;

    /// <summary>
    /// Tolerance passed to the press hit-test and to TryInsertCoordinate when adding a vertex.
    /// </summary>
    public int VertexRadius { get; set; } = 12;

    // Taps and presses pick features from the edit and vertex layers only.
    private IEnumerable<ILayer> InfoLayers => new ILayer[] { _writableLayer, _vertexesLayer };

    /// <summary>
    /// Builds the layers and adds them to the map, edit first, then vertices, then selection. It
    /// then hooks the control's pointer and tap events and the map's Info event.
    /// </summary>
    public LayerEditManager(MapControl mapControl)
    {
        _mapControl = mapControl;

        _coordinates = new List<Coordinate>();

        // The theme gives Point and MultiPoint features, whose type name contains "POINT", a
        // symbol style, and all other types a vector style with fill, line and outline.
        _selectedLayer = new WritableLayer()
        {
            Name = $"SelectLayerSys",
            Style = new ThemeStyle(f =>
                (f as Nts.GeometryFeature).Geometry.GeometryType.ToUpper().Contains("POINT") ?
                new SymbolStyle
                {
                    SymbolScale = _pointSize,
                    Fill = new Brush(_selectedFillEditModeColor),
                    Outline = new Pen(_outlineEditModeColor, _outlineWidth)
                } :
                new VectorStyle
                {
                    Fill = new Brush(_selectedFillEditModeColor),
                    Line = new Pen(_lineEditModeColor, _penWidth),
                    Outline = new Pen(_outlineEditModeColor, _outlineWidth)
                }),
        };

        _writableLayer = new WritableLayer
        {
            Name = $"EditLayerSys",
            Style = new ThemeStyle(f =>
                (f as Nts.GeometryFeature).Geometry.GeometryType.ToUpper().Contains("POINT") ?
                new SymbolStyle
                {
                    SymbolScale = _pointSize,
                    Fill = new Brush(_fillEditModeColor),
                    Outline = new Pen(_outlineEditModeColor, _outlineWidth)
                } :
                new VectorStyle
                {
                    Fill = new Brush(_fillEditModeColor),
                    Line = new Pen(_lineEditModeColor, _penWidth),
                    Outline = new Pen(_outlineEditModeColor, _outlineWidth)
                }),
        };

        _vertexesLayer = new WritableLayer
        {
            Name = $"VertexesLayerSys",
            Style = new SymbolStyle
            {
                SymbolScale = _vertexPointSize,
                Fill = new Brush(_vertexFillEditModeColor),
                Outline = new Pen(_vertexOutlineEditModeColor, _vertexOutlineWidth)
            }
        };

        _mapControl.Map?.Layers.Add(_writableLayer);
        _mapControl.Map?.Layers.Add(_vertexesLayer);
        _mapControl.Map?.Layers.Add(_selectedLayer);

        // This check runs after the layer additions, which are skipped when Map is null. The
        // exception stops construction before any handler is attached.
        if (_mapControl.Map == null) throw new ArgumentException("MapControl.Map is null");

        _mapControl.DoubleTapped += MapControlDoubleTapped;
        _mapControl.PointerMoved += MapControlPointerMoved;
        _mapControl.PointerPressed += MapControlPointerPressed;
        _mapControl.PointerReleased += MapControlPointerReleased;
        _mapControl.Tapped += MapControlTapped;

        _mapControl.Map.Info += MapControlInfo;
    }

    /// <summary>
    /// Setting the current value does nothing. Any other value logs the change and then resets
    /// layers for the new mode.
    /// </summary>
    public EMapActionMode Mode
    {
        get => _mode;
        set
        {
            if (_mode != value)
            {
                _mode = value;
                LogEvent?.Invoke($"Set Mode : {_mode}");

                // Vertex modes repaint markers from the current edit geometry. This happens only
                // on an actual change, so a geometry set with SetEditGeom while already in a
                // vertex mode gets no markers until the mode changes.
                if (_mode == EMapActionMode.AddVertex ||
                _mode == EMapActionMode.MoveVertex ||
                _mode == EMapActionMode.RemoveVertex)
                    PaintVertexes();
                else if (_mode == EMapActionMode.MoveObject)
                {
                    // MoveObject keeps the edit geometry so it can be dragged, but drops markers,
                    // selection and any half-drawn points.
                    _vertexesLayer.Clear();
                    _selectedLayer.Clear();
                    _coordinates.Clear();

                    _vertexesLayer.DataHasChanged();
                    _selectedLayer.DataHasChanged();
                }
                else
                {
                    // Every other mode starts from empty layers, including the edit layer.
                    _vertexesLayer.Clear();
                    _writableLayer.Clear();
                    _selectedLayer.Clear();
                    _coordinates.Clear();

                    _vertexesLayer.DataHasChanged();
                    _writableLayer.DataHasChanged();
                    _selectedLayer.DataHasChanged();
                }
            }
        }
    }

    public MapControl MapControl => _mapControl;

    /// <summary>
    /// Counts the features currently on the edit layer.
    /// </summary>
    public int ObjectsCount()
    {
        return _writableLayer.GetFeatures().Count();
    }

    public void MoveToPoint(MPoint point)
    {
        // A null point is ignored. Otherwise the map centres on the point at the navigator's
        // resolution at index 15.
        if (point == null) return;

        MapControl.Map.Navigator.CenterOnAndZoomTo(point, _mapControl.Map.Navigator.Resolutions[15]);
    }

    /// <summary>
    /// Each argument left null keeps that setting's current value. Because the settings are static,
    /// the change applies to all instances.
    /// </summary>
    public static void Init(
        Mapsui.Styles.Color? editObjFill = null,
        Mapsui.Styles.Color? editObjLine = null,
        Mapsui.Styles.Color? editObjOutline = null,
        double? pointSize = null,
        double? penWidth = null,
        double? outlineWidth = null,
        Mapsui.Styles.Color? vertexFill = null,
        Mapsui.Styles.Color? vertexOutline = null,
        double? vertexPointSize = null,
        double? vertexOutlineWidth = null
        )
    {
        if (editObjFill != null) _fillEditModeColor = editObjFill.Value;
        if (editObjLine != null) _lineEditModeColor = editObjLine.Value;
        if (editObjOutline != null) _outlineEditModeColor = editObjOutline.Value;
        if (pointSize != null) _pointSize = (double)pointSize;
        if (penWidth != null) _penWidth = (double)penWidth;
        if (outlineWidth != null) _outlineWidth = (double)outlineWidth;
        if (vertexFill != null) _vertexFillEditModeColor = vertexFill.Value;
        if (vertexOutline != null) _vertexOutlineEditModeColor = vertexOutline.Value;
        if (vertexPointSize != null) _vertexPointSize = (double)vertexPointSize;
        if (vertexOutlineWidth != null) _vertexOutlineWidth = (double)vertexOutlineWidth;
    }

    /// <summary>
    /// Replaces whatever is on the edit layer with a single feature for the given geometry. Vertex
    /// modes expect exactly one feature.
    /// </summary>
    public void SetEditGeom(Geometry editGeom)
    {
        _writableLayer.Clear();
        _writableLayer.Add(new Nts.GeometryFeature { Geometry = editGeom });
        _writableLayer.DataHasChanged();
    }

    /// <summary>
    /// Index 0 inserts beneath every existing layer, the system layers included.
    /// </summary>
    public void InsertLayer(ILayer layer, int index = 0)
    {
        _mapControl.Map.Layers.Insert(index, layer);
    }

    public void AddLayer(ILayer layer)
    {
        _mapControl.Map.Layers.Add(layer);
    }

    /// <summary>
    /// mapExtent holds min longitude, min latitude, max longitude and max latitude, in that order.
    /// The corners are projected to spherical Mercator before measuring.
    /// </summary>
    public void SetMapExtent(double[] mapExtent)
    {
        var leftBottom = SphericalMercator.FromLonLat(mapExtent[0], mapExtent[1]);
        var rightTop = SphericalMercator.FromLonLat(mapExtent[2], mapExtent[3]);
        var mpLeftBottom = new MPoint(leftBottom.x, leftBottom.y);
        var mpRightTop = new MPoint(rightTop.x, rightTop.y);

        double width = Math.Abs(mpRightTop.X - mpLeftBottom.X);
        double height = Math.Abs(mpRightTop.Y - mpLeftBottom.Y);
        // An extent with zero width or height, for example identical corners, leaves the view
        // unchanged.
        if (width <= 0) return;
        if (height <= 0) return;

        // The fallback sizes 377 by 369 are used only while the control has not been laid out
        // yet.
        double resolution = ZoomHelper.CalculateResolutionForWorldSize(
            worldWidth: width,
            worldHeight: height,
            screenWidth: MapControl.Bounds.Width > 0 ? MapControl.Bounds.Width : 377,
            screenHeight: MapControl.Bounds.Height > 0 ? MapControl.Bounds.Height : 369,
            boxFit: MBoxFit.Fit);
        // Maps the computed resolution onto the navigator's resolution list before the map zooms
        // to it.
        resolution = ZoomHelper.GetResolutionToZoomIn(MapControl.Map.Navigator.Resolutions, resolution);

        var mRect = new MRect(leftBottom.x, leftBottom.y, rightTop.x, rightTop.y);

        // Centres on the middle of the projected box.
        MapControl.Map.Navigator.CenterOnAndZoomTo(mRect.Centroid, resolution);
    }

    public void ClearSelectedGeometryes()
    {
        _selectedLayer.Clear();
        _selectedLayer.DataHasChanged();
    }

    /// <summary>
    /// Replaces the selection with the given geometries.
    /// </summary>
    public void SetSelectedGeometryes(IEnumerable<Geometry> geometryes, bool moveObject = false)
    {
        _selectedLayer.Clear();
        if (!geometryes.Any()) return;

        foreach (var geometry in geometryes)
        {
            var f = new Nts.GeometryFeature { Geometry = geometry };
            _selectedLayer.Add(f);
            // With moveObject, the map recentres on each centroid in turn, so the last geometry's
            // centroid is where the view ends up.
            if (moveObject) MoveToPoint(f.Geometry.Centroid.ToMPoint());
        }
        _selectedLayer.DataHasChanged();
    }

    /// <summary>
    /// Builds one marker point per vertex of the single edit feature. Each marker stores attributes
    /// that RebuildEditGeomByVertexes reads back: "geomnum" is the 1-based part number, "holenum"
    /// the 1-based hole number (set only on hole vertices), and "order" the 1-based position in its
    /// line or ring.
    /// </summary>
    void PaintVertexes()
    {
        _vertexesLayer.Clear();

        // Markers are only painted when the edit layer holds exactly one feature. With zero or
        // several, the marker layer is simply emptied.
        if (_writableLayer.GetFeatures().Count() != 1)
        {
            LogEvent?.Invoke("WritableLayer should contain at least one object!");
            return;
        }

        if (_writableLayer.GetFeatures().First() is Nts.GeometryFeature gf)
        {
            if (gf.Geometry is Point point)
            {
                // Markers get copied coordinates, so moving a marker never changes the edit
                // geometry directly.
                var f = new Nts.GeometryFeature { Geometry = new Point((point).Coordinate.Copy()) };
                f["geomnum"] = 1;
                f["order"] = 1;
                _vertexesLayer.Add(f);
                _vertexesLayer.DataHasChanged();
            }
            else if (gf.Geometry is MultiPoint mpoint)
            {
                // Each point of a MultiPoint is its own part with order 1, so its sequence lives
                // in "geomnum".
                var num = 1;
                foreach (var p in mpoint.Coordinates)
                {
                    var f = new Nts.GeometryFeature { Geometry = new Point(p.Copy()) };
                    f["geomnum"] = num++;
                    f["order"] = 1;
                    _vertexesLayer.Add(f);
                }
                _vertexesLayer.DataHasChanged();
            }
            else if (gf.Geometry is LineString lineString)
            {
                var order = 1;
                foreach (var p in lineString.Coordinates)
                {
                    var f = new Nts.GeometryFeature { Geometry = new Point((p).Copy()) };
                    f["geomnum"] = 1;
                    // Order is stored as text here but as an int for points. The rebuild reads
                    // both with Convert.ToInt32.
                    f["order"] = $"{order++}";
                    _vertexesLayer.Add(f);
                }
                _vertexesLayer.DataHasChanged();
            }
            else if (gf.Geometry is MultiLineString mline)
            {
                var num = 1;
                foreach (var g in mline.Geometries)
                {
                    var order = 1;
                    foreach (var p in g.Coordinates)
                    {
                        var f = new Nts.GeometryFeature { Geometry = new Point((p).Copy()) };
                        f["geomnum"] = num;
                        f["order"] = $"{order++}";
                        _vertexesLayer.Add(f);
                    }
                    num++;

                }
                _vertexesLayer.DataHasChanged();
            }
            else if (gf.Geometry is Polygon polygon)
            {
                var order = 1;
                // A ring's last coordinate repeats its first, so it is skipped. A triangle ring
                // A,B,C,A gives three markers, and the rebuild appends the closing point again.
                foreach (var p in polygon.ExteriorRing.Coordinates.Take(polygon.ExteriorRing.Coordinates.Length - 1))
                {
                    var f = new Nts.GeometryFeature { Geometry = new Point((p).Copy()) };
                    f["geomnum"] = 1;
                    f["order"] = $"{order++}";
                    _vertexesLayer.Add(f);
                }

                var holenum = 1;
                foreach (var hole in polygon.Holes)
                {
                    order = 1;
                    foreach (var p in hole.Coordinates.Take(hole.Coordinates.Length - 1))
                    {
                        var f = new Nts.GeometryFeature { Geometry = new Point((p).Copy()) };
                        // Hole vertices of a single polygon all share geomnum 1, so the hole
                        // number alone tells the rings apart.
                        f["geomnum"] = 1;
                        f["holenum"] = holenum;
                        f["order"] = $"{order++}";
                        _vertexesLayer.Add(f);
                    }
                    holenum++;
                }

                _vertexesLayer.DataHasChanged();
            }
            else if (gf.Geometry is MultiPolygon mpoly)
            {
                var geomnum = 1;
                // Each polygon part gets its own geomnum, and hole numbers restart at 1 within
                // each part.
                foreach (var part in mpoly.Geometries.Select(w => w as Polygon))
                {
                    var order = 1;
                    foreach (var p in part.ExteriorRing.Coordinates.Take(part.ExteriorRing.Coordinates.Length - 1))
                    {
                        var f = new Nts.GeometryFeature { Geometry = new Point((p).Copy()) };
                        f["geomnum"] = geomnum;
                        f["order"] = $"{order++}";
                        _vertexesLayer.Add(f);
                    }

                    var holenum = 1;
                    foreach (var hole in part.Holes)
                    {
                        order = 1;
                        foreach (var p in hole.Coordinates.Take(hole.Coordinates.Length - 1))
                        {
                            var f = new Nts.GeometryFeature { Geometry = new Point((p).Copy()) };
                            f["geomnum"] = geomnum;
                            f["holenum"] = holenum;
                            f["order"] = $"{order++}";
                            _vertexesLayer.Add(f);
                        }
                        holenum++;
                    }
                    geomnum++;
                }
                _vertexesLayer.DataHasChanged();
            }
        }
    }

    /// <summary>
    /// Handles Map.Info, which reports a gesture with the feature hit on the edit or vertex layer.
    /// The mode decides whether it places a point, records a drawing point, inserts a vertex or
    /// removes one.
    /// </summary>
    private void MapControlInfo(object sender, MapInfoEventArgs e)
    {
        var mapInfo = e.GetMapInfo(InfoLayers);
        LogEvent?.Invoke($"MapControlInfo: {_currentCursorPosition} {e.GestureType}");

        // Point placement replaces any previous geometry with a point at the reported world
        // position, then raises CreatedGeom.
        if (Mode == EMapActionMode.AddPoint || Mode == EMapActionMode.SelectObject)
        {
            _writableLayer.Clear();
            var f = new Nts.GeometryFeature { Geometry = mapInfo?.WorldPosition?.ToCoordinate().ToMPoint().ToPoint() };
            _writableLayer.Add(f);
            _writableLayer.DataHasChanged();
            LogEvent?.Invoke($"AddPoint: {f.Geometry}");
            CreatedGeom?.Invoke(f);
        }
        else if (Mode == EMapActionMode.AddPolygon || Mode == EMapActionMode.AddLine || Mode == EMapActionMode.SelectPolygon)
        {
            // A tap records the position from the last pointer move, not the Info position. The
            // double-tap flag blocks taps until the pointer is released.
            if (e.GestureType == GestureType.SingleTap && !_wasDbClick)
            {
                var last = _coordinates.LastOrDefault();

                // The point is only added when both X and Y differ from the previous one. A tap at
                // (5,7) after (5,9) is not recorded.
                if (last == null || (last.X != _currentCursorPosition.X && last.Y != _currentCursorPosition.Y))
                {
                    LogEvent?.Invoke($"MapControlInfo Add Point: {_currentCursorPosition}");
                    _coordinates.Add(new Coordinate { X = _currentCursorPosition.X, Y = _currentCursorPosition.Y });
                }
            }
        }
        else if (Mode == EMapActionMode.AddVertex)
        {
            // On a successful insertion, markers are repainted from the changed edit geometry and
            // listeners get the same feature object.
            if (mapInfo.TryInsertCoordinate(VertexRadius))
            {
                _writableLayer.DataHasChanged();
                PaintVertexes();

                var editGeom = _writableLayer.GetFeatures().FirstOrDefault() as Nts.GeometryFeature;
                EditedGeom?.Invoke(editGeom);
            }
        }
        else if (Mode == EMapActionMode.RemoveVertex)
        {
            // Only taps that hit a vertex marker can remove anything.
            if (mapInfo.Layer == _vertexesLayer)
            {
                // Counts markers in the tapped marker's part and ring. Exterior markers have a
                // null "holenum", and Equals treats two nulls as equal.
                var count = _vertexesLayer.GetFeatures().Count(w => Equals(w["geomnum"], mapInfo.Feature["geomnum"]) && Equals(w["holenum"], mapInfo.Feature["holenum"]));
                var geom = _writableLayer.GetFeatures().FirstOrDefault() as Nts.GeometryFeature;
                // Counts refer to the ring or line part of the tapped vertex. A line part keeps at
                // least 2 vertices and a polygon outline at least 3 before any can be removed. A
                // hole may always lose a vertex, as a hole left with fewer than 3 is dropped.
                if ((geom.NormalizeGeomType().Contains("line") && count > 2) ||
                    (geom.NormalizeGeomType().Contains("polygon") && (count > 3 || mapInfo.Feature["holenum"] != null)))
                {
                    // The marker is removed first, and the edit geometry is then rebuilt from the
                    // remaining markers. The rebuild also raises EditedGeom.
                    if (_vertexesLayer.TryRemove(mapInfo.Feature))
                    {
                        RebuildEditGeomByVertexes();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Ends any drag. It clears the double-tap flag, so taps record points again, and always
    /// releases the pan lock set at press time.
    /// </summary>
    private void MapControlPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        LogEvent?.Invoke($"MapControlPointerReleased: {_currentCursorPosition}");
        _dragging = false;
        _wasDbClick = false;

        if (Mode == EMapActionMode.MoveVertex)
        {
            // A vertex drag only moved a marker, so the edit geometry is rebuilt from all markers
            // here.
            if (_draggingGeom != null)
            {
                _draggingGeom = null;
                RebuildEditGeomByVertexes();
            }
        }
        else if (Mode == EMapActionMode.MoveObject)
        {
            // An object drag already moved the edit geometry in place during pointer-moves, so
            // only the notification is left.
            if (_draggingGeom != null)
            {
                _draggingGeom = null;
                EditedGeom?.Invoke(_writableLayer.GetFeatures().FirstOrDefault() as Nts.GeometryFeature);
            }
        }

        _mapControl.Map.Navigator.PanLock = false;
    }

    /// <summary>
    /// Builds the edit geometry again from the vertex markers, keeping the type of the current edit
    /// feature, and replaces that feature. EditedGeom is raised at the end. The markers themselves
    /// are left as they are.
    /// </summary>
    void RebuildEditGeomByVertexes()
    {

        LogEvent?.Invoke("RebuildEditGeomByVertexes");

        // The second OrderBy is the main key. Because LINQ ordering is stable, the earlier GeomNum
        // order breaks ties. Order is converted to int, so "10" sorts after "2", and grouping by
        // part or hole afterwards keeps each group in vertex order.
        var vertices = _vertexesLayer.GetFeatures()
            .Select(w => w as Nts.GeometryFeature)
            .Select(w => new VertexInfo { Point = w.Geometry as Point, Order = Convert.ToInt32(w["order"]), GeomNum = Convert.ToInt32(w["geomnum"]), HoleNum = w["holenum"] == null ? null : Convert.ToInt32(w["holenum"]) })
            .OrderBy(w => w.GeomNum).OrderBy(w => w.Order)
            .ToList();

        // Without an edit feature nothing is rebuilt and no event is raised.
        if (_writableLayer.GetFeatures().FirstOrDefault() is not Nts.GeometryFeature geom) return;

        if (geom.Geometry is Point)
        {
            _writableLayer.Clear();
            // A point rebuild takes just the first marker.
            var polygon = new Point(vertices.First().Point.Coordinate.Copy());
            AddGeomToWritableLayer(polygon);
        }

        else if (geom.Geometry is MultiPoint)
        {
            _writableLayer.Clear();
            // MultiPoint markers all have order 1, so the tie-break on GeomNum keeps the original
            // point sequence.
            var multiPolygon = new MultiPoint(vertices.Select(w => new Point((w.Point).Copy().Coordinate)).ToArray());
            AddGeomToWritableLayer(multiPolygon);
        }

        else if (geom.Geometry is LineString)
        {
            _writableLayer.Clear();
            var polygon = new LineString(vertices.Select(w => (w.Point).Copy().Coordinate).ToArray());
            AddGeomToWritableLayer(polygon);
        }

        else if (geom.Geometry is MultiLineString)
        {
            _writableLayer.Clear();
            var multiPolygon = new MultiLineString(vertices
                .GroupBy(w => w.GeomNum)
                .Select(w => new LineString(w.Select(e => (e.Point).Copy().Coordinate).ToArray())).ToArray());

            AddGeomToWritableLayer(multiPolygon);
        }

        else if (geom.Geometry is Polygon)
        {
            _writableLayer.Clear();
            // Markers without a hole number form the outer ring, and the rest are grouped into
            // holes by hole number.
            var exteriorVerts = vertices.Where(w => !w.HoleNum.HasValue).ToList();
            var dictInteriors = vertices.Where(w => w.HoleNum.HasValue).GroupBy(w => w.HoleNum.Value).ToDictionary(w => w.Key, q => q.ToList());

            var lrs = new List<LinearRing>();
            foreach (var g in dictInteriors)
            {
                // A hole with fewer than 3 vertices is dropped. This is why removing a hole vertex
                // is always allowed.
                if (g.Value.Count < 3) continue;
                var listVerts = g.Value;
                var fi = listVerts.First();

                // Each ring is closed by appending a copy of its first vertex, so markers A,B,C
                // become the ring A,B,C,A.
                var ring = new LinearRing(listVerts.Select(w => (w.Point).Copy().Coordinate).Concat(new Coordinate[] { new Coordinate { X = fi.Point.X, Y = fi.Point.Y } }).ToArray());
                lrs.Add(ring);
            }

            var f = exteriorVerts.First();
            var polygon = new Polygon(new LinearRing(exteriorVerts.Select(w => (w.Point).Copy().Coordinate).Concat(new Coordinate[] { new Coordinate { X = f.Point.X, Y = f.Point.Y } }).ToArray()), lrs.ToArray());

            AddGeomToWritableLayer(polygon);
        }

        else if (geom.Geometry is MultiPolygon)
        {
            _writableLayer.Clear();
            // Outer rings are grouped by part number. Holes are grouped by part and then by hole
            // number, so each hole is attached to its own polygon.
            var dictExteriors = vertices.Where(w => !w.HoleNum.HasValue).GroupBy(w => w.GeomNum).ToDictionary(w => w.Key, q => q.ToList());

            var dictInteriors = vertices.Where(w => w.HoleNum.HasValue).GroupBy(w => w.GeomNum).ToDictionary(w => w.Key, q => q.ToList().GroupBy(g => g.HoleNum.Value).ToDictionary(k => k.Key, v => v.ToList()));

            var polygons = new List<Polygon>();
            foreach (var polygonInfo in dictExteriors)
            {
                var lrs = new List<LinearRing>();
                if (dictInteriors.TryGetValue(polygonInfo.Key, out var holes))
                {
                    foreach (var hole in holes)
                    {
                        if (hole.Value.Count < 3) continue;
                        var listVerts = hole.Value;
                        var fi = listVerts.First();

                        var ring = new LinearRing(listVerts.Select(w => (w.Point).Copy().Coordinate).Concat(new Coordinate[] { new Coordinate { X = fi.Point.X, Y = fi.Point.Y } }).ToArray());
                        lrs.Add(ring);
                    }
                }
                var listExterior = polygonInfo.Value;
                var fe = listExterior.First();
                var polygon = new Polygon(new LinearRing(listExterior.Select(w => (w.Point).Copy().Coordinate).Concat(new Coordinate[] { new Coordinate { X = fe.Point.X, Y = fe.Point.Y } }).ToArray()), lrs.ToArray());
                polygons.Add(polygon);
            }
            var multiPolygon = new MultiPolygon(polygons.ToArray());
            AddGeomToWritableLayer(multiPolygon);
        }
        else
        {
            // Geometry types not handled above stop with an exception.
            throw new NotImplementedException($"{geom.Geometry.GeometryType} is not Implemented");
        }

        EditedGeom?.Invoke(_writableLayer.GetFeatures().FirstOrDefault() as Nts.GeometryFeature);
    }

    /// <summary>
    /// Appends a feature to the edit layer. Callers clear the layer first, so it ends up with
    /// exactly one feature.
    /// </summary>
    void AddGeomToWritableLayer(Geometry geom)
    {
        var f = new Nts.GeometryFeature { Geometry = geom };
        _writableLayer.Add(f);
        _writableLayer.DataHasChanged();
    }

    /// <summary>
    /// Hit-tests the edit and vertex layers at the last screen position, within VertexRadius. The
    /// result stays in _draggingGeom until release.
    /// </summary>
    private void MapControlPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        LogEvent?.Invoke($"MapControlPointerPressed: {_currentCursorPosition}");

        _draggingGeom = DefaultRendererFactory.GetRenderer().GetMapInfo(_currentScreenCursorPosition, _mapControl.Map.Navigator.Viewport, InfoLayers, _mapControl.Map.RenderService, VertexRadius);
        if (_draggingGeom?.Feature != null)
        {
            // Panning is locked only when a move mode starts on a feature, so the drag moves that
            // feature instead of the map. Without a hit, the map pans as usual.
            _mapControl.Map.Navigator.PanLock = Mode == EMapActionMode.MoveObject || Mode == EMapActionMode.MoveVertex;
        }
        _dragging = true;
    }

    /// <summary>
    /// In SelectObject and None modes, a tap reports a point at the cursor's world position through
    /// MapClicked.
    /// </summary>
    private void MapControlTapped(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        LogEvent?.Invoke($"MapControlTapped: {_currentCursorPosition}");

        if (Mode == EMapActionMode.SelectObject || Mode == EMapActionMode.None)
        {
            var point = new Nts.GeometryFeature { Geometry = _currentCursorPosition.ToPoint() };
            MapClicked?.Invoke(point);
        }
    }

    private void MapControlPointerMoved(object? sender, PointerEventArgs e)
    {
        // The previous position is copied before the current one is overwritten. The ?. covers the
        // first move, when no current position exists yet.
        _prevCursorPosition = _currentCursorPosition?.Copy();
        _currentScreenCursorPosition = e.GetPosition(_mapControl).ToScreenPosition();
        _currentCursorPosition = _mapControl.Map.Navigator.Viewport.ScreenToWorld(_currentScreenCursorPosition);

        if (Mode == EMapActionMode.AddLine)
        {
            // Draws a preview line through the recorded points to the cursor. Before the first
            // tap, or right after a double-tap, nothing is drawn.
            if (!_wasDbClick && _coordinates.Count > 0)
            {
                var last = _coordinates.LastOrDefault();
                if (last.X != _currentCursorPosition.X && last.Y != _currentCursorPosition.Y)
                {
                    _writableLayer.Clear();

                    var ls = new LineString(
                        _coordinates.Concat(new Coordinate[] { new Coordinate { X = _currentCursorPosition.X, Y = _currentCursorPosition.Y } }).ToArray()
                    );

                    var f = new Nts.GeometryFeature { Geometry = ls };
                    _writableLayer.Add(f);
                    _writableLayer.DataHasChanged();
                }
            }
        }
        else if (Mode == EMapActionMode.AddPolygon || Mode == EMapActionMode.SelectPolygon)
        {
            if (!_wasDbClick && _coordinates.Count > 0)
            {
                var last = _coordinates.LastOrDefault();
                if (last.X != _currentCursorPosition.X && last.Y != _currentCursorPosition.Y)
                {
                    _writableLayer.Clear();

                    // With only one point recorded, a polygon preview is a line to the cursor. A
                    // linear ring needs at least four coordinates.
                    if (_coordinates.Count < 2)
                    {
                        var line = new LineString(
                            _coordinates.Concat(new Coordinate[] { new Coordinate { X = _currentCursorPosition.X, Y = _currentCursorPosition.Y } }).ToArray()
                        );
                        var fl = new Nts.GeometryFeature { Geometry = line };
                        _writableLayer.Add(fl);
                        _writableLayer.DataHasChanged();
                        return;
                    }

                    var fc = _coordinates.First();

                    // With recorded points A and B and the cursor at C, the preview ring is
                    // A,B,C,A.
                    var polygon = new Polygon(
                        new LinearRing(
                            _coordinates.Concat(new Coordinate[] { new Coordinate { X = _currentCursorPosition.X, Y = _currentCursorPosition.Y }, new Coordinate { X = fc.X, Y = fc.Y } }).ToArray()
                            )
                        );

                    var f = new Nts.GeometryFeature { Geometry = polygon };
                    _writableLayer.Add(f);
                    _writableLayer.DataHasChanged();
                }
            }
        }
        else if (Mode == EMapActionMode.MoveVertex && _dragging)
        {
            // Only a marker hit at press time is moved. The edit geometry waits for release.
            if (_draggingGeom?.Feature != null && _draggingGeom.Layer == _vertexesLayer)
            {
                var geom = _draggingGeom.Feature as Nts.GeometryFeature;
                if (geom.Geometry.GeometryType == "Point")
                {
                    (geom.Geometry as Point).X = _currentCursorPosition.X;
                    (geom.Geometry as Point).Y = _currentCursorPosition.Y;
                    (geom.Geometry as Point).GeometryChanged();

                    geom.Modified();
                    _vertexesLayer.DataHasChanged();
                }
            }
        }
        else if (Mode == EMapActionMode.MoveObject)
        {
            // Drags only the feature hit at press time, and only from the second pointer move on.
            if (_prevCursorPosition != null && _dragging)
            {
                if (_draggingGeom?.Feature != null && _draggingGeom.Layer == _writableLayer)
                {
                    var geom = _draggingGeom.Feature as Nts.GeometryFeature;
                    if (geom.Geometry.GeometryType == "Point")
                    {
                        var poly = (geom.Geometry as Point);
                        poly.X = _currentCursorPosition.X;
                        poly.Y = _currentCursorPosition.Y;
                        poly.GeometryChanged();

                        geom.Modified();
                        _writableLayer.DataHasChanged();
                    }
                    else if (geom.Geometry.GeometryType == "MultiPoint")
                    {
                        // Everything except a single point moves by the change in cursor position
                        // since the last move. Going from (10,20) to (13,18) shifts every
                        // coordinate by (3,-2).
                        var pointOld = (_currentCursorPosition - _prevCursorPosition);
                        var multi = (geom.Geometry as MultiPoint);

                        foreach (var p in multi.Geometries.Select(w => w as Point))
                        {
                            p.X = p.X + pointOld.X;
                            p.Y = p.Y + pointOld.Y;
                        }

                        multi.GeometryChanged();

                        geom.Modified();
                        _writableLayer.DataHasChanged();
                    }
                    else if (geom.Geometry.GeometryType == "LineString")
                    {
                        var pointOld = (_currentCursorPosition - _prevCursorPosition);
                        var multi = (geom.Geometry as LineString);

                        // Coordinates are changed in place. GeometryChanged afterwards resets the
                        // geometry's cached envelope.
                        foreach (var p in multi.Coordinates)
                        {
                            p.X = p.X + pointOld.X;
                            p.Y = p.Y + pointOld.Y;
                        }

                        multi.GeometryChanged();

                        geom.Modified();
                        _writableLayer.DataHasChanged();
                    }
                    else if (geom.Geometry.GeometryType == "MultiLineString")
                    {
                        var pointOld = (_currentCursorPosition - _prevCursorPosition);
                        var mlinestr = (geom.Geometry as MultiLineString);
                        foreach (var g in mlinestr.Geometries)
                        {
                            foreach (var p in g.Coordinates)
                            {
                                p.X = p.X + pointOld.X;
                                p.Y = p.Y + pointOld.Y;
                            }
                        }
                        mlinestr.GeometryChanged();

                        geom.Modified();
                        _writableLayer.DataHasChanged();
                    }
                    else if (geom.Geometry.GeometryType == "Polygon")
                    {
                        var pointOld = (_currentCursorPosition - _prevCursorPosition);
                        var poly = (geom.Geometry as Polygon);
                        foreach (var p in poly.ExteriorRing.Coordinates)
                        {
                            p.X = p.X + pointOld.X;
                            p.Y = p.Y + pointOld.Y;
                        }

                        // Holes move by the same offset as the outer ring, so the shape stays as
                        // it is.
                        foreach (var h in poly.Holes)
                        {
                            foreach (var p in h.Coordinates)
                            {
                                p.X = p.X + pointOld.X;
                                p.Y = p.Y + pointOld.Y;
                            }
                        }
                        poly.GeometryChanged();

                        geom.Modified();
                        _writableLayer.DataHasChanged();
                    }
                    else if (geom.Geometry.GeometryType == "MultiPolygon")
                    {
                        var pointOld = (_currentCursorPosition - _prevCursorPosition);
                        var multipoly = (geom.Geometry as MultiPolygon);

                        foreach (var polygon in multipoly.Geometries.Select(w => w as Polygon))
                        {
                            foreach (var p in polygon.ExteriorRing.Coordinates)
                            {
                                p.X = p.X + pointOld.X;
                                p.Y = p.Y + pointOld.Y;
                            }

                            foreach (var h in polygon.Holes)
                            {
                                foreach (var p in h.Coordinates)
                                {
                                    p.X = p.X + pointOld.X;
                                    p.Y = p.Y + pointOld.Y;
                                }
                            }
                        }

                        multipoly.GeometryChanged();

                        geom.Modified();
                        _writableLayer.DataHasChanged();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Finishes the line or polygon being drawn. CreatedGeom gets the finished feature and the
    /// recorded points are cleared. The preview stays on the edit layer.
    /// </summary>
    private void MapControlDoubleTapped(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        LogEvent?.Invoke($"MapControlDoubleTapped: {_currentCursorPosition}");

        if (Mode == EMapActionMode.AddLine)
        {
            // A line needs at least 2 recorded points. With fewer, the double-tap only sets the
            // flag.
            if (_coordinates.Count > 1)
            {
                var ls = new LineString(_coordinates.ToArray());

                var f = new Nts.GeometryFeature { Geometry = ls };
                LogEvent?.Invoke($"AddLine: {f.Geometry}");
                CreatedGeom?.Invoke(f);
                _coordinates.Clear();
            }
        }
        else if (Mode == EMapActionMode.AddPolygon || Mode == EMapActionMode.SelectPolygon)
        {
            // A polygon needs at least 3 recorded points, and the ring is closed with a copy of
            // the first.
            if (_coordinates.Count > 2)
            {
                var fi = _coordinates.First();

                var polygon = new Polygon(
                    new LinearRing(
                        _coordinates.Concat(new Coordinate[] { new Coordinate { X = fi.X, Y = fi.Y } }).ToArray()
                        )
                );

                var f = new Nts.GeometryFeature { Geometry = polygon };
                LogEvent?.Invoke($"AddPolygon: {f.Geometry}");
                CreatedGeom?.Invoke(f);
                _coordinates.Clear();
            }
        }

        // Set even when nothing was finished, so until release no further taps are recorded.
        _wasDbClick = true;
    }

    /// <summary>
    /// Removes every handler added in the constructor, then also disposes the MapControl given to
    /// the constructor.
    /// </summary>
    public void Dispose()
    {
        _mapControl.DoubleTapped -= MapControlDoubleTapped;
        _mapControl.PointerMoved -= MapControlPointerMoved;
        _mapControl.PointerPressed -= MapControlPointerPressed;
        _mapControl.PointerReleased -= MapControlPointerReleased;
        _mapControl.Tapped -= MapControlTapped;

        _mapControl.Map.Info -= MapControlInfo;
        _mapControl.Dispose();
    }
}
