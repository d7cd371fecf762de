/*
 * Holds an X/Y coordinate pair with a title. ToString renders it as, for example, x:3 y:4 (Stop).
 */
namespace IxleZo.Models.TaskModels.Map;
internal struct MapPoint
{
    public MapPoint(double x, double y, string title)
    {
        X = x;
        Y = y;
        Title = title;
    }

    public double X { get; init; }
    public double Y { get; init; }
    public string Title { get; init; }

    public override string ToString()
    {
        return $"x:{X} y:{Y} ({Title})";
    }
}
