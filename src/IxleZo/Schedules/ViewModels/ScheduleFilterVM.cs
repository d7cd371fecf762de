/*
 * Holds the state of a schedule filter panel and turns it into request objects for timetable list,
 * statistics, run and task queries. Load fills the priority, contract and work-type choices from
 * the dictionaries service and, when the configuration enables auto-apply, sets up a one-second
 * timer. Edits to scalar properties, checkbox callbacks and assignee-row selections all route into
 * FilterChange, which stops and restarts that timer. When the timer fires, ApplyFilter raises
 * FilterApplyChanged with the list request built by GetRequestList. The four status flags feed
 * GetScheduleStatFilter, which only the stats, run and task requests use.
 */
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.JSON.Entities.Configurations;
using CerebellumRestLib.Models.JSON.Entities.Сontracts;
using CerebellumRestLib.Models.RequestParams;
using ActiveMapLayersRestAPI.Helpers;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models.TaskModels.Filter;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.Abstract;
using DesktopCoreLib.Models.Enums;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.TimeService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using CerebellumRestLib.Models;
using DesktopCoreLib.Domain.Schedule;

namespace IxleZo.Schedules.ViewModels
{
    /// <summary>
    /// The same selections are copied into four request types; only the list request leaves out the
    /// status set.
    /// </summary>
    class ScheduleFilterVM : ViewModelBase, IFilterChangeable, IScheduleFilters, IDisposable
    {
        private readonly ILogger<ScheduleFilterVM> _logger;
        private readonly ITimeService _timeService;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly ICerebellumConfigurationProvider _configurationProvider;
        private readonly IServiceProvider _servicesProvider;
        /// <summary>
        /// Mixes plain work-type items and grouped items whose children carry the actual checkable
        /// work types.
        /// </summary>
        private readonly ObservableCollection<IFilterItem> _workTypes;
        private readonly ObservableCollection<Checkable<PriorityM>> _priorites;
        private readonly ObservableCollection<Checkable<Contract>> _contracts;
        /// <summary>
        /// Each row is one added assignee selector; a row with no SelectedItem contributes nothing
        /// to the requests.
        /// </summary>
        private readonly ObservableCollection<FilterItemVM<PerformerM>> _assignedScheduleUsers;
        private readonly ObservableCollection<FilterItemVM<OrgM>> _assignedScheduleOrgs;
        private readonly ObservableCollection<FilterItemVM<OrgM>> _assignedScheduleTaskOrgs;
        private readonly ITimerService _timerService;
        private string _taskTitle;
        private string _scheduleTitle;
        private DateTime? _fromDateTime;
        private DateTime? _tillDateTime;
        /// <summary>
        /// All four status flags start enabled, so every schedule status is included until the user
        /// unchecks some.
        /// </summary>
        private bool _isCompleted = true;
        private bool _isInWork = true;
        private bool _isPlanned = true;
        private bool _isNotCreated = true;


        private ReactiveCommand<string, Unit> _dateFilterCmd;
        private ReactiveCommand<Unit, Unit> _clearFilter;
        private ReactiveCommand<Unit, Unit> _applyFilterCmd;
        private ReactiveCommand<Unit, Unit> _addAssignedScheduleUsersCmd;
        private ReactiveCommand<FilterItemVM<PerformerM>, Unit> _deleteAssignedScheduleUsersCmd;
        private ReactiveCommand<Unit, Unit> _addAssignedScheduleOrgsCmd;
        private ReactiveCommand<FilterItemVM<OrgM>, Unit> _deleteAssignedScheduleOrgsCmd;
        private ReactiveCommand<Unit, Unit> _addAssignedScheduleTaskOrgsCmd;
        private ReactiveCommand<FilterItemVM<OrgM>, Unit> _deleteAssignedScheduleTaskOrgsCmd;

