/*
 * Converts a System.Drawing color into an Avalonia color, carrying alpha, red, green and blue over
 * unchanged.
 */
using System.Drawing;

namespace IxleZo.Tools;

public static class ColorExtensions
{
    public static Avalonia.Media.Color ToMediaColor(this Color color)
    {
        return Avalonia.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
    }
}
