/*
 * Backs a panel that shows one task's parent and its child tasks and lets the user open, create,
 * delete, detach and attach them. Load builds the parent summary from the current task model and
 * fetches the children with a filter on the current task's id; when there is no parent, it creates
 * a ParentFilterVM for choosing one. Most commands confirm through the dialog service, show a
 * progress entry, call the tasks service, and then reload the side they touched. Parent changes
 * refetch the current task and rebuild ParentTask; child changes refetch the list. HasChange
 * records any successful edit for the owner of this view model, and errors are logged rather than
 * thrown.
 */
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Controls.RelatedTasks.Models;
using IxleZo.Controls.RelatedTasks.Services;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.WindowOwner;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Models;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Runtime;
using System.Threading.Tasks;

namespace IxleZo.Controls.RelatedTasks.ViewModels
{
    /// <summary>
    /// Holds the current task as mutable state: parent operations replace it with a freshly fetched
    /// model, so later reads of its ParentTask reflect the server.
    /// </summary>
    internal class RelatedTasksVM : ViewModelBase
    {
        private readonly ITaskModelFabric _taskModelFabric;
        private readonly ITasksServiceV2 _tasksService;
        private readonly ILocalizationService _ls;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly IDialogOpenService _messageBoxService;
        private readonly ICapabilitiesHelper _capabilitiesHelper;
        private readonly ILogger<RelatedTasksVM> _logger;
        private readonly ITimerServiceFabric _timerServiceFabric;
        private readonly IProgressBarService _progressBarService;
        /// <summary>
        /// Rights of the current task. They gate detaching and attaching the parent, while child
        /// operations check each child's own capabilities.
        /// </summary>
        private readonly CapabilityRights _caps;
        private readonly bool _isEditView;
        private readonly IWindowOwner _windowOwner;
        private readonly ITasksVM _tasksVM;
        /// <summary>
        /// Backs SelectRelatedTask; the delete command's enabled state is re-evaluated whenever
        /// this changes.
        /// </summary>
        private TaskM _selectedChildTask;
        private ITaskM _currentTask;
        /// <summary>
        /// Created once on the first reload and then cleared and refilled, so bindings to this
        /// instance stay valid.
        /// </summary>
        private ObservableCollection<TaskM> _relatedTasks;
        /// <summary>
        /// Non-null only while the parent picker is shown. It is created when there is no parent
        /// and set to null after a parent is attached.
        /// </summary>
        private ParentFilterVM _filterVM;
        private ParentTaskM _parentTask;
        /// <summary>
        /// Makes Load run its work only once per instance; it is set only after both reloads
        /// succeed.
        /// </summary>
        private bool _loaded;

        public RelatedTasksVM(
            ITaskM currentTask,
            ITaskModelFabric taskModelFabric,
            ILocalizationService ls,
            IAppDictionariesService modelDictionariesProvider,
            IDialogOpenService messageBoxService,
            ILogger<RelatedTasksVM> logger,
            bool isEditView,
            CapabilityRights caps,
            ITasksServiceV2 tasksService,
            ITimerServiceFabric timerServiceFabric,
            ICapabilitiesHelper capabilitiesHelper,
            IProgressBarService progressBarService,
            IWindowOwner windowOwner,
            ITasksVM tasksVM)
        {
            _tasksService = tasksService;
            _taskModelFabric = taskModelFabric;
            _ls = ls;
            _modelDictionariesProvider = modelDictionariesProvider;
            _messageBoxService = messageBoxService;
            _currentTask = currentTask;
            _capabilitiesHelper = capabilitiesHelper;
            _logger = logger;
            _isEditView = isEditView;
            _caps = caps;
            _timerServiceFabric = timerServiceFabric;
            _progressBarService = progressBarService;
            _windowOwner = windowOwner;
            _tasksVM = tasksVM;
            // ParentTask is still null at this point; it gets its value in Load.
            this.RaisePropertyChanged(nameof(IsEditView));
            this.RaisePropertyChanged(nameof(ParentTask));
        }

        public ParentFilterVM FilterVM
        {
            get => _filterVM;
            set => this.RaiseAndSetIfChanged(ref _filterVM, value);
        }

        public ParentTaskM ParentTask
        {
            get => _parentTask;
            set => this.RaiseAndSetIfChanged(ref _parentTask, value);
        }

