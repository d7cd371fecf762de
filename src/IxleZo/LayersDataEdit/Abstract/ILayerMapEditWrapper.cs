/*
 * Contract for the map wrapper used while editing one object's geometry. Load takes a Layer, and
 * the cursor methods switch the edit action between moving a shape and adding, moving or removing
 * nodes. GetGeometry and HasChange report the result of the edit.
 */
using ActiveMapLayersRestAPI.Models.Rest;
using ActiveMapLayersRestAPI.Models.Rest.Result;
using IxleZo.Models.TaskModels.Map;
using Mapsui.Nts;
using Mapsui.UI.Avalonia;
using MapsuiLayerEdit;
using System;

namespace IxleZo.LayersDataEdit.Abstract;

internal interface ILayerMapEditWrapper : IDisposable
{
    void RePaintObject(GeometryFeature geom);
    void RePaintObject(FeatureGeom geom, double[] bbox);
    void SetGeomMoveCursor();
    void SetAddGeomCursor();
    void SetGeomNodeAddCursor();
    void SetGeomNodeMoveCursor();
    void SetGeomNodeRemoveCursor();
    int ObjectsCount();
    FeatureGeom? GetGeometry();
    double[]? GetMapExtent();
    double? GetScale();
    bool HasChange { get; }
    MapControl MapControl { get; }
    EMapActionMode Mode { get; }
    void Load(Layer layer);
    event Action<MapPoint> TappedPointEvent;
}
