/*
 * Backs a list of timetable runs for one start date, wrapping each run as a ScheduleRunM.
 * Selecting a run arms a 500 ms timer whose handler loads that run's tasks using the shared
 * schedule filters. Four commands act on the selection: restart a failed run, remove a template
 * from the timetable, open a template task for editing, and open the whole timetable in the
 * schedule editor. Each command confirms or opens a dialog, then updates the selected run
 * afterwards. Most also show a progress entry while the server call runs, and all of them report
 * exceptions in an error dialog.
 */
using Avalonia.Controls;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries.Services;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Schedules.Models;
using IxleZo.Schedules.ViewModels.Abstract;
using IxleZo.Schedules.Views;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.WindowOwner;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.Schedule;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using TimetablesEdit = CerebellumRestLib.Models.JSON.Entities.Timetables.TimetablesEdit;

namespace IxleZo.Schedules.ViewModels.SchedulesStat
{
    internal class ScheduleStatListVM : ViewModelBase, IDisposable, IScheduleStatsVM
    {
        #region Private fields

        private readonly ILogger<ScheduleStatListVM> _logger;

        private readonly ITimerService _timerService;

        private readonly IOpenScheduleDialog _openScheduleDialog;

        private readonly IDialogOpenService _dialogOpenService;

        private readonly ILocalizationService _ls;

        private readonly ITasksServiceV2 _tasksService;

        private readonly ITaskModelFabric _taskModelFabric;

        private readonly IProgressBarService _progressBarService;

        private readonly IEnumerable<ScheduleRunM> _runs;

        private readonly IScheduleFilters _scheduleFilter;

        private readonly IWindowOwner _windowOwner;

        /// <summary>
        /// The day this list is for. It is used in Title and as the earliest day from which tasks
        /// are requested.
        /// </summary>
        private readonly DateTime _startTime;

        private readonly ITimetableServices _timetableServices;

        private ScheduleRunM _selectedScheduleRun;

        #endregion Private fields

        #region Constructor

        public ScheduleStatListVM(ILogger<ScheduleStatListVM> logger,
            ITimerService timerService,
            IAppDictionariesService modelDictionariesProvider, IOpenScheduleDialog openScheduleDialog,
            IDialogOpenService dialogOpenService,
            ILocalizationService localizationService,
            ITasksServiceV2 tasksService,
            ITaskModelFabric taskModelFabric,
            IProgressBarService progressBarService,
            IScheduleFilters scheduleFilters,
            IWindowOwner windowOwner,
            IEnumerable<TimetableRun> runs,
            DateTime startTime,
            ITimetableServices timetableServices)
        {
            _logger = logger;
            _timerService = timerService;
            _openScheduleDialog = openScheduleDialog;
            _dialogOpenService = dialogOpenService;
            _ls = localizationService;
            _tasksService = tasksService;
            _taskModelFabric = taskModelFabric;
            _progressBarService = progressBarService;
            _scheduleFilter = scheduleFilters;
            _startTime = startTime;
            _windowOwner = windowOwner;
            _timetableServices = timetableServices;

            _runs = runs.Select(w => new ScheduleRunM(modelDictionariesProvider, w));

            // The timer is only initialised here. SelectedScheduleRun starts and stops it, and
            // each tick loads the selected run's tasks.
            _timerService.InitTimer(TimerSelectSchedule, TimeSpan.FromMilliseconds(500));

            // Notifies bindings of values that depend on the constructor arguments.
            this.RaisePropertyChanged(nameof(IScheduleStatsVM.ProgressBarService));
            this.RaisePropertyChanged(nameof(RunsCount));
        }

        #endregion Constructor

        #region Public properties

        public void Dispose()
        {
            // Releases the timer service that this view model initialised.
            _timerService.Dispose();
        }

        /// <summary>
        /// The start day is formatted as dd.MM.yyyy and passed as the argument of the localized
        /// ScheduleRunsList text.
        /// </summary>
        public string Title => _ls.Localize("ScheduleRunsList", _startTime.ToString("dd.MM.yyyy"));

        public IEnumerable<ScheduleRunM> Runs => _runs;

        public ScheduleRunM SelectedScheduleRun
        {
            get => _selectedScheduleRun;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedScheduleRun, value);

