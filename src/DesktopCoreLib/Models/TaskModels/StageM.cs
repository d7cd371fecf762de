/*
 * Wraps a Status entity as a workflow stage and exposes its id, name, visibility and closed flag.
 * The color comes from the constructor and is not derived from the status. ToString gives "Id -
 * Name".
 */
using System.Drawing;
using CerebellumRestLib.Models.JSON.Entities;

namespace DesktopCoreLib.Models.TaskModels
{
  public class StageM
  {
    private readonly Status _status;

    public StageM(Status status, Color statusColor)
    {
      this._status = status;
      this.Color = statusColor;
    }

    public int Id => this._status.Id;

    public string Name => this._status.Name;

    public Color Color { get; }

    public bool IsVisible => this._status.Visible;

    public bool IsClosed => this._status.IsClosed;

    public override string ToString() => string.Format("{0} - {1}", this.Id, this.Name);
  }
}
