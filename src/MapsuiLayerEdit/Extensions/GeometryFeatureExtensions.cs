using Mapsui;
using Mapsui.Nts;
using Mapsui.Nts.Editing;
using Mapsui.Nts.Extensions;

using NetTopologySuite.Geometries;

namespace MapsuiLayerEdit.Extensions;

public static class GeometryFeatureExtensions
{
    /// <summary>
    /// The geometry type in lower case ("point", "linestring", "multipolygon", ...), or "" without
    /// a geometry.
    /// </summary>
    public static string NormalizeGeomType(this GeometryFeature feature)
    {
        return feature?.Geometry?.GeometryType?.ToLowerInvariant() ?? "";
    }

    /// <summary>
    /// Inserts the tapped position as a new vertex into the hit line or polygon when the tap lies
    /// within screenRadius pixels of one of its segments.
    /// </summary>
    public static bool TryInsertCoordinate(this MapInfo mapInfo, int screenRadius)
    {
        if (mapInfo?.Feature is not GeometryFeature feature || mapInfo.WorldPosition == null) return false;
        if (feature.Geometry is not (LineString or Polygon)) return false;

        var vertices = feature.Geometry.MainCoordinates();
        if (!EditHelper.ShouldInsert(mapInfo.WorldPosition, mapInfo.Resolution, vertices, screenRadius, out var segment)) return false;

        feature.Geometry = feature.Geometry.InsertCoordinate(mapInfo.WorldPosition.ToCoordinate(), segment);
        feature.Modified();
        return true;
    }
}
