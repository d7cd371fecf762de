using System;
using System.Threading.Tasks;
using IxleZo.Models.TaskModels;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskEdit.ViewModels;

namespace IxleZo.Fabrics.TaskEditVMFabric
{
    /// <summary>
    /// Makes the editor of one task with the services of the program.
    /// </summary>
    class TaskEditVMFabric : ITaskEditVMFabric
    {
        private readonly IServiceProvider _serviceProvider;

        public TaskEditVMFabric(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public TaskEditVM CreateTaskEditVM(TaskM task, IWindowOwner owner, IProgressBarService progressBarService,
            double? scale = null, Func<bool, TaskM, Task> savedAction = null, Action<int> reloadFiles = null)
        {
            return new TaskEditVM(_serviceProvider, task, owner, progressBarService, scale, savedAction, reloadFiles);
        }
    }
}
