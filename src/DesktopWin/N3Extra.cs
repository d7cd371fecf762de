/*
 * Holds extra geometry drawn over the model as lists of triangle and line float arrays, together
 * with the clip values they were built under and an optional per-part offset lookup.
 */
using System.Collections.Generic;

namespace DesktopWin;

/// <summary>Extra scene geometry drawn over the model: triangles as <c>{pos, nor, col}</c> arrays and
/// lines as <c>{pos, nor, iscut}</c>, with the clip they were made under.</summary>
internal sealed class N3Extra
{
    public readonly List<(float[] pos, float[] nor, float[] col)> Tris = new();
    public readonly List<(float[] pos, float[] nor, bool iscut)> Lines = new();
    public float[] Clip;
    /// <summary>The part's own offset uniform, or null where there is none to find.</summary>
    public System.Func<N3Part, float[]> Off;
}
