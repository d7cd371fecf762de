using System;
using System.Threading.Tasks;
using IxleZo.Models.TaskModels;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskEdit.ViewModels;

namespace IxleZo.Fabrics.TaskEditVMFabric
{
    interface ITaskEditVMFabric
    {
        /// <summary>
        /// The editor of one task: savedAction runs after a save, reloadFiles after the task's files change.
        /// </summary>
        TaskEditVM CreateTaskEditVM(TaskM task, IWindowOwner owner, IProgressBarService progressBarService,
            double? scale = null, Func<bool, TaskM, Task> savedAction = null, Action<int> reloadFiles = null);
    }
}