        public ObservableCollection<TaskM> RelatedTasks
        {
            get => _relatedTasks;
            set => this.RaiseAndSetIfChanged(ref _relatedTasks, value);
        }

        public TaskM SelectRelatedTask
        {
            get => _selectedChildTask;
            set => this.RaiseAndSetIfChanged(ref _selectedChildTask, value);
        }

        public bool IsEditView => _isEditView;

        /// <summary>
        /// Set by any successful create, edit, delete, detach or attach. Once true, it is never
        /// reset to false here.
        /// </summary>
        public bool HasChange { get; private set; }

        /// <summary>
        /// Has a private setter without notification, so ReloadRelatedTasks raises the change
        /// itself.
        /// </summary>
        public int RelatedTasksCount { get; private set; }

        /// <summary>
        /// ReloadParentTask must run before the ParentTask null check, because only it fills
        /// ParentTask from the current task. If the child fetch throws, _loaded stays false and a
        /// later call tries again.
        /// </summary>
        internal async Task Load()
        {
            if (_loaded is false)
            {
                ReloadParentTask();
                await ReloadRelatedTasks();
                if (ParentTask is null)
                {
                    // No parent exists, so a filter view model is created to let the user pick one
                    // for AttachParentTaskCmd.
                    FilterVM = new ParentFilterVM(_tasksService, _taskModelFabric, _timerServiceFabric.GetTimerService(), _caps, true);
                }
                this.RaisePropertyChanged(nameof(FilterVM));
                _loaded = true;
            }
        }

        /// <summary>
        /// Created lazily on first access and then reused. It has no can-execute condition.
        /// </summary>
        public ReactiveCommand<Unit, Unit> CreateTaskCmd => _createTaskCmd ??= ReactiveCommand.CreateFromTask(CreateTask);

        private ReactiveCommand<Unit, Unit> _createTaskCmd;
        private async Task CreateTask()
        {
            try
            {
                _logger.LogInformation($"Create child task");
                // Passes the current task's model to the creation dialog. A true result means a
                // task was created.
                var result = await _messageBoxService.OpenTaskCreationVM(
                    false,
                    null,
                    null,
                    _currentTask.GetModel(),
                    null);
                if (result is true)
                {
                    // Refreshes the main task list first, then this panel's children, so both show
                    // the new task.
                    await _tasksVM.ReloadTasks(true);
                    await ReloadRelatedTasks();
                    _logger.LogDebug($"Create child task complited");
                }

                // HasChange is left as it was when the dialog is cancelled.
                HasChange = HasChange || result;
            }
            catch (Exception ex)
            {
                // Creation errors are only logged; unlike the other commands, no message box is
                // shown.
                _logger.LogError(ex, $"Error in {nameof(CreateTask)}");
            }
        }

        public ReactiveCommand<string, Unit> OpenTaskCmd => _openTaskCmd ??= ReactiveCommand.CreateFromTask<string>(OpenTask);

        private ReactiveCommand<string, Unit> _openTaskCmd;
        /// <summary>
        /// For "Parent", the parent must exist and have a ConfirmedType. For any other non-null
        /// string, a child must be selected. OpenTask acts only on "Parent" and "Child", so other
        /// strings pass this check but open nothing.
        /// </summary>
        private bool CanTaskOpen(string taskType)
        {
            if (taskType is null)
            {
                return false;
            }

            return taskType.Equals("Parent")
                ? ParentTask is not null && ParentTask.ConfirmedType is not null
                : SelectRelatedTask is not null;
        }

