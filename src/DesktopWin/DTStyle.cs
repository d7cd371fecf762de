/*
 * Holds immutable text and box style values and derives drawing values from them: colours parsed
 * through DTTheme, checks that decide whether a background and border show, a font for a pixel
 * scale, and display text.
 */
namespace DesktopWin;

using System.Drawing;
using System.Globalization;

/// <summary>A text and box style: size/weight/tracking/caps, colours, border width
/// and radius, padding, height and width, and optional fixed x/y/gap.</summary>
public sealed class DTStyle
{
    public readonly float Size, Track, Bw, Radius, PadX, PadY, H, W, X, Y, Gap;
    public readonly int Weight;
    public readonly bool Caps;
    public readonly string Fg, Bg, Border;

    public DTStyle(float size, int weight = 400, float track = 0, bool caps = false, string fg = "", string bg = "", string border = "", float bw = 0, float radius = 0, float padX = 0, float padY = 0, float h = 0, float w = 0, float x = 0, float y = 0, float gap = 0)
    {
        Size = size; Weight = weight; Track = track; Caps = caps; Fg = fg; Bg = bg; Border = border;
        Bw = bw; Radius = radius; PadX = padX; PadY = padY; H = h; W = w; X = x; Y = y; Gap = gap;
    }

    /// <summary>
    /// An unparseable or null colour falls back to black for text and to transparent for background
    /// and border.
    /// </summary>
    public Color FgC => DTTheme.Parse(Fg) ?? Color.Black;
    public Color BgC => DTTheme.Parse(Bg) ?? Color.Transparent;
    public Color BorderC => DTTheme.Parse(Border) ?? Color.Transparent;
    public bool HasBg => (DTTheme.Parse(Bg) ?? Color.Transparent).A > 0;
    /// <summary>
    /// A border shows only with a positive Bw and a non-transparent colour.
    /// </summary>
    public bool HasBorder => Bw > 0 && (DTTheme.Parse(Border) ?? Color.Transparent).A > 0;
    public Font Font(float px) => DTTheme.Font(Weight, Size, px);
    /// <summary>
    /// Uppercases with a fixed culture so the result does not vary with the user's locale, and null
    /// becomes empty.
    /// </summary>
    public string Text(string s) => Caps ? (s ?? "").ToUpper(CultureInfo.GetCultureInfo("en-AU")) : s ?? "";
}