        public ScheduleFilterVM(ILogger<ScheduleFilterVM> logger, ITimeService timeService,
            IAppDictionariesService modelDictionariesProvider,
            ICerebellumConfigurationProvider configurationProvider, IServiceProvider servicesProvider,
            ITimerServiceFabric timerServiceFabric)
        {
            _logger = logger;
            _timeService = timeService;
            _modelDictionariesProvider = modelDictionariesProvider;
            _configurationProvider = configurationProvider;
            _servicesProvider = servicesProvider;
            // The timer comes from the factory and is owned here; Dispose releases it.
            _timerService = timerServiceFabric.GetTimerService();

            _workTypes = new ObservableCollection<IFilterItem>();
            _priorites = new ObservableCollection<Checkable<PriorityM>>();
            _contracts = new ObservableCollection<Checkable<Contract>>();
            _assignedScheduleUsers = new ObservableCollection<FilterItemVM<PerformerM>>();
            _assignedScheduleOrgs = new ObservableCollection<FilterItemVM<OrgM>>();
            _assignedScheduleTaskOrgs = new ObservableCollection<FilterItemVM<OrgM>>();

            // Hooks the view model's own PropertyChanged so that every filter property edit
            // restarts the timer without each setter calling FilterChange.
            PropertyChanged += ScheduleFilterVM_PropertyChanged;
        }

        public void Dispose()
        {
            // Only the timer service is released; the collections and the PropertyChanged
            // subscription are left as they are.
            _timerService.Dispose();
        }

        public string TaskTitle
        {
            get => _taskTitle;
            set => this.RaiseAndSetIfChanged(ref _taskTitle, value);
        }

        public string ScheduleTitle
        {
            get => _scheduleTitle;
            set => this.RaiseAndSetIfChanged(ref _scheduleTitle, value);
        }

        public DateTime? FromDateTime
        {
            get => _fromDateTime;
            set => this.RaiseAndSetIfChanged(ref _fromDateTime, value);
        }

        public DateTime? TillDateTime
        {
            get => _tillDateTime;
            set => this.RaiseAndSetIfChanged(ref _tillDateTime, value);
        }

        public ObservableCollection<IFilterItem> WorkTypes => _workTypes;

        public ObservableCollection<Checkable<PriorityM>> Priorites => _priorites;

        public ObservableCollection<Checkable<Contract>> Contracts => _contracts;

        public ObservableCollection<FilterItemVM<PerformerM>> AssignedScheduleUsers => _assignedScheduleUsers;

        public ObservableCollection<FilterItemVM<OrgM>> AssignedScheduleOrgs => _assignedScheduleOrgs;

        public ObservableCollection<FilterItemVM<OrgM>> AssignedScheduleTaskOrgs => _assignedScheduleTaskOrgs;

        public bool IsCompleted
        {
            get => _isCompleted;
            set
            {
                // The setter passes the new value together with the other three flags. If this is
                // the only enabled status and the user tries to clear it, the check fails and the
                // field keeps true. For example, with IsInWork, IsPlanned and IsNotCreated all
                // false, setting IsCompleted to false leaves it true.
                if (CheckLastEnabledStatus(value, IsInWork, IsPlanned, IsNotCreated))
                    OnPropertyChanged(ref _isCompleted, value, () => IsCompleted);
            }
        }

        public bool IsInWork
        {
            get => _isInWork;
            set
            {
                if (CheckLastEnabledStatus(value, IsCompleted, IsPlanned, IsNotCreated))
                    OnPropertyChanged(ref _isInWork, value, () => IsInWork);
            }
        }

        public bool IsPlanned
        {
            get => _isPlanned;
            set
            {
                if (CheckLastEnabledStatus(value, IsInWork, IsCompleted, IsNotCreated))
                    OnPropertyChanged(ref _isPlanned, value, () => IsPlanned);
            }
        }

        public bool IsNotCreated
        {
            get => _isNotCreated;
            set
            {
                if (CheckLastEnabledStatus(value, IsInWork, IsPlanned, IsCompleted))
                    OnPropertyChanged(ref _isNotCreated, value, () => IsNotCreated);
            }
        }

