/*
 * Supplies a default half-transparent colour for stage ids 1 to 6. Any other id falls back to the
 * red entry stored under key 0.
 */
using Avalonia.Media;
using System.Collections.Generic;

namespace IxleZo.Models.TaskModels;

internal class StageColorProvider
{
    private readonly Dictionary<int, Color> _colors = new()
    {
        [1] = Color.FromArgb(127, 147, 212, 212),
        [2] = Color.FromArgb(127, 255, 211, 119),
        [3] = Color.FromArgb(127, 255, 255, 125),
        [4] = Color.FromArgb(127, 210, 243, 92),
        [5] = Color.FromArgb(127, 155, 251, 225),
        [6] = Color.FromArgb(127, 222, 157, 249),
        [0] = Color.FromArgb(127, 255, 0, 0),
    };

    public Color GetColor(int id)
    {
        return _colors.TryGetValue(id, out var color) ? color : _colors[0];
    }
}
