/*
 * Immutable pair of a stadium id and name, set by the constructor.
 */
namespace DesktopCoreLib.Models.TaskModels
{
  public class StadiumM
  {
    public StadiumM(int id, string name)
    {
      this.Id = id;
      this.Name = name;
    }

    public int Id { get; }

    public string Name { get; }
  }
}
