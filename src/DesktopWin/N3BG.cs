/*
 * Holds the background and lighting values as one 24-float array; Default fills it, and copies of
 * the struct share the same array.
 */
namespace DesktopWin;

/// 24-float shader record with the default background and lighting values.
internal struct N3BG
{
    public static N3BG Default() => new()
    {
        V = new[]
        {
            1f, 1f, 1f, 0f,
            .933f, .949f, .945f, .55f,
            .867f, .894f, .886f, 1f,
            .867f, .894f, .886f, 1f, .5f, .2f, 1.2f, .9f, 3f,
            1f, 1f, 0f
        }
    };
    public float[] V;
}
