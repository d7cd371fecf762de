/*
 * Converts between stored custom-field shapes, which are nested arrays of x/y pairs, and
 * NetTopologySuite geometries, in both directions. The Deserialize extension methods turn each
 * stored shape into a polygon, multipoint, line string or multiline string, and return null when
 * the field or its point array is null. SerializeToGeometryCustomField picks a builder from the
 * runtime geometry type. The builders keep the old field's name and description and record the
 * point count plus length or area. Only the first two values of each pair are read or written.
 */
using System.Linq;
using IxleZo.Extensions;
using IxleZo.Models.CustomFields;
using DesktopCoreLib.Models.Enums;
using Mapsui.Nts.Extensions;
using NetTopologySuite.Geometries;
using System.Collections.Generic;

namespace IxleZo.ViewModels.CustomFields.Tools;

internal static class GeometryTools
{
    /// <summary>
    /// Reads only the first ring, Points[0], so Points must hold at least one ring. Any further
    /// rings are ignored.
    /// </summary>
    public static Geometry DeserializePolygonGeometry(this GeometryCustomFieldPolygon geometry)
    {
        var pointsList = new List<Coordinate>();
        if (geometry != null && geometry.Points != null)
        {
            foreach (var coordinatesP in geometry.Points[0])
            {
                pointsList.Add(new[] { coordinatesP[0], coordinatesP[1] }.GetCoordinate());
            }

            return pointsList.ToArray().GetLinearRing().GetPolygon();
        }

        return null;
    }


    /// <summary>
    /// Each stored pair becomes its own point. The points are gathered into a MultiPoint even when
    /// there is only one, and an empty Points array gives an empty MultiPoint.
    /// </summary>
    public static Geometry DeserializePointGeometry(this GeometryCustomFieldPoint geometry)
    {
        var pointsList = new List<NetTopologySuite.Geometries.Point>();
        if (geometry != null && geometry.Points != null)
        {
            foreach (var coordinatesP in geometry.Points)
            {
                pointsList.Add(new[] { coordinatesP[0], coordinatesP[1] }.GetCoordinate().ToPoint());
            }

            return new MultiPoint(pointsList.ToArray());
        }

        return null;
    }

    public static Geometry DeserializeLineGeometry(this GeometryCustomFieldLine geometry)
    {
        var pointsList = new List<double[]>();
        if (geometry != null && geometry.Points != null)
        {
            foreach (var coordinatesP in geometry.Points)
            {
                pointsList.Add(new[] { coordinatesP[0], coordinatesP[1] });
            }

            return pointsList.GetCoordinates().ToLineString();
        }

        return null;
    }

    /// <summary>
    /// Each inner array of pairs becomes one line, and the lines are collected in order into a
    /// MultiLineString.
    /// </summary>
    public static Geometry DeserializeMultiLineGeometry(this GeometryCustomFieldMultiLine geometry)
    {
        var pointsList = new List<LineString>();
        if (geometry != null && geometry.Points != null)
        {
            foreach (var points in geometry.Points)
            {
                var cs = new List<double[]>();
                foreach (var coordinatesP in points)
                {
                    cs.Add(new[] { coordinatesP[0], coordinatesP[1] });
                }

                pointsList.Add(cs.GetCoordinates().GetLine());
            }

            return new MultiLineString(pointsList.ToArray());
        }

        return null;
    }

