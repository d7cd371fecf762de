/*
 * Shows the server's task list as a filtered, sorted list that loads in pages, and opens a full
 * editor for the row the user settles on. Filter changes, sort changes, app events and saved edits
 * all lead to ReloadTasks. ReloadTasks refetches the first page through LoadTasksAsync and then
 * selects the previously open task again by Id. Scrolling calls LoadNextTasksAsync, which pages
 * forward from the TaskId cursor held in _lastLoadedId. Selection passes through a 500 ms debounce
 * timer and a try-enter semaphore before SetSelectedTask builds a TaskEditVM. Checked rows drive
 * the batch delete, schedule, file sticker, file export and batch edit commands, which all use the
 * window owner and progress service supplied by Load.
 */
using Avalonia.Controls;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Controls.BatchEdit.ViewModels;
using IxleZo.Controls.BatchEdit.Views;
using IxleZo.Extensions;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TaskEditVMFabric;
using IxleZo.Fabrics.TaskModelFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models;
using IxleZo.Models.Enums;
using IxleZo.Models.Settings;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.Filter;
using IxleZo.Schedules.ViewModels;
using IxleZo.Schedules.Views;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ExportFiles;
using IxleZo.Services.ExportToExcelService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.SettingsManagerService;
using IxleZo.Services.TaskCreationFabric;
using IxleZo.Services.WindowOwner;
using IxleZo.TaskEdit.ViewModels;
using DesktopCoreLib.Models.Abstract;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using IxleZo.Controls.EditFileStickers.ViewModels;
using IxleZo.Controls.EditFileStickers.Views;
using IxleZo.ViewModels.Filter;

namespace IxleZo.ViewModels
{
    /// <summary>
    /// View model behind the task list panel. It holds the loaded rows, the open task editor, the
    /// paging cursor and the commands that act on checked rows.
    /// </summary>
    class TasksVM : ViewModelBase, ITasksVM
    {
        /// <summary>
        /// Page size for list loads, and also for the Excel export's own paging.
        /// </summary>
        private const int MessageMaxCount = 100;
        /// <summary>
        /// Kept after construction so that dialog view models (schedule, batch edit, file stickers,
        /// export) can be given services resolved at the moment they open.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<TasksVM> _logger;
        private readonly ITasksServiceV2 _tasksServiceV2;
        private readonly ITaskModelFabric _taskModelFabric;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly DesktopCoreLib.Services.LocalizationService.ILocalizationService _ls;
        private readonly IUsersService _userService;
        private readonly DesktopCoreLib.Services.CerebellumConfigurationProvider.ICerebellumConfigurationProvider _configurationProvider;
        private readonly DesktopCoreLib.Services.ProcessService.IProcessService _processService;
        /// <summary>
        /// Supplies request parameters through GetRequestParameters. It raises FilterChanged to
        /// trigger a reload and receives the per-item counts written by ReCalcCountInFilter.
        /// </summary>
        private readonly MainFilterVM _filter;
        private readonly DesktopCoreLib.Services.AppDictionariesService.IAppDictionariesService _modelDictionariesProvider;
        private readonly IxleZo.Services.DialogOpenService.IDialogOpenService _dialogOpenService;
        private readonly ICapabilitiesHelper _capabilitiesHelper;
        private readonly IxleZo.Fabrics.TimerServiceFabric.ITimerService _timerService;
        private readonly DesktopCoreLib.Services.FileService.IFileService _fileService;
        private readonly DesktopCoreLib.Services.AppEvents.IAppEvents _appEvents;
        private readonly ISettingsManagerService _settingsManager;
        private readonly ITaskEditVMFabric _tasksVMFabric;
        private readonly IxleZo.TaskEdit.ViewModels.ITabControlIndexService _tabControlIndexService;
        private readonly IExportFiles _exportFilesService;
        /// <summary>
        /// The highlighted list row. While the debounce timer is pending, it can differ from the
        /// task shown in SelectedTask.
        /// </summary>
        private TaskM _selectedTaskModel;
        /// <summary>
        /// The editor for the loaded task. Whenever SetSelectedTask replaces it, the old one is
        /// disposed first.
        /// </summary>
        private TaskEditVM _selectedTask;
        /// <summary>
        /// Set by Load. Every error and confirmation dialog in the class parents to its window, so
        /// Load must run before any load or command.
        /// </summary>
        private IWindowOwner _ownerWin;
        /// <summary>
        /// Set by Load. Long operations add a UserTask entry to it and remove that entry in a
        /// finally block.
        /// </summary>
        private IxleZo.Services.ProgressBarService.IProgressBarService _progressHelper;
        private bool _isLoading;
        /// <summary>
        /// True for the whole span of ReloadTasks and reset in its finally block, so paging
        /// requests arriving during a full reload are dropped.
        /// </summary>
        public static bool _loadingTasks { get; set; }
        /// <summary>
        /// Allows one page load at a time. LoadNextTasksAsync tries it without waiting, so extra
        /// scroll triggers are discarded rather than queued.
        /// </summary>
        private readonly SemaphoreSlim _tasksLoadingSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards SetSelectedTask so that only one editor is built at a time.
        /// </summary>
        private readonly SemaphoreSlim _taskSelectionSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Paging cursor: the TaskId of the last row of the most recent non-empty page.
        /// CheckLastTask compares ids against it.
        /// </summary>
        private long _lastLoadedId;
        /// <summary>
        /// Set when a page load does not move the cursor. It is cleared only when a reset load
        /// clears the list.
        /// </summary>
        private bool _isAllLoaded;
        private ObservableCollection<TaskM> _tasks = new ObservableCollection<TaskM>();

        /// <summary>
        /// The server's total count of tasks matching the request, not the number of rows loaded so
        /// far.
        /// </summary>
        private int _totalTasks;
        /// <summary>
        /// The one request object shared by list loads, distribution counts and map points.
        /// FilterOnFilterChanged replaces it; LoadTaskList and GetPointsAsync mutate it.
        /// </summary>
        private TaskListRequest _lastTaskListRequest;

        /// <summary>
        /// Each load captures the token current at the time it starts. Replacing the source
        /// therefore marks every earlier load as superseded.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Sort type and direction live in these settings. The sort properties read and write them
        /// directly.
        /// </summary>
        private SettingsM _settings;
        /// <summary>
        /// Observed through WhenAny by the CanExecute of the four batch commands that depend on
        /// checked rows.
        /// </summary>
        private bool _hasCheckedTasks;
        /// <summary>
        /// The command fields below are created lazily on the first get of their property and
        /// reused afterwards.
        /// </summary>
        private ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> _deleteTask;
        private ReactiveCommand<TaskM, System.Reactive.Unit> _openTaskCmd;
        private ReactiveCommand<Window, System.Reactive.Unit> _addToNewScheduleCmd;
        private ICommand _batchDeleteCommand;
        private ICommand _addToScheduleCmd;
        private ICommand _editFileStickersCmd;
        private ICommand _exportFilesCmd;
        private ICommand _batchEditCommand;

