/*
 * Describes a task: its id, work type, optional coordinates, main photo number and settable
 * parent, and turns it into a TaskUnit.
 */
using CerebellumRestLib.Models.JSON.Entities;

namespace DesktopCoreLib.Models.TaskModels
{
    public interface ITaskM
    {
        int Id { get; }
        ParentTask ParentTask { get; set; }
        TaskUnit GetModel();
        int IdWorkType { get; }
        /// <summary>
        /// Both coordinates are nullable, so a task can exist without a location.
        /// </summary>
        double? Longitude { get; }
        double? Latitude { get; }
        bool HasGeolocation { get; }
        int? NumMainPhoto { get; }
    }
}