        /// <summary>
        /// Fetches the task fresh from the service before editing rather than using the list model.
        /// For example, OpenTask("Child") with a selected child of Id 42 calls GetTask(42), wraps
        /// the result in a TaskM and opens the edit modal; on a true result, only the child list is
        /// reloaded.
        /// </summary>
        private async Task OpenTask(string taskType)
        {
            if (CanTaskOpen(taskType) is false)
            {
                return;
            }

            if (taskType is null)
            {
                return;
            }

            int? taskId = default;
            if (taskType.Equals("Parent"))
            {
                taskId = ParentTask.Id;
            }
            else if (taskType.Equals("Child"))
            {
                taskId = SelectRelatedTask.Id;
            }

            if (taskId.HasValue)
            {
                try
                {
                    var taskEnt = await _tasksService.GetTask(taskId.Value);
                    var taskM = _taskModelFabric.CreateTaskM(taskEnt);
                    // The callback passed to the modal does nothing and completes at once.
                    var result = await _messageBoxService.OpenEditTaskModal(taskM, null, (_, _) => Task.CompletedTask);
                    if (result is true)
                    {
                        HasChange = result;
                        // Editing the parent may change the current task's parent data, so the
                        // current task is refetched before ParentTask is rebuilt.
                        if (taskType.Equals("Parent"))
                        {
                            await ReloadCurrentTaskInfo();
                            ReloadParentTask();
                        }
                        else
                        {
                            await ReloadRelatedTasks();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error in {nameof(OpenTask)}");
                    // Unlike CreateTask, failures here are shown to the user with the exception
                    // message.
                    await _messageBoxService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK,
                        EMessageBoxImage.Error, _windowOwner.GetWindow());
                }
            }
        }

        /// <summary>
        /// WhenAny re-runs CanDeleteTask each time SelectRelatedTask changes, so the button follows
        /// the selection.
        /// </summary>
        public ReactiveCommand<Unit, Unit> DeleteTaskCmd => _deleteTaskCmd ??=
                ReactiveCommand.CreateFromTask(DeleteTask, this.WhenAny(w => w.SelectRelatedTask, _ => CanDeleteTask()));

        private ReactiveCommand<Unit, Unit> _deleteTaskCmd;
        private bool CanDeleteTask()
        {
            if (SelectRelatedTask is null)
            {
                return false;
            }

            // Requires the "delete" right from the selected child's own capabilities, and template
            // tasks are never deletable.
            return _capabilitiesHelper.TaskUnitCapability(SelectRelatedTask.GetModel())["delete"]
                && SelectRelatedTask.IsTemplate is false;
        }

        private async Task DeleteTask()
        {
            try
            {
                // Checked again at run time, so an execution with no selection or no right still
                // stops here.
                if (CanDeleteTask() is false)
                {
                    return;
                }

                _logger.LogInformation($"Deleted related task ID = {SelectRelatedTask.Id}");
                var resultMessageBox = await _messageBoxService.Show(
                        _ls["DialogTaskRemovingConfirmationMessage"],
                        _ls["DialogTaskRemovingConfirmationTitle"],
                        EMessageBoxButton.YesNo,
                        EMessageBoxImage.Question,
                        _windowOwner.GetWindow());

                if (resultMessageBox is not EMessageBoxResult.Yes)
                {
                    return;
                }

                // The using declaration disposes the progress entry when the try block is left,
                // including after early returns further on or on an exception.
                using var userTask = new UserTask(_progressBarService, _ls["DialogTaskRemovingConfirmationTitle"]);
                _progressBarService.AddUserTask(userTask);

                await _tasksService.DeleteTask(SelectRelatedTask.Id);

                // Refetches the children from the service rather than removing the deleted item
                // locally.
                await ReloadRelatedTasks();

                _logger.LogDebug($"Deleted related task complited");
                HasChange = true;

                _progressBarService.RemoveUserTask(userTask);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in {nameof(DeleteTask)}. Selected realated task ID = '{SelectRelatedTask?.Id}'");
                await _messageBoxService.Show(
                    ex.Message,
                    _ls["Error"],
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Error, 
                    _windowOwner.GetWindow());
            }
        }

        /// <summary>
        /// Takes "Parent" or "Child" as the parameter. It has no can-execute condition, so the
        /// rules are checked inside UnfastenTask.
        /// </summary>
        public ReactiveCommand<string, Unit> UnfastenTaskCmd => _unfastenTaskCmd ??=
                ReactiveCommand.CreateFromTask<string>(UnfastenTask);

        private ReactiveCommand<string, Unit> _unfastenTaskCmd;
        /// <summary>
        /// Detaching the parent uses the current task's rights (edit or update parent). Detaching a
        /// child uses that child's own rights through GetCapability.
        /// </summary>
        private bool CanUnfastenTask(string taskType)
        {
            if (taskType.Equals("Parent"))
            {
                return ParentTask is not null && (_caps.CanEdit || _caps.CanUpdateParentTask);
            }

            return SelectRelatedTask is not null && GetCapability(SelectRelatedTask);
        }

        private async Task UnfastenTask(string taskType)
        {
            try
            {
                // CanUnfastenTask returns false before any dialog is shown, so nothing is changed
                // when the rights are missing.
                if (CanUnfastenTask(taskType) is false)
                {
                    return;
                }

                var resultMessageBox = await _messageBoxService.Show(
                        _ls["UnfastenTaskDiaolgContent"],
                        _ls["UnfastenTaskDiaolgTitle"],
                        EMessageBoxButton.YesNo,
                        EMessageBoxImage.Question,
                        _windowOwner.GetWindow());

                if (resultMessageBox is not EMessageBoxResult.Yes)
                {
                    return;
                }

                using var userTask = new UserTask(_progressBarService, _ls["UnfastenTaskDiaolgTitle"]);
                _progressBarService.AddUserTask(userTask);
                if (taskType.Equals("Child"))
                {
                    _logger.LogInformation($"Unfasten child task ID = {SelectRelatedTask.Id}");
                    // Names parent_id as the column to update and is passed together with ParentId
                    // = null to clear the child's link to this task.
                    var updateColumns = new List<string>
                    {
                        "parent_id"
                    };
                    await _tasksService.EditTask(SelectRelatedTask.Id, new CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit
                    {
                        ParentId = null
                    }, updateColumns);
                    await ReloadRelatedTasks();
                }

                if (taskType.Equals("Parent"))
                {
                    _logger.LogInformation($"Unfasten parent task ID = {_currentTask.Id}");
                    var updateColumns = new List<string>
                    {
                        "parent_id"
                    };
                    // Clears the current task's own parent link, using the same parent_id column
                    // list as the child branch.
                    await _tasksService.EditTask(_currentTask.Id, new CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit
                    {
                        ParentId = null
                    }, updateColumns);
                    // After the refetch the current task has no parent, so ReloadParentTask sets
                    // ParentTask to null. A new filter then shows the picker again.
                    await ReloadCurrentTaskInfo();
                    ReloadParentTask();
                    FilterVM = new ParentFilterVM(_tasksService, _taskModelFabric, _timerServiceFabric.GetTimerService(), _caps, true);
                }

                // Reached for both branches; the confirmation and rights checks above are the only
                // early exits.
                HasChange = true;
                _progressBarService.RemoveUserTask(userTask);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in {nameof(UnfastenTask)}. Selected realated task ID = '{SelectRelatedTask?.Id}'");
                await _messageBoxService.Show(
                    ex.Message,
                    _ls["Error"],
                    EMessageBoxButton.OK,
                    EMessageBoxImage.Error,
                    _windowOwner.GetWindow());
            }
        }

        /// <summary>
        /// WhenAny watches FilterVM.SelectedTask, so choosing a task in the picker re-evaluates
        /// whether attaching is allowed.
        /// </summary>
        public ReactiveCommand<Unit, Unit> AttachParentTaskCmd => _attachParentTaskCmd ??=
                ReactiveCommand.CreateFromTask(AttachParentTask, this.WhenAny(w => w.FilterVM.SelectedTask, _ => CanAttachParentTask()));

        private ReactiveCommand<Unit, Unit> _attachParentTaskCmd;
        /// <summary>
        /// Needs a picked task and edit or update-parent rights, and refuses the current task
        /// itself. For example, with current Id 7, picking Id 7 returns false.
        /// </summary>
        private bool CanAttachParentTask()
        {
            return FilterVM?.SelectedTask is not null
                && (_caps.CanEdit || _caps.CanUpdateParentTask)
                && FilterVM.SelectedTask.Id != _currentTask.Id;
        }

        private async Task AttachParentTask()
        {
            try
            {
                if (CanAttachParentTask() is false)
                {
                    return;
                }

                // The id is read before the dialog because FilterVM is cleared later in this
                // method.
                _logger.LogInformation($"Attach parent task ID = {FilterVM.SelectedTask.Id}");
                var resultMessageBox = await _messageBoxService.Show(
                        _ls["TaskAttachedDialogContent"],
                        _ls["TaskAttachedDialogTitle"],
                        EMessageBoxButton.YesNo,
                        EMessageBoxImage.Question,
                        _windowOwner.GetWindow());

                if (resultMessageBox is not EMessageBoxResult.Yes)
                {
                    return;
                }

                using var userTask = new UserTask(_progressBarService, _ls["TaskAttached"]);
                _progressBarService.AddUserTask(userTask);

                // Sets the picked task as the current task's parent. Unlike the unfasten calls, no
                // column list is passed here.
                await _tasksService.EditTask(_currentTask.Id, new CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit
                {
                    ParentId = FilterVM.SelectedTask.Id
                });
                // The refetched task now carries the new parent, which ReloadParentTask turns into
                // the ParentTask summary.
                await ReloadCurrentTaskInfo();
                ReloadParentTask();
                // A parent now exists, so the picker is removed.
                FilterVM = null;
                this.RaisePropertyChanged(nameof(FilterVM));

                _logger.LogDebug($"Attach parent task complited!");
                HasChange = true;

                _progressBarService.RemoveUserTask(userTask);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in {nameof(AttachParentTask)}. Parent task ID = '{FilterVM.SelectedTask.Id}'");
                await _messageBoxService.Show(
                    ex.Message,
                    _ls["Error"],
                    EMessageBoxButton.OK, 
                    EMessageBoxImage.Error, 
                    _windowOwner.GetWindow());
            }
        }

        /// <summary>
        /// Replaces the current task with a model built from a fresh GetTask call, so later parent
        /// and filter logic sees server state.
        /// </summary>
        private async Task ReloadCurrentTaskInfo()
        {
            _logger.LogDebug($"Reload current task ID = {_currentTask.Id}");
            _currentTask = _taskModelFabric.CreateTaskM(await _tasksService.GetTask(_currentTask.Id));
        }

        /// <summary>
        /// Copies the current task's parent into a ParentTaskM, converting its date to local time.
        /// Colour and images are resolved only when ConfirmedType has a value. If there is no
        /// parent, or if any step throws, ParentTask ends up null.
        /// </summary>
        private void ReloadParentTask()
        {
            try
            {
                if (_currentTask?.ParentTask is not null)
                {
                    _logger.LogDebug($"Reload parent task ID = {_currentTask.ParentTask.Id}");
                    ParentTask = new ParentTaskM
                    {
                        Id = _currentTask.ParentTask.Id,
                        TaskNomer = _currentTask.ParentTask.Nomer,
                        Title = _currentTask.ParentTask.Title,
                        CreateDate = _currentTask.ParentTask.TaskDate.ToLocalTime(),
                        ConfirmedType = _currentTask.ParentTask.ConfirmedType,
                        AssignedOrgName = _currentTask.ParentTask.AssignedOrganizationName,
                        AssignedTo = _currentTask.ParentTask.AssignedTo,
                        AssignedToUser = _currentTask.ParentTask.AssignedToUser,
                        AssignedUserFio = _currentTask.ParentTask.AssignedUserFio,
                        StatusId = _currentTask.ParentTask.StatusId,
                        Brush = default,
                        OrganizationId = _currentTask.ParentTask.OrganizationId,
                        WorkTypeName = _currentTask.ParentTask.WorkTypeName,
                        WorkTypeId = _currentTask.ParentTask.WorkTypeId,
                        StageName = _currentTask.ParentTask.StatusName,
                        PriorityName = _currentTask.ParentTask.PriorityName,
                        PriorityId = _currentTask.ParentTask.PriorityId,
                        OrganizationTitle = _currentTask.ParentTask.OrganizationTitle,
                    };
                    this.RaisePropertyChanged(nameof(ParentTask));
                    // FilterVM is notified along with ParentTask.
                    this.RaisePropertyChanged(nameof(FilterVM));

                    if (ParentTask.ConfirmedType.HasValue)
                    {
                        // Uses the colour of the stage whose Id matches StatusId, or red when no
                        // stage matches.
                        ParentTask.Brush = new SolidColorBrush(_modelDictionariesProvider.GetStages()
                            .FirstOrDefault(x => x.Id == ParentTask.StatusId.Value)?.Color.ToMediaColor() ?? Colors.Red);

                        // Uses the priority image whose Id matches PriorityId; the priority image
                        // is null when none is found or it has no image.
                        var priorityImageStream = _modelDictionariesProvider.GetPriorities()
                            .FirstOrDefault(w => w.Id == ParentTask.PriorityId.Value)
                            ?.PriorityImage;
                        ParentTask.PriorityImage = priorityImageStream is not null
                           ? new Bitmap(priorityImageStream.ResetPosition())
                           : null;
                        // Work type and status ids are read with .Value. A missing id throws, and
                        // the catch below handles it.
                        ParentTask.WorkTypeImage = SetWorkTypeImage(ParentTask.WorkTypeId.Value, ParentTask.StatusId.Value);
                    }

                    // These notifications use string names on this view model, not the properties
                    // of ParentTask.
                    this.RaisePropertyChanged("PriorityImage");
                    this.RaisePropertyChanged("WorkTypeImage");

                    // Returning here skips the reset to null at the end of the method, which runs
                    // only when there is no parent or the build failed.
                    return;
                }
            }
            catch
            {
                // Drops the parent from the current task model, so a later call takes the
                // no-parent path.
                _currentTask.ParentTask = default;
            }

            // Reached when there is no parent or after the catch, leaving the panel with no parent
            // shown.
            ParentTask = default;
        }

        private async Task ReloadRelatedTasks()
        {
            _logger.LogDebug($"Reload related tasks");

            // The collection is created only on the first call; later calls reuse and clear it.
            if (RelatedTasks is null)
            {
                RelatedTasks = new ObservableCollection<TaskM>();
            }

            RelatedTasks.Clear();
            // Reset before the fetch, so a null or empty result leaves the count at 0.
            RelatedTasksCount = 0;
            var filter = BuildFilter();
            var relatedTasks = await _tasksService.GetTasks(filter);
            _logger.LogDebug($"Related tasks count {relatedTasks?.Count}");
            if (relatedTasks is not null && relatedTasks.List is not null && relatedTasks.List.Any())
            {
                // The count comes from the response's Count property, not from the number of items
                // added below.
                RelatedTasksCount = relatedTasks.Count;
                foreach (var item in relatedTasks.List)
                {
                    // Each entity is wrapped through the model factory, matching how OpenTask
                    // builds its TaskM.
                    RelatedTasks.Add(_taskModelFabric.CreateTaskM(item));
                }
            }
            // Raised in every case, including when no children are returned.
            this.RaisePropertyChanged(nameof(RelatedTasksCount));
        }

        /// <summary>
        /// Asks for tasks whose ParentId equals the current task's id. When there is no current
        /// task, 0 is used as the id.
        /// </summary>
        private TaskListRequest BuildFilter()
        {
            int parentTaskId = _currentTask?.Id ?? 0;
            return new TaskListRequest(0, 1000)
            {
                ParentId = new[] { parentTaskId }
            };
        }

        /// <summary>
        /// Returns true when the task's capability map grants either "edit" or
        /// "update_parent_task"; either right allows detaching a child.
        /// </summary>
        private bool GetCapability(TaskM taskM)
        {
            var taskUnitCapability = _capabilitiesHelper.TaskUnitCapability(taskM.GetModel());
            return taskUnitCapability["edit"] || taskUnitCapability["update_parent_task"];
        }

        /// <summary>
        /// Returns null when the work type id is unknown or the chosen image is missing. A stage
        /// that is not found counts as not closed.
        /// </summary>
        private Avalonia.Media.Imaging.Bitmap SetWorkTypeImage(int idWorkType, int idStage)
        {
            _logger.LogDebug($"Set work type image. Work type ID = {idWorkType} Stage ID = {idStage}");
            var workType = _modelDictionariesProvider.GetWorkTypes().FirstOrDefault(w => w.Id == idWorkType);
            var stage = _modelDictionariesProvider.GetStages().FirstOrDefault(w => w.Id == idStage);
            if (workType is null)
            {
                return default;
            }
            // When the stage is closed, the done image is used; otherwise the regular work type
            // image is used. For example, a stage with IsClosed true selects WorkTypeImageIsDone.
            var image = stage?.IsClosed == true ? workType.WorkTypeImageIsDone : workType.WorkTypeImage;
            if (image is null)
            {
                return default;
            }
            else
            {
                return new Avalonia.Media.Imaging.Bitmap(image.ResetPosition());
            }
        }
    }
}
