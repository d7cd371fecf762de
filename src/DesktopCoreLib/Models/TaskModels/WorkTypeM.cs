/*
 * Wraps a WorkType entity together with its group and two image streams, one plain and one for the
 * done state, all supplied by the constructor. Most properties read straight from the wrapped
 * entity. Name and TypeName return the same value. ForAll reflects the entity's DefaultType flag.
 * GetModel returns the wrapped entity.
 */
using System.Collections.Generic;
using System.IO;
using CerebellumRestLib.Models.JSON.Entities;

namespace DesktopCoreLib.Models.TaskModels
{
  public class WorkTypeM
  {
    private readonly WorkType _workType;

    public WorkTypeM(
      WorkType workType,
      WorkTypeGroup workTypeGroup,
      Stream image,
      Stream doneImage)
    {
      this._workType = workType;
      this.Group = workTypeGroup;
      this.WorkTypeImage = image;
      this.WorkTypeImageIsDone = doneImage;
    }

    public int Id => this._workType.Id;

    public string Name => ((WorkTypeEdit)this._workType).Name;

    public bool ForAll => ((WorkTypeEdit)this._workType).DefaultType;

    public WorkTypeGroup Group { get; }

    public string TypeName => ((WorkTypeEdit)this._workType).Name;

    public Stream WorkTypeImage { get; }

    public Stream WorkTypeImageIsDone { get; }

    public int? OrderKey => this._workType.OrderKey;

    /// <summary>
    /// Returns the entity's own Departments list rather than a copy, so changes made through this
    /// property change the wrapped entity.
    /// </summary>
    public List<int> AvailableOrganisationIds => ((WorkTypeEdit)this._workType).Departments;

    public List<int> AvailableRoleIds => ((WorkTypeEdit)this._workType).RoleIds;

    /// <summary>
    /// For example, id 5 with type name "Repair" gives "5 - Repair".
    /// </summary>
    public override string ToString() => this.Id.ToString() + " - " + this.TypeName;

    public WorkType GetModel() => this._workType;
  }
}