                // Choosing a run arms the timer, so tasks load on a later tick rather than inside
                // the setter. Clearing the selection stops the timer, so nothing is loaded for a
                // null run.
                if (value != null)
                {
                    _timerService?.Start();
                }
                else
                {
                    _timerService?.Stop();
                }
            }
        }

        public IProgressBarService ProgressBarService => _progressBarService;

        /// <summary>
        /// Counts by enumerating Runs.
        /// </summary>
        public int RunsCount => Runs.Count();

        #endregion Public properties

        #region Commands

        private ReactiveCommand<Window, Unit> _restartScheduleCmd;

        /// <summary>
        /// Created on first access. WhenAny re-evaluates CanRestartSchedule whenever the selected
        /// run or its selected task changes, and the result decides whether the command can
        /// execute.
        /// </summary>
        public ReactiveCommand<Window, Unit> RestartScheduleCmd =>
            _restartScheduleCmd ??= ReactiveCommand.CreateFromTask<Window>(RestartSchedule,
                this.WhenAny(w => w.SelectedScheduleRun, w => w.SelectedScheduleRun.SelectedScheduleTask,
                    (_, _) => CanRestartSchedule()));

        /// <summary>
        /// Requires a selected task and at least one Fail stat with a positive count on the run.
        /// For example, a run whose only Fail entry has Count 0 leaves the command disabled.
        /// </summary>
        private bool CanRestartSchedule()
        {
            if (SelectedScheduleRun?.SelectedScheduleTask != null)
            {
                return SelectedScheduleRun.Stats.Any(w => w.Stat == ScheduleStatus.Fail && w.Count > 0);
            }

            return false;
        }

        private async Task RestartSchedule(Window window)
        {
            // The caption includes the run id. The entry is created up front so the finally block
            // has it to remove on every path.
            var userTask = new UserTask(_progressBarService, _ls.Localize("RestartSchedule", SelectedScheduleRun.Id));
            try
            {
                // Checked again because the selection may have changed since the command became
                // enabled.
                if (!CanRestartSchedule())
                {
                    return;
                }

                var res = await _dialogOpenService.Show(_ls["RestartScheduleDialog"],
                    _ls["RestartSchedule"],
                    EMessageBoxButton.YesNo,
                    EMessageBoxImage.Question, window);

                // Only an explicit No cancels; any other result continues.
                if (res == EMessageBoxResult.No)
                {
                    return;
                }

                // The progress entry is shown only after the user confirms.
                _progressBarService.AddUserTask(userTask);

                // The restart targets the RunDate of the selected task, and the task list is then
                // reloaded to show the new state.
                await _timetableServices.RestartTimetable(SelectedScheduleRun.Id, SelectedScheduleRun.SelectedScheduleTask.RunDate);

                await LoadSelectedScheduleTasks();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in RestartSchedule");

                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK,
                    EMessageBoxImage.Error, window);
            }
            finally
            {
                // Runs on every path, including the early returns and failures.
                _progressBarService.RemoveUserTask(userTask);
            }
        }

        private ReactiveCommand<Window, Unit> _deleteScheduleTemplateCmd;

        public ReactiveCommand<Window, Unit> DeleteScheduleTemplateCmd =>
            _deleteScheduleTemplateCmd ??=
                ReactiveCommand.CreateFromTask<Window>(DeleteScheduleTemplate,
                    this.WhenAny(w => w.SelectedScheduleRun.SelectedScheduleTask, _ => CanDeleteScheduleTemplate()));

        private bool CanDeleteScheduleTemplate()
        {
            if (SelectedScheduleRun.SelectedScheduleTask == null)
            {
                return false;
            }

            // Only rows whose IsTask is true can be removed as templates.
            return SelectedScheduleRun.SelectedScheduleTask.IsTask;
        }

        private async Task DeleteScheduleTemplate(Window window)
        {
            var userTask = new UserTask(_progressBarService, _ls["RemoveTemplate"] + " ");
            try
            {
                if (!CanDeleteScheduleTemplate())
                {
                    return;
                }

                var res = await _dialogOpenService.Show(_ls["RemoveTemplateDialog"],
                    _ls["RemoveTemplate"],
                    EMessageBoxButton.YesNo,
                    EMessageBoxImage.Question, window);

                if (res == EMessageBoxResult.No)
                {
                    return;
                }

                _progressBarService.AddUserTask(userTask);

                // Captured once, so the same row is sent to the server and removed locally even if
                // the selection changes during the await.
                var scheduleTask = SelectedScheduleRun.SelectedScheduleTask;

                // Completes the caption, which was started with a trailing space, by appending the
                // template's Task.Id.
                userTask.Caption += scheduleTask.Task.Id.ToString();

                var schedule = GetScheduleEdit(scheduleTask);

                // Sends an edit of the run's timetable that removes only this template. The local
                // row is removed only after the call succeeds, so a failure leaves the list
                // unchanged.
                await _timetableServices.EditTimeTable(SelectedScheduleRun.Id, schedule);

                SelectedScheduleRun.ScheduleTasks.Remove(scheduleTask);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in DeleteScheduleTemplate");

                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK,
                    EMessageBoxImage.Error, window);
            }
            finally
            {
                _progressBarService.RemoveUserTask(userTask);
            }
        }

        private ReactiveCommand<Window, Unit> _editScheduleTemplateCmd;

        public ReactiveCommand<Window, Unit> EditScheduleTemplateCmd =>
            _editScheduleTemplateCmd ??=
                ReactiveCommand.CreateFromTask<Window>(EditScheduleTemplate,
                    this.WhenAny(w => w.SelectedScheduleRun.SelectedScheduleTask, _ => CanEditScheduleTemplate()));

        private bool CanEditScheduleTemplate()
        {
            return SelectedScheduleRun.SelectedScheduleTask != null;
        }

        private async Task EditScheduleTemplate(Window window)
        {
            var userTask = new UserTask(_progressBarService, _ls["TaskOpen"]);
            try
            {
                if (!CanEditScheduleTemplate())
                {
                    return;
                }

                _progressBarService.AddUserTask(userTask);

                var scheduleTask = SelectedScheduleRun.SelectedScheduleTask;

                // Appends the template task id, the same id that is fetched below.
                userTask.Caption += scheduleTask.TemplateTaskId;

                // The template task is fetched from the server and converted into the editable
                // model.
                var task = await _tasksService.GetTask(scheduleTask.TemplateTaskId);

                var taskM = _taskModelFabric.CreateTaskM(task);

                // The progress entry is taken down before the modal opens, so it is not shown
                // while the user edits.
                _progressBarService.RemoveUserTask(userTask);

                var dialogResult = await _dialogOpenService.OpenEditTaskModal(taskM);

                // The list is reloaded only when the editor returns true.
                if (dialogResult)
                {
                    await LoadSelectedScheduleTasks();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in EditScheduleTemplate");

                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK,
                    EMessageBoxImage.Error, window);
            }
            finally
            {
                _progressBarService.RemoveUserTask(userTask);
            }
        }

        private ReactiveCommand<Window, Unit> _editScheduleCmd;

        public ReactiveCommand<Window, Unit> EditScheduleCmd =>
            _editScheduleCmd ??=
                ReactiveCommand.CreateFromTask<Window>(EditSchedule,
                    this.WhenAny(w => w.SelectedScheduleRun, _ => CanEditSchedule()));

        private bool CanEditSchedule()
        {
            return SelectedScheduleRun != null;
        }

        private async Task EditSchedule(Window window)
        {
            try
            {
                if (!CanEditSchedule())
                {
                    return;
                }

                // The full timetable is fetched by the run's Schedule.Id, not by the run's own Id.
                var schedule = await _timetableServices.GetTimeTable(SelectedScheduleRun.Schedule.Id);

                var newSchedule = await _openScheduleDialog.OpenScheduleEditModal(schedule, window as IWindowOwner);
                // On true, the timetable is fetched again and only its Title is copied to the
                // selected run; tasks are not reloaded here.
                if (newSchedule)
                {
                    schedule = await _timetableServices.GetTimeTable(SelectedScheduleRun.Schedule.Id);
                    SelectedScheduleRun.ScheduleTitle = schedule.Title;
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in EditSchedule");

                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK,
                    EMessageBoxImage.Error, window);
            }
        }

        #endregion Commands

        #region Private methods

        /// <summary>
        /// This timer callback is async void and cannot pass exceptions to a caller, so failures
        /// are logged and shown in a dialog on the owner window. The timer is stopped first, so one
        /// selection triggers one load rather than one load per interval.
        /// </summary>
        private async void TimerSelectSchedule(object sender, EventArgs e)
        {
            try
            {
                _timerService?.Stop();

                await LoadSelectedScheduleTasks();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in TimerSelectSchedule");

                await _dialogOpenService.Show(ex.Message, _ls["Error"], EMessageBoxButton.OK,
                    EMessageBoxImage.Error, _windowOwner.GetWindow());
            }
        }

        private async Task LoadSelectedScheduleTasks()
        {
            try
            {
                _logger.LogInformation($"Load selected schedule tasks: {SelectedScheduleRun.Id}");

                // The request starts at the earliest run time, but never before the list's start
                // day. An earlier run keeps its time of day and is moved onto _startTime. For
                // example, an earliest run at 09:30 on a prior day gives 34200 seconds, so the
                // start becomes _startTime plus 09:30.
                var minRunDate = SelectedScheduleRun.RunDateTimes.Min();
                if (minRunDate.Date < _startTime)
                {
                    var res = minRunDate - minRunDate.Date;
                    minRunDate = _startTime.AddSeconds(res.TotalSeconds);
                }

                var startDate = minRunDate;

                // Only page 1 is requested, using the current filter settings.
                var tasks = await _timetableServices.GetTimetableTasks(SelectedScheduleRun.Id, startDate, GetScheduleTaskRequest(1));

                SelectedScheduleRun.FillTasks(tasks);

                // Raises a change notification for SelectedScheduleRun so that views bound to it
                // re-read the filled tasks.
                this.OnPropertyChanged(() => SelectedScheduleRun);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error in LoadSelectedScheduleTasks");
                // Rethrown after logging so that each caller shows its own error dialog.
                throw;
            }
        }

        private TimetableTaskRequest GetScheduleTaskRequest(int page)
        {
            // The filter supplies the base request, and only Page is overridden here.
            var request = _scheduleFilter.GetScheduleTaskRequest();

            request.Page = page;

            return request;
        }

        private TimetablesEdit GetScheduleEdit(ScheduleTaskM scheduleTaskM)
        {
            // Builds an edit of the selected run's timetable whose only change is removing the
            // single template identified by the row's Task.Id.
            return new TimetablesEdit
            {
                Id = SelectedScheduleRun.Id,
                Templates = new TemplateEdit
                {
                    Remove = new List<TemplateId>
                    {
                        new TemplateId
                        {
                            Id = scheduleTaskM.Task.Id,
                        },
                    },
                },
            };
        }

        #endregion Private methods
    }
}
