/*
 * Wraps a status as a stage and fixes its display colour once, at construction: it starts from the
 * provider's default for the id and uses the status's own colour string instead when that string
 * parses.
 */
using Avalonia.Media;
using CerebellumRestLib.Models.JSON.Entities;

namespace IxleZo.Models.TaskModels;

internal class StageM
{
    private readonly Status _status;
    private readonly StageColorProvider _stageColorProvider = new();

    public StageM(Status status)
    {
        _status = status;
        Color = GetStageColor();
    }

    public int Id => _status.Id;

    public string? Name => _status.Name;

    public Color Color { get; }

    public bool IsVisible => _status.Visible;

    public bool IsClosed => _status.IsClosed;

    private Color GetStageColor()
    {
        var color = _stageColorProvider.GetColor(Id);

        var colorStr = _status.Color;
        if (!string.IsNullOrEmpty(colorStr))
        {
            // A colour given without a leading hash gets one before parsing; a string that still
            // fails to parse keeps the default.
            if (!colorStr.StartsWith("#"))
                colorStr = "#" + colorStr;

            if (Color.TryParse(colorStr, out var c))
                color = c;
        }

        // Fully opaque colours are lowered to alpha 150, e.g. #FF0000 becomes (150, 255, 0, 0);
        // any other alpha, such as the defaults' 127, is kept.
        if (color.A == 255)
            color = Color.FromArgb(150, color.R, color.G, color.B);
        else
            color = Color.FromArgb(color.A, color.R, color.G, color.B);

        return color;
    }

    public override string ToString() => $"{Id} - {Name}";
}
