/*
 * Immutable pair of double X and Y coordinates, set through the constructor or an initializer.
 */
using Mapsui;

namespace IxleZo.LayersDataEdit.Models
{
    struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; init; }
        public double Y { get; init; }
    }
}