    /// <summary>
    /// Point and MultiPoint both give the point field. Any LineString subtype gives the line field,
    /// with the geometry's Length stored as the distance. Types not matched here, MultiLineString
    /// among them, return null.
    /// </summary>
    public static GeometryCustomField SerializeToGeometryCustomField(this Geometry geometry, GeometryCustomField oldGeometryCustom)
    {
        if (geometry is Point p)
        {
            return BuildGeometryCustomFieldPoint(p.Coordinates.Select(w => w.GetNormalPoint()).ToList(), oldGeometryCustom);
        }

        if (geometry is MultiPoint mp)
        {
            return BuildGeometryCustomFieldPoint(mp.Coordinates.Select(w => w.GetNormalPoint()).ToList(), oldGeometryCustom);
        }

        if (geometry is LineString l)
        {
            return BuildGeometryCustomFieldLine(l.Coordinates.Select(w => w.GetNormalPoint()).ToList(), oldGeometryCustom, geometry.Length);
        }

        if (geometry is Polygon polygon)
        {
            // Only the shell is taken, since the stored form holds a single ring, so holes are
            // not written.
            return BuildGeometryCustomFieldPolygon(polygon.ExteriorRing.Coordinates.Select(w => w.GetNormalPoint()).ToList(), oldGeometryCustom, polygon.Area);
        }

        return null;
    }

    private static GeometryCustomFieldPoint BuildGeometryCustomFieldPoint(List<double[]> points, GeometryCustomField OldGeometryCustom)
    {
        // When there is no old field, or its Name is null, the name falls back to the current
        // local time as a string. The description is copied as-is and may be null.
        var val = new GeometryCustomFieldPoint
        {
            Type = VectorType.point,
            Name = (OldGeometryCustom?.Name != null) ? OldGeometryCustom.Name : System.DateTime.Now.ToString(),
            Description = OldGeometryCustom?.Description,
        };

        // Copies only x and y into fresh two-element arrays, so PointsCount equals the number of
        // input points.
        val.Points = new double[points.Count()][];
        for (int i = 0; i < points.Count(); i++)
        {
            val.Points[i] = new double[2];
            val.Points[i][0] = points[i][0];
            val.Points[i][1] = points[i][1];
        }
        val.PointsCount = val.Points.Count();
        return val;
    }

    private static GeometryCustomFieldLine BuildGeometryCustomFieldLine(List<double[]> points, GeometryCustomField OldGeometryCustom, double distance)
    {
        var val = new GeometryCustomFieldLine
        {
            Type = VectorType.line,
            Name = (OldGeometryCustom?.Name != null) ? OldGeometryCustom.Name : System.DateTime.Now.ToString(),
            Description = OldGeometryCustom?.Description,
        };

        val.Points = new double[points.Count()][];
        for (int i = 0; i < points.Count(); i++)
        {
            val.Points[i] = new double[2];
            val.Points[i][0] = points[i][0];
            val.Points[i][1] = points[i][1];
        }
        val.PointsCount = val.Points.Count();
        val.Distance = distance;
        return val;
    }

    private static GeometryCustomFieldPolygon BuildGeometryCustomFieldPolygon(List<double[]> points, GeometryCustomField OldGeometryCustom, double area)
    {
        var val = new GeometryCustomFieldPolygon
        {
            Type = VectorType.polygon,
            Name = (OldGeometryCustom?.Name != null) ? OldGeometryCustom.Name : System.DateTime.Now.ToString(),
            Description = OldGeometryCustom?.Description,
        };

        val.Points = new double[1][][];
        var ringPoints = new List<double[]>();
        for (int i = 0; i < points.Count; i++)
        {
            var point = new double[2];
            point[0] = points[i][0];
            point[1] = points[i][1];
            ringPoints.Add(point);
        }

        // Closes the ring when the first and last pairs differ by appending a copy of the first.
        // For example, (0,0),(1,0),(1,1) is stored as four pairs ending in (0,0). The Count check
        // is needed because FirstOrDefault gives null on an empty list.
        var first = points.FirstOrDefault();
        var end = points.LastOrDefault();
        if (points.Count > 0)
        {
            if (first[0] != end[0] || first[1] != end[1])
            {
                var lastPoint = new double[2];
                lastPoint[0] = first[0];
                lastPoint[1] = first[1];
                ringPoints.Add(lastPoint);
            }
        }

        val.Points[0] = ringPoints.ToArray();
        // Counts the input minus one, which matches the vertex count when the input ring is
        // already closed. For example, a triangle shell of four coordinates gives 3.
        val.PointsCount = points.Count - 1;
        val.Area = area;
        return val;
    }
}
