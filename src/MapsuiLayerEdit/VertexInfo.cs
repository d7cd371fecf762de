using NetTopologySuite.Geometries;

namespace MapsuiLayerEdit;

/// <summary>
/// One vertex handle: its point, its place in the ring or line, the part of a multi-geometry it
/// belongs to and, for a hole vertex, the hole's number.
/// </summary>
public class VertexInfo
{
    public Point Point { get; set; }
    public int Order { get; set; }
    public int GeomNum { get; set; }
    public int? HoleNum { get; set; }
}
