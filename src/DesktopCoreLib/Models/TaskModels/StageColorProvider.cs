/*
 * Maps stage ids to semi-transparent colors, each with alpha 127. The table has entries for ids 0
 * through 6.
 */
using System.Collections.Generic;
using System.Drawing;

namespace DesktopCoreLib.Models.TaskModels
{
  public class StageColorProvider
  {
    private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>()
    {
      { 1, Color.FromArgb(127, 147, 212, 212) },
      { 2, Color.FromArgb(127, 255, 211, 119) },
      { 3, Color.FromArgb(127, byte.MaxValue, byte.MaxValue, 125) },
      { 4, Color.FromArgb(127, 210, 243, 92) },
      { 5, Color.FromArgb(127, 155, 251, 225) },
      { 6, Color.FromArgb(127, 222, 157, 249) },
      { 0, Color.FromArgb(127, byte.MaxValue, 0, 0) }
    };

    /// <summary>
    /// Any id without its own entry, for example 9, gets the color stored under key 0.
    /// </summary>
    public Color GetColor(int id) => this._colors.TryGetValue(id, out var color) ? color : this._colors[0];
  }
}