        /// <summary>
        /// Builds the list request from the current selections; date bounds and status flags are
        /// not part of it.
        /// </summary>
        public TimetablesListRequest GetRequestList()
        {
            try
            {
                // Each assignee array holds the Ids of rows that have a selection, in row order.
                // Two rows that pick the same organisation put its Id in the array twice.
                var result = new TimetablesListRequest
                {
                    TaskTitle = TaskTitle,
                    ScheduleSearch = ScheduleTitle,
                    AssignedOrganizationId = AssignedScheduleOrgs?.Where(w => w.SelectedItem != null)
                        .Select(w => w.SelectedItem!.Id).ToArray(),
                    AssignedUserId = AssignedScheduleUsers?.Where(w => w.SelectedItem != null)
                        .Select(w => w.SelectedItem!.Id).ToArray(),
                    OrganizationId = AssignedScheduleTaskOrgs?.Where(w => w.SelectedItem != null)
                        .Select(w => w.SelectedItem!.Id).ToArray(),
                    PriorityId = Priorites?.Where(w => w.IsChecked).Select(w => w.Data.Id).ToArray(),
                    WorkTypeId = WorkTypes?.SelectMany(w => ((w is GroupedFilterItemM group)
                            ? group.FilterItems?.ToList()
                            : null) ??
                        new List<DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM> { (w as DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM)! })
                        ?.Where(w => w.IsChecked == true)?.Select(w => w.ID).ToArray(),
                    ContractIds = Contracts.Where(w => w.IsChecked).Select(w => w.Data.Id).ToArray(),
                };

                return result;
            }
            catch (Exception e)
            {
                // Any exception while collecting selections is logged and swallowed. The caller
                // then gets a freshly constructed request carrying none of the user's selections.
                _logger.LogError(e, $"Error in {nameof(GetRequestList)}:{e.Message}{Environment.NewLine}{e.StackTrace}");
                return new TimetablesListRequest();
            }
        }

        /// <summary>
        /// Same selection mapping as GetRequestList, plus Status taken from the four status flags.
        /// </summary>
        public TimetablesStatsRequest GetScheduleStatRequest()
        {
            try
            {
                var result = new TimetablesStatsRequest
                {
                    TaskTitle = TaskTitle,
                    ScheduleTitle = ScheduleTitle,
                    AssignedOrganizationId = AssignedScheduleOrgs?.Where(w => w.SelectedItem != null)
                        .Select(w => w.SelectedItem!.Id).ToArray(),
                    AssignedUserId = AssignedScheduleUsers?.Where(w => w.SelectedItem != null)
                        .Select(w => w.SelectedItem!.Id).ToArray(),
                    OrganizationId = AssignedScheduleTaskOrgs?.Where(w => w.SelectedItem != null)
                        .Select(w => w.SelectedItem!.Id).ToArray(),
                    PriorityId = Priorites?.Where(w => w.IsChecked).Select(w => w.Data.Id).ToArray(),
                    WorkTypeId = WorkTypes?.SelectMany(w => ((w is GroupedFilterItemM group)
                            ? group.FilterItems?.ToList()
                            : null) ??
                        new List<DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM> { (w as DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM)! })
                        ?.Where(w => w.IsChecked == true)?.Select(w => w.ID).ToArray(),
                    ContractIds = Contracts.Where(w => w.IsChecked).Select(w => w.Data.Id).ToArray(),
                    Status = GetScheduleStatFilter()
                };

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in {nameof(GetRequestList)}:{e.Message}{Environment.NewLine}{e.StackTrace}");
                return new TimetablesStatsRequest();
            }
        }

