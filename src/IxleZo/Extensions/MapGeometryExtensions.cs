using System.Collections.Generic;
using System.Linq;
using Mapsui;
using Mapsui.Projections;
using NetTopologySuite.Geometries;

namespace IxleZo.Extensions
{
    /// <summary>
    /// Between the stored form of a geometry (lon/lat pairs, "normal" points) and the map's
    /// geometries (spherical mercator metres).
    /// </summary>
    public static class MapGeometryExtensions
    {
        /// <summary>
        /// A stored lon/lat pair as a map coordinate.
        /// </summary>
        public static Coordinate GetCoordinate(this double[] lonLat)
        {
            var (x, y) = SphericalMercator.FromLonLat(lonLat[0], lonLat[1]);
            return new Coordinate(x, y);
        }

        public static Coordinate[] GetCoordinates(this IEnumerable<double[]> lonLats) =>
            lonLats.Select(w => w.GetCoordinate()).ToArray();

        /// <summary>
        /// A map coordinate as a stored lon/lat pair.
        /// </summary>
        public static double[] GetNormalPoint(this Coordinate coordinate)
        {
            var (lon, lat) = SphericalMercator.ToLonLat(coordinate.X, coordinate.Y);
            return new[] { lon, lat };
        }

        public static double[] GetNormalPoint(this MPoint point) => new Coordinate(point.X, point.Y).GetNormalPoint();

        public static Point GetPoint(this Coordinate coordinate) => new(coordinate);

        public static LineString GetLine(this Coordinate[] coordinates) => new(coordinates);

        public static LinearRing GetLinearRing(this Coordinate[] coordinates) => new(coordinates);

        public static Polygon GetPolygon(this LinearRing shell) => new(shell);
    }
}
