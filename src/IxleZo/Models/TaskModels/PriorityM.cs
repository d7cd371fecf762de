/*
 * Pairs a priority entity with its icon bitmap, exposing id and name from the entity and returning
 * the wrapped entity from GetModel; ToString renders as "id - name".
 */
using Avalonia.Media.Imaging;
using CerebellumRestLib.Models.JSON.Entities;

namespace IxleZo.Models.TaskModels;

internal class PriorityM
{
    private readonly Priority _priority;

    public PriorityM(Priority priority, Bitmap icon)
    {
        _priority = priority;
        PriorityImage = icon;
    }

    /// <summary>
    /// Gets Id приоритета
    /// </summary>
    public int Id => _priority.Id;

    /// <summary>
    /// Gets имя приоритета
    /// </summary>
    public string? Name => _priority.Name;

    public Bitmap? PriorityImage { get; }

    public Priority? GetModel() => _priority;

    public override string ToString() => $"{Id} - {Name}";
}