        /// <summary>
        /// Builds the run request without a try/catch, so any exception from the selection mapping
        /// reaches the caller.
        /// </summary>
        public TimetableRunRequest GetScheduleRunRequest()
        {
            var result = new TimetableRunRequest
            {
                TaskTitle = TaskTitle,
                ScheduleTitle = ScheduleTitle,
                AssignedOrganizationId = AssignedScheduleOrgs?.Where(w => w.SelectedItem != null)
                    .Select(w => w.SelectedItem!.Id).ToArray(),
                AssignedUserId = AssignedScheduleUsers?.Where(w => w.SelectedItem != null)
                    .Select(w => w.SelectedItem!.Id).ToArray(),
                OrganizationId = AssignedScheduleTaskOrgs?.Where(w => w.SelectedItem != null)
                    .Select(w => w.SelectedItem!.Id).ToArray(),
                PriorityId = Priorites?.Where(w => w.IsChecked).Select(w => w.Data.Id).ToArray(),
                WorkTypeId = WorkTypes?.SelectMany(w => ((w is GroupedFilterItemM group)
                        ? group.FilterItems?.ToList()
                        : null) ??
                    new List<DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM> { (w as DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM)! })
                    ?.Where(w => w.IsChecked == true)?.Select(w => w.ID).ToArray(),
                ContractIds = Contracts.Where(w => w.IsChecked).Select(w => w.Data.Id).ToArray(),
                Status = GetScheduleStatFilter()
            };

            return result;
        }

        /// <summary>
        /// Same mapping as GetScheduleRunRequest, producing a task request; exceptions are not
        /// caught here either.
        /// </summary>
        public TimetableTaskRequest GetScheduleTaskRequest()
        {
            var result = new TimetableTaskRequest
            {
                TaskTitle = TaskTitle,
                ScheduleTitle = ScheduleTitle,
                AssignedOrganizationId = AssignedScheduleOrgs?.Where(w => w.SelectedItem != null)
                    .Select(w => w.SelectedItem!.Id).ToArray(),
                AssignedUserId = AssignedScheduleUsers?.Where(w => w.SelectedItem != null)
                    .Select(w => w.SelectedItem!.Id).ToArray(),
                OrganizationId = AssignedScheduleTaskOrgs?.Where(w => w.SelectedItem != null)
                    .Select(w => w.SelectedItem!.Id).ToArray(),
                PriorityId = Priorites?.Where(w => w.IsChecked).Select(w => w.Data.Id).ToArray(),
                WorkTypeId = WorkTypes?.SelectMany(w => ((w is GroupedFilterItemM group)
                        ? group.FilterItems?.ToList()
                        : null) ??
                    new List<DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM> { (w as DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM)! })
                    ?.Where(w => w.IsChecked == true)?.Select(w => w.ID).ToArray(),
                ContractIds = Contracts.Where(w => w.IsChecked).Select(w => w.Data.Id).ToArray(),
                Status = GetScheduleStatFilter()
            };

            return result;
        }


        /// <summary>
        /// Priorities and contracts are loaded synchronously before any await. Work types are
        /// reloaded after the configuration is fetched, and LoadWorkTypes clears the collection
        /// again itself.
        /// </summary>
        public async Task Load()
        {
            _workTypes.Clear();

            LoadPriorities();
            LoadContracts();

            var config = await _configurationProvider.GetCerebellumConfig();

            await LoadWorkTypes();

            // The timer is only initialised when the configuration enables auto-apply. Without it,
            // changes are sent only through ApplyFilterCmd.
            InitFilterTimer(config.DesktopTasks.AutoApplyFilter);

            // These notifications name collection properties, which
            // ScheduleFilterVM_PropertyChanged ignores, so loading does not start the filter
            // timer.
            OnPropertyChanged(() => Priorites);
            OnPropertyChanged(() => WorkTypes);
        }

        #region Commands

        #region DateFilterCmd

        public ReactiveCommand<string, Unit> DateFilterCmd
        {
            get { return _dateFilterCmd ??= ReactiveCommand.Create<string>(DateFilter); }
        }

