/*
 * Wraps a department user as a performer with id, login, name, role and tracking flag. IdOrg falls
 * back to 0 when DepartmentId is null. ToString returns an empty string rather than null when the
 * name is missing.
 */
using CerebellumRestLib.Models.JSON.Entities;

namespace DesktopCoreLib.Models.TaskModels
{
  public class PerformerM
  {
    private readonly DepUser _depUser;

    public PerformerM(DepUser depUser) => this._depUser = depUser;

    public int Id => ((UserBase)this._depUser).Id;

    public int IdOrg => ((UserBase)this._depUser).DepartmentId ?? 0;

    public string Login => ((UserBase)this._depUser).Login;

    public string FIO => ((UserBase)this._depUser).Fio;

    public int RoleId => this._depUser.RoleId;

    public bool Tracking => this._depUser.Tracking;

    public override string ToString() => this.FIO ?? string.Empty;
  }
}