        /// <summary>
        /// Resolves every dependency from the provider; GetRequiredService throws if one is
        /// missing. It then snapshots settings and the first request and subscribes to filter,
        /// timer, collection and app events. _filter and _settings must be assigned before
        /// GetRequestParameters and the sort getters are used.
        /// </summary>
        public TasksVM(IServiceProvider serviceProvider)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _serviceProvider = serviceProvider;
            _logger = _serviceProvider.GetRequiredService<ILogger<TasksVM>>();
            _filter = _serviceProvider.GetRequiredService<MainFilterVM>();
            _modelDictionariesProvider = _serviceProvider.GetRequiredService<DesktopCoreLib.Services.AppDictionariesService.IAppDictionariesService>();
            _userService = _serviceProvider.GetRequiredService<IUsersService>();
            _configurationProvider = _serviceProvider.GetRequiredService<DesktopCoreLib.Services.CerebellumConfigurationProvider.ICerebellumConfigurationProvider>();
            _dialogOpenService = _serviceProvider.GetRequiredService<IxleZo.Services.DialogOpenService.IDialogOpenService>();
            _capabilitiesHelper = _serviceProvider.GetRequiredService<ICapabilitiesHelper>();
            _ls = _serviceProvider.GetRequiredService<DesktopCoreLib.Services.LocalizationService.ILocalizationService>();
            // The timer comes from a fabric, so this view model owns its own timer instance.
            _timerService = _serviceProvider.GetRequiredService<ITimerServiceFabric>().GetTimerService();
            _tasksServiceV2 = _serviceProvider.GetRequiredService<ITasksServiceV2>();
            _taskModelFabric = _serviceProvider.GetRequiredService<ITaskModelFabric>();
            _currentUserProvider = _serviceProvider.GetRequiredService<ICurrentUserProvider>();
            _processService = _serviceProvider.GetRequiredService<DesktopCoreLib.Services.ProcessService.IProcessService>();
            _fileService = _serviceProvider.GetRequiredService<DesktopCoreLib.Services.FileService.IFileService>();
            _appEvents = _serviceProvider.GetRequiredService<DesktopCoreLib.Services.AppEvents.IAppEvents>();
            _settingsManager = _serviceProvider.GetRequiredService<ISettingsManagerService>();
            _tasksVMFabric = _serviceProvider.GetRequiredService<ITaskEditVMFabric>();
            _tabControlIndexService = _serviceProvider.GetRequiredService<IxleZo.TaskEdit.ViewModels.ITabControlIndexService>();
            _exportFilesService = _serviceProvider.GetRequiredService<IxleZo.Services.ExportFiles.IExportFiles>();
            _settings = _settingsManager.GetSettings();
            // Captured here so that the first list load uses the current filter before any
            // FilterChanged has fired.
            _lastTaskListRequest = _filter.GetRequestParameters();
            _filter.FilterChanged += FilterOnFilterChanged;
            // TimerSelectTask is the tick handler. The timer is started by the SelectedTaskModel
            // setter, and again by SetSelectedTask when a selection is still busy.
            _timerService.InitTimer(TimerSelectTask, TimeSpan.FromMilliseconds(500));
            // Attached to the collection that exists at construction. It keeps
            // ShowGroupActionsPanel current as rows are added, removed or cleared.
            Tasks.CollectionChanged += OnTasksOnCollectionChanged;
            // App events arrive as plain strings. "CheckedTask" and "ChangedTask <id>" are
            // handled; any other string is ignored.
            _appEvents.OnSendedEvent += AppEventsOnSendedEvent;
        }

        /// <summary>
        /// Exposed so the view can bind to filter items and their counts.
        /// </summary>
        public MainFilterVM Filter => _filter;

        public ObservableCollection<TaskM> Tasks
        {
            get => _tasks;
            set => this.RaiseAndSetIfChanged(ref _tasks, value);
        }

        /// <summary>
        /// Setting this only records the selection and restarts the debounce; the editor is loaded
        /// later in TimerSelectTask. Assigning the instance that is already selected does nothing,
        /// so it does not reload the task.
        /// </summary>
        public TaskM SelectedTaskModel
        {
            get => _selectedTaskModel;
            set
            {
                if (_selectedTaskModel != value)
                {
                    _selectedTaskModel = value;
                    this.RaisePropertyChanged();

                    // Stop then Start restarts the 500 ms debounce. Scrolling quickly through the
                    // list loads only the row the user stops on, not every row passed over.
                    _timerService.Stop();
                    _timerService.Start();
                }
            }
        }

        /// <summary>
        /// An index into SortType, stored in settings. A change cancels loads in flight and reloads
        /// from the first page. The reload is not awaited; its errors are handled inside
        /// ReloadTasks.
        /// </summary>
        public int SelectedSortIndex
        {
            get => _settings.SortType;
            set
            {
                if (_settings.SortType != value)
                {
                    _settings.SortType = value;
                    this.RaisePropertyChanged();
                    UpdateCancellationTokenSource();
                    _ = ReloadTasks(true);
                }
            }
        }

        /// <summary>
        /// An index into SortDirection. It behaves the same way as SelectedSortIndex: cancel, then
        /// reload from the first page.
        /// </summary>
        public int SelectedSortDirection
        {
            get => _settings.SortDirection;
            set
            {
                if (_settings.SortDirection != value)
                {
                    _settings.SortDirection = value;
                    this.RaisePropertyChanged();
                    UpdateCancellationTokenSource();
                    _ = ReloadTasks(true);
                }
            }
        }

        //промежуток вермени, который пользователь может быстро перебирать записи списка. Пока запускается новый, если такой быстрый перебор есть, остальные стопаются
        private async void TimerSelectTask(object sender, EventArgs e)
        {
            // Stopped first so the timer fires once per selection change and does not reload the
            // same task again every 500 ms.
            _timerService?.Stop();
            // Reads SelectedTaskModel when the timer fires, so it loads the row selected last, not
            // the row that started the timer.
            await SetSelectedTask(SelectedTaskModel);
        }


        /// <summary>
        /// Builds the editor for newValue. It disposes the previous editor, fetches through
        /// UpdateSelectedTask, awaits Load and then corrects the tab index. A null newValue
        /// disposes the editor and leaves nothing open. Every failure is caught here and shown in a
        /// dialog, which suits the timer's async void caller.
        /// </summary>
        private async Task SetSelectedTask(TaskM newValue, bool fromMap = false)
        {
            // Non-blocking try-enter: if another selection is still loading, this call returns at
            // once instead of queuing. The request is not lost; the debounce timer is restarted so
            // the current SelectedTaskModel is loaded after the running selection finishes.
            if (!_taskSelectionSemaphore.Wait(0))
            {
                _timerService?.Start();
                return;
            }

            try
            {
                _logger.LogInformation($"SetSelectedTask:{newValue?.Id}");

                // Null selection: if an editor is open it is disposed and cleared; otherwise there
                // is nothing to do. In both cases the finally block still runs.
                if (newValue == null && SelectedTask != null)
                {
                    SelectedTask.Dispose();
                    this.RaiseAndSetIfChanged(ref _selectedTask, null, nameof(SelectedTask));
                    return;
                }
                else if (newValue == null && SelectedTask == null)
                {
                    return;
                }

                // Stays null when newValue is already the instance being edited, or when
                // UpdateSelectedTask failed or the row vanished. In that case no new editor is
                // published.
                TaskEditVM taskVM = null;

                // Reference comparison. A TaskM rebuilt by a reload is a new instance even with
                // the same Id, so a reload always rebuilds the edit view model.
                if (SelectedTask?.Task != newValue)
                {
                    SelectedTask?.Dispose();
                    // The old view model is cleared and announced before the await. Otherwise the
                    // view would keep binding to a disposed TaskEditVM while the new task loads.
                    _selectedTask = null;
                    this.RaisePropertyChanged(nameof(SelectedTask));
                    taskVM = await UpdateSelectedTask(newValue);
                }

                // The tab index is read before Load, so the checks below compare against the tab
                // the user had open for the previous task.
                int tabControlSelectedIndex = _tabControlIndexService.GetTabIndex();

                if (taskVM != null)
                {
                    // Assigned before Load, but SelectedTask is raised only after Load and the tab
                    // fixes. The view therefore binds to a fully loaded editor.
                    _selectedTask = taskVM;
                    await _selectedTask.Load();
                    // Tab index 4 is the service-object info tab. It only exists for tasks with
                    // ServiceObjectInfoVM, which Load builds, so other tasks fall back to tab 0.
                    if (tabControlSelectedIndex == 4)//выбрана вкладка Информация для служебного
                    {
                        // если задача не служебная, то переходим на первую вкладку
                        if (taskVM.ServiceObjectInfoVM == null)
                        {
                            _tabControlIndexService.SetTabIndex(0);
                        }
                    }
                    // Tab index 1 is the map tab. A task whose map is hidden would otherwise open
                    // on an invisible tab.
                    if (tabControlSelectedIndex == 1 && !taskVM.TaskFieldsManager.IsVisibleMap)
                    {
                        _tabControlIndexService.SetTabIndex(0);
                    }

                    this.RaisePropertyChanged(nameof(TabControlSelectedIndex));
                    this.RaisePropertyChanged(nameof(SelectedTask));
                }
            }
            catch (Exception exp)
            {
                // Errors from UpdateSelectedTask are mostly shown there already. This block
                // catches failures from Load and the tab service. It needs _ownerWin for the
                // dialog.
                _logger.LogError(exp, $"Error in SetSelectedTask. " + exp.Message + Environment.NewLine + exp.StackTrace);
                await _dialogOpenService.Show($"{_ls["Error"]}:{exp.Message}", _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _ownerWin.GetWindow());
            }
            finally
            {
                // Released in finally, so a thrown error cannot leave selection permanently
                // blocked for the try-enter check.
                _taskSelectionSemaphore.Release();

                // Runs after the semaphore is released. The model is re-raised only when selection
                // and loaded task agree (or selection is null), so the list highlight snaps back
                // to the task actually shown.
                if (SelectedTaskModel == null || SelectedTaskModel.Id == SelectedTask?.Task?.Id)
                {
                    this.RaisePropertyChanged(nameof(SelectedTaskModel));
                    GC.Collect();
                }
            }
        }