        /// <summary>
        /// Expects "week", "month", "year" or "clear"; null returns early and any other string
        /// changes nothing. Each range ends at the time service's current moment. "week" starts
        /// from StartOfWeek with Monday as the first day, so on a Thursday the range begins on that
        /// week's Monday. Each date setter raises PropertyChanged, which restarts the timer.
        /// </summary>
        private void DateFilter(string obj)
        {
            _logger.LogDebug("DateFilterCmd: " + obj);

            if (obj == null)
                return;
            var dateTime = _timeService.Now;
            switch (obj)
            {
                case "week":
                    FromDateTime = dateTime.StartOfWeek(DayOfWeek.Monday);
                    TillDateTime = dateTime;
                    break;
                case "month":
                    FromDateTime = dateTime.StartOfMonth();
                    TillDateTime = dateTime;
                    break;
                case "year":
                    FromDateTime = dateTime.StartOfYear();
                    TillDateTime = dateTime;
                    break;
                case "clear":
                    FromDateTime = null;
                    TillDateTime = null;
                    break;
            }
        }

        #endregion

        #region ClearFilterCmd

        public ReactiveCommand<Unit, Unit> ClearFilterCmd
        {
            get { return _clearFilter ??= ReactiveCommand.Create(ClearFilter); }
        }

        /// <summary>
        /// The status flags are not reset here, so an excluded status stays excluded after a clear.
        /// </summary>
        private void ClearFilter()
        {
            _logger.LogDebug("Clear all filter");
            TaskTitle = null;
            ScheduleTitle = null;
            FromDateTime = null;
            TillDateTime = null;

            // Unchecking goes through each item's IsChecked setter, so items that carry a change
            // callback may also call FilterChange.
            WorkTypes.ToList().ForEach(
                w =>
                {
                    w.IsChecked = false;
                });

            Priorites.ToList().ForEach(
                w =>
                {
                    w.IsChecked = false;
                });

            Contracts.ToList().ForEach(
                w =>
                {
                    w.IsChecked = false;
                });

            // Removing rows changes the collections without raising PropertyChanged on this view
            // model. The explicit FilterChange below is therefore what guarantees the cleared
            // filter gets applied.
            AssignedScheduleUsers.Clear();
            AssignedScheduleOrgs.Clear();
            AssignedScheduleTaskOrgs.Clear();
            FilterChange();
        }

        #endregion

        #region ApplyFilterCmd

        public ReactiveCommand<Unit, Unit> ApplyFilterCmd
        {
            get
            {
                return _applyFilterCmd ??= ReactiveCommand.Create(ApplyFilter);
            }
        }

        /// <summary>
        /// Runs from the command or from the auto-apply timer. Nothing is sent if no handler is
        /// attached to FilterApplyChanged.
        /// </summary>
        private void ApplyFilter()
        {
            _logger.LogDebug("ApplyFilter");
            FilterApplyChanged?.Invoke(GetRequestList());
        }

        #endregion

        #region AddAssignedScheduleUsersCmd

        public ReactiveCommand<Unit, Unit> AddAssignedScheduleUsersCmd
        {
            get
            {
                return _addAssignedScheduleUsersCmd ??=
                    ReactiveCommand.Create(AddAssignedScheduleUsers);
            }
        }

        /// <summary>
        /// The new row lists the department users wrapped as PerformerM and starts with no
        /// selection. It calls FilterChange through its callback once a user is picked.
        /// </summary>
        private void AddAssignedScheduleUsers()
        {
            _logger.LogDebug("AddCreaterUserFilter");
            var filter = new FilterItemVM<PerformerM>(
                _modelDictionariesProvider.GetDepUsers()
                    .Select(w => new PerformerM(w)), () => { FilterChange(); });
            _assignedScheduleUsers.Add(filter);
            // Raising the collection name is ignored by the PropertyChanged handler, so adding an
            // empty row does not restart the timer.
            this.RaisePropertyChanged(nameof(AssignedScheduleUsers));
        }

        #endregion

        #region DeleteAssignedScheduleUsersCmd

