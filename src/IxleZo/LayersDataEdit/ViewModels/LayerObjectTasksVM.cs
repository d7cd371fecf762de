/*
 * Shows the tasks linked to one object of one layer in a paged grid, and drives filtering, paging,
 * opening, export, batch edit and batch delete for them. Every load goes through
 * LoadLayerObjectTasks. It builds a request from the filter view model plus the paging fields
 * (_tasksLimit, _page and an AfterId taken from the rows on screen). It then refills RelatedTasks
 * and refreshes the per-value counts in the filter from a distribution query. Load must run first:
 * it loads the filters, wires filter changes to a reload from page 1 and fetches page 1. Commands
 * change _page or _tasksLimit before calling the same loader, and app-wide string events update
 * checked counts or reload when a shown task changes.
 */
using Avalonia.Controls;
using IxleZo.Controls.BatchEdit.ViewModels;
using IxleZo.Controls.BatchEdit.Views;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.Filter;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.ExportFiles;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.WindowOwner;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Domain.TaskFilter.Models;
using DesktopCoreLib.Models.Abstract;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.AppEvents;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.OrganizationsManager;
using DesktopCoreLib.Services.PerformersManager;
using DesktopCoreLib.Services.PublicOrgUseServices;
using DesktopCoreLib.Services.TimeService;
using CerebellumRestLib.Helpers;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.Base;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IxleZo.LayersDataEdit.ViewModels;

/// <summary>
/// View model for the task grid of a single layer object; the layer and object ids are fixed at
/// construction and scope every request it sends.
/// </summary>
internal class LayerObjectTasksVM : ViewModelBase
{
    #region Константы

    /// <summary>
    /// Лимит загружаемых заявок
    /// </summary>
    private const int TASK_LIMIT = 50;

    #endregion Константы

    #region Поля

    /// <summary>
    /// Логгер
    /// </summary>
    private readonly ILogger<LayerObjectTasksVM> _logger;

    /// <summary>
    /// DI-контейнер
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Сервис заявок
    /// </summary>
    private readonly ITasksServiceV2 _tasksService;

    /// <summary>
    /// Сервис диалоговых окон
    /// </summary>
    private readonly IDialogOpenService _dialogOpenService;

    /// <summary>
    /// Управляет отображением полосы загрузки приложения
    /// </summary>
    private readonly IProgressBarService _progressBarService;
    /// <summary>
    /// Gives localized strings by key, through both Loc(...) and the indexer, for dialog texts and
    /// progress captions.
    /// </summary>
    private readonly ILocalizationService _localizationService;

    /// <summary>
    /// Сервис SR
    /// </summary>
    private readonly IAppDictionariesService _modelDictionariesProvider;

    /// <summary>
    /// Сервис выгрузки файлов
    /// </summary>
    private readonly IExportFiles _exportFilesService;

    /// <summary>
    /// App-wide event channel carrying plain string messages; subscribed in the constructor and
    /// unsubscribed in Dispose.
    /// </summary>
    private readonly IAppEvents _appEvents;

    /// <summary>
    /// Factory used once in the constructor to create the local progress service kept in
    /// _progressHelper.
    /// </summary>
    private readonly IProgressBarServiceFabric _progressBarServiceFabric;

    /// <summary>
    /// Сервис для отображения прогресса загрузки данных
    /// (При загрузке 10000 заявок юзер должен ждать)
    /// Отдельный от глобального сервиса будет отображать локальный лоадер в окне со всеми заявками
    /// </summary>
    private IProgressBarService _progressHelper;
    /// <summary>
    /// Supplies the parent window for every dialog, folder browser and batch edit window opened
    /// here.
    /// </summary>
    private IWindowOwner _ownerWin;

    /// <summary>
    /// Id слоя
    /// </summary>
    private readonly int _layerId;

    /// <summary>
    /// Id ОДС
    /// </summary>
    private readonly int _objectId;

    /// <summary>
    /// ViewModel фильтра
    /// </summary>
    private readonly LayerObjectTasksFilterVM _filterVM;

    /// <summary>
    /// Общее количество найденных заявок
    /// </summary>
    private int _tasksCount;

    /// <summary>
    /// Флаг выполненной первой загрузки
    /// </summary>
    private bool _isLoaded;

    /// <summary>
    /// Номер страницы, строки которой сейчас показаны
    /// </summary>
    private int _loadedPage;

