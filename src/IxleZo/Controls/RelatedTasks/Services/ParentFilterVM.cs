/*
 * Drives a parent-task picker: the user types a task number, and after a pause the matching task
 * is fetched and offered in a popup, from which it can be chosen or later cleared. Each edit of
 * FindTask restarts a 1.5-second timer, and when it fires GetFilterResult looks the number up
 * through the tasks service, builds a TaskM with the model factory and sets Task and IsOpen.
 * SelectParentTaskCmd copies Task into SelectedTask and its number into SelectedParentTaskNomer,
 * while ClearSelectTaskCmd resets the fields through ReloadFilter.
 */
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.JSON.Entities.V2;
using System;
using System.Collections.Generic;
using System.Linq;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using ReactiveUI;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using IxleZo.Models.TaskModels;
using IxleZo.Tools;
using CerebellumRestLib.Queries.Services;

namespace IxleZo.Controls.RelatedTasks.Services
{
    class ParentFilterVM : IxleZo.ViewModels.ViewModelBase
    {

        private readonly ITasksServiceV2 _tasksService;
        private readonly ITaskModelFabric _taskModelFabric;
        private readonly ITimerService _timerService;        

        private readonly bool _attachButtonVisible;
        private string _findText;
        private string _selectedParentTaskNomer = "";
        private TaskM _task;
        private TaskM _selectedTask;
        private bool _isOpen;
        private CapabilityRights _caps;
        private ICommand _selectParentTaskCmd;
        private ReactiveCommand<Unit, Unit> _clearSelectTaskCmd;

        public ParentFilterVM(ITasksServiceV2 tasksService, ITaskModelFabric taskModelFabric, 
            ITimerService timerService, CapabilityRights caps ,bool attachButtonVisible = true)
        {

            _tasksService = tasksService;
            _taskModelFabric = taskModelFabric;
            _timerService = timerService;
            _caps = caps;
            InitTimer();
            _attachButtonVisible = attachButtonVisible;
            this.RaisePropertyChanged(nameof(AttachButtonVisible));
        }

        public string FindTask
        {
            get => _findText;
            set
            {
                this.RaiseAndSetIfChanged(ref _findText, value);
                // Stop then Start restarts the countdown, so a search runs only after 1.5 seconds
                // with no further edits; typing "1", "12", "123" quickly yields one lookup for
                // "123".
                _timerService.Stop();
                _timerService.Start();
            }
        }

        public TaskM Task
        {
            get => _task;
            set
            {
                this.RaiseAndSetIfChanged(ref _task, value);
            }
        }

        public bool IsEnabled
        {
            // Computed from the capabilities given to the constructor; since _caps is never
            // reassigned, no change notification is raised for it.
            get => _caps.CanEdit || _caps.CanUpdateParentTask;
        }

        public TaskM SelectedTask
        {
            get => _selectedTask;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedTask, value);
            }
        }

        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                this.RaiseAndSetIfChanged(ref _isOpen, value);
            }
        }

        public string SelectedParentTaskNomer
        {
            get => _selectedParentTaskNomer;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedParentTaskNomer, value);
            }
        }

        public bool AttachButtonVisible
        {
            get => _attachButtonVisible;
        }
        
        private void InitTimer()
        {
            // The tick stops the timer so each pause triggers one lookup, and skips blank text,
            // which is what the resets to "" or null in ReloadFilter, SetParentTask and
            // SelectParentTask leave behind.
            _timerService.InitTimer((sender, arg) =>
            {
                _timerService.Stop();
                if (!string.IsNullOrWhiteSpace(FindTask))
                {
                    // Not awaited, so the tick returns at once while the lookup runs on.
                    GetFilterResult();
                }
            }, new TimeSpan(0, 0, 0, 0, 1500));
        }

        public async Task GetFilterResult()
        {
            // Captured before the request so the staleness checks below and in the catch block can
            // compare it with the current text.
            var requestText = FindTask;
            try
            {
                // Convert.ToInt64 turns the text into the task number, e.g. "15" gives No = 15;
                // text such as "15a", or a number too large for long, throws, and the catch block
                // clears Task and closes the popup.
                var result = await _tasksService.GetTasks(new TaskListRequest(0, 100)
                {
                    No = Convert.ToInt64(FindTask),
                    Limit = 1,
                });

                // A response for text that has since changed is outdated and is dropped.
                if (requestText != FindTask)
                    return;

                if (result?.List != null && result.List.Any())
                {
                    var taskEntity = result.List.FirstOrDefault();
                    Task = _taskModelFabric.CreateTaskM(taskEntity);
                    this.RaisePropertyChanged(nameof(Task));
                    IsOpen = true;
                }
                else
                {
                    Task = null;
                    IsOpen = false;
                }
            }
            catch (Exception e)
            {
                // A failure for outdated text is ignored too, so it cannot clear a result that
                // belongs to newer text.
                if (requestText != FindTask)
                    return;
                Task = null;
                IsOpen = false;
            }

            this.RaisePropertyChanged(nameof(Task));
        }

        /// <summary>
        /// Setting FindTask to null restarts the timer, but the tick skips blank text, so no lookup
        /// follows.
        /// </summary>
        public void ReloadFilter()
        {
            SelectedTask = null;
            FindTask = null;
            Task = null;
            SelectedParentTaskNomer = "";
        }

        /// <summary>
        /// parentTask must not be null, since its TaskNomer is read at the end; it becomes both the
        /// shown and the selected task.
        /// </summary>
        public void SetParentTask(TaskM parentTask)
        {
            SelectedTask = parentTask;
            FindTask = "";
            IsOpen = false;
            Task = parentTask;
            SelectedParentTaskNomer = SelectedTask.TaskNomer.ToString();
        }

        public ICommand SelectParentTaskCmd
        {
            get => _selectParentTaskCmd ?? (_selectParentTaskCmd =
                       new AsyncCommand(SelectParentTask));
        }

        /// <summary>
        /// Takes the current search result in Task, which must be non-null, or reading TaskNomer
        /// after the delay throws.
        /// </summary>
        private async Task SelectParentTask(object task)
        {            
            SelectedTask = Task;
            IsOpen = false;
            FindTask = "";
            // SelectedParentTaskNomer is set only after this 200 ms pause, once the popup is
            // closed and the search text cleared.
            await System.Threading.Tasks.Task.Delay(200);
            SelectedParentTaskNomer = SelectedTask.TaskNomer.ToString();
        }

        public ReactiveCommand<Unit, Unit> ClearSelectTaskCmd
        {
            get => _clearSelectTaskCmd ?? (_clearSelectTaskCmd = ReactiveCommand.Create(ClearSelectTask));
        }

        private void ClearSelectTask()
        {            
            ReloadFilter();
        }
    }
}