        public ReactiveCommand<FilterItemVM<PerformerM>, Unit> DeleteAssignedScheduleUsersCmd
        {
            get
            {
                return _deleteAssignedScheduleUsersCmd ??
                       (_deleteAssignedScheduleUsersCmd =
                           ReactiveCommand.Create<FilterItemVM<PerformerM>>(DeleteAssignedScheduleUsers));
            }
        }

        /// <summary>
        /// Removing a row that never had a selection leaves the requests unchanged, so the timer is
        /// only restarted when a selected value disappears.
        /// </summary>
        private void DeleteAssignedScheduleUsers(FilterItemVM<PerformerM> filter)
        {
            _logger.LogDebug("DeleteCreaterUserFilter");
            _assignedScheduleUsers.Remove(filter);
            if (filter.SelectedItem != null)
                FilterChange();
        }

        #endregion

        #region AddAssignedScheduleOrgsCmd

        public ReactiveCommand<Unit, Unit> AddAssignedScheduleOrgsCmd
        {
            get
            {
                return _addAssignedScheduleOrgsCmd ??=
                    ReactiveCommand.Create(AddAssignedScheduleOrgs);
            }
        }

        /// <summary>
        /// Offers the organisation models for the assigned-organisation filter. Like the user rows,
        /// it only restarts the timer once a selection is made.
        /// </summary>
        private void AddAssignedScheduleOrgs()
        {
            _logger.LogDebug("AddCreaterOrganizationFilter");
            var filter = new FilterItemVM<OrgM>(
                _modelDictionariesProvider.GetOrganisationModels(), () => { FilterChange(); });
            _assignedScheduleOrgs.Add(filter);
            this.RaisePropertyChanged(nameof(AssignedScheduleOrgs));
        }

        #endregion

        #region DeleteAssignedScheduleOrgsCmd

        public ReactiveCommand<FilterItemVM<OrgM>, Unit> DeleteAssignedScheduleOrgsCmd
        {
            get
            {
                return _deleteAssignedScheduleOrgsCmd ??
                       (_deleteAssignedScheduleOrgsCmd =
                           ReactiveCommand.Create<FilterItemVM<OrgM>>(DeleteAssignedScheduleOrgs));
            }
        }

        private void DeleteAssignedScheduleOrgs(FilterItemVM<OrgM> org)
        {
            _logger.LogDebug("DeleteCreaterOrganizationFilter");
            _assignedScheduleOrgs.Remove(org);
            if (org.SelectedItem != null)
                FilterChange();
        }

        #endregion

        #region AddAssignedScheduleTaskOrgsCmd

        public ReactiveCommand<Unit, Unit> AddAssignedScheduleTaskOrgsCmd
        {
            get
            {
                return _addAssignedScheduleTaskOrgsCmd ??=
                    ReactiveCommand.Create(AddAssignedScheduleTaskOrgs);
            }
        }

        /// <summary>
        /// Builds the same kind of organisation row as AddAssignedScheduleOrgs, but adds it to the
        /// collection that fills OrganizationId rather than AssignedOrganizationId.
        /// </summary>
        private void AddAssignedScheduleTaskOrgs()
        {
            _logger.LogDebug("AddCreaterOrganizationFilter");
            var filter = new FilterItemVM<OrgM>(
                _modelDictionariesProvider.GetOrganisationModels(), () => { FilterChange(); });
            _assignedScheduleTaskOrgs.Add(filter);
            this.RaisePropertyChanged(nameof(AssignedScheduleTaskOrgs));
        }

        #endregion

        #region DeleteAssignedScheduleTaskOrgsCmd

        public ReactiveCommand<FilterItemVM<OrgM>, Unit> DeleteAssignedScheduleTaskOrgsCmd
        {
            get
            {
                return _deleteAssignedScheduleTaskOrgsCmd ??
                       (_deleteAssignedScheduleTaskOrgsCmd =
                           ReactiveCommand.Create<FilterItemVM<OrgM>>(DeleteAssignedScheduleTaskOrgs));
            }
        }

