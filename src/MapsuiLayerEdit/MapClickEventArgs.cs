namespace MapsuiLayerEdit;

/// <summary>
/// A click on the map: the clicked point in lon/lat and a closed ring around it (lon/lat pairs).
/// </summary>
public class MapClickEventArgs
{
    public IEnumerable<double[]> Polygon { get; init; }
    public Coords ClickCoord { get; init; }
}

public class Coords
{
    public double Lon { get; init; }
    public double Lat { get; init; }
}