    #endregion Поля

    public LayerObjectTasksVM(
        ILogger<LayerObjectTasksVM> logger,
        IServiceProvider serviceProvider,
        IProgressBarService progressBarService,
        IWindowOwner windowOwner,
        int layerId,
        int objectId)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        // GetService returns null when a service is not registered, while GetRequiredService
        // throws, so only the services fetched with GetRequiredService are guaranteed non-null
        // here.
        _tasksService = _serviceProvider.GetService<ITasksServiceV2>();
        _dialogOpenService = _serviceProvider.GetService<IDialogOpenService>();
        _progressBarService = progressBarService;
        _localizationService = _serviceProvider.GetService<ILocalizationService>();
        _modelDictionariesProvider = _serviceProvider.GetService<IAppDictionariesService>();
        _exportFilesService = _serviceProvider.GetRequiredService<IExportFiles>();
        _appEvents = _serviceProvider.GetRequiredService<IAppEvents>();
        _progressBarServiceFabric = _serviceProvider.GetRequiredService<IProgressBarServiceFabric>();

        // A separate progress service, so long operations (load all, export, batch delete) show a
        // loader local to this window instead of the global one.
        _progressHelper = _progressBarServiceFabric.CreateProgressBarService();

        _ownerWin = windowOwner;

        _layerId = layerId;
        _objectId = objectId;

        // The filter view model is built here but its filter lists are filled only later, by
        // LoadFiters inside Load.
        _filterVM = new LayerObjectTasksFilterVM(
            _serviceProvider,
            _serviceProvider.GetService<ILogger<LayerObjectTasksFilterVM>>(),
            _modelDictionariesProvider,
            _serviceProvider.GetService<ICerebellumConfigurationProvider>(),
            _serviceProvider.GetService<ITimerServiceFabric>().GetTimerService());

