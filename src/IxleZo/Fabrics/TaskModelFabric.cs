using System;
using CerebellumRestLib.Models.JSON.Entities.V2;
using IxleZo.Extensions;
using IxleZo.Models.TaskModels;

namespace IxleZo.Fabrics.TaskModelFabric
{
    interface ITaskModelFabric
    {
        TaskM CreateTaskM(TaskEntity task);
    }

    class TaskModelFabric : ITaskModelFabric
    {
        private readonly IServiceProvider _serviceProvider;

        public TaskModelFabric(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public TaskM CreateTaskM(TaskEntity task)
        {
            return new TaskM(task.ConvertToTaskUnit(), _serviceProvider);
        }
    }
}
