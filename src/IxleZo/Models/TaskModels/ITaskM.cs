/*
 * Contract for a task model with a read-only Id, a settable ParentTask, and GetModel returning a
 * TaskUnit entity.
 */
using CerebellumRestLib.Models.JSON.Entities;

namespace IxleZo.Models.TaskModels
{
    public interface ITaskM
    {
        int Id { get; }
        ParentTask ParentTask { get; set; }

        CerebellumRestLib.Models.JSON.Entities.TaskUnit GetModel();
    }
}