        /// <summary>
        /// Restarts the timer only when the removed row had an organisation selected.
        /// </summary>
        private void DeleteAssignedScheduleTaskOrgs(FilterItemVM<OrgM> org)
        {
            _logger.LogDebug("DeleteCreaterOrganizationFilter");
            _assignedScheduleTaskOrgs.Remove(org);
            if (org.SelectedItem != null)
                FilterChange();
        }

        #endregion

        #endregion

        #region Private

        /// <summary>
        /// Priorities are rebuilt sorted by Name, all unchecked. Each one restarts the timer when
        /// its check state changes.
        /// </summary>
        private void LoadPriorities()
        {
            _priorites.Clear();

            foreach (var priorityM in _modelDictionariesProvider.GetPriorities().OrderBy(x => x.Name))
            {
                _priorites.Add(new Checkable<PriorityM>(priorityM, false,
                    (obj) => { FilterChange(); }));
            }
        }

        /// <summary>
        /// Contracts are rebuilt sorted by Title, all unchecked, with the same FilterChange
        /// callback that priorities use.
        /// </summary>
        private void LoadContracts()
        {
            _logger.LogDebug($"Load Contracts");
            _contracts.Clear();
            _modelDictionariesProvider.GetContracts().OrderBy(w => w.Title).ToList().ForEach(
                w =>
                {
                    _contracts.Add(new Checkable<Contract>(
                        w, false, (obj) => { FilterChange(); }));
                });
            this.RaisePropertyChanged(nameof(Contracts));
        }

        /// <summary>
        /// The timer stops itself before applying, so one burst of edits produces one ApplyFilter
        /// call about a second after the last FilterChange.
        /// </summary>
        private void InitFilterTimer(bool autoFilter)
        {
            if (!autoFilter) return;

            _timerService.InitTimer((sender, args) =>
            {
                _timerService?.Stop();
                ApplyFilter();
            }, TimeSpan.FromMilliseconds(1000));
        }

