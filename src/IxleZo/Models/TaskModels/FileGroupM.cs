using System;
using System.Collections.Generic;

namespace IxleZo.Models.TaskModels;

/// <summary>
/// Sort order: a group with Id 0 comes first, then groups by Name.
/// </summary>
internal class FileGroupM : IComparable
{
    /// <summary>
    /// Id группы в файле
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Навание группы
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Описание группы
    /// </summary>
    public string? Description { get; set; }

    public bool IsForAll { get; set; }

    public List<WorkTypeM>? AccessableInWorkTypes { get; set; }

    public override string? ToString() => Name;

    public int CompareTo(object? obj)
    {
        // Two groups with Id 0 compare as equal; otherwise a group with Id 0 comes first.
        if (Id == 0)
        {
            return obj is FileGroupM z && z.Id == 0 ? 0 : -1;
        }

        // this is never null inside an instance method, so only the obj == null branch can be
        // taken.
        if (this == null && obj != null)
        {
            return -1;
        }
        else if (obj == null && this != null)
        {
            return 1;
        }
        else if (this == null && obj == null)
        {
            return 0;
        }

        if (obj is FileGroupM f && f.Id == 0)
        {
            return 1;
        }

        // Objects that are not FileGroupM, or have a negative Id, sort before this one.
        if (obj is FileGroupM a && a.Id > 0)
        {
            return string.Compare(Name, a.Name);
        }
        else
        {
            return -1;
        }
    }
}
