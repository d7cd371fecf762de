namespace MapsuiLayerEdit;

/// <summary>
/// What a tap or drag on the map does. The layer-data wrappers and the custom-field map name some
/// of LayerEditManager's modes differently (NewPoint, AddNode, Create_point, Move_vertex, ...):
/// those names share the value of the mode the manager handles.
/// </summary>
public enum EMapActionMode
{
    None,
    AddPoint,
    AddLine,
    AddPolygon,
    AddVertex,
    MoveVertex,
    RemoveVertex,
    MoveObject,
    SelectObject,
    SelectPolygon,

    NewPoint = AddPoint,
    NewLine = AddLine,
    NewPolygon = AddPolygon,
    AddGeomObject = AddPoint,
    AddNode = AddVertex,
    MoveNode = MoveVertex,
    RemoveNode = RemoveVertex,
    DeleteNode = RemoveVertex,

    Default = None,
    Create_point = AddPoint,
    Create_multiline = AddLine,
    Create_polygon = AddPolygon,
    Create_point_vertex = AddVertex,
    Delete_point_vertex = RemoveVertex,
    Move_vertex = MoveVertex,
    Move_object = MoveObject,

    Create_multipolygon = 100,
    Create_multipolygon_vertex,
    FilterRectangle,
    SelectRectangle,
    Select,
    MapMove,
    MoveToOject,
    AddRow,
    Copy,
    Move,
}
