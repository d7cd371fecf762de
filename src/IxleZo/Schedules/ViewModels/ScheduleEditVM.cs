/*
 * Backs a dialog that creates a new timetable or edits an existing one. It collects a title, an
 * on/off flag, a review period, a date range, weekday and holiday repeat patterns, times, an
 * organisation, a contract and a list of attached tasks and templates, then sends them to
 * ITimetableServices as a create or an edit request. The caller constructs it and then awaits
 * Init. Init fills the organisations and contracts, loads the attached entries page by page, and
 * builds the repeat editors that Save, Preview and CanSave read. _templates is the working list,
 * and _originalTemplates remembers what the server returned, so an edit sends only the added and
 * removed Ids. Messages from IAppEvents flip the HasCheckedTasks and HasEnableTimes flags so that
 * the commands observing them re-check whether they can run. Dispose unhooks both event
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using IxleZo.Models.TaskModels;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;
using IxleZo.Services.DialogOpenService;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Models.TaskModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using DesktopCoreLib.Services.AppDictionariesService;
using IxleZo.Services.TaskCreationFabric;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using CerebellumRestLib.Models.JSON.Results.Timetables;
using Day = CerebellumRestLib.Models.JSON.Results.Timetables.Day;
using System.Security.Cryptography;
using CerebellumRestLib.Models.JSON.Entities.Timetables;
using IxleZo.Schedules.Models;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using IxleZo.Fabrics.TaskModelFabric;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Models;
using CerebellumRestLib.Models.RequestParams;
using IxleZo.Fabrics.TimerServiceFabric;
using Contract = CerebellumRestLib.Models.JSON.Entities.Сontracts.Contract;
using DesktopCoreLib.Services.AppEvents;
using System.Text.Json;
using CerebellumRestLib.Models.Enums;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using IxleZo.Controls.EditFileStickers.ViewModels;
using IxleZo.Controls.EditFileStickers.Views;
using DesktopCoreLib.Services.PerformersManager;
using DesktopCoreLib.Services.OrganizationsManager;
using DesktopCoreLib.Services.PublicOrgUseServices;
using IxleZo.Controls.BatchEdit.ViewModels;
using CerebellumRestLib.Helpers;
using IxleZo.Controls.BatchEdit.Views;
using DesktopCoreLib.Services.TimeService;
using IxleZo.Fabrics.CustomFieldValueModelFabric;
using IxleZo.Services.WindowOwner;
using IxleZo.Fabrics.ProgressBarServiceFabric;

namespace IxleZo.Schedules.ViewModels
{
    /// <summary>
    /// Implements IDisposable because the constructor subscribes to _appEvents.OnSendedEvent and to
    /// the filter's FilterApplyChanged, and each subscription keeps this object reachable from its
    /// publisher until Dispose removes it.
    /// </summary>
    internal class ScheduleEditVM : ViewModelBase, IDisposable
    {
        #region Services

        /// <summary>
        /// The timetable being edited. An Id greater than zero means an existing schedule, and the
        /// edit path is taken. Id 0 means a new schedule: CanEditOrg and LoadContracts test for
        /// exactly 0, while LoadTimes treats any Id of 0 or below as new.
        /// </summary>
        private readonly Timetable _schedule;
        private readonly ILogger<ScheduleEditVM> _logger;
        private readonly ILocalizationService _localizationService;
        private readonly IDialogOpenService _dialogOpenService;
        private readonly ITasksServiceV2 _tasksService;
        private readonly IAppDictionariesService _dictionaries;
        private readonly ITaskCreationWindowFabric _taskCreationWindowFabric;
        private readonly IProgressBarService _progressBarService;
        private readonly CronDateGeneratorVM _cronDateGeneratorVM;
        /// <summary>
        /// Working list of attached entries. An entry loaded from the server has ScheduleTemplate
        /// set, and a locally supplied task has Task set. TemplatesFilter splits the list into the
        /// templates tab and the tasks tab.
        /// </summary>
        private readonly ObservableCollection<ScheduleTemplateM> _templates;
        /// <summary>
        /// Tasks handed to the constructor plus those created through AddCreateTask. LoadTemplates
        /// re-appends them after every reload, so they survive filter changes even though they are
        /// not yet stored on the server.
        /// </summary>
        private readonly List<TaskM> _newTemplates;
        private readonly ObservableCollection<ScheduleTimeM> _times;
        private readonly ITaskModelFabric _taskModelFabric;
        private readonly ICurrentUserProvider _currentUserProvider;
        private readonly CerebellumRestLib.Models.User _user;
        private readonly IServiceProvider _serviceProvider;
        private readonly ScheduleTasksFilterVM _tasksFilterVM;
        private readonly IContractsService _contractsService;
        private readonly IAppEvents _appEvents;
        private readonly ICerebellumConfigurationProvider _cerebellumConfiguration;
        private readonly ITimetableServices _timetableServices;

        #endregion

        #region Properties

        private bool _isEnabled = true;
        private CalendarVM _calendarVM;
        private WeeklyM _weeklyM;
        private MonthlyM _monthVM;
        private TimesM _timesM;
        private YearlyM _yearlyM;
        private CalendarVM _calendarHolidayVM;
        private WeeklyM _weeklyHolidayM;
        private MonthlyM _monthHolidayVM;
        private YearlyM _yearlyHolidayM;
        private ScheduleTemplateM _selectedTemplate;
        private string _name;
        private ObservableCollection<ScheduleTemplateM> _templatesOnly;
        private ObservableCollection<ScheduleTemplateM> _tasksOnly;
        /// <summary>
        /// Ids of the entries the server returned on the last LoadTemplates. BuildEditTemplates
        /// compares _templates against this list to work out what to add and what to remove.
        /// </summary>
        private readonly List<int> _originalTemplates;
        private int _activeTabItemIndex;
        private readonly ObservableCollection<OrgM> _orgs;
        private OrgM _selectedOrg;
        private readonly ObservableCollection<Contract> _contracts;
        private Contract _selectedContract;
        /// <summary>
        /// The value itself carries no meaning; it is flipped to make WhenAny re-evaluate the
        /// file-sticker and batch-edit commands.
        /// </summary>
        private bool _hasCheckedTasks = false;
        /// <summary>
        /// Flipped, like _hasCheckedTasks, whenever a time entry's On flag changes, so that
        /// observers are notified.
        /// </summary>
        private bool _hasEnableTimes = false;
        private PeriodOfReviewM _periodOfReview;

        #endregion

        #region Commands

        private ReactiveCommand<Unit, Unit> _unattachTemplateCmd;
        private ReactiveCommand<Unit, Unit> _openTempateTaskCmd;
        private ReactiveCommand<Window, Unit> _closeCmd;
        /// <summary>
        /// Its CanExecute is re-evaluated only when OnCanExecuteChanged is called from the Name
        /// setter and from ChangeAction.
        /// </summary>
        private AsyncCommand _saveCmd;
        private ReactiveCommand<Window, Unit> _createTaskCmd;
        private ReactiveCommand<Window, Unit> _createCopyTaskCmd;
        private ReactiveCommand<Unit, Unit> _checkAllLoadedCommand;
        private ReactiveCommand<Unit, Unit> _clearTasksFilterCmd;
        private ReactiveCommand<Unit, Unit> _applyTasksFilterCmd;
        private ReactiveCommand<Window, Unit> _editFileStickersCmd;
        private ReactiveCommand<Window, Unit> _batchEditCommand;

        private ICommand _previewCmd;

        #endregion

        #region Constructors

        /// <summary>
        /// Some services are injected directly. Others are resolved from serviceProvider with
        /// GetService, which returns null for an unregistered service. The constructor also
        /// subscribes to the app event bus, so the view model must be disposed when it is no longer
        /// used.
        /// </summary>
        public ScheduleEditVM(Timetable schedule,
            IEnumerable<TaskM> newTemplates,
            ILogger<ScheduleEditVM> logger,
            ILocalizationService localizationService,
            IDialogOpenService dialogOpenService,
            ITasksServiceV2 tasksService,
            IAppDictionariesService dictionaries,
            ITaskCreationWindowFabric taskCreationWindowFabric,
            ITaskModelFabric taskModelFabric,
            IProgressBarService progressBarService,
            ICurrentUserProvider currentUserProvider,
            IServiceProvider serviceProvider)
        {
            _schedule = schedule;
            // ToList copies the caller's sequence, so the later additions made by AddCreateTask do
            // not touch the sequence that was passed in.
            _newTemplates = newTemplates?.ToList();
            _dialogOpenService = dialogOpenService;
            _localizationService = localizationService;
            _logger = logger;
            _tasksService = tasksService;
            _dictionaries = dictionaries;
            _taskCreationWindowFabric = taskCreationWindowFabric;
            _taskModelFabric = taskModelFabric;
            _progressBarService = progressBarService;
            _currentUserProvider = currentUserProvider;
            // The current user is read once here, and every role check in this class uses this
            // snapshot.
            _user = _currentUserProvider.GetCurrentUser();
            _serviceProvider = serviceProvider;
            _contractsService = _serviceProvider.GetService<IContractsService>();
            _appEvents = _serviceProvider.GetService<IAppEvents>();
            _timetableServices = _serviceProvider.GetService<ITimetableServices>();
            _appEvents.OnSendedEvent += _appEvents_OnSendedEvent;
            _cerebellumConfiguration = _serviceProvider.GetService<ICerebellumConfigurationProvider>();

            // The filter view model is created here. Its GetRequestList supplies the base request
            // that BuildRequestParams turns into each page query.
            _tasksFilterVM = new ScheduleTasksFilterVM(_serviceProvider.GetService<ILogger<ScheduleTasksFilterVM>>(),
                _dictionaries,
                _cerebellumConfiguration,
                _serviceProvider.GetService<IServiceProvider>(),
                _serviceProvider.GetService<ITimerServiceFabric>());
            // Any filter change reloads the attached list through ApplyFilter.
            _tasksFilterVM.FilterApplyChanged += TasksFilterVM_FilterApplyChanged;

            // Seeds the date range from the schedule's start and finish. A null schedule passes
            // nulls.
            _cronDateGeneratorVM = new CronDateGeneratorVM(_schedule?.StartDateTime, _schedule?.FinishDateTime);

            _templates = new ObservableCollection<ScheduleTemplateM>();
            _times = new ObservableCollection<ScheduleTimeM>();
            _originalTemplates = new List<int>();
            _orgs = new ObservableCollection<OrgM>();
            _contracts = new ObservableCollection<Contract>();

            Name = _schedule?.Title;
            // For an existing schedule, restores the On flag and the review period. A null
            // Worktime becomes 0 seconds, which is the same value a new schedule starts with.
            if (_schedule?.Id > 0)
            {
                IsEnabled = _schedule.On;
                // ChangeAction is passed in so that a change to the review period re-evaluates
                // SaveCmd.
                PeriodOfReview = new PeriodOfReviewM((int?)(_schedule.Worktime ?? 0), ChangeAction);
            }
            else
            {
                PeriodOfReview = new PeriodOfReviewM((int?)(0), ChangeAction);
            }

            // Guarantees a list for AddCreateTask to append to when no templates were passed in.
            _newTemplates ??= new List<TaskM>();
        }

        #endregion

        /// <summary>
        /// The repeat editors are created in Init by LoadTimes, so they are null when Init has not
        /// reached it.
        /// </summary>
        public void Dispose()
        {
            _tasksFilterVM?.Dispose();
            _tasksFilterVM.FilterApplyChanged -= TasksFilterVM_FilterApplyChanged;

            _appEvents.OnSendedEvent -= _appEvents_OnSendedEvent;

            MonthVM?.Dispose();
            // After disposal each editor field is set to null, so the getters return null and the
            // null-conditional checks in CanSave treat the editors as unchanged.
            _monthVM = null;

            MonthHolidayM?.Dispose();
            _monthHolidayVM = null;

            TimesM?.Dispose();
            _timesM = null;

            WeeklyM?.Dispose();
            _weeklyM = null;

            WeeklyHolidayM?.Dispose();
            _weeklyHolidayM = null;

            YearlyM?.Dispose();
            _yearlyM = null;

            YearlyHolidayM?.Dispose();
            _yearlyHolidayM = null;
        }

        #region Проперти

        /// <summary>
        /// Класс вью модели для управления расширенным фильтром
        /// </summary>
        public ScheduleTasksFilterVM TasksFilterVM
        {
            get
            {
                return _tasksFilterVM;
            }
        }

        /// <summary>
        /// Сервис для отобраражения информации о загрузке данных
        /// </summary>
        public IProgressBarService ProgressBarService
        {
            get
            {
                return _progressBarService;
            }
        }

        /// <summary>
        /// Шаблоны
        /// </summary>
        public IEnumerable<ScheduleTemplateM> TemplatesOnly
        {
            get
            {
                // TemplatesOnly and TasksOnly both return TemplatesFilter(ActiveTabItemIndex), so
                // they yield the same subset. On tab 1 that subset is plain tasks; on any other
                // tab it is templates.
                return TemplatesFilter(ActiveTabItemIndex);
            }
        }

        /// <summary>
        /// Задачи основываюшиеся из шаблонов
        /// </summary>
        public IEnumerable<ScheduleTemplateM> TasksOnly
        {
            get
            {
                return TemplatesFilter(ActiveTabItemIndex);
            }
        }

        /// <summary>
        /// Выбранные составляющие расписания
        /// </summary>
        public ObservableCollection<ScheduleTemplateM> Templates
        {
            get
            {
                return _templates;
            }
        }

        public int TemplatesCount
        {
            get
            {
                // Counts server templates plus local tasks already flagged as templates. For
                // example, two server entries and one Task with IsTemplate set give 3.
                return Templates.Count(w => w.ScheduleTemplate != null) + Templates.Count(w => w.Task != null && w.Task.IsTemplate);
            }
        }

        public int TasksCount
        {
            get
            {
                // Counts only local tasks that are not templates. LoadTemplates uses this count to
                // pick the opening tab.
                return Templates.Count(w => w.Task != null && !w.Task.IsTemplate);
            }
        }

        public int AllTemplatesCount
        {
            get
            {
                return Templates.Count();
            }
        }

        /// <summary>
        /// Времена
        /// </summary>
        public ObservableCollection<ScheduleTimeM> Times
        {
            get
            {
                return _times;
            }
        }

        /// <summary>
        /// Выбранный шаблон в таблице
        /// </summary>
        public ScheduleTemplateM SelectedTemplate
        {
            get => _selectedTemplate;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedTemplate, value);
                // UnattachTemplateCmdEnable depends on SelectedTemplate, so it is raised whenever
                // the selection changes.
                this.RaisePropertyChanged(nameof(UnattachTemplateCmdEnable));
            }
        }

        /// <summary>
        /// Название расписания
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                this.RaiseAndSetIfChanged(ref _name, value);
                // CanSave requires a non-blank name, so every edit to the name re-checks the save
                // command. The constructor's Name assignment is what first creates SaveCmd.
                SaveCmd.OnCanExecuteChanged();
            }
        }

        /// <summary>
        /// Время проверки
        /// </summary>
        public PeriodOfReviewM PeriodOfReview
        {
            get
            {
                return _periodOfReview;
            }
            set
            {
                OnPropertyChanged(ref _periodOfReview, value, () => PeriodOfReview);
            }
        }

        /// <summary>
        /// Признак активности расписания
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
        }

        /// <summary>
        /// Заголовок окна
        /// </summary>
        public string Title
        {
            get
            {
                // For an existing schedule the title reads the localized "ScheduleChange" text
                // plus the Id. For example, Id 42 gives that text followed by " 42". Init raises
                // Title once loading has finished.
                if (_schedule?.Id > 0)
                    return _localizationService.Loc("ScheduleChange") + $" {_schedule.Id}";
                else
                    return _localizationService.Loc("ScheduleCreation");
            }
        }

        /// <summary>
        /// Номер активной вкладки
        /// </summary>
        public int ActiveTabItemIndex
        {
            get => _activeTabItemIndex;
            set
            {
                this.RaiseAndSetIfChanged(ref _activeTabItemIndex, value);
                // TasksOnly and TemplatesOnly are computed from the tab index, so both are
                // re-raised when the tab changes.
                this.RaisePropertyChanged(nameof(TasksOnly));
                this.RaisePropertyChanged(nameof(TemplatesOnly));
            }
        }

        /// <summary>
        /// Организации
        /// </summary>
        public ObservableCollection<OrgM> Orgs
        {
            get
            {
                return _orgs;
            }
        }

        /// <summary>
        /// Выбранная организация
        /// </summary>
        public OrgM SelectedOrg
        {
            get => _selectedOrg;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedOrg, value);
                this.RaisePropertyChanged(nameof(CanEditOrg));
                this.RaisePropertyChanged("IsEnabledContract");

                // Re-validates every attached entry against the new organisation Id, which is null
                // when the selection is cleared.
                foreach (var template in _templates)
                {
                    template.CheckValidCreateOrg(SelectedOrg?.Id);
                }
            }
        }

        /// <summary>
        /// Доступность редактирования параметров организации расписания
        /// </summary>
        public bool CanEditOrg
        {
            get
            {
                // Returns true only for a new schedule (Id 0), only for the four roles listed, and
                // only while no contract is chosen. For example, an administrator who has picked a
                // contract gets false. Any other case falls through to false.
                if (_schedule.Id == 0)
                {
                    if (_user.Role == UserRole.Administrator || _user.Role == UserRole.SupportAdministrator
                        || _user.Role == UserRole.OrganizationSuperviser || _user.Role == UserRole.ExecutorIC)
                    {
                        return SelectedContract == null;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Контракты
        /// </summary>
        public ObservableCollection<Contract> Contracts
        {
            get
            {
                return _contracts;
            }
        }

        /// <summary>
        /// Выбранный контракт
        /// </summary>
        public Contract SelectedContract
        {
            get => _selectedContract;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedContract, value);
                this.RaisePropertyChanged(nameof(CanEditOrg));
                this.RaisePropertyChanged("IsEnabledContract");
            }
        }

        /// <summary>
        /// Есть помеченные задачи
        /// </summary>
        public bool HasCheckedTasks
        {
            get => _hasCheckedTasks;
            private set => OnPropertyChanged(ref _hasCheckedTasks, value, () => HasCheckedTasks);
        }

        /// <summary>
        /// Есть включенные времена
        /// </summary>
        public bool HasEnableTimes
        {
            get => _hasEnableTimes;
            private set => OnPropertyChanged(ref _hasEnableTimes, value, () => HasEnableTimes);
        }

        /// <summary>
        /// VM Недельного повторения
        /// </summary>
        public WeeklyM WeeklyM
        {
            get
            {
                return _weeklyM;
            }
        }

        /// <summary>
        /// VM Ежемесячного повторения
        /// </summary>
        public MonthlyM MonthVM
        {
            get
            {
                return _monthVM;
            }
        }

        /// <summary>
        /// VM Времен
        /// </summary>
        public TimesM TimesM
        {
            get
            {
                return _timesM;
            }
        }

        /// <summary>
        /// VM Ежегодного повторения
        /// </summary>
        public YearlyM YearlyM
        {
            get
            {
                return _yearlyM;
            }
        }

        /// <summary>
        /// Partial Cron
        /// </summary>
        public CronDateGeneratorVM CronDateGeneratorVM
        {
            get
            {
                return _cronDateGeneratorVM;
            }
        }

        /// <summary>
        /// Календарь
        /// </summary>
        public CalendarVM CalendarVM
        {
            get
            {
                return _calendarVM;
            }
        }

        /// <summary>
        /// VM Недельного повторения для выходных дней
        /// </summary>
        public WeeklyM WeeklyHolidayM
        {
            get
            {
                return _weeklyHolidayM;
            }
        }

        /// <summary>
        /// VM Ежемесячного повторения для выходных дней
        /// </summary>
        public MonthlyM MonthHolidayM
        {
            get
            {
                return _monthHolidayVM;
            }
        }

        /// <summary>
        /// VM Ежегодного повторения для выходных дней
        /// </summary>
        public YearlyM YearlyHolidayM
        {
            get
            {
                return _yearlyHolidayM;
            }
        }

        /// <summary>
        /// Календарь для выходных дней
        /// </summary>
        public CalendarVM CalendarHolidayVM
        {
            get
            {
                return _calendarHolidayVM;
            }
        }

        public bool UnattachTemplateCmdEnable
        {
            get
            {
                return CanUnattachTemplate();
            }
        }
        #endregion

        #region Команды

        public ReactiveCommand<Unit, Unit> UnattachTemplateCmd
        {
            get
            {
                return _unattachTemplateCmd ??= ReactiveCommand.Create(UnattachTemplate);
            }
        }
        private bool CanUnattachTemplate()
        {
            // An Executor can never unattach. Any other role can when at least one entry is
            // checked or one is selected.
            return _user.Role != UserRole.Executor && (Templates.Any(w => w.IsChecked) || SelectedTemplate != null);
        }

        private void UnattachTemplate()
        {
            if (!CanUnattachTemplate())
                return;

            // Checked entries take priority. If any entry is checked, the selected entry is
            // removed only if it is also checked.
            if (Templates.Any(w => w.IsChecked))
            {
                // The checked entries are copied into a list first, because removing items from
                // the ObservableCollection while enumerating a query over it would invalidate the
                // enumerator.
                var toRemove = Templates.Where(w => w.IsChecked).ToList();
                foreach (var item in toRemove)
                {
                    Templates.Remove(item);
                }
            }
            else if (SelectedTemplate != null)
            {
                Templates.Remove(SelectedTemplate);
            }

            this.RaisePropertyChanged(nameof(TasksOnly));
            this.RaisePropertyChanged(nameof(TemplatesOnly));
        }

        public ReactiveCommand<Unit, Unit> OpenTempateTaskCmd
        {
            get
            {
                // The command is enabled by observing SelectedTemplate through WhenAny.
                return _openTempateTaskCmd ??= ReactiveCommand.CreateFromTask(OpenTempateTask, this.WhenAny(w => w.SelectedTemplate, _ => CanOpenTempateTask()));
            }
        }

        private bool CanOpenTempateTask()
        {
            return SelectedTemplate != null;
        }

        private async Task OpenTempateTask()
        {
            if (!CanOpenTempateTask())
                return;

            TaskM task;
            // A local entry already has its TaskM. A server entry is fetched by Id, and Id.Value
            // throws when the Id is null.
            if (SelectedTemplate.Task != null)
                task = SelectedTemplate.Task;
            else
            {
                var taskEntity = await _tasksService.GetTask(SelectedTemplate.Id.Value);
                task = _taskModelFabric.CreateTaskM(taskEntity);
            }

            // The edit dialog returns true when the task was saved. Only then is the entry
            // reloaded from the server.
            if (await _dialogOpenService.OpenEditTaskModal(task))
            {
                await ReloadSelectedTask();
            }
        }

        private async Task ReloadSelectedTask()
        {
            var taskEntity = await _tasksService.GetTask(SelectedTemplate.Id.Value);
            // The freshly fetched task replaces the selected entry's model through SetModel.
            SelectedTemplate.SetModel(null, _taskModelFabric.CreateTaskM(taskEntity));
        }

        public ReactiveCommand<Window, Unit> CloseCmd
        {
            get
            {
                return _closeCmd ??= ReactiveCommand.Create<Window>(Close);
            }
        }
        private void Close(Window win)
        {
            // Closes the window with a false result; Save closes it with true.
            win.Close(false);
        }

        public AsyncCommand SaveCmd
        {
            get
            {
                // CanSave serves as the command's can-execute predicate, and Save checks it again
                // before doing anything.
                return _saveCmd ??= new AsyncCommand(Save, CanSave);
            }
        }

        private bool CanSave(object win)
        {
            // The Executor, Client and ExecutorIC roles can never save. Otherwise saving needs a
            // non-blank name and then any one of: a change in one of the eight pattern editors, at
            // least one time entry, or a changed review period. For example, a named new schedule
            // with no edits can be saved only if PeriodOfReview reports a change.
            if (_user.Role != UserRole.Executor && _user.Role != UserRole.Client && _user.Role != UserRole.ExecutorIC)
            {
                if (!string.IsNullOrWhiteSpace(Name))
                {
                    if (CalendarVM?.HasChange  ?? false)
                        return true;

                    if (MonthVM?.HasChange() ?? false)
                        return true;

                    if (YearlyM?.HasChange() ?? false)
                        return true;

                    if (WeeklyM?.HasChange() ?? false)
                        return true;

                    if (CalendarHolidayVM?.HasChange ?? false)
                        return true;

                    if (MonthHolidayM?.HasChange() ?? false)
                        return true;

                    if (YearlyHolidayM?.HasChange() ?? false)
                        return true;

                    if (WeeklyHolidayM?.HasChange() ?? false)
                        return true;

                    // Any existing time entry enables saving, even when nothing else has changed.
                    if (TimesM?.Times?.Any() == true)
                        return true;

                    return PeriodOfReview.HasChange();
                }
            }

            return false;
        }

        private async Task Save(object win)
        {
            // Execute can be reached without a CanExecute check, so the guard is repeated here.
            if (!CanSave(win))
                return;

            // The progress entry is removed on both the success path and the failure path.
            var userTask = new UserTask(_progressBarService, _localizationService["SavingProcess"]);
            try
            {
                _progressBarService.AddUserTask(userTask);
                // An existing schedule is sent as an edit containing only the template
                // differences. A new schedule is sent as a full create request.
                if (_schedule?.Id > 0)
                {
                    var timetableEdit = GetTimetableEdit();

                    // BuildEditTemplates converts newly attached plain tasks into templates before
                    // EditTimeTable is called, so the Ids in Add already refer to templates.
                    timetableEdit.Templates = await BuildEditTemplates();

                    await _timetableServices.EditTimeTable(_schedule.Id, timetableEdit);
                }
                else
                {
                    // On creation, existing templates are attached by Id directly, while plain
                    // tasks are first turned into templates. A task whose conversion throws stops
                    // the save.
                    var templates = new List<Template>(_templates
                        .Where(w => w.ScheduleTemplate != null || (w.Task != null && w.Task.IsTemplate))
                        .Select(w => new Template { Id = w.Id.Value }));

                    // TasksToTemplates returns one Template per task after converting it, and
                    // these are appended after the Ids that were already templates.
                    templates.AddRange(await TasksToTemplates(_templates
                            .Where(w => w.Task != null && !w.Task.IsTemplate)
                            .Select(w => w.Task)));

                    var newTimetable = GetCreateTimetable();
                    newTimetable.Templates = templates;

                    await _timetableServices.AddNewTimeTable(newTimetable);
                }

                (win as Window).Close(true);

                // The dialog is closed with true before the progress entry is removed.
                _progressBarService.RemoveUserTask(userTask);
            }
            catch (Exception ex)
            {
                _progressBarService.RemoveUserTask(userTask);
                // On failure the error is logged and shown in a message box, and the window stays
                // open so the user can try again.
                _logger.LogError(ex, $"Error in {nameof(Save)}. {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, win as Window);
            }
        }

        /// <summary>
        /// Builds the template diff for an edit. For example, originals {1, 2, 3} and current
        /// entries {2, 3, 7} give Add {7} and Remove {1}. Id.Value throws for an entry without an
        /// Id.
        /// </summary>
        private async Task<TemplateEdit> BuildEditTemplates()
        {
            var result = new TemplateEdit();

            var add = new List<ScheduleTemplateM>();
            var remove = new List<int>();

            foreach (var scheduleTemplate in _templates)
            {
                if (!_originalTemplates.Contains(scheduleTemplate.Id.Value))
                {
                    add.Add(scheduleTemplate);
                }
            }

            // A deferred query over the added entries that are plain tasks. It is evaluated once
            // by Any and again by Select.
            var tasks = add.Where(w => !w.Task.IsTemplate);

            if (tasks.Any())
            {
                // Converting flips IsTemplate on the server. A task that fails to convert stops
                // the save before Add is sent.
                await TasksToTemplates(tasks.Select(w => w.Task));
            }

            foreach (var taskId in _originalTemplates)
            {
                if (!_templates.Any(w => w.Id == taskId))
                {
                    remove.Add(taskId);
                }
            }

            // Add lists every entry that was not attached before, including entries that were
            // already templates before this save.
            result.Add = add.Select(w => new TemplateId { Id = w.Id.Value });
            result.Remove = remove.Select(w => new TemplateId { Id = w });

            return result;
        }

        /// <summary>
        /// Builds the create request with exactly one weekday and one holiday. Each has one pattern
        /// per editor, and only the weekday carries times. The editors must already exist from
        /// LoadTimes. A review period of 0 seconds is sent as a null Worktime.
        /// </summary>
        private TimetablesCreate GetCreateTimetable()
        {
            var result = new TimetablesCreate
            {
                Title = Name,
                On = IsEnabled,
                Worktime = PeriodOfReview.Seconds == 0 ? null : PeriodOfReview.Seconds,
                StartDateTime = CronDateGeneratorVM.FromDate.GetUnixTime(),
                FinishDateTime = CronDateGeneratorVM.ToDate.GetUnixTime(),
                Weekdays = new List<Weekday>
                {
                    new Weekday
                    {
                        MonthlyPatterns = new List<CreatePattern> { MonthVM.GetCreatePattern() },
                        On = true,
                        RandomPatterns = new List<CreatePattern> { CalendarVM.GetCreatePattern() },
                        Times = TimesM.GetCreateTimes(),
                        WeeklyPatterns = new List<CreatePattern> { WeeklyM.GetCreatePattern() },
                        YearlyPatterns = new List<CreatePattern> { YearlyM.GetCreatePattern() },
                    }
                },
                Holidays = new List<Holiday>
                {
                    new Holiday
                    {
                        MonthlyPatterns = new List<CreatePattern> { MonthHolidayM.GetCreatePattern() },
                        On = true,
                        RandomPatterns = new List<CreatePattern> { CalendarHolidayVM.GetCreatePattern() },
                        WeeklyPatterns = new List<CreatePattern> { WeeklyHolidayM.GetCreatePattern() },
                        YearlyPatterns = new List<CreatePattern> { YearlyHolidayM.GetCreatePattern() }
                    }
                },
                Organization = SelectedOrg != null
                    ? new ScheduleOrganization
                    {
                        Id = SelectedOrg.Id,
                        Name = SelectedOrg.OrgName
                    }
                    : null,
                Contract = SelectedContract != null
                    ? new ScheduleContract { Id = SelectedContract.Id }
                    : null
            };

            return result;
        }

        /// <summary>
        /// Builds the edit request in the same shape as GetCreateTimetable. The weekday and holiday
        /// carry the Ids of the schedule's first existing weekday and holiday entries, or null when
        /// there are none. Id and ScheduleId are both set to the schedule Id, and Archive is always
        /// false.
        /// </summary>
        private TimetablesEdit GetTimetableEdit()
        {
            var result = new TimetablesEdit
            {
                Id = _schedule.Id,
                On = _isEnabled,
                Title = Name,
                ScheduleId = _schedule.Id,
                Worktime = PeriodOfReview.Seconds == 0 ? null : PeriodOfReview.Seconds,
                StartDateTime = CronDateGeneratorVM.FromDate.GetUnixTime(),
                FinishDateTime = CronDateGeneratorVM.ToDate.GetUnixTime(),
                Archive = false,
                Weekdays = new List<Day>
                {
                    new Day
                    {
                        Id = _schedule.Weekdays?.FirstOrDefault()?.Id,
                        MonthlyPatterns = new List<TimetablePattern> { MonthVM.GetEditPattern() },
                        On = true,
                        RandomPatterns = new List<TimetablePattern> { CalendarVM.GetEditPattern() },
                        Times = TimesM.GetEditTimes(),
                        WeeklyPatterns = new List<TimetablePattern> { WeeklyM.GetEditPattern() },
                        YearlyPatterns = new List<TimetablePattern> { YearlyM.GetEditPattern() },
                    }
                },
                Holidays = new List<Day>
                {
                    new Day
                    {
                        Id = _schedule.Holidays?.FirstOrDefault()?.Id,
                        MonthlyPatterns = new List<TimetablePattern> { MonthHolidayM.GetEditPattern() },
                        On = true,
                        RandomPatterns = new List<TimetablePattern> { CalendarHolidayVM.GetEditPattern() },
                        WeeklyPatterns = new List<TimetablePattern> { WeeklyHolidayM.GetEditPattern() },
                        YearlyPatterns = new List<TimetablePattern> { YearlyHolidayM.GetEditPattern() }
                    }
                },
                Organization = SelectedOrg != null
                    ? new ScheduleOrganization
                    {
                        Id = SelectedOrg.Id,
                        Name = SelectedOrg.OrgName
                    }
                    : null,
                Contract = SelectedContract != null
                    ? new ScheduleContract { Id = SelectedContract.Id }
                    : null
            };

            return result;
        }

        /// <summary>
        /// Создать новую задачу и добавить её в список для расписания
        /// </summary>
        public ReactiveCommand<Window, Unit> CreateTaskCmd
        {
            get
            {
                // Enabled only on the first tab, index 0, and never for an Executor.
                return _createTaskCmd ??= ReactiveCommand.CreateFromTask<Window>(CreateTask, this.WhenAny(w => w.ActiveTabItemIndex, w => CanCreateTask()));
            }
        }

        private bool CanCreateTask()
        {
            return _user.Role != UserRole.Executor && ActiveTabItemIndex == 0;
        }

        private async Task CreateTask(Window window)
        {
            // AddCreateTask is passed as the callback that receives the new task's Id. The
            // selected organisation's Id is passed along, or null when none is selected.
            await _taskCreationWindowFabric.CreateTask(true, window as IWindowOwner, AddCreateTask, SelectedOrg?.Id);
        }

        /// <summary>
        /// Returns void so it can serve as the creation callback, which means the caller cannot
        /// await it. The fetched task is wrapped, checked against the organisation, and added both
        /// to Templates and to _newTemplates so that a later LoadTemplates keeps it.
        /// </summary>
        private async void AddCreateTask(int id)
        {
            var task = await _tasksService.GetTask(id);

            if (task != null)
            {
                var taskM = _taskModelFabric.CreateTaskM(task);
                var model = new ScheduleTemplateM(null, taskM, _dictionaries, _appEvents, true);
                model.CheckValidCreateOrg(SelectedOrg?.Id);
                Templates.Add(model);
                _newTemplates.Add(taskM);
                this.RaisePropertyChanged(nameof(Templates));
                this.RaisePropertyChanged(nameof(TemplatesCount));
                this.RaisePropertyChanged(nameof(TasksCount));
                this.RaisePropertyChanged(nameof(TemplatesOnly));
            }
        }

        public ReactiveCommand<Window, Unit> CreateCopyTaskCmd
        {
            get
            {
                // Enabled only for a selected entry that has an Id, only on the first tab, and
                // never for an Executor.
                return _createCopyTaskCmd ??= ReactiveCommand.CreateFromTask<Window>(CreateCopyTask, this.WhenAny(w => w.SelectedTemplate, w => w.ActiveTabItemIndex, (_, _) => CanCreateCopyTask()));
            }
        }

        private bool CanCreateCopyTask()
        {
            return SelectedTemplate != null
                && SelectedTemplate.Id.HasValue
                && _user.Role != UserRole.Executor
                && ActiveTabItemIndex == 0;
        }

        /// <summary>
        /// Loads the selected task and opens the creation window pre-filled with its converted
        /// contents. The copy comes back through AddCreateTask just like a new task.
        /// </summary>
        private async Task CreateCopyTask(Window window)
        {
            var entity = await _tasksService.GetTask(SelectedTemplate.Id.Value);

            await _taskCreationWindowFabric.CreateTask(true,
                window as IWindowOwner,
                AddCreateTask,
                SelectedOrg?.Id,
                null,
                entity.ConvertToTaskUnit());
        }

        public ReactiveCommand<Unit, Unit> CheckAllLoadedCommand
        {
            get
            {
                return _checkAllLoadedCommand ??= ReactiveCommand.Create(CheckAllLoaded);
            }
        }

        private void CheckAllLoaded()
        {
            // Only the entries the active tab shows are checked, split as in TemplatesFilter.
            foreach (var template in TemplatesFilter(ActiveTabItemIndex))
            {
                template.IsChecked = true;
            }
        }

        public ReactiveCommand<Unit, Unit> ClearTasksFilterCmd
        {
            get
            {
                return _clearTasksFilterCmd ??= ReactiveCommand.Create(ClearFilter);
            }
        }

        private void ClearFilter()
        {
            _logger.LogDebug("Clear all filter");

            _tasksFilterVM.ClearFilters();
        }

        public ReactiveCommand<Unit, Unit> ApplyTasksFilterCmd
        {
            get
            {
                return _applyTasksFilterCmd ??= ReactiveCommand.CreateFromTask(ApplyFilter);
            }
        }

        private async Task ApplyFilter()
        {
            _logger.LogDebug("ApplyFilter");

            // LoadTemplates clears the list before reloading it, so check marks and the selection
            // on the old entries are lost.
            await LoadTemplates();
        }

        /// <summary>
        /// Редактирование айдишников в стикерах файлов
        /// </summary>
        public ReactiveCommand<Window, Unit> EditFileStickersCmd
        {
            get
            {
                // HasCheckedTasks is flipped whenever an entry's check state changes, and that
                // flip makes WhenAny re-run CanEditFileStickersCmd.
                return _editFileStickersCmd ??= ReactiveCommand.CreateFromTask<Window>(EditFileStickers, this.WhenAny(w => w.HasCheckedTasks, _ => CanEditFileStickersCmd()));
            }
        }

        private bool CanEditFileStickersCmd()
        {
            return Templates.Any(task => task.IsChecked);
        }

        private async Task EditFileStickers(Window window)
        {
            if (!CanEditFileStickersCmd())
                return;

            var vm = new EditFileStickersVM(_serviceProvider.GetService<ILogger<EditFileStickersVM>>(),
                _serviceProvider.GetService<IAttachmentsService>(),
                _dictionaries,
                _localizationService,
                _progressBarService,
                _dialogOpenService);

            var view = new EditFileStickersV
            {
                DataContext = vm
            };

            // Checked entries without a loaded TaskM are fetched from the server one at a time.
            var tasks = await GetTemplateTasks(Templates.Where(w => w.IsChecked));

            // Only tasks that have at least one attachment are handed to the sticker editor.
            vm.Reload(tasks.Where(w => w.Attachments.Any()));

            if (await view.ShowDialog<bool>(window))
            {
                // The edit runs only after the dialog is confirmed. Anything collected in
                // ErrorList is then shown in an error dialog.
                await vm.Start(window);

                if (vm.ErrorList.Length > 0)
                {
                    await _dialogOpenService.ShowErrors(window, vm.ErrorList.ToString(), _localizationService.Loc("ChangingFileStickers"), _localizationService.Loc("ChangingFileStickersText"));
                }
            }
        }

        public ReactiveCommand<Window, Unit> BatchEditCommand
        {
            get
            {
                // Uses the same condition as the file-sticker command: at least one checked entry,
                // re-evaluated whenever HasCheckedTasks flips.
                return _batchEditCommand ??= ReactiveCommand.CreateFromTask<Window>(BatchEdit, this.WhenAny(w => w.HasCheckedTasks, _ => CanEditFileStickersCmd()));
            }
        }

        private bool CanBatchEdit()
        {
            return Templates.Any(w => w.IsChecked);
        }

        private async Task BatchEdit(Window window)
        {
            if (!CanBatchEdit())
                return;

            var selectedTemplates = Templates.Where(task => task.IsChecked).ToList();

            _logger.LogInformation($"BatchEdit: {selectedTemplates.Count}");

            if (!selectedTemplates.Any())
                return;

            var ts = await GetTemplateTasks(selectedTemplates);

            // The batch editor receives its own progress bar service, created from the fabric,
            // rather than this view model's service.
            var vm = new BatchEditVM(ts.ToList(),
                _dictionaries,
                _currentUserProvider,
                _serviceProvider.GetService<ILogger<BatchEditVM>>(),
                _localizationService,
                _cerebellumConfiguration,
                _serviceProvider.GetService<ICapabilitiesHelper>(),
                _dialogOpenService,
                _serviceProvider.GetService<IProgressBarServiceFabric>().CreateProgressBarService(),
                _serviceProvider.GetService<TasksVM>(),
                _serviceProvider.GetService<ITimeService>(),
                _tasksService,
                _appEvents,
                _serviceProvider.GetService<ICustomFieldValueModelFabric>(),
                window as IWindowOwner,
                _serviceProvider.GetService<IPublicOrgUseServices>(),
                _serviceProvider.GetService<IPerformersManager>(),
                _serviceProvider.GetService<IOrganizationsManager>());


            await vm.Load();

            var view = new BatchEditV()
            {
                DataContext = vm
            };

            if (await view.ShowDialog<bool>(window))
            {
                // Задержка для того чтоб успели применится все изменения
                await Task.Delay(1000);
                await LoadTemplates();

                // Сброс CompiledProperty для того чтобы перестроился список шаблонов
                HasCheckedTasks = !HasCheckedTasks;
            }
        }

        #region Preview

        public ICommand PreviewCmd
        {
            get
            {
                return _previewCmd ??= ReactiveCommand.CreateFromTask<Window>(Preview);
            }
        }

        /// <summary>
        /// Builds the same request Save would send, either edit or create, and asks the server for
        /// a preview without saving anything. The progress entry is removed before the preview
        /// dialog opens, and removed again on failure.
        /// </summary>
        public async Task Preview(Window window)
        {
            var userTask = new UserTask(_progressBarService, _localizationService["SavingProcess"]);
            try
            {
                _progressBarService.AddUserTask(userTask);

                TimetablePreviewVM vm;
                if (_schedule?.Id > 0)
                {
                    // An existing schedule sends the edit request and passes null in the create
                    // slot; a new schedule does the reverse.
                    vm = new TimetablePreviewVM(_timetableServices, _localizationService, GetTimetableEdit(), null);
                }
                else
                {
                    vm = new TimetablePreviewVM(_timetableServices, _localizationService, null, GetCreateTimetable());
                }
                await vm.LoadTimetablePreview();
                var view = new Views.TimetablePreview.TimetablePreviewV
                {
                    DataContext = vm
                };

                _progressBarService.RemoveUserTask(userTask);
                await view.ShowDialog(window);
            }
            catch (Exception ex)
            {
                _progressBarService.RemoveUserTask(userTask);
                _logger.LogError(ex, $"Error in {nameof(Preview)}. {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                await _dialogOpenService.Show(ex.Message, _localizationService["Error"], EMessageBoxButton.OK, EMessageBoxImage.Error, window);
            }
        }

        #endregion

        #endregion

        #region Commands implementation

        /// <summary>
        /// Order matters: organisations are loaded before templates so each template's org check
        /// uses SelectedOrg, and the repeat editors exist before ChangeAction recomputes SaveCmd.
        /// If anything throws, the error is logged, later steps, including TasksFilterVM.Init, are
        /// skipped, and it is thrown on for the caller to show.
        /// </summary>
        public async Task Init()
        {
            var userTask = new UserTask(_progressBarService, _localizationService["GetDataProcess"]);

            try
            {
                _progressBarService.AddUserTask(userTask);

                // LoadOrgs adds to _orgs without clearing it first.
                LoadOrgs();

                LoadContracts();

                await LoadTemplates();

                LoadTimes();

                await TasksFilterVM.Init();

                this.OnPropertyChanged(() => Title);

                _progressBarService.RemoveUserTask(userTask);

                ChangeAction();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error in {nameof(Init)}. {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                _progressBarService.RemoveUserTask(userTask);
                // Rethrowing with a bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// An async void event handler that reloads the list whenever the filter reports a change.
        /// </summary>
        private async void TasksFilterVM_FilterApplyChanged(object sender, EventArgs e)
        {
            await ApplyFilter();
        }

        /// <summary>
        /// For a new schedule, lists contracts that are not deleted and whose start and finish,
        /// compared in local time, bracket the current time, sorted by title. For example, a
        /// contract that finished yesterday is left out. An existing schedule shows only its own
        /// contract, already selected. A schedule without a contract leaves the list empty.
        /// </summary>
        private void LoadContracts()
        {
            _contracts.Clear();

            if (_schedule.Id == 0)
            {
                foreach (var contract in _dictionaries.GetContracts()
                    .Where(w =>
                            !w.Deleted
                            && (!w.FinishDate.HasValue || w.FinishDate.Value.ToLocalTime() > DateTime.Now)
                            && (!w.StartDate.HasValue || w.StartDate.Value.ToLocalTime() < DateTime.Now))
                    .OrderBy(w => w.Title))
                {
                    _contracts.Add(contract);
                }
            }
            else if (_schedule.Contract != null)
            {
                Contracts.Add(new Contract { Id = _schedule.Contract.Id, Title = _schedule.Contract.Title });
                // Setting SelectedContract also raises CanEditOrg, which turns false once a
                // contract is chosen.
                SelectedContract = Contracts.FirstOrDefault();
            }
        }

        /// <summary>
        /// Converts each non-template task into a template on the server, one request per task.
        /// A failure is logged and thrown on to the caller; tasks that are already templates are
        /// passed through unchanged.
        /// </summary>
        private async Task<IEnumerable<Template>> TasksToTemplates(IEnumerable<TaskM> tasks)
        {
            var result = new List<Template>();

            var userTask = new UserTask(_progressBarService, _localizationService["GetDataProcess"]);
            _progressBarService.AddUserTask(userTask);

            foreach (var task in tasks)
            {
                try
                {
                    if (!task.IsTemplate)
                    {
                        // The progress caption names the task number currently being converted.
                        userTask.Caption = _localizationService.Localize("ConvertingTaskToTemplate", task.TaskNomer);
                        _logger.LogDebug($"Task {task.Id} to Template");
                        await _tasksService.EditTask(task.Id, new CerebellumRestLib.Models.JSON.Entities.V2.TaskEdit { IsTemplate = true });
                    }
                    // Tasks that are already templates skip the server call but are still returned
                    // by their Id.
                    result.Add(new Template { Id = task.Id });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error in {nameof(TasksToTemplates)}" + Environment.NewLine + ex.StackTrace);
                    // The progress entry is removed before rethrowing, so a failed conversion
                    // leaves no indicator behind.
                    _progressBarService.RemoveUserTask(userTask);
                    throw;
                }
            }

            _progressBarService.RemoveUserTask(userTask);

            return result;
        }

        /// <summary>
        /// Загрузка связных шаблонов
        /// </summary>
        /// <returns></returns>
        private async Task LoadTemplates()
        {
            // Both lists are cleared so that a reload replaces the entries instead of adding to
            // them, and the diff baseline is reset at the same time.
            _templates.Clear();
            _originalTemplates.Clear();

            if (_schedule?.Id > 0)
            {
                // Requests pages of 1000 until a page comes back shorter. The count of -1 forces
                // the first request. For example, 2300 templates take pages 1, 2 and 3 (1000, 1000
                // and 300). Exactly 1000 templates take a second request that returns 0 and ends
                // the loop.
                int count = -1;
                int page = 1;
                while (count == 1000 || count == -1)
                {
                    var timetableTemplateResult = await _timetableServices.GetTimetableTemplates(_schedule.Id, BuildRequestParams(page, 1000));
                    foreach (var item in timetableTemplateResult.Templates)
                    {
                        var model = new ScheduleTemplateM(item, null, _dictionaries, _appEvents);
                        model.CheckValidCreateOrg(SelectedOrg?.Id);
                        _templates.Add(model);
                        // Only entries returned by the server are recorded as originals.
                        _originalTemplates.Add(item.Id);
                    }

                    count = timetableTemplateResult.Templates.Count();
                    page++;
                }
            }

            if (_newTemplates != null && _newTemplates.Any())
            {
                foreach (var task in _newTemplates)
                {
                    // Locally held tasks are appended unless an entry with the same Id is already
                    // present. The server filter does not apply to them.
                    if (!_templates.Any(w => w.Id == task.Id))
                    {
                        var model = new ScheduleTemplateM(null, task, _dictionaries, _appEvents, true);
                        model.CheckValidCreateOrg(SelectedOrg?.Id);
                        _templates.Add(model);
                    }
                }
            }

            // Opens the tasks tab when any plain task is attached; otherwise the templates tab.
            // For example, two non-template tasks passed in open tab 1.
            ActiveTabItemIndex = TasksCount > 0 ? 1 : 0;

            this.OnPropertyChanged(() => TemplatesOnly);
            this.OnPropertyChanged(() => TemplatesCount);
            this.OnPropertyChanged(() => TasksCount);
            this.OnPropertyChanged(() => TasksOnly);
            this.OnPropertyChanged(() => AllTemplatesCount);
        }

        /// <summary>
        /// Загрузка доступных повторений
        /// </summary>
        private void LoadTimes()
        {
            // A new schedule gets empty editors, with both calendars set to the current year. The
            // second WeeklyM argument is true for the weekday editor and false for the holiday
            // editor.
            if (_schedule?.Id <= 0)
            {
                _weeklyM = new WeeklyM(null, true, ChangeAction);
                _monthVM = new MonthlyM(null, ChangeAction);
                _timesM = new TimesM(new List<Time>(), _user, ChangeAction);
                _yearlyM = new YearlyM(null, ChangeAction);
                _calendarVM = new CalendarVM(DateTime.Now.Year, null, ChangeAction);

                _weeklyHolidayM = new WeeklyM(null, false, ChangeAction);
                _monthHolidayVM = new MonthlyM(null, ChangeAction);
                _yearlyHolidayM = new YearlyM(null, ChangeAction);
                _calendarHolidayVM = new CalendarVM(DateTime.Now.Year, null, ChangeAction);
            }
            else
            {
                // For an existing schedule, only the first weekday entry and the first pattern of
                // each kind are loaded. Saving then sends back one pattern per kind.
                var firstWeek = _schedule.Weekdays?.FirstOrDefault();
                _weeklyM = new WeeklyM(firstWeek?.WeeklyPatterns?.FirstOrDefault(), true, ChangeAction);
                _monthVM = new MonthlyM(firstWeek?.MonthlyPatterns?.FirstOrDefault(), ChangeAction);
                _timesM = new TimesM(firstWeek?.Times ?? new List<Time>(), _user, ChangeAction);
                _yearlyM = new YearlyM(firstWeek?.YearlyPatterns?.FirstOrDefault(), ChangeAction);
                _calendarVM = new CalendarVM(DateTime.Now.Year, firstWeek?.RandomPatterns?.FirstOrDefault(), ChangeAction);

                var firstHoliday = _schedule.Holidays?.FirstOrDefault();
                _weeklyHolidayM = new WeeklyM(firstHoliday?.WeeklyPatterns?.FirstOrDefault(), false, ChangeAction);
                _monthHolidayVM = new MonthlyM(firstHoliday?.MonthlyPatterns?.FirstOrDefault(), ChangeAction);
                _yearlyHolidayM = new YearlyM(firstHoliday?.YearlyPatterns?.FirstOrDefault(), ChangeAction);
                _calendarHolidayVM = new CalendarVM(DateTime.Now.Year, firstHoliday?.RandomPatterns?.FirstOrDefault(), ChangeAction);
            }

            this.OnPropertyChanged(() => WeeklyM);
            this.OnPropertyChanged(() => MonthVM);
            this.OnPropertyChanged(() => TimesM);
            this.OnPropertyChanged(() => YearlyM);
            this.OnPropertyChanged(() => CalendarVM);

            this.OnPropertyChanged(() => WeeklyHolidayM);
            this.OnPropertyChanged(() => MonthHolidayM);
            this.OnPropertyChanged(() => YearlyHolidayM);
            this.OnPropertyChanged(() => CalendarHolidayVM);
        }

        /// <summary>
        /// Every editor calls this after a change, so SaveCmd re-reads CanSave.
        /// </summary>
        private void ChangeAction()
        {
            SaveCmd.OnCanExecuteChanged();
        }

        /// <summary>
        /// Создает параметры запроса для Tasks на основе полей фильтра
        /// </summary>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        private TimetableTemplatesRequest BuildRequestParams(int page, int limit)
        {
            // Starts from the filter's current request and overwrites only the paging fields.
            var result = _tasksFilterVM.GetRequestList();

            result.Limit = limit;
            result.Page = page;

            return result;
        }

        /// <summary>
        /// Загрузка списка организаций для привязки к ним
        /// и выставление выбранного элемента в комбобоксе
        /// </summary>
        private void LoadOrgs()
        {
            // Organisations are listed sorted by name.
            foreach (var org in _dictionaries.GetOrganisationModels().OrderBy(w=>w.OrgName))
            {
                _orgs.Add(org);
            }

            if (_schedule?.Id > 0)
            {
                if (_schedule.Organization != null)
                {
                    // Selects the schedule's organisation. If it is not in the list, the selection
                    // stays null.
                    SelectedOrg = _orgs.FirstOrDefault(w => w.Id == _schedule.Organization.Id);
                }
            }
            else
            {
                // Roles outside the four that CanEditOrg also allows have the new schedule pinned
                // to their own department, when they have one.
                if (_user.Role != UserRole.Administrator && _user.Role != UserRole.SupportAdministrator
                    && _user.Role != UserRole.ExecutorIC && _user.Role != UserRole.OrganizationSuperviser)
                {
                    if (_user.DepartamentId.HasValue)
                    {
                        SelectedOrg = _orgs.FirstOrDefault(w => w.Id == _user.DepartamentId.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns one TaskM per entry, in order. Entries without a loaded Task cost one server
        /// request each, made one after another.
        /// </summary>
        private async Task<IEnumerable<TaskM>> GetTemplateTasks(IEnumerable<ScheduleTemplateM> scheduleTemplates)
        {
            var tasks = new List<TaskM>();
            foreach (var item in scheduleTemplates)
            {
                var task = item?.Task;
                if (task == null)
                {
                    var taskEntity = await _tasksService.GetTask(item.Id.Value);
                    task = _taskModelFabric.CreateTaskM(taskEntity);
                }

                tasks.Add(task);
            }

            return tasks;
        }

        /// <summary>
        /// An argument of 1 keeps plain tasks. Any other value, for example 0, keeps server
        /// templates and tasks already flagged as templates.
        /// </summary>
        private IEnumerable<ScheduleTemplateM> TemplatesFilter(int arg)
        {
            return Templates.Where(w =>
                arg == 1
                    ? w.Task != null && !w.Task.IsTemplate
                    : w.ScheduleTemplate != null || (w.Task != null && w.Task.IsTemplate));
        }

        /// <summary>
        /// Обработка событий из общей шины
        /// </summary>
        private void _appEvents_OnSendedEvent(object sender, string e)
        {
            // A check change on an attached entry re-evaluates the unattach state and flips
            // HasCheckedTasks for the commands that observe it.
            if (e == "CheckedScheduleTemplate")
            {
                this.RaisePropertyChanged(nameof(UnattachTemplateCmdEnable));

                // Сброс для обновления дергает свойство HasCheckedTasks
                HasCheckedTasks = !HasCheckedTasks;
            }

            // The event name is built as "ScheduleTimeM_On". When it arrives, HasEnableTimes is
            // flipped so its observers are notified.
            if (e == nameof(ScheduleTimeM) + '_' + nameof(ScheduleTimeM.On))
            {
                HasEnableTimes = !HasEnableTimes;
            }
        }
        #endregion
    }
}