        /// <summary>
        /// Runs on the app event bus as an async void handler, so any exception from ReloadTasks is
        /// handled inside ReloadTasks and not here.
        /// </summary>
        private async void AppEventsOnSendedEvent(object sender, string e)
        {
            if (e == "CheckedTask")
            {
                // CheckedTasksCount, ShowGroupActionsPanel and AddToNewScheduleCmdEnable are
                // computed on each read. TaskM.IsChecked changes do not notify this class, so
                // these raises refresh them.
                this.RaisePropertyChanged(nameof(CheckedTasksCount));
                this.RaisePropertyChanged(nameof(ShowGroupActionsPanel));
                this.RaisePropertyChanged(nameof(AddToNewScheduleCmdEnable));

                // Toggled, not set. The value carries no meaning of its own; flipping it only
                // fires the WhenAny observers, so the batch-command CanExecute checks run again.
                HasCheckedTasks = !HasCheckedTasks;
            }
            else if (e.StartsWith("ChangedTask"))
            {
                var eventSplit = e.Split(' ');
                // Expects exactly "ChangedTask <id>". Any other shape is ignored. A non-numeric id
                // makes Convert.ToInt64 throw inside this async void handler.
                if (eventSplit.Length == 2)
                {
                    var taskId = Convert.ToInt64(eventSplit[1]);
                    // A change to a task that is not loaded is ignored. A change to a loaded one
                    // triggers a full reload from the first page that selects the open task again.
                    if (Tasks.Any(w => w.Id == taskId))
                        await ReloadTasks();
                }
            }
        }

        /// <summary>
        /// Called by the sort setters and by FilterOnFilterChanged. ReloadTasks, app-event reloads
        /// and paging do not call it; they use whatever token is current.
        /// </summary>
        private void UpdateCancellationTokenSource()
        {
            // Cancelling the old source makes any load still in flight discard its result when it
            // resumes. The replacement token is used only by loads started after this.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Fetches the full task by Id and copies it into the list row. It then creates a
        /// TaskEditVM wired to ReloadSavedTask for saves and ReloadChangedFiles for attachment
        /// changes. A progress entry is shown while it runs. Every failure path returns null after
        /// showing a dialog, so the caller never receives a half-built editor.
        /// </summary>
        private async Task<TaskEditVM> UpdateSelectedTask(TaskM value)
        {
            _logger.LogInformation($"UpdateSelectedTask: {value.Id}");

            var taskDescription = new UserTask(_progressHelper, _ls["GetDataProcess"]);
            TaskEditVM taskVM = null;
            try
            {
                _progressHelper.AddUserTask(taskDescription);

                try
                {
                    var task = await _tasksServiceV2.GetTask(value.Id);
                    // value is updated in place, so the row shows fresh server data even when no
                    // editor gets built.
                    value.UpdateModel(task.ConvertToTaskUnit());
                    // The task may have left the list while GetTask was awaited (reload, delete).
                    // In that case no edit view model is built and null is returned.
                    if (Tasks.FirstOrDefault(w => w.Id == value.Id) == null)
                    {
                        return null;
                    }

                    // Looked up by Id because a reload may have put a different TaskM instance
                    // with the same Id into the list. The fresh model is copied onto that instance
                    // too.
                    Tasks.FirstOrDefault(w => w.Id == value.Id)?.UpdateModel(value.GetModel());
                     taskVM = _tasksVMFabric.CreateTaskEditVM(value, _ownerWin, _progressHelper,null,ReloadSavedTask, ReloadChangedFiles);
                }
                catch (Exception exp) when (exp.Message == "Такого задания не существует!" || exp.Message == "У вас нет прав для просмотра этого задания!")
                {
                    await _dialogOpenService.Show(_ls["ErrorTaskAccesDeniedMessage"], _ls["ErrorTaskTitle"], EMessageBoxButton.OK, EMessageBoxImage.Information, _ownerWin.GetWindow());
                    Tasks.Remove(value);
                    return null;
                }
                catch (Exception exp) when (exp.Message.Contains("(502)"))
                {
                    await _dialogOpenService.Show(_ls["ErrorTaskServerNotFound"], _ls["ErrorTaskTitle"], EMessageBoxButton.OK, EMessageBoxImage.Information, _ownerWin.GetWindow());
                    return null;
                }
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, $"Error in UpdateSelectedTask");
                await _dialogOpenService.Show(exp.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error,_ownerWin.GetWindow());
                return null;
            }
            finally
            {
                _progressHelper.RemoveUserTask(taskDescription);
            }
            return taskVM;
        }

        //для перезагрузки списка после изменения фильтра
        private async void FilterOnFilterChanged(object sender, EventArgs eventArgs)
        {
            // A fresh request replaces the shared one, which drops the AfterId, Page, Limit and
            // sort values left by earlier loads.
            _lastTaskListRequest = Filter.GetRequestParameters(); ;
            this.RaisePropertyChanged(nameof(Filter));
            var lastTaskId = SelectedTask?.Task.Id;
            // Cancelling before the reload ensures that a slower load for the old filter cannot
            // clear or fill the list after this one.
            UpdateCancellationTokenSource();
            await ReloadTasks();
        }

