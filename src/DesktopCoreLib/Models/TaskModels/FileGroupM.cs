/*
 * Describes a file group with its work-type access list and gives it a sort order. CompareTo puts
 * groups with Id 0 first and orders groups with positive ids by Name.
 */
using System;
using System.Collections.Generic;

namespace DesktopCoreLib.Models.TaskModels
{
  public class FileGroupM : IComparable
  {
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public bool IsForAll { get; set; }

    public List<Models.TaskModels.WorkTypeM> AccessableInWorkTypes { get; set; }

    public override string ToString() => this.Name;

    public int CompareTo(object obj)
    {
      if (this.Id == 0)
        return -1;
      if (this == null && obj != null)
        return -1;
      if (obj == null && this != null)
        return 1;
      if (this == null && obj == null)
        return 0;
      // A group with a positive id sorts after a group with id 0. A null argument also gives 1,
      // and any argument that is not a FileGroupM gives -1.
      if (obj is FileGroupM && (obj as FileGroupM).Id == 0)
        return 1;
      return obj is FileGroupM && (obj as FileGroupM).Id > 0 ? this.Name.CompareTo((obj as FileGroupM).Name) : -1;
    }
  }
}