        // Any add, remove or clear on the collection re-raises ShowGroupActionsPanel, so the group
        // panel tracks the grid contents.
        RelatedTasks.CollectionChanged += OnTasksOnCollectionChanged;
        // Reacts to "CheckedTask" and "ChangedTask <id>" messages sent from elsewhere in the app;
        // see AppEventsOnSendedEvent.
        _appEvents.OnSendedEvent += AppEventsOnSendedEvent;
    }

    #region Публичные свойства

    /// <summary>
    /// Список связанных заявок
    /// </summary>
    public ObservableCollection<TaskM> RelatedTasks
    {
        get => _relatedTasks;
        set
        {
            // Replacing the whole collection raises RelatedTasks, which also re-triggers the
            // WhenAny condition of LoadAllTaskCmd.
            this.OnPropertyChanged(ref _relatedTasks, value, () => RelatedTasks);
        }
    }
    private ObservableCollection<TaskM> _relatedTasks = new ObservableCollection<TaskM>();

    public TaskM SelectedTask
    {
        get => _selectedTask;
        set => this.OnPropertyChanged(ref _selectedTask, value, () => SelectedTask);
    }
    private TaskM _selectedTask;

    /// <summary>
    /// Лимит задач запрашиваемых с сервера
    /// </summary>
    private int _tasksLimit = TASK_LIMIT;

    /// <summary>
    /// Номер текущей страницы
    /// </summary>
    private int _page = 0;

    /// <summary>
    /// The page requested next; it can run ahead of _loadedPage while a load is in flight and is
    /// set back to it when that load fails.
    /// </summary>
    public int Page => _page;

    /// <summary>
    /// Количество страниц - вычислимое поле
    /// </summary>
    public int Pages => (int)Math.Ceiling((double)_tasksCount / _tasksLimit);

    /// <summary>
    /// Общее количество найденных заявок
    /// </summary>
    public int TasksCount => _tasksCount;

    /// <summary>
    /// ViewModel для фильтра в окне связанных заявок
    /// </summary>
    public LayerObjectTasksFilterVM FilterVM => _filterVM;

    /// <summary>
    /// Флаг для показа/скрытия группового управления панели заявок
    /// </summary>
    public bool ShowGroupActionsPanel => RelatedTasks.Any(x => x.IsChecked);

    /// <summary>
    /// Количество отмеченных задач
    /// </summary>
    public int CheckedTasksCount => RelatedTasks.Count(x => x.IsChecked);


    public bool IsOpenSplitButton
    {
        get => _isOpenSplitButton;
        set => this.OnPropertyChanged(ref _isOpenSplitButton, value, () => IsOpenSplitButton);
    }
    private bool _isOpenSplitButton;

    /// <summary>
    /// Флаг наличия выбранных заявок
    /// </summary>
    public bool HasCheckedTasks
    {
        get => _hasCheckedTasks;
        // The setter is private, and its value is flipped rather than computed, so each flip makes
        // the WhenAny-based command conditions (export, batch delete) re-run their checks.
        private set => this.OnPropertyChanged(ref _hasCheckedTasks, value, () => HasCheckedTasks);
    }
    private bool _hasCheckedTasks = false;

    #endregion Публичные свойства

    #region Публичные методы

    /// <summary>
    /// Первый запуск загрузки данных заявок
    /// </summary>
    public async Task Load()
    {
        // A second call does nothing, which also keeps the FilterChanged handler from being
        // attached twice.
        if (_isLoaded)
            return;

        _page = 1;
        // A fresh collection is assigned before the first load; later loads clear and refill
        // whatever collection is current.
        RelatedTasks = new ObservableCollection<TaskM>();

        // Subscribed once, because the _isLoaded guard prevents Load from running again. From then
        // on every filter change reloads the list from page 1.
        _filterVM.FilterChanged += async (object sender, EventArgs e) => await LoadLayerObjectTasks(true);
        await _filterVM.LoadFiters();

        // _page is already 1 here, so no reset is needed and AfterId comes out as 0 for this first
        // request.
        await LoadLayerObjectTasks(false);

        // Raised after the filter lists are filled, so bindings that read FilterVM see the loaded
        // filters.
        this.RaisePropertyChanged(nameof(FilterVM));

        _isLoaded = true;
    }

    /// <summary>
    /// Обновление данных в таблице заявок
    /// </summary>
    public async Task LoadLayerObjectTasks(bool reset = false)
    {

        // Progress entry on the global progress service; it is added inside try and removed in
        // finally, so it never stays on screen after a failed load.
        UserTask userTask = new UserTask(_progressBarService, _localizationService.Loc("TasksLoading"));
        try
        {
            _progressBarService.AddUserTask(userTask);

            _logger.LogDebug($"Load layer object tasks. Layer id: {_layerId}. Layer object: {_objectId}");

            // reset is passed as true by filter changes and by a "ChangedTask" event, which both
            // restart paging; page moves keep the _page set by the caller.
            if (reset)
                _page = 1;

            // The request combines the current filter with the paging fields; GetListAfterId reads
            // RelatedTasks before it is cleared on the next line, so the order of these two steps
            // matters.
            CountableList<TaskEntity> tasks = await _tasksService.GetTasks(GetTaskListRequest());

            RelatedTasks.Clear();
            // The total number of matches comes from the server's count, not from the rows
            // returned, so TasksCount can be larger than RelatedTasks.Count.
            _tasksCount = tasks.Count;
            foreach (TaskEntity taskEntity in tasks.List)
            {
                RelatedTasks.Add(new TaskM(taskEntity.ConvertToTaskUnit(), _serviceProvider));
            }
            // Marks the page now on screen; GetListAfterId and the error path below both rely on
            // it.
            _loadedPage = _page;
            this.RaisePropertyChanged(nameof(RelatedTasks));
            this.RaisePropertyChanged(nameof(Page));
            // Pages is ceil(TasksCount / _tasksLimit), e.g. 120 tasks with a limit of 50 gives 3
            // pages.
            this.RaisePropertyChanged(nameof(Pages));
            this.RaisePropertyChanged(nameof(TasksCount));
            this.RaisePropertyChanged(nameof(ShowGroupActionsPanel));
            this.RaisePropertyChanged(nameof(CheckedTasksCount));

            // The filter counts are refreshed with the same request, so they reflect the current
            // object and filter.
            await ReCalcCountInFilter();
            // Listeners are told only after a successful load; the catch path below does not raise
            // this event.
            OnTasksCollectionUpdated();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in LoadLayerObjectTasks");
            // Restores the page that is still on screen, e.g. moving forward from page 2 to 3 and
            // failing sets _page back to 2; if no load has succeeded yet (_loadedPage is 0), _page
            // is left as it was.
            if (_loadedPage > 0)
                _page = _loadedPage;
            this.RaisePropertyChanged(nameof(Page));
            await _dialogOpenService.Show(ex.Message, _localizationService.Loc("TasksLoading"),
                EMessageBoxButton.OK,
                EMessageBoxImage.Error, _ownerWin.GetWindow());
        }
        finally
        {
            // The global progress indicator is removed even when loading fails. Errors are logged
            // and shown, and the grid keeps whatever state was reached before the failure.
            _progressBarService.RemoveUserTask(userTask);
        }
        (MovePageCmd as AsyncCommand)?.OnCanExecuteChanged();


    }

    /// <summary>
    /// Undoes the app event subscription and disposes the filter view model; the owner of this view
    /// model has to call it.
    /// </summary>
    public void Dispose()
    {
        _appEvents.OnSendedEvent -= AppEventsOnSendedEvent;
        FilterVM.Dispose();
    }

    #endregion Публичные методы

    #region Команды

    /// <summary>
    /// Пейджинг вперед назад
    /// </summary>
    public ICommand MovePageCmd => _movePageCmd ?? (_movePageCmd = new AsyncCommand(MovePage, CanMovePage));
    private ICommand _movePageCmd;
    /// <summary>
    /// The command parameter is the string "forward" or "back"; any other value, or null, disables
    /// paging.
    /// </summary>
    private bool CanMovePage(object obj)
    {
        if (RelatedTasks == null)
            return false;
        if (obj?.ToString() == "forward")
        {
            // A full page (e.g. 50 of 50 rows) suggests more rows may exist; a short page such as
            // 37 rows disables "forward".
            if (RelatedTasks.Count == _tasksLimit)
            {
                return true;
            }
            return false;
        }
        else if (obj?.ToString() == "back")
        {
            // "back" is enabled on every page after the first.
            if (Page == 1)
                return false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Пейджинг вперед назад.
    /// Подгрузка заявок
    /// </summary>
    private async Task MovePage(object obj)
    {
        // Rechecked here because the command may be executed without going through its can-execute
        // check; this also rules out a null obj for the ToString calls below.
        if (!CanMovePage(obj))
            return;

        if (obj.ToString() == "forward")
        {
            _page++;
        }
        else if (obj.ToString() == "back")
        {
            _page--;
        }
        // Called without reset so the changed _page is kept; going forward from a full page makes
        // GetListAfterId send the last row's Id.
        await LoadLayerObjectTasks();

    }

    /// <summary>
    /// Команда "Выделить все"
    /// </summary>
    public ReactiveCommand<Unit, Unit> CheckAllLoadedCommand => _checkAllLoadedCommand ?? (_checkAllLoadedCommand = ReactiveCommand.Create(CheckAllLoaded));
    private ReactiveCommand<Unit, Unit> _checkAllLoadedCommand;

    /// <summary>
    /// Marks every row currently loaded, which is at most one page or the result of "load all".
    /// </summary>
    private void CheckAllLoaded()
    {
        foreach (TaskM item in RelatedTasks)
        {
            item.IsChecked = true;
        }
    }

    /// <summary>
    /// Команда "Загрузить все заявки"
    /// </summary>
    public ICommand LoadAllTaskCmd
    {
        get
        {
            // The can-execute condition is re-evaluated whenever RelatedTasks is replaced or its
            // Count changes.
            return _loadAllTaskCmd ??
                   (_loadAllTaskCmd = ReactiveCommand.CreateFromTask(
                       LoadAllTask,
                       this.WhenAny(w => w.RelatedTasks, w => w.RelatedTasks.Count,
                           (_, _) => CanLoadAllTask())));
        }
    }
    private ICommand _loadAllTaskCmd;


    /// <summary>
    /// Доступность команды "Загрузить все заявки"
    /// </summary>
    private bool CanLoadAllTask()
    {
        // Enabled while fewer than 10000 rows are on screen, so it is disabled after a load that
        // returned the full 10000.
        return RelatedTasks != null && RelatedTasks.Count < 10000;
    }

    /// <summary>
    /// Загрузить все заявки (но не более 10000)
    /// </summary>
    private async Task LoadAllTask()
    {
        _logger.LogInformation("Load all tasks");
        if (!CanLoadAllTask())
            return;

        // Asks for confirmation first, since fetching up to 10000 tasks can take a while;
        // answering No leaves the grid unchanged.
        if (await _dialogOpenService.Show(
                _localizationService["DownloadAllTasksText"],
                _localizationService["DownloadAllTasksTitle"],
                EMessageBoxButton.YesNo,
                EMessageBoxImage.Question,
                _ownerWin.GetWindow()) == EMessageBoxResult.No)
        {
            return;
        }

        using UserTask taskProc = new UserTask(_progressHelper, _localizationService["GetDataProcess"]);
        try
        {
            _progressHelper.AddUserTask(taskProc);

            // Raising the limit and going back to page 1 makes a single request fetch up to 10000
            // rows, with AfterId 0 because Page is 1.
            _tasksLimit = 10000;
            _page = 1;
            await LoadLayerObjectTasks();
            // Restores the normal page size for later paging; with more than 50 rows shown,
            // "forward" stays disabled because CanMovePage needs exactly _tasksLimit rows.
            _tasksLimit = TASK_LIMIT;
        }
        finally
        {
            _progressHelper.RemoveUserTask(taskProc);
        }
    }

    /// <summary>
    /// Команда открытия карточки заявки
    /// </summary>
    public ICommand OpenCmd => _openCmd ?? (_openCmd = ReactiveCommand.CreateFromTask<TaskM>(OpenSelectRow, CanOpenSelectRow()));
    private ICommand _openCmd;

    private IObservable<bool> CanOpenSelectRow()
    {
        // Enabled only while a row is selected; the TaskM itself arrives as the command parameter.
        return this.WhenAny(w => w.SelectedTask, _ => SelectedTask != null);
    }

    private async Task OpenSelectRow(TaskM taskM)
    {
        // The grid is reloaded, on the same page, only when the edit dialog reports a change.
        if (await _dialogOpenService.OpenEditTaskModal(taskM))
        {
            await LoadLayerObjectTasks();
        }
    }

    /// <summary>
    /// Команда выгрузки ресурсов
    /// </summary>
    public ICommand ExportFilesCmd => _exportFilesCmd ?? (_exportFilesCmd = ReactiveCommand.CreateFromTask(ExportFiles, this.WhenAny(w => w.HasCheckedTasks, _ => CanExportFiles())));
    /// <summary>
    /// Re-evaluated when HasCheckedTasks flips, which happens on each "CheckedTask" event and after
    /// a batch delete.
    /// </summary>
    private ICommand _exportFilesCmd;

    private bool CanExportFiles()
    {
        // True when at least one checked task has at least one attachment; checked tasks without
        // attachments do not enable export by themselves.
        return RelatedTasks.Where(task => task.IsChecked).ToList().Any(w => w.Attachments.Any());
    }

    private async Task ExportFiles()
    {
        if (!CanExportFiles()) return;

        // The token source is handed to the export service together with the local progress
        // service, which show and run the export.
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        try
        {
            // Closes the split-button menu the command was chosen from.
            IsOpenSplitButton = false;
            List<TaskM> tasks = RelatedTasks.Where(task => task.IsChecked).ToList();
            if (!tasks.Any())
            {
                return;
            }

            string folder = await _dialogOpenService.FolderBrowserDialog();
            // A cancelled or empty folder choice ends the export without any message.
            if (string.IsNullOrWhiteSpace(folder))
            {
                return;
            }

            await _exportFilesService.StartExport(tasks,folder, cancellationTokenSource, _ownerWin.GetWindow(), _progressHelper);
        }
        catch (Exception ex)
        {
            // Failures are only logged; no dialog is shown to the user here.
            _logger.LogError(ex, "Error in ExportFiles");
        }
    }

    /// <summary>
    /// No can-execute condition is given; BatchEdit itself returns early when nothing is checked.
    /// </summary>
    public ICommand BatchEditCommand => _batchEditCommand ?? (_batchEditCommand = ReactiveCommand.Create(BatchEdit));
    private ICommand _batchEditCommand;

    /// <summary>
    /// Команда для пакетного ред-я заявок
    /// </summary>
    private async Task BatchEdit()
    {
        try
        {
            IsOpenSplitButton = false;
            List<TaskM> tasks = RelatedTasks.Where(task => task.IsChecked).ToList();
            _logger.LogInformation($"{nameof(BatchEdit)}: {tasks.Count}");
            if (!tasks.Any())
            {
                return;
            }

            // The batch edit view model receives the checked TaskM rows plus its services, sharing
            // this window's dialog service, local progress service, app events and window owner.
            BatchEditVM vm = new BatchEditVM(
                tasks,
                _modelDictionariesProvider,
                _serviceProvider.GetRequiredService<ICurrentUserProvider>(),
                _serviceProvider.GetService<ILogger<BatchEditVM>>(),
                _localizationService,
                _serviceProvider.GetRequiredService<ICerebellumConfigurationProvider>(),
                _serviceProvider.GetRequiredService<ICapabilitiesHelper>(),
                _dialogOpenService,
                _progressHelper,
                _serviceProvider.GetRequiredService<ITasksVM>(),
                _serviceProvider.GetService<ITimeService>(),
                _serviceProvider.GetService<ITasksServiceV2>(),
                _appEvents,
                _serviceProvider.GetService<ICustomFieldValueModelFabric>(),
                _ownerWin,
                _serviceProvider.GetService<IPublicOrgUseServices>(),
                _serviceProvider.GetService<IPerformersManager>(),
                _serviceProvider.GetService<IOrganizationsManager>());
            await vm.Load();

            // The batch edit window is modal to the owner window; the grid is reloaded on the same
            // page after it closes, whatever the user did in it.
            await new BatchEditV() { DataContext = vm }.ShowDialog(_ownerWin.GetWindow());
            await LoadLayerObjectTasks();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in BatchEdit");
        }
    }

    /// <summary>
    /// Команда для пакетного удаления заявок
    /// </summary>
    public ICommand BatchDeleteCommand => _batchDeleteCommand ?? (_batchDeleteCommand = ReactiveCommand.CreateFromTask(BatchDelete, this.WhenAny(w => w.HasCheckedTasks, _ => CanBatchDelete())));
    private ICommand _batchDeleteCommand;

    /// <summary>
    /// Проверка дступности возможности удаления пачки заявок
    /// </summary>
    private bool CanBatchDelete()
    {
        // Disabled when any checked task is a template; with nothing checked, All is true, so the
        // command stays enabled and BatchDelete returns at its empty check.
        return RelatedTasks.Where(task => task.IsChecked).ToList().All(w => !w.IsTemplate);
    }

    /// <summary>
    /// Удаление пачкой
    /// </summary>
    private async Task BatchDelete()
    {
        List<TaskM> tasks = RelatedTasks.Where(task => task.IsChecked).ToList();
        _logger.LogInformation($"{nameof(BatchDelete)}: {tasks.Count}");
        if (!tasks.Any())
        {
            return;
        }

        // The confirmation text gets the number of checked tasks inserted into the localized
        // format string.
        if (await _dialogOpenService.Show(
                string.Format(
                    _localizationService["DialogBatchTaskRemovingConfirmationMessage"],
                    RelatedTasks.Count(x => x.IsChecked)),
                _localizationService["DialogTaskRemovingConfirmationTitle"],
                EMessageBoxButton.YesNo,
                EMessageBoxImage.Question,
                _ownerWin.GetWindow()) == EMessageBoxResult.Yes)
        {


            CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
            // The token source is given to the progress entry, so a cancel request made through
            // the progress UI is seen by the check at the top of each loop iteration.
            UserTask tasksDeleting = new UserTask(_progressHelper,
                _localizationService["ProccesBathDeleting"],
                cancelTokenSource);

            _progressHelper.AddUserTask(tasksDeleting);
            tasksDeleting.Progress = 0;
            int totalCount = tasks.Count;
            int processedCount = 0;
            List<string> resultMessage = new List<string>();
            try
            {
                Dictionary<TaskM, Exception> dict = new Dictionary<TaskM, Exception>();
                List<TaskM> deletedList = new List<TaskM>();
                foreach (TaskM task in tasks)
                {
                    _logger.LogDebug($"Delete task: {task.Id}");
                    try
                    {
                        //Проверка на отмену
                        if (cancelTokenSource.IsCancellationRequested)
                        {
                            _logger.LogDebug("Delete cancelled");
                            break;
                        }

                        // Counted before the call, so the progress counts attempts, including
                        // failed ones; e.g. 4 tasks with the third failing gives 0.25, 0.5, 0.75,
                        // 1.0.
                        processedCount++;
                        await _tasksService.DeleteTask(task.Id);
                        deletedList.Add(task);
                    }
                    catch (CerebellumRestLib.Helpers.WebException e) when (e.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.GatewayTimeout)
                    {
                        // A bad gateway or gateway timeout stops the whole batch after a message;
                        // the remaining tasks are neither attempted nor counted as missed.
                        await _dialogOpenService.Show(e.Message, _localizationService.Loc("ProccesBathDeleting"),
                            EMessageBoxButton.OK,
                            EMessageBoxImage.Error, _ownerWin.GetWindow());
                        break;
                    }
                    catch (Exception e)
                    {
                        // Any other failure is recorded for that task and the loop moves on to the
                        // next one.
                        dict.Add(task, e);
                    }
                    finally
                    {
                        tasksDeleting.Progress = (double)processedCount / totalCount;

                    }

                }

                // Successful deletions are removed from the grid at once, before the reload below
                // refetches the page.
                deletedList.ForEach(t => RelatedTasks.Remove(t));

                // The summary lists the missed count first and the deleted count second, joined
                // with a space; if both lists are empty the summary text is empty.
                if (dict.Any())
                    resultMessage.Add(string.Format(_localizationService["BatchDeletingMssed"], dict.Count));

                if (deletedList.Any())
                    resultMessage.Add(string.Format(
                        _localizationService["BatchDeletingDeleted"],
                        deletedList.Count));

                await LoadLayerObjectTasks();

                // Flipped so the conditions of the export and batch delete commands are checked
                // again against the new rows.
                HasCheckedTasks = !HasCheckedTasks;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in BatchDelete");
                // Logged and rethrown after the finally block clears the progress entry, so the
                // summary dialog is skipped when this path is taken.
                throw;
            }
            finally
            {
                _progressHelper.RemoveUserTask(tasksDeleting);
            }


            await _dialogOpenService.Show(string.Join(" ", resultMessage),
                _localizationService["DialogTaskRemovingConfirmationTitle"],
                EMessageBoxButton.OK,
                EMessageBoxImage.Information, _ownerWin.GetWindow());
        }
    }



    /// <summary>
    /// Пересчет заявок в фильтре
    /// </summary>
    private async Task ReCalcCountInFilter()
    {
        TaskListRequest filterModel = GetTaskListRequest();
        // Asks the server for per-value counts (statuses, work types, priorities, stadiums) for
        // the same request used to list the tasks.
        var sm = await _tasksService.GetDistribution(filterModel);

        // Without a distribution, or without its priorities, the filter counts are left as they
        // were.
        if (sm?.Priorities == null)
            return;

        foreach (IFilterItem item in FilterVM.Stages)
        {
            // Any stage missing from the distribution gets 0, so no count from an earlier filter
            // state is left behind.
            if (sm.Statuses.TryGetValue(item.ID, out var numStatus))
                item.Count = numStatus;
            else
                item.Count = 0;
        }

        // Uses the full list of work-type items from GetOriginalFilterItems, so every work-type
        // item is updated, not only the ones currently listed; a null WorkTypes gives an empty
        // list.
        IEnumerable<IFilterItem> originalWorkTypes = FilterVM.WorkTypes?.GetOriginalFilterItems() ?? new ObservableCollection<IFilterItem>();
        foreach (IFilterItem item in originalWorkTypes)
        {
            if (item is FilterItemM)
            {
                if (sm.WorkTypes.TryGetValue(item.ID, out var numWt))
                    item.Count = numWt;
                else
                    item.Count = 0;
            }
            else if (item is GroupedFilterItemM)
            {
                // A group's count is the sum of its members, e.g. members with 3 and 4 tasks give
                // the group 7.
                var countSum = 0;
                foreach (FilterItemM subItem in (item as GroupedFilterItemM).FilterItems)
                {
                    if (sm.WorkTypes.TryGetValue(subItem.ID, out var subNumWt))
                        subItem.Count = subNumWt;
                    else
                        subItem.Count = 0;
                    countSum += subItem.Count;
                }
                item.Count = countSum;
            }
        }

        foreach (IFilterItem item in FilterVM.Priorites)
        {
            if (sm.Priorities.TryGetValue(item.ID, out var numPr))
                item.Count = numPr;
            else
                item.Count = 0;
        }


        // All four summary counters start at 0 so that AllCount can be summed up in the loop.
        FilterVM.CompletedCount = FilterVM.DeniedCount = FilterVM.AllCount = FilterVM.InWorkCount = 0;
        // Stadium keys 0, 1 and 2 feed the denied, in-work and completed counters; e.g. 2, 5 and
        // 10 give an AllCount of 17.
        for (var i = 0; i <= 2; i++)
            try
            {
                var val = 0;
                switch (i)
                {
                    case 0:
                        // TryGetValue leaves val at 0 when the key is missing, so an absent
                        // stadium adds nothing to AllCount.
                        sm.Stadiums.TryGetValue(i, out val);
                        FilterVM.DeniedCount = val;
                        break;
                    case 1:
                        sm.Stadiums.TryGetValue(i, out val);
                        FilterVM.InWorkCount = val;
                        break;
                    case 2:
                        sm.Stadiums.TryGetValue(i, out val);
                        FilterVM.CompletedCount = val;
                        break;
                }

                FilterVM.AllCount += val;
            }
            catch
            {
                // If an iteration throws, only that iteration's counter is reset to 0 and its
                // value is not added to AllCount.
                switch (i)
                {
                    case 0:
                        FilterVM.DeniedCount = 0;
                        break;
                    case 1:
                        FilterVM.InWorkCount = 0;
                        break;
                    case 2:
                        FilterVM.CompletedCount = 0;
                        break;
                }
            }
    }




    #endregion Команды

    #region Фильтр

    private TaskListRequest GetTaskListRequest()
    {
        // The filter view model supplies the base request; the assignments below then set the
        // paging and scope fields on it.
        TaskListRequest request = _filterVM.GetRequestList();
        request.AfterId = GetListAfterId();
        request.Limit = _tasksLimit;
        // Every request is limited to the one object and its layer given to the constructor.
        request.ServiceObjectIds = new[] { _objectId };
        request.ServiceObjectLayerId = _layerId;
        request.Page = _page;
        return request;
    }
    /// <summary>
    /// Получить на какой странице находимся
    /// </summary>
    private int GetListAfterId()
    {
        // Keyset paging: the server gets the Id of the last loaded row as AfterId only when the
        // current page was full and the next page is requested. On page 1, for any other page, or
        // when fewer than _tasksLimit rows came back, AfterId is 0 and the server relies on Page
        // alone. For example, with a limit of 50 and 50 rows shown on page 2, moving forward
        // sends the Id of row 50.
        if (Page == 1 || Page != _loadedPage + 1 || (RelatedTasks?.Count < _tasksLimit))
            return 0;
        // Only reached when moving forward from a full page; an empty grid gives 0.
        return RelatedTasks?.LastOrDefault()?.Id ?? 0;
    }

    #endregion Фильтр

    #region Работа с ViewModel граиды с Задачами

    /// <summary>
    /// Обработчик события изменения в коллекции задач
    /// </summary>
    private void OnTasksOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        // ShowGroupActionsPanel is computed on each read, so it has to be raised whenever rows
        // come or go.
        this.RaisePropertyChanged(nameof(ShowGroupActionsPanel));
    }

    /// <summary>
    /// Вызов обработчиков
    /// </summary>
    public event EventHandler TasksCollectionUpdated;

    /// <summary>
    /// Уведомление слушателей о том, что коллекция задач обновлена
    /// </summary>
    private void OnTasksCollectionUpdated()
    {
        // Raised after each successful load, once the rows and filter counts are in place.
        TasksCollectionUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Отработка события о обновлении
    /// </summary>
    private async void AppEventsOnSendedEvent(object sender, string e)
    {
        // Sent when a row's check state changes; the two computed properties are raised again
        // because they read IsChecked on each access.
        if (e == "CheckedTask")
        {
            this.RaisePropertyChanged(nameof(CheckedTasksCount));
            this.RaisePropertyChanged(nameof(ShowGroupActionsPanel));

            // Flipped, not computed, so that every "CheckedTask" event triggers the WhenAny
            // conditions of the export and batch delete commands.
            HasCheckedTasks = !HasCheckedTasks;
        }
        else if (e.StartsWith("ChangedTask"))
        {
            // Expected format is "ChangedTask" followed by a space and the task Id, e.g.
            // "ChangedTask 42"; messages with any other number of parts are ignored.
            string[] eParts = e.Split(' ');
            if (eParts.Length == 2)
            {
                long taskId = Convert.ToInt64(eParts[1]);
                // Reloads only when the changed task is on screen, and then from page 1 because
                // reset is true.
                if (RelatedTasks.Any(w => w.Id == taskId))
                {
                    await LoadLayerObjectTasks(true);
                }
            }
        }
    }

    #endregion Работа с ViewModel граиды с Задачами
}
