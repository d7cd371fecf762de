using System;
using System.Threading.Tasks;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.Map;
using IxleZo.Services.WindowOwner;
using CerebellumRestLib.Models.JSON.Entities;
using Mapsui.UI.Avalonia;

namespace IxleZo.Controls.MapTasks.Wrappers
{
    /// <summary>
    /// The map of the tasks window: one layer of task points over the base layers.
    /// </summary>
    interface IMapControlWrapper
    {
        MapControl MapControl { get; }
        Func<bool, TaskM, Task> SavedEditTaskAction { get; set; }
        event Action<MapPoint>? TappedPointEvent;
        void MapInit(IWindowOwner owner);
        void ClearTasksLayer();
        void PaintTask(TaskPoint taskPoint);
        void SelectTask(long taskId);
        void RemoveTask(long taskId);
        void DataHasChanged();
        double[]? GetMapExtent();
    }
}
