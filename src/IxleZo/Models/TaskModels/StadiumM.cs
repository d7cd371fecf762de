/*
 * Immutable pair of an id and a name, set only through the constructor.
 */
namespace IxleZo.Models.TaskModels;

internal class StadiumM
{
    public StadiumM(int id, string name)
    {
        Id = id;
        Name = name;
    }

    public int Id { get; }

    public string Name { get; }
}
