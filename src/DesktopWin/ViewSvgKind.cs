/*
 * Holds an SVG icon in System.Drawing terms: each DTSvgPart is one path with its fill, stroke and
 * line style, and a DTSvgDrawing collects the parts with a size and a view box.
 */
using System.Web;

namespace DesktopWin;

/// <summary>
/// One part of an .svg icon in System.Drawing terms: its path plus fill, stroke and line style.
/// </summary>
public sealed class DTSvgPart {
    public System.Drawing.Drawing2D.GraphicsPath Path;
    public string Fill, Stroke;
    public System.Drawing.Drawing2D.LineCap Cap;
    public System.Drawing.Drawing2D.LineJoin Join;
    /// <summary>
    /// Width and Opacity start at 1, the SVG defaults for stroke-width and opacity.
    /// </summary>
    public float Width = 1f, Opacity = 1f;
    public float[] Dash = System.Array.Empty<float>();
}

public sealed class DTSvgDrawing {
    public float Size; public System.Drawing.RectangleF Box = new(0, 0, 24, 24);
    public readonly List<DTSvgPart> Parts = new();
}
