/*
 * Holds a gradient's colour stops and geometry, keeping both arrays as passed without copying.
 */
namespace DesktopWin;

/// <summary>A linear gradient: its colour stops and geometry.</summary>
public sealed class DTGradient
{
    public readonly (string Color, float Pos)[] Stops;
    public readonly float[] Geo;

    public DTGradient((string Color, float Pos)[] stops, float[] geo) { Stops = stops; Geo = geo; }
}
