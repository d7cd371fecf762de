/*
 * Contract for the task list view model: a replaceable observable TaskM collection and an
 * asynchronous reload whose reselectTask flag defaults to true.
 */
using IxleZo.Models.TaskModels;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace IxleZo.ViewModels;

internal interface ITasksVM
{
	ObservableCollection<TaskM> Tasks { get; set; }
	Task ReloadTasks(bool reselectTask = true);
}