        /// <summary>
        /// Asks the server for the distribution of tasks matching the current request and writes
        /// counts into the filter's stage, work type and priority items and its four lifecycle
        /// totals. An Id absent from the distribution gets 0, so stale counts do not survive.
        /// </summary>
        private async Task ReCalcCountInFilter()
        {
            // Uses the shared request, so the counts reflect the paging and sort values of the
            // last list load as well as the filter.
            var filter = _lastTaskListRequest;

            var distribution = await _tasksServiceV2.GetDistribution(filter);

            // If Priorities is missing, nothing is updated and all counts keep their previous
            // values. Statuses, WorkTypes and Stadiums are assumed present whenever Priorities is.
            if (distribution?.Priorities == null)
                return;

            // Stage items are keyed into the Statuses dictionary by their ID.
            foreach (IFilterItem item in Filter.Stages)
            {
                if (distribution.Statuses.TryGetValue(item.ID, out int value))
                    item.Count = value;
                else
                    item.Count = 0;
            }

            // A grouped work-type entry gets the sum of its children. For example, children with
            // counts 3, 0 and 5 give a group count of 8.
            foreach (IFilterItem item in Filter.WorkTypes?.GetOriginalFilterItems() ?? new ObservableCollection<IFilterItem>())
            {
                // Plain items are looked up directly by ID. Items of any other type are left
                // untouched.
                if (item is DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM)
                {
                    if (distribution.WorkTypes.TryGetValue(item.ID, out int value))
                        item.Count = value;
                    else
                        item.Count = 0;
                }
                else if (item is GroupedFilterItemM)
                {
                    var count = 0;
                    foreach (var founditem in (item as GroupedFilterItemM).FilterItems)
                    {
                        if (distribution.WorkTypes.TryGetValue(founditem.ID, out int value))
                            founditem.Count = value;
                        else
                            founditem.Count = 0;

                        count += founditem.Count;
                    }

                    item.Count = count;
                }
            }
            // Priority items are looked up in Priorities, the dictionary whose presence was
            // checked above.
            foreach (IFilterItem item in Filter.Priorites)
            {
                if (distribution.Priorities.TryGetValue(item.ID, out int value))
                    item.Count = value;
                else
                    item.Count = 0;
            }

            // All four counts are reset first, and AllCount is accumulated over stadium keys 0..2.
            // This assumes the Denied, InWork and Done values occupy 0..2.
            Filter.AllCount = Filter.InWorkCount = Filter.DeniedCount = Filter.CompletedCount = 0;
            for (int stadiumIndx = 0; stadiumIndx < 3; stadiumIndx++)
            {
                // If reading Stadiums throws, for example because it is null, the catch zeroes
                // that bucket and the loop goes on. AllCount keeps whatever earlier buckets added.
                try
                {
                    int val = 0;
                    switch (stadiumIndx)
                    {
                        // Cases compare against enum values cast to int. An index that matches
                        // none of them leaves val at 0.
                        case (int)TaskStatusLifeCycle.Denied:
                            distribution.Stadiums.TryGetValue(stadiumIndx, out val);
                            Filter.DeniedCount = val;
                            break;

                        case (int)TaskStatusLifeCycle.InWork:
                            distribution.Stadiums.TryGetValue(stadiumIndx, out val);
                            Filter.InWorkCount = val;
                            break;

                        case (int)TaskStatusLifeCycle.Done:
                            distribution.Stadiums.TryGetValue(stadiumIndx, out val);
                            Filter.CompletedCount = val;
                            break;
                    }

                    // A missing stadium leaves val at 0, so it adds nothing to AllCount.
                    Filter.AllCount = Filter.AllCount + val;
                }
                catch
                {
                    switch (stadiumIndx)
                    {
                        case (int)TaskStatusLifeCycle.Denied:
                            Filter.DeniedCount = 0;
                            break;

                        case (int)TaskStatusLifeCycle.InWork:
                            Filter.InWorkCount = 0;
                            break;

                        case (int)TaskStatusLifeCycle.Done:
                            Filter.CompletedCount = 0;
                            break;
                    }

                    continue;
                }
            }
        }

        /// <summary>
        /// Read-only to the view. It is only ever assigned inside SetSelectedTask.
        /// </summary>
        public TaskEditVM SelectedTask
        { get => _selectedTask; }

