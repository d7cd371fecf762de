using Mapsui;
using Mapsui.Layers;
using Mapsui.UI.Avalonia;

using NetTopologySuite.Geometries;

using Nts = Mapsui.Nts;

namespace MapsuiLayerEdit;

/// <summary>
/// Draws and edits one geometry on a MapControl and reports the results.
/// </summary>
public interface ILayerEditManager : IDisposable
{
    Action<Nts.GeometryFeature>? EditedGeom { get; set; }
    Action<Nts.GeometryFeature>? CreatedGeom { get; set; }
    Action<Nts.GeometryFeature>? MapClicked { get; set; }

    EMapActionMode Mode { get; set; }
    MapControl MapControl { get; }

    int ObjectsCount();
    void MoveToPoint(MPoint point);
    void SetEditGeom(Geometry editGeom);
    void InsertLayer(ILayer layer, int index = 0);
    void SetMapExtent(double[] mapExtent);
    void ClearSelectedGeometryes();
    void SetSelectedGeometryes(IEnumerable<Geometry> geometryes, bool moveObject = false);
}
