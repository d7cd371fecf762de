using System;
using System.Linq;
using ActiveMapLayersRestAPI.Models.Rest;
using Mapsui.Projections;
using NetTopologySuite.Geometries;

namespace IxleZo.Extensions
{
    /// <summary>
    /// A map geometry (spherical mercator) as the map-layer server's geometry (lon/lat). A single
    /// part becomes a multi-part one when the layer's geometry type is a multi type.
    /// </summary>
    internal static class LayerGeometryExtensions
    {
        public static FeatureGeom GetFeatureGeometry(this Geometry geometry, string layerGeometryType)
        {
            if (geometry == null)
                return null;
            bool multi = layerGeometryType?.StartsWith("Multi", StringComparison.OrdinalIgnoreCase) == true;

            double[] Point(Coordinate c)
            {
                var (lon, lat) = SphericalMercator.ToLonLat(c.X, c.Y);
                return new[] { lon, lat };
            }
            double[][] Line(Coordinate[] coordinates) => coordinates.Select(Point).ToArray();
            double[][][] Rings(Polygon polygon) => new[] { Line(polygon.ExteriorRing.Coordinates) }.Concat(polygon.InteriorRings.Select(r => Line(r.Coordinates))).ToArray();

            switch (geometry)
            {
                case Point point when multi:
                    return new MultiPointFeatureGeom { Type = "MultiPoint", Coordinates = new[] { Point(point.Coordinate) } };
                case Point point:
                    return new PointFeatureGeom { Type = "Point", Coordinates = Point(point.Coordinate) };
                case MultiPoint points:
                    return new MultiPointFeatureGeom { Type = "MultiPoint", Coordinates = points.Coordinates.Select(Point).ToArray() };
                case LineString line when multi:
                    return new MultiLineFeatureGeom { Type = "MultiLineString", Coordinates = new[] { Line(line.Coordinates) } };
                case LineString line:
                    return new LineFeatureGeom { Type = "LineString", Coordinates = Line(line.Coordinates) };
                case MultiLineString lines:
                    return new MultiLineFeatureGeom { Type = "MultiLineString", Coordinates = lines.Geometries.Select(g => Line(g.Coordinates)).ToArray() };
                case Polygon polygon when multi:
                    return new MultiPolygonFeatureGeom { Type = "MultiPolygon", Coordinates = new[] { Rings(polygon) } };
                case Polygon polygon:
                    return new PolygonFeatureGeom { Type = "Polygon", Coordinates = Rings(polygon) };
                case MultiPolygon polygons:
                    return new MultiPolygonFeatureGeom { Type = "MultiPolygon", Coordinates = polygons.Geometries.Cast<Polygon>().Select(Rings).ToArray() };
                default:
                    return null;
            }
        }
    }
}