        /// <summary>
        /// Collection-property notifications are excluded because they come from loading or from
        /// adding rows. Every other property change, including the status flags and dates, counts
        /// as a filter edit.
        /// </summary>
        private void ScheduleFilterVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WorkTypes) || e.PropertyName == nameof(Priorites) ||
                e.PropertyName == nameof(Contracts) ||
                e.PropertyName == nameof(AssignedScheduleUsers) ||
                e.PropertyName == nameof(AssignedScheduleOrgs) ||
                e.PropertyName == nameof(AssignedScheduleTaskOrgs))
                return;
            FilterChange();
        }

        /// <summary>
        /// Ungrouped work types come first, sorted by OrderKey when custom sort is on and by
        /// TypeName otherwise. Grouped work types follow, one item per group.
        /// </summary>
        private async Task LoadWorkTypes()
        {
            _logger.LogDebug("Load work types");
            _workTypes.Clear();
            var config = await _configurationProvider.GetCerebellumConfig();

            foreach (var workType in (config.DesktopTasks.UseCustomWorkTypesSort)
                         ? _modelDictionariesProvider.GetWorkTypes().Where(g => g.Group == null)
                             .OrderBy(x => x.OrderKey)
                         : _modelDictionariesProvider.GetWorkTypes().Where(g => g.Group == null)
                             .OrderBy(x => x.TypeName))
                _workTypes.Add(new DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM(workType.Id, workType.TypeName,
                    EFilterType.TaskType, workType, this));

            // GroupBy keeps the order in which each group id first appears. Group order therefore
            // follows OrderKey of the members with custom sort, and group Name without it.
            var groupedWorkTypes = (config.DesktopTasks.UseCustomWorkTypesSort)
                ? _modelDictionariesProvider.GetWorkTypes().Where(x => x.Group != null).OrderBy(x => x.OrderKey)
                    .GroupBy(x => x.Group!.Id)
                : _modelDictionariesProvider.GetWorkTypes().Where(x => x.Group != null).OrderBy(x => x.Group!.Name)
                    .GroupBy(x => x.Group!.Id);

            foreach (var workTypesOfGroup in groupedWorkTypes)
            {
                var groupId = workTypesOfGroup.Key;

                // A group id without a matching entry in the group dictionary is skipped along
                // with all its work types.
                var gr = _modelDictionariesProvider.GetWorkTypeGroups()
                    .FirstOrDefault(w => w.Id == groupId);

                if (gr != null && workTypesOfGroup.Any())
                {
                    // Children are queried again and sorted the same way as the top level:
                    // TypeName without custom sort, OrderKey with it.
                    var groupWorkTypes = (!config.DesktopTasks.UseCustomWorkTypesSort)
                        ? _modelDictionariesProvider.GetWorkTypes().Where(g => g.Group?.Id == gr.Id)
                            .OrderBy(x => x.TypeName)
                        : _modelDictionariesProvider.GetWorkTypes().Where(g => g.Group?.Id == gr.Id)
                            .OrderBy(x => x.OrderKey);

                    var groupItem = new GroupedFilterItemM(gr.Id,
                        gr.Name,
                        EFilterType.TaskType, gr, this, _servicesProvider, "ScheduleTasksFilterChange");

                    foreach (var wt in groupWorkTypes)
                        groupItem.FilterItems.Add(new DesktopCoreLib.Domain.TaskFilter.Models.FilterItemM(wt.Id, wt.TypeName,
                            EFilterType.TaskType, wt, this));

                    _workTypes.Add(groupItem);
                }
            }

            this.RaisePropertyChanged(nameof(WorkTypes));
        }

        /// <summary>
        /// Returns true when the value is being set, or when it is being cleared while at least one
        /// of the other flags is still set. It returns false only when clearing would leave no
        /// status enabled.
        /// </summary>
        private bool CheckLastEnabledStatus(bool value, params bool[] @params)
        {
            if (!value)
            {
                if (@params.Any(w => w == true)) return true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each enabled flag adds two statuses, so all four enabled give eight entries. Because the
        /// setters refuse to clear the last flag, the result always has at least two entries.
        /// </summary>
        private ScheduleStatusFilter[] GetScheduleStatFilter()
        {
            var scheduleStatusFilter = new List<ScheduleStatusFilter>();
            if (IsCompleted)
            {
                scheduleStatusFilter.Add(ScheduleStatusFilter.Work_Completed);
                scheduleStatusFilter.Add(ScheduleStatusFilter.Completed_Without_Payment);
            }

            if (IsInWork)
            {
                scheduleStatusFilter.Add(ScheduleStatusFilter.Not_Completed);
                scheduleStatusFilter.Add(ScheduleStatusFilter.Part_Completed);
            }

            if (IsPlanned)
            {
                scheduleStatusFilter.Add(ScheduleStatusFilter.Move_Next_Period);
                scheduleStatusFilter.Add(ScheduleStatusFilter.Plan_To_Do);
            }

            if (IsNotCreated)
            {
                scheduleStatusFilter.Add(ScheduleStatusFilter.Не_Создан);
                scheduleStatusFilter.Add(ScheduleStatusFilter.Work_Not_Created);
            }

            return scheduleStatusFilter.ToArray();
        }

        #endregion

        public event Action<TimetablesListRequest> FilterApplyChanged;

        /// <summary>
        /// Stop followed by Start restarts the countdown, so rapid successive changes keep pushing
        /// the automatic apply back.
        /// </summary>
        public void FilterChange()
        {
            _timerService?.Stop();
            _timerService?.Start();
        }

        /// <summary>
        /// Always reports that no other filter item is selected, whatever id and filter type are
        /// passed.
        /// </summary>
        public bool GetAnyOtherSelectedFilterItem(int id, EFilterType eFilterType)
        {
            return false;
        }
    }
}
