/*
 * Wraps a Priority entity together with an icon stream supplied by the caller. GetModel returns
 * the wrapped entity, and ToString gives "Id - Name", for example "2 - High".
 */
using System.IO;
using CerebellumRestLib.Models.JSON.Entities;

namespace DesktopCoreLib.Models.TaskModels
{
  public class PriorityM
  {
    private readonly Priority _priority;

    public PriorityM(Priority priority, Stream icon)
    {
      this._priority = priority;
      this.PriorityImage = icon;
    }

    public int Id => this._priority.Id;

    public string Name => this._priority.Name;

    public Stream PriorityImage { get; }

    public Priority GetModel() => this._priority;

    public override string ToString() => string.Format("{0} - {1}", this.Id, this.Name);
  }
}