        /// <summary>The tab of the task panel, kept by the tab index service for every task shown.</summary>
        public int TabControlSelectedIndex
        {
            // Read and written through the tab service rather than a field, so the chosen tab
            // carries over from one task to the next.
            get => _tabControlIndexService.GetTabIndex();
            set
            {
                _tabControlIndexService.SetTabIndex(value);
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Lets the view stop requesting pages once the end of the list has been detected.
        /// </summary>
        public bool IsAllLoaded => _isAllLoaded;

        public bool HasCheckedTasks
        {
            get => _hasCheckedTasks;
            // Private setter. The only writers toggle it to make the batch commands re-check
            // CanExecute.
            private set => this.OnPropertyChanged(ref _hasCheckedTasks, value, () => HasCheckedTasks);
        }

        /// <summary>
        /// Computed on each read. It is raised on every collection change and on each CheckedTask
        /// event.
        /// </summary>
        public bool ShowGroupActionsPanel => Tasks.Any(x => x.IsChecked);

        public int CheckedTasksCount => Tasks.Count(x => x.IsChecked);

        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        public int TotalTasks
        {
            get => _totalTasks;
            set => this.RaiseAndSetIfChanged(ref _totalTasks, value);
        }

        private void OnTasksOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            this.RaisePropertyChanged(nameof(ShowGroupActionsPanel));
        }

        /// <summary>
        /// Loads one page. afterId is the cursor to continue from; reset clears the list and the
        /// all-loaded flag once the page arrives. For example, a first call with reset loads 100
        /// rows and sets _lastLoadedId to the 100th row's TaskId. The next page call then continues
        /// after it.
        /// </summary>
        private async Task LoadTasksAsync(CancellationToken ct, long afterId = 0, bool reset = false)
        {
            _logger.LogTrace("LoadTasksAsync");

            // IsLoading is set here and reset in finally, so a busy indicator bound to it covers
            // both success and failure.
            IsLoading = true;

            try
            {
                // The token is not passed into the request itself. It is checked only after the
                // response, so a superseded load still completes its HTTP call but discards the
                // result.
                CountableList<TaskEntity> taskList = await LoadTaskList(afterId, reset, MessageMaxCount);
                if (ct.IsCancellationRequested)
                {
                    _logger.LogTrace($"ct.IsCancellationRequested={ct.IsCancellationRequested}");
                    return;
                }

                // The cursor for the next page is the TaskId of the last row in server order.
                // LoadNextTasksAsync compares it before and after a load to detect the end of the
                // list.
                if (taskList?.List?.Count > 0)
                    _lastLoadedId = taskList.List.Last().TaskId;

                // The list is cleared only after the response arrives and cancellation has been
                // checked. A superseded reload therefore leaves the previous rows on screen.
                if (reset)
                {
                    Tasks.Clear();
                    _isAllLoaded = false;
                }


                var tasks = new List<TaskM>();
                // A cancellation at this point returns before AddRange. Rows already removed as
                // duplicates stay removed and are not replaced.
                foreach (TaskEntity task in taskList.List)
                {
                    if (ct.IsCancellationRequested)
                    {
                        _logger.LogTrace($"ct.IsCancellationRequested={ct.IsCancellationRequested}");
                        return;
                    }

                    TaskM newTask = _taskModelFabric.CreateTaskM(task);
                    // A row with the same Id that is already in the list is removed before the new
                    // one is added. Overlapping pages replace existing rows instead of showing
                    // duplicates.
                    var tsk = Tasks.FirstOrDefault(x => x.Id == task.TaskId);
                    if (tsk != null)
                        Tasks.Remove(tsk);

                    tasks.Add(newTask);
                }

                // Rows are added in one AddRange after the loop. A cancellation during the loop
                // therefore adds no partial page.
                Tasks.AddRange(tasks);
                // TotalTasks is the server's match count, which LoadNextTasksAsync does not use to
                // decide the end of the list.
                TotalTasks = taskList.Count;
                // Counts are refreshed after every page, including pages appended while scrolling.
                await ReCalcCountInFilter();
                // Raised only after rows and counts are both in place, and never when the load was
                // cancelled or failed.
                OnTasksCollectionUpdated();
            }
            catch (Exception e)
            {
                //На этом уровне прерывание загрузки не обрабатываем. Идет сразу дальше.
                _logger.LogError(e, "Error in LoadTasksAsync");
                // Load errors are shown and swallowed, so callers continue as if the load returned
                // no rows.
                await _dialogOpenService.Show(e.Message, _ls["Error"], EMessageBoxButton.OK,
                    EMessageBoxImage.Error, _ownerWin.GetWindow());
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Writes paging, limit and sort into the shared request and fetches one page. With reset
        /// true, AfterId is 0 whatever afterId holds. Sort values are sent as the Description of
        /// the SortType and SortDirection enum members selected by index.
        /// </summary>
        private async Task<CountableList<TaskEntity>> LoadTaskList(long afterId = 0, bool reset = false, int limit = MessageMaxCount)
        {
            var filter = _lastTaskListRequest;
            // _lastTaskListRequest is mutated in place. Paging, limit and sort written here stay
            // on the shared request object, which ReCalcCountInFilter and GetPointsAsync also
            // read.
            filter.AfterId = reset ? 0 : (int)afterId;
            filter.Limit = limit;
            filter.SortBy = ((SortType)SelectedSortIndex).Description();
            filter.SortDirection = ((SortDirection)SelectedSortDirection).Description();
            return await _tasksServiceV2.GetTaskList(filter);
        }

        /// <summary>
        /// Save callback handed to TaskEditVM and to the edit window. Both arguments are ignored;
        /// any save triggers a full reload that selects the open task again.
        /// </summary>
        private async Task ReloadSavedTask(bool result,TaskM oldTask)
        {
            _logger.LogDebug("ReloadSavedTask");

            await ReloadTasks();
        }

        /// <summary>
        /// Callback for attachment changes. The refresh is not awaited, and its errors are logged
        /// inside ReloadTaskFiles.
        /// </summary>
        private  void ReloadChangedFiles(int taskId)
        {
            _= ReloadTaskFiles(taskId);
        }

        #region Public Fuctions
        /// <summary>
        /// Must be called before anything that shows a dialog or progress. It only stores the owner
        /// and progress service and completes at once.
        /// </summary>
        public async Task Load(IWindowOwner owner, IxleZo.Services.ProgressBarService.IProgressBarService progressHelper)
        {
            _ownerWin = owner;
            _progressHelper = progressHelper;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Replaces the selected task's row with a freshly fetched TaskM at the same index, loads
        /// its preview image, then selects the new instance. Because the instance differs, the
        /// debounce later rebuilds the editor. Errors are only logged.
        /// </summary>
        public async Task ReloadSelectedTask()
        {
            try
            {
                _logger.LogDebug("ReloadSelectedTask");

                if (SelectedTask == null)
                    return;

                var taskEntity = await _tasksServiceV2.GetTask(SelectedTask.Task.Id);
                var oldTask = Tasks.FirstOrDefault(w => w.Id == SelectedTask.Task.Id);
                if (oldTask == null)
                    return;

                // The index is captured before removal so the row keeps its place. For example,
                // the row at 7 is removed and the new one is inserted back at 7.
                int indx = Tasks.IndexOf(oldTask);
                Tasks.Remove(oldTask);
                TaskM newTask = _taskModelFabric.CreateTaskM(taskEntity);
                await newTask.LoadPreviewImage();
                Tasks.Insert(indx, newTask);
                SelectedTaskModel = newTask;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in ReloadSelectedTask");
            }
        }

        /// <summary>
        /// Refetches one task and updates its row in place, clearing and reloading the preview
        /// image. It does nothing when no editor is open or when the task is not among the loaded
        /// rows.
        /// </summary>
        public async Task ReloadTaskFiles(int taskId)
        {
            try
            {
                _logger.LogDebug($"Reload task '{taskId}' files");

                if (SelectedTask == null)
                    return;

                var task = Tasks.FirstOrDefault(w => w.Id == taskId);
                if (task != null)
                {
                    var taskEntity = await _tasksServiceV2.GetTask(taskId);
                    task.UpdateModel(taskEntity.ConvertToTaskUnit());
                    task.ClearPreviewImage();
                    await task.LoadPreviewImage();
                }
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in ReloadTaskFiles");
            }
        }

        /// <summary>
        /// Reloads the first page. When reselectTask is true it also restores the open editor by
        /// Id, or closes it if there was none. It does not cancel earlier loads itself and uses the
        /// current token.
        /// </summary>
        public async Task ReloadTasks(bool reselectTask = true)
        {
            try
            {
                _logger.LogDebug($"Reload tasks. ReselectTask '{reselectTask}'");
                _loadingTasks = true;
                // Captured before the load, because SetSelectedTask can change SelectedTask while
                // the reload awaits.
                var lastTask = SelectedTask;
                await LoadTasksAsync(_cancellationTokenSource.Token, 0, true);

                if (reselectTask && lastTask != null)
                {
                    // The previously open task is looked up again by Id in the rebuilt list. If it
                    // is gone, SetSelectedTask(null) disposes the editor.
                    var newSelectedTask = Tasks.FirstOrDefault(x => x.Id == lastTask?.Task?.Id);
                    await SetSelectedTask(newSelectedTask);
                    // The backing field is written directly so that the setter's debounce timer
                    // does not trigger a second load of the task just selected.
                    _selectedTaskModel = newSelectedTask;
                    this.RaisePropertyChanged(nameof(SelectedTaskModel));
                }
                else if (reselectTask)
                {
                    // With no editor open before the reload, this closes any editor that was
                    // opened while the reload ran.
                    await SetSelectedTask(null);
                }

                // Checked state may have changed with the new rows, so the count, the filter
                // counts and the schedule flag are raised for the view.
                this.RaisePropertyChanged(nameof(CheckedTasksCount));
                this.RaisePropertyChanged(nameof(Filter));
                this.RaisePropertyChanged(nameof(AddToNewScheduleCmdEnable));
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in ReloadTasks");
                await _dialogOpenService.Show(exp.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _ownerWin.GetWindow());
            }
            finally
            {
                _loadingTasks = false;
            }
        }

        /// <summary>
        /// Requests map points for the current filter using Page and Limit rather than the AfterId
        /// cursor. It writes these values onto the shared request, so AfterId keeps whatever the
        /// last list load set. The service task is returned directly without awaiting it.
        /// </summary>
        public Task<IEnumerable<TaskPoint>> GetPointsAsync(int page = 1, int limit = 5000, bool withCustomFieldsGeom = false, CancellationToken cancellationToken = default)
        {
            var filter = _lastTaskListRequest;
            filter.Page = page;
            filter.Limit = limit;
            filter.SortBy = ((SortType)SelectedSortIndex).Description();
            filter.SortDirection = ((SortDirection)SelectedSortDirection).Description();
            return _tasksServiceV2.GetPointsList(filter, withCustomFieldsGeom);
        }

        /// <summary>
        /// Appends the next page after _lastLoadedId. It returns without loading when another page
        /// load holds the semaphore, when a full reload is running, or when the end of the list was
        /// already reached.
        /// </summary>
        public async Task LoadNextTasksAsync()
        {
            _logger.LogDebug("LoadNextTasksAsync");

            if (!_tasksLoadingSemaphore.Wait(0))
                return;

            try
            {
                // _loadingTasks is static, so a full reload running in any TasksVM instance blocks
                // paging here.
                if (_loadingTasks)
                    return;

                if (_isAllLoaded)
                    return;

                var lastLoadedId = _lastLoadedId;
                // The cursor is copied first so that the comparison below can tell whether this
                // load moved it.
                await LoadTasksAsync(_cancellationTokenSource.Token, _lastLoadedId, false);
                // If a page load did not move the cursor (empty page, or an error caught inside
                // LoadTasksAsync), the list is marked fully loaded and paging stops until the next
                // reset.
                if (lastLoadedId == _lastLoadedId)
                    _isAllLoaded = true;
            }
            finally
            {
                _tasksLoadingSemaphore.Release();
            }
        }

        /// <summary>
        /// Collects every task matching the filter page by page, builds a workbook, asks for a file
        /// name, writes the file and opens its folder. Cancelling the progress entry's token stops
        /// paging and skips the save. Any error is shown in a dialog.
        /// </summary>
        public async Task ExportToExcel()
        {
            try
            {
                _logger.LogDebug("ExportToExcel");

                var tasks = new List<TaskM>();
                int currPage = 1;
                var cancelTokenSource = new CancellationTokenSource();
                // The caption starts at zero and is rewritten with the running count before each
                // page request.
                var taskDescription = new UserTask(_progressHelper, _ls["TasksLoading"] + " (" + tasks.Count + ")", cancelTokenSource);
                try
                {
                    _progressHelper.AddUserTask(taskDescription);
                    CountableList<TaskEntity> taskList;
                    // Pages through the current filter at MessageMaxCount rows each. A page
                    // shorter than MessageMaxCount ends the loop, for example 250 tasks are
                    // fetched as 100, 100 and 50.
                    do
                    {
                        if (cancelTokenSource.IsCancellationRequested)
                        {
                            _logger.LogDebug("ExportToExcel cancelled");
                            break;
                        }

                        taskDescription.Caption = _ls["TasksLoading"] + " (" + tasks.Count + ")";
                        // The request is rebuilt from the filter on each page, so the export does
                        // not change the shared _lastTaskListRequest.
                        var request = Filter.GetRequestParameters();
                        request.Limit = MessageMaxCount;
                        request.Page = currPage;
                        // Uses GetTasks with page numbers, not the AfterId cursor used by the
                        // visible list.
                        taskList = await _tasksServiceV2.GetTasks(request);
                        currPage++;

                        foreach (TaskEntity task in taskList.List)
                        {
                            if (cancelTokenSource.IsCancellationRequested)
                            {
                                _logger.LogDebug("ExportToExcel cancelled");
                                // Leaves only the inner loop. The outer loop sees the cancelled
                                // token at the start of the next pass and breaks there.
                                break;
                            }

                            tasks.Add(_taskModelFabric.CreateTaskM(task));
                        }
                    } while (taskList.List != null && taskList.List.Count >= MessageMaxCount);
                }
                finally
                {
                    _progressHelper.RemoveUserTask(taskDescription);
                }

                _logger.LogDebug($"Export tasks count {tasks.Count}");

                // The cancellation source is passed into the workbook builder, which is then
                // re-checked right after it returns.
                var file = await _serviceProvider.GetRequiredService<IExportToExcelService>()
                    .CreateSpreadsheetWorkbook(tasks, _ownerWin.GetWindow(), cancelTokenSource);
                if (file == null)
                    return;

                if (cancelTokenSource.IsCancellationRequested)
                {
                    _logger.LogDebug("ExportToExcel cancelled");
                    return;
                }

                // Offers "tasks" as the default file name with an xlsx filter. An empty or
                // whitespace result means the user cancelled and nothing is written.
                var fileName = await _dialogOpenService.SaveFileDialog("tasks", "*.xlsx", "MS Excel", _ownerWin.GetWindow());
                if (!string.IsNullOrWhiteSpace(fileName) && !cancelTokenSource.IsCancellationRequested)
                {
                    // The extension check is case-sensitive, so a name ending in ".XLSX" gets a
                    // second ".xlsx" appended.
                    if (!fileName.EndsWith(".xlsx"))
                        fileName += ".xlsx";

                    _fileService.WriteAllBytes(fileName, file.ToArray());
                    // Opens the folder that contains the saved workbook, not the workbook itself.
                    _processService.Start(Path.GetDirectoryName(fileName));
                }

                _progressHelper.RemoveUserTask(taskDescription);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, "Error in ExportToExcel");
                await _dialogOpenService.Show(exp.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _ownerWin.GetWindow());
            }
        }

        /// <summary>
        /// True only for the row whose Id equals the paging cursor, that is, the last row of the
        /// most recent non-empty page.
        /// </summary>
        public bool CheckLastTask(long taskId)
        {
            return _lastLoadedId == taskId;
        }

        /// <summary>
        /// Raised after each successful page load, once rows and counts are updated.
        /// </summary>
        public event EventHandler TasksCollectionUpdated;

        private void OnTasksCollectionUpdated()
        {
            TasksCollectionUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Enabled when an editor is open, its task is not a template and its capabilities allow
        /// deletion. WhenAny re-evaluates this each time SelectedTask is raised.
        /// </summary>
        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> DeleteTaskCmd =>
            _deleteTask ??= ReactiveCommand.CreateFromTask(DeleteTask,
            this.WhenAny(x => x.SelectedTask, task => SelectedTask != null && !SelectedTask.Task.IsTemplate && SelectedTask.Caps.CanDelete));

        /// <summary>
        /// Confirms with the user and deletes the open task on the server. It then removes the row
        /// by Id and clears the selection, which the debounce turns into disposing the editor.
        /// </summary>
        private async Task DeleteTask()
        {
            _logger.LogInformation($"DeleteTask: {SelectedTask?.Task.Id}");

            if (await _dialogOpenService.Show(_ls["DialogTaskRemovingConfirmationMessage"],
                _ls["DialogTaskRemovingConfirmationTitle"], EMessageBoxButton.YesNo, EMessageBoxImage.Question, _ownerWin.GetWindow()) !=
                EMessageBoxResult.Yes)
                return;

            try
            {
                // The row is removed and the selection cleared only after the server delete
                // succeeds. On failure the list is left unchanged.
                await _tasksServiceV2.DeleteTask(SelectedTask.Task.Id);

                // Looked up by Id because the list row may be a different instance from the task
                // held by the editor.
                var task = Tasks.FirstOrDefault(w => w.Id == SelectedTask.Task.Id);
                if (task != null)
                    Tasks.Remove(task);
                // Setting null restarts the debounce. TimerSelectTask then calls
                // SetSelectedTask(null), which disposes the editor.
                SelectedTaskModel = null;
            }
            catch (Exception exp)
            {
                await _dialogOpenService.Show(exp.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, _ownerWin.GetWindow());
                _logger.LogError(exp, $"Error in DeleteTask");
            }

            _logger.LogDebug($"Delete task complited");
        }

        /// <summary>
        /// Opens the task in a separate edit window. A save there calls ReloadSavedTask, which
        /// reloads this list.
        /// </summary>
        public ReactiveCommand<TaskM, System.Reactive.Unit> OpenTaskCmd
        {
            get
            {
                return _openTaskCmd ??= ReactiveCommand.Create<TaskM, System.Reactive.Unit>(OpenTask);
            }
        }

        private System.Reactive.Unit OpenTask(TaskM obj)
        {
            if (obj != null)
            {
                var openTask = obj;

                _dialogOpenService.OpenEditTask(openTask, _ownerWin, null, ReloadSavedTask);
            }
            return System.Reactive.Unit.Default;
        }

        /// <summary>
        /// Recomputed on each read. It is refreshed by explicit raises after check events, reloads
        /// and closing the schedule editor.
        /// </summary>
        public bool AddToNewScheduleCmdEnable => CanAddToNewSchedule();

        /// <summary>
        /// Has no CanExecute observable. It opens the schedule editor for a new Timetable
        /// containing the checked rows.
        /// </summary>
        public ReactiveCommand<Window, System.Reactive.Unit> AddToNewScheduleCmd
        {
            get
            {
                return _addToNewScheduleCmd ??= ReactiveCommand.CreateFromTask<Window>(
                    window => OpenScheduleEdit(window, new Timetable()));
            }
        }

        /// <summary>
        /// Returns false when there is no current user. Otherwise it needs one of the six listed
        /// roles together with at least one checked row. AddToScheduleCmd also uses this check.
        /// </summary>
        private bool CanAddToNewSchedule()
        {
            User currentUser = _currentUserProvider.GetCurrentUser();

            if (currentUser == null)
                return false;

            // Creating a schedule needs one of these roles and at least one checked task.
            if ((currentUser.Role == UserRole.DispatcherAdmin ||
                 currentUser.Role == UserRole.Administrator ||
                 currentUser.Role == UserRole.DispatcherOperator ||
                 currentUser.Role == UserRole.TaskOperator ||
                 currentUser.Role == UserRole.ServicingOperator ||
                 currentUser.Role == UserRole.DispatchAdministrator) && Tasks.Any(task => task.IsChecked))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a ScheduleEditVM over the checked rows and shows it as a modal dialog owned by
        /// the given window. Init runs when the window opens, and its errors are shown over the
        /// parent window.
        /// </summary>
        private async Task OpenScheduleEdit(Window window, Timetable schedule)
        {
            var data = new ScheduleEditVM(schedule, Tasks.Where(w => w.IsChecked),

                                                    _serviceProvider.GetService<ILogger<ScheduleEditVM>>(),
                                                    _ls, _dialogOpenService,
                                                    _tasksServiceV2,
                                                    _modelDictionariesProvider,
                                                    _serviceProvider.GetService<ITaskCreationWindowFabric>(),
                                                    _taskModelFabric,
                                                    _serviceProvider.GetService<IProgressBarServiceFabric>().CreateProgressBarService(),
                                                    _currentUserProvider,
                                                    _serviceProvider);

            // The handler is attached before ShowDialog so that Init runs only once the window has
            // actually opened.
            var scheduleEditV = new ScheduleEditV();

            scheduleEditV.Opened += async (s, o) =>
            {
                try
                {
                    await data.Init();
                }
                catch (Exception exp)
                {
                    _logger.LogError(exp, $"Error in {nameof(OpenScheduleEdit)}. {exp.Message}{Environment.NewLine}{exp.StackTrace}");
                    await _dialogOpenService.Show(exp.Message, _ls["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
                }
            };

            scheduleEditV.DataContext = data;

            // The list and the schedule filter are refreshed only when the dialog returns true.
            if (await scheduleEditV.ShowDialog<bool>(window))
            {
                // Перезагружаем задачи
                await ReloadTasks(false);
                await _filter.LoadSchedules();
            }

            // The schedule view model is disposed whether the dialog returned true or false.
            data.Dispose();
            this.RaisePropertyChanged(nameof(AddToNewScheduleCmdEnable));
        }

        /// <summary>
        /// Enabled unless a checked row is a template. It is re-evaluated whenever HasCheckedTasks
        /// is toggled.
        /// </summary>
        public ICommand BatchDeleteCommand
        {
            get
            {
                return _batchDeleteCommand ??=
                    ReactiveCommand.CreateFromTask(BatchDelete,
                        this.WhenAny(w => w.HasCheckedTasks, _ => CanBatchDelete()));
            }
        }

        private bool CanBatchDelete()
        {
            // Every checked task must not be a template. With nothing checked, All returns true,
            // so the command is enabled and BatchDelete returns early.
            return Tasks.Where(task => task.IsChecked)
                        .ToList().All(w => !w.IsTemplate);
        }

        /// <summary>
        /// Deletes checked tasks one by one on the server, recording failures and stopping on
        /// gateway errors or cancellation. It then removes deleted rows, reloads the list and shows
        /// a summary dialog with the deleted and missed counts.
        /// </summary>
        private async Task BatchDelete()
        {
            var tasks = Tasks.Where(task => task.IsChecked).ToList();
            _logger.LogInformation($"BatchDelete: {tasks.Count}");

            if (!tasks.Any())
                return;

            // The message shows the number of checked rows through the format placeholder of the
            // localized text.
            if (await _dialogOpenService.Show(
                string.Format(_ls["DialogBatchTaskRemovingConfirmationMessage"], Tasks.Count(x => x.IsChecked==true)),
                _ls["DialogTaskRemovingConfirmationTitle"],
                EMessageBoxButton.YesNo, EMessageBoxImage.Question, _ownerWin.GetWindow()) != EMessageBoxResult.Yes)
            {
                return;
            }

            // The progress entry holds this source, so cancelling from the progress UI stops the
            // loop before the next task.
            var cancelTokenSource = new CancellationTokenSource();
            var tasksDeleting = new UserTask(_progressHelper, _ls["ProccesBathDeleting"], cancelTokenSource);
            _progressHelper.AddUserTask(tasksDeleting);
            tasksDeleting.Progress = 0;
            var totalCount = tasks.Count;
            var processedCount = 0;
            var resultMessage = new List<string>();
            try
            {
                var dict = new Dictionary<TaskM, Exception>();
                var deletedList = new List<TaskM>();
                foreach (TaskM task in tasks)
                {
                    _logger.LogDebug($"Delete task: {task.Id}");
                    try
                    {
                        if (cancelTokenSource.IsCancellationRequested)
                        {
                            _logger.LogDebug("Delete cancelled");
                            break;
                        }

                        // Counted before the delete call, so a task that then fails still counts
                        // toward progress.
                        processedCount++;
                        // The editor is detached before its task is deleted on the server, so it
                        // does not keep editing a task that no longer exists.
                        if (task == SelectedTask?.Task)
                        {
                            SelectedTaskModel = null;
                        }

                        await _tasksServiceV2.DeleteTask(task.Id);
                        deletedList.Add(task);
                    }
                    catch (CerebellumRestLib.Helpers.WebException exp) when (exp.StatusCode == HttpStatusCode.BadGateway || exp.StatusCode == HttpStatusCode.GatewayTimeout)
                    {
                        await _dialogOpenService.Show(exp.Message, _ls.Loc("ProccesBathDeleting"), EMessageBoxButton.OK, EMessageBoxImage.Error, _ownerWin.GetWindow());
                        break;
                    }
                    catch (Exception exp)
                    {
                        // Any other failure is recorded against that task, and the loop continues
                        // with the next one.
                        dict.Add(task, exp);
                    }
                    finally
                    {
                        // Progress is the fraction in 0..1 of tasks processed so far. For example,
                        // 3 of 12 gives 0.25. It is updated even when that task failed.
                        tasksDeleting.Progress = (double)processedCount / totalCount;
                    }
                }

                // Rows are removed after the loop rather than inside it, because removing from
                // Tasks while iterating would change the collection.
                deletedList.ForEach(t => Tasks.Remove(t));

                if (dict.Any())
                {
                    // The localized texts take the count as their format argument. For example, 2
                    // failures and 10 deletions produce both sentences joined by a space.
                    resultMessage.Add(string.Format(_ls["BatchDeletingMssed"], dict.Count));
                }

                if (deletedList.Any())
                {
                    resultMessage.Add(string.Format(_ls["BatchDeletingDeleted"], deletedList.Count));
                }

                // The reload also clears selection state left by deleted rows and selects the open
                // task again if it still exists.
                await ReloadTasks();
                // Toggled to re-evaluate the CanExecute of the batch commands after the list
                // changed.
                HasCheckedTasks = !HasCheckedTasks;
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, $"Error in BatchDelete");
                // Rethrown after logging. The finally block still removes the progress entry, but
                // no summary dialog is shown.
                throw;
            }
            finally
            {
                _progressHelper.RemoveUserTask(tasksDeleting);
            }

            // If the batch was cancelled before any task was processed, both counts are absent and
            // the summary text is empty.
            await _dialogOpenService.Show(string.Join(" ", resultMessage), _ls["DialogTaskRemovingConfirmationTitle"],
                    EMessageBoxButton.OK, EMessageBoxImage.Information, _ownerWin.GetWindow());
        }

        /// <summary>
        /// Uses the same role and checked-row check as the new-schedule command. It is re-evaluated
        /// whenever HasCheckedTasks is toggled.
        /// </summary>
        public ICommand AddToScheduleCmd
        {
            get
            {
                return _addToScheduleCmd ??=
                    ReactiveCommand.CreateFromTask<Window>(AddToSchedule,
                        this.WhenAny(w => w.HasCheckedTasks, _ => CanAddToNewSchedule()));
            }
        }

        /// <summary>
        /// Shows the schedule list as a modal picker. On confirmation it opens the schedule editor
        /// for the chosen timetable with the checked rows; on cancel it disposes the picker view
        /// model and stops.
        /// </summary>
        private async Task AddToSchedule(Window window)
        {
            if (!CanAddToNewSchedule())
                return;

            var scheduleV = new ScheduleListV();
            var scheduleVM = new ScheduleListVM(_serviceProvider, _ls, _dialogOpenService, _modelDictionariesProvider,
                _serviceProvider.GetService<ITasksServiceV2>(), _serviceProvider.GetService<ITaskCreationWindowFabric>(),
                _serviceProvider.GetService<ITaskModelFabric>(), _currentUserProvider, _serviceProvider.GetService<IProgressBarServiceFabric>(),
                _serviceProvider.GetService<ISchedulesStat>(), this, _settingsManager, false);
            scheduleV.DataContext = scheduleVM;
            // The as cast gives null when the window does not implement IWindowOwner, and that
            // null is passed on to Load.
            await scheduleVM.Load(_serviceProvider.GetService<ILogger<ScheduleFilterVM>>(),
                _serviceProvider.GetService<DesktopCoreLib.Services.TimeService.ITimeService>(),
                window as IWindowOwner);
            if (!await scheduleV.ShowDialog<bool>(window))
            {
                scheduleVM.Dispose();
                return;
            }

             // Without a selected schedule, a new empty timetable is opened.
             await OpenScheduleEdit(window, scheduleVM?.SelectedSchedule?.Timetable ?? new Timetable());
            scheduleVM.Dispose();
        }
        
        /// <summary>
        /// Enabled when at least one checked row has attachments.
        /// </summary>
        public ICommand EditFileStickersCmd
        {
            get
            {
                return _editFileStickersCmd ??=
                    ReactiveCommand.CreateFromTask<Window>(EditFileStickers,
                        this.WhenAny(w => w.HasCheckedTasks, _ => CanEditFileStickersCmd()));
            }
        }

        private bool CanEditFileStickersCmd()
        {
           return Tasks.Any(task => task.IsChecked && task.Attachments.Any());
        }

        /// <summary>
        /// Passes the checked rows that have attachments to the sticker editor. When the dialog
        /// returns true it applies the changes, reports any collected errors and reloads the list.
        /// </summary>
        private async Task EditFileStickers(Window window)
        {
            if (!CanEditFileStickersCmd())
                return;

            
            var editFileStickersVM = new EditFileStickersVM(_serviceProvider.GetService<ILogger<EditFileStickersVM>>(), 
                _serviceProvider.GetService<CerebellumRestLib.Queries.Services.Abstract.IAttachmentsService>(),
                _modelDictionariesProvider, _ls, _progressHelper, _dialogOpenService);
            var editFileStickersV = new EditFileStickersV();
            editFileStickersV.DataContext = editFileStickersVM;

            // Only checked tasks that have attachments are passed on. Checked tasks without files
            // are skipped.
            editFileStickersVM.Reload(Tasks.Where(task => task.IsChecked && task.Attachments.Any()));
            if (await editFileStickersV.ShowDialog<bool>(window))
            {
                await editFileStickersVM.Start(window);

                // ErrorList collects messages during Start. A non-zero Length means at least one
                // file failed, and all messages are shown in one error dialog.
                if (editFileStickersVM.ErrorList.Length > 0)
                {
                    await _dialogOpenService.ShowErrors(window, editFileStickersVM.ErrorList.ToString(),
                        _ls.Loc("ChangingFileStickers"), _ls.Loc("ChangingFileStickersText"));
                }

                // The reload runs after a confirmed dialog even when some files failed, so rows
                // reflect whatever the server now holds.
                await ReloadTasks();
            }
        }

        /// <summary>
        /// Enabled when any checked row has attachments. It is re-evaluated whenever
        /// HasCheckedTasks is toggled.
        /// </summary>
        public ICommand ExportFilesCmd
        {
            get
            {
                return _exportFilesCmd ??= ReactiveCommand.CreateFromTask<Window>(ExportFiles,
                        this.WhenAny(w => w.HasCheckedTasks, _ => CanExportFiles()));
            }
        }

        private bool CanExportFiles()
        {
            return Tasks.Where(task => task.IsChecked).ToList()
                        .Any(w => w.Attachments.Any());
        }

        /// <summary>
        /// Asks for a target folder and hands the checked rows to the export service along with a
        /// new cancellation source and the progress service. A cancelled folder dialog ends the
        /// command. Errors are only logged.
        /// </summary>
        private async Task ExportFiles(Window window)
        {
            if (!CanExportFiles())
            {
                return;
            }

            var cancellationTokenSource = new CancellationTokenSource();
            try
            {
                var tasks = Tasks.Where(task => task.IsChecked).ToList();

                if (!tasks.Any())
                    return;

                var folderPath = await _dialogOpenService.FolderBrowserDialog();
                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    return;
                }

                await _exportFilesService.StartExport(tasks, folderPath, cancellationTokenSource, window, _progressHelper);
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, $"Error in ExportFiles");
            }
        }

        /// <summary>
        /// Has no CanExecute. BatchEdit itself returns early when no row is checked.
        /// </summary>
        public ICommand BatchEditCommand
        {
            get
            {
                return _batchEditCommand ??=
                    ReactiveCommand.Create(BatchEdit);
            }
        }

        /// <summary>
        /// Builds a BatchEditVM over the checked rows, awaits its Load before the window opens,
        /// then shows it modally over the owner window. Errors are only logged.
        /// </summary>
        private async Task BatchEdit()
        {
            try
            {
                var tasks = Tasks.Where(task => task.IsChecked).ToList();
                _logger.LogInformation($"BatchEdit: {tasks.Count}");

                if (!tasks.Any())
                    return;

                // This view model is passed in, so the batch editor receives a reference to the
                // task list it was opened from.
                var data = new BatchEditVM(tasks, _modelDictionariesProvider,
                    _currentUserProvider,
                    _serviceProvider.GetService<ILogger<BatchEditVM>>(),
                    _ls, _configurationProvider, _capabilitiesHelper,
                    _dialogOpenService, _progressHelper,this,
                    _serviceProvider.GetService<DesktopCoreLib.Services.TimeService.ITimeService>(),
                    _serviceProvider.GetService<ITasksServiceV2>(),
                    _appEvents,
                    _serviceProvider.GetService<ICustomFieldValueModelFabric>(),
                    _ownerWin,
                    _serviceProvider.GetService<DesktopCoreLib.Services.PublicOrgUseServices.IPublicOrgUseServices>(),
                    _serviceProvider.GetService<DesktopCoreLib.Services.PerformersManager.IPerformersManager>(),
                    _serviceProvider.GetService<DesktopCoreLib.Services.OrganizationsManager.IOrganizationsManager>()
                    );

                await data.Load();

                var window = new BatchEditV();
                window.DataContext = data;
                await window.ShowDialog(_ownerWin.GetWindow());
            }
            catch (Exception exp)
            {
                _logger.LogError(exp, $"Error in BatchEdit");
            }
        }
        #endregion
    }
}
