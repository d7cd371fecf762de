using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities.V2;
using CerebellumRestLib.Models.RequestParams;
using CerebellumRestLib.Queries.Services.Abstract;
using CerebellumRestLib.Helpers;
using IxleZo.Controls.FilterItemSearch;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models.TaskModels.Filter;
using IxleZo.Services.WindowOwner;
using DesktopCoreLib.Domain.TaskFilter.Models;
using DesktopCoreLib.Models.Abstract;
using DesktopCoreLib.Models.Enums;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using DesktopCoreLib.Services.FilterDateServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;

namespace IxleZo.ViewModels.Filter
{
    /// <summary>
    /// Told by the notifications that the server holds changes the list does not show yet.
    /// </summary>
    internal interface IFilterChange
    {
        bool HasChangesOnServer { get; set; }
    }

    /// <summary>
    /// The filter panel of the main window: it builds the task list request and tells the task list
    /// when it changed.
    /// </summary>
    internal class MainFilterVM : ViewModelBase, IFilterChangeable, IFilterChange
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<MainFilterVM> _logger;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly ICerebellumConfigurationProvider _configurationProvider;
        private readonly IFilterDateServices _filterDateServices;
        private readonly ITimerService _timerService;
        private readonly ObservableCollection<IFilterItem> _stages = new();
        private readonly ObservableCollection<IFilterItem> _priorites = new();
        private readonly ObservableCollection<IFilterItem> _workTypeItems = new();
        private readonly ObservableCollection<IFilterItem> _orgs = new();
        private readonly ObservableCollection<IFilterItem> _performers = new();
        private readonly ObservableCollection<IFilterItem> _contracts = new();
        private readonly ObservableCollection<OrganisationCreatorFilterVM> _createrOrganizations = new();
        private readonly ObservableCollection<CreaterUsersFilterVM> _createrUsers = new();
        private readonly ObservableCollection<CustomFieldFilterVM> _customFieldFilters = new();
        private readonly ObservableCollection<SchedulesFilterVM> _schedulesFilters = new();
        private IWindowOwner _owner;
        private string _findText;
        private bool _isTemplate;
        private DateTime? _fromDateTime;
        private DateTime? _tillDateTime;
        private DateTime? _deadlineFrom;
        private DateTime? _deadlineTill;
        private int _selectedStadiumIndex;
        private int _allCount;
        private int _inWorkCount;
        private int _completedCount;
        private int _deniedCount;
        private bool _hasChangesOnServer;
        private bool _autoApplyFilter;
        private List<CerebellumRestLib.Models.JSON.Results.Timetables.Timetable> _schedules = new();

        public MainFilterVM(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _logger = serviceProvider.GetRequiredService<ILogger<MainFilterVM>>();
            _modelDictionariesProvider = serviceProvider.GetRequiredService<IAppDictionariesService>();
            _configurationProvider = serviceProvider.GetRequiredService<ICerebellumConfigurationProvider>();
            _filterDateServices = serviceProvider.GetRequiredService<IFilterDateServices>();
            _timerService = serviceProvider.GetRequiredService<ITimerServiceFabric>().GetTimerService();
            _timerService.InitTimer((sender, args) =>
            {
                _timerService.Stop();
                ApplyFilter();
            }, TimeSpan.FromMilliseconds(1000));
            WorkTypes = new FilterItemSearchVM(_workTypeItems,
                (item, text) => string.IsNullOrWhiteSpace(text) || ((IFilterItem)item).Name.Contains(text, StringComparison.CurrentCultureIgnoreCase));
        }

        public event EventHandler FilterChanged;

        #region Properties

        public string FindText
        {
            get => _findText;
            set
            {
                if (_findText != value)
                {
                    this.RaiseAndSetIfChanged(ref _findText, value);
                    FilterChange();
                }
            }
        }

        /// <summary>Template tasks (the ones schedules create from) instead of tasks.</summary>
        public bool IsTemplate
        {
            get => _isTemplate;
            set
            {
                this.RaiseAndSetIfChanged(ref _isTemplate, value);
                FilterChange();
            }
        }

        public DateTime? FromDateTime
        {
            get => _fromDateTime;
            set
            {
                this.RaiseAndSetIfChanged(ref _fromDateTime, value);
                FilterChange();
            }
        }

        public DateTime? TillDateTime
        {
            get => _tillDateTime;
            set
            {
                this.RaiseAndSetIfChanged(ref _tillDateTime, value);
                FilterChange();
            }
        }

        public DateTime? DeadlineFrom
        {
            get => _deadlineFrom;
            set
            {
                this.RaiseAndSetIfChanged(ref _deadlineFrom, value);
                FilterChange();
            }
        }

        public DateTime? DeadlineTill
        {
            get => _deadlineTill;
            set
            {
                this.RaiseAndSetIfChanged(ref _deadlineTill, value);
                FilterChange();
            }
        }

        /// <summary>0 all tasks, 1 in work, 2 done, 3 denied.</summary>
        public int SelectedStadiumIndex
        {
            get => _selectedStadiumIndex;
            set
            {
                if (_selectedStadiumIndex != value)
                {
                    this.RaiseAndSetIfChanged(ref _selectedStadiumIndex, value);
                    ApplyFilter();
                }
            }
        }

        public ObservableCollection<IFilterItem> Stages => _stages;

        public FilterItemSearchVM WorkTypes { get; }

        public ObservableCollection<IFilterItem> Priorites => _priorites;

        public ObservableCollection<IFilterItem> Orgs => _orgs;

        public ObservableCollection<IFilterItem> Performers => _performers;

        public ObservableCollection<IFilterItem> Contracts => _contracts;

        public ObservableCollection<OrganisationCreatorFilterVM> CreaterOrganizations => _createrOrganizations;

        public ObservableCollection<CreaterUsersFilterVM> CreaterUsers => _createrUsers;

        public ObservableCollection<CustomFieldFilterVM> CustomFieldFilters => _customFieldFilters;

        public ObservableCollection<SchedulesFilterVM> SchedulesFilters => _schedulesFilters;

        public int AllCount
        {
            get => _allCount;
            set => this.RaiseAndSetIfChanged(ref _allCount, value);
        }

        public int InWorkCount
        {
            get => _inWorkCount;
            set => this.RaiseAndSetIfChanged(ref _inWorkCount, value);
        }

        public int CompletedCount
        {
            get => _completedCount;
            set => this.RaiseAndSetIfChanged(ref _completedCount, value);
        }

        public int DeniedCount
        {
            get => _deniedCount;
            set => this.RaiseAndSetIfChanged(ref _deniedCount, value);
        }

        public bool HasChangesOnServer
        {
            get => _hasChangesOnServer;
            set => this.RaiseAndSetIfChanged(ref _hasChangesOnServer, value);
        }

        #endregion

        #region Commands

        private ReactiveCommand<Unit, Unit> _applyFilterCmd;
        public ReactiveCommand<Unit, Unit> ApplyFilterCmd => _applyFilterCmd ??= ReactiveCommand.Create(ApplyFilter);

        private ReactiveCommand<Unit, Unit> _clearFilterCmd;
        public ReactiveCommand<Unit, Unit> ClearFilterCmd => _clearFilterCmd ??= ReactiveCommand.Create(ClearFilter);

        private ReactiveCommand<string, Unit> _dateFilterCmd;
        /// <summary>Sets the creation dates from a period name ("today", "week", "month", ...; "clear" empties them).</summary>
        public ReactiveCommand<string, Unit> DateFilterCmd => _dateFilterCmd ??= ReactiveCommand.Create<string>(DateFilter);

        private ReactiveCommand<Unit, Unit> _addCreaterOrganizationCmd;
        public ReactiveCommand<Unit, Unit> AddCreaterOrganizationCmd => _addCreaterOrganizationCmd ??= ReactiveCommand.Create(() =>
        {
            var filter = new OrganisationCreatorFilterVM(_modelDictionariesProvider.GetOrganisationModels().OrderBy(w => w.OrgName));
            filter.PropertyChanged += (s, e) => FilterChange();
            _createrOrganizations.Add(filter);
        });

        private ReactiveCommand<OrganisationCreatorFilterVM, Unit> _deleteCreaterOrganizationCmd;
        public ReactiveCommand<OrganisationCreatorFilterVM, Unit> DeleteCreaterOrganizationCmd => _deleteCreaterOrganizationCmd ??=
            ReactiveCommand.Create<OrganisationCreatorFilterVM>(filter =>
            {
                _createrOrganizations.Remove(filter);
                if (filter.SelectedOrganization != null)
                    FilterChange();
            });

        private ReactiveCommand<Unit, Unit> _addCreaterUserCmd;
        public ReactiveCommand<Unit, Unit> AddCreaterUserCmd => _addCreaterUserCmd ??= ReactiveCommand.Create(() =>
        {
            var filter = new CreaterUsersFilterVM(_modelDictionariesProvider.GetDepUsers().OrderBy(w => w.Fio));
            filter.PropertyChanged += (s, e) => FilterChange();
            _createrUsers.Add(filter);
        });

        private ReactiveCommand<CreaterUsersFilterVM, Unit> _deleteCreaterUserCmd;
        public ReactiveCommand<CreaterUsersFilterVM, Unit> DeleteCreaterUserCmd => _deleteCreaterUserCmd ??=
            ReactiveCommand.Create<CreaterUsersFilterVM>(filter =>
            {
                _createrUsers.Remove(filter);
                if (filter.SelectedUser != null)
                    FilterChange();
            });

        private ReactiveCommand<Unit, Unit> _addCustomFieldFilterCmd;
        public ReactiveCommand<Unit, Unit> AddCustomFieldFilterCmd => _addCustomFieldFilterCmd ??= ReactiveCommand.Create(() =>
        {
            _customFieldFilters.Add(new CustomFieldFilterVM(_modelDictionariesProvider.GetCustomFields()));
        });

        private ReactiveCommand<CustomFieldFilterVM, Unit> _deleteCustomFieldFilterCmd;
        public ReactiveCommand<CustomFieldFilterVM, Unit> DeleteCustomFieldFilterCmd => _deleteCustomFieldFilterCmd ??=
            ReactiveCommand.Create<CustomFieldFilterVM>(filter =>
            {
                _customFieldFilters.Remove(filter);
                FilterChange();
            });

        private ReactiveCommand<Unit, Unit> _addSchedulesFilterCmd;
        public ReactiveCommand<Unit, Unit> AddSchedulesFilterCmd => _addSchedulesFilterCmd ??= ReactiveCommand.Create(() =>
        {
            var filter = new SchedulesFilterVM(_schedules);
            filter.PropertyChanged += (s, e) => FilterChange();
            _schedulesFilters.Add(filter);
        });

        private ReactiveCommand<SchedulesFilterVM, Unit> _deleteSchedulesFilterCmd;
        public ReactiveCommand<SchedulesFilterVM, Unit> DeleteSchedulesFilterCmd => _deleteSchedulesFilterCmd ??=
            ReactiveCommand.Create<SchedulesFilterVM>(filter =>
            {
                _schedulesFilters.Remove(filter);
                if (filter.SelectedSchedule != null)
                    FilterChange();
            });

        #endregion

        #region Methods

        public void Init(IWindowOwner owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Fills the lists from the dictionaries (the ticks of items that are still there stay) and
        /// applies the filter, which loads the task list.
        /// </summary>
        public async Task ReloadFilter()
        {
            _logger.LogDebug(nameof(ReloadFilter));
            var config = await _configurationProvider.GetCerebellumConfig();
            _autoApplyFilter = config?.DesktopTasks?.AutoApplyFilter ?? false;
            var useCustomSort = config?.DesktopTasks?.UseCustomWorkTypesSort ?? false;

            var checkedIds = new Dictionary<EFilterType, HashSet<int>>();
            foreach (var item in _stages.Concat(_priorites).Concat(WorkTypes.GetFilterItems()).Concat(_orgs).Concat(_performers).Concat(_contracts))
            {
                if (item.IsChecked != true)
                    continue;
                if (!checkedIds.TryGetValue(item.TypeFilter, out var ids))
                    checkedIds[item.TypeFilter] = ids = new HashSet<int>();
                ids.Add(item.ID);
            }
            bool WasChecked(EFilterType type, int id) => checkedIds.TryGetValue(type, out var ids) && ids.Contains(id);

            _stages.Clear();
            foreach (var stage in _modelDictionariesProvider.GetStages().Where(w => w.IsVisible))
                _stages.Add(NewItem(new StageFilterItemM(stage.Id, stage.Name, EFilterType.Stages, stage, this, stage.Color), WasChecked));

            _priorites.Clear();
            foreach (var priority in _modelDictionariesProvider.GetPriorities().OrderBy(w => w.Name))
                _priorites.Add(NewItem(new FilterItemM(priority.Id, priority.Name, EFilterType.Priority, priority, this), WasChecked));

            _workTypeItems.Clear();
            var workTypes = _modelDictionariesProvider.GetWorkTypes().ToList();
            foreach (var workType in useCustomSort
                         ? workTypes.Where(w => w.Group == null).OrderBy(w => w.OrderKey)
                         : workTypes.Where(w => w.Group == null).OrderBy(w => w.TypeName))
                _workTypeItems.Add(NewItem(new FilterItemM(workType.Id, workType.TypeName, EFilterType.WorkType, workType, this), WasChecked));
            foreach (var group in _modelDictionariesProvider.GetWorkTypeGroups())
            {
                var groupWorkTypes = workTypes.Where(w => w.Group?.Id == group.Id).ToList();
                if (!groupWorkTypes.Any())
                    continue;
                var groupItem = new GroupedFilterItemM(group.Id, group.Name, EFilterType.WorkType, group, this, _serviceProvider);
                foreach (var workType in useCustomSort ? groupWorkTypes.OrderBy(w => w.OrderKey) : groupWorkTypes.OrderBy(w => w.TypeName))
                    groupItem.FilterItems.Add(NewItem(new FilterItemM(workType.Id, workType.TypeName, EFilterType.WorkType, workType, this), WasChecked));
                _workTypeItems.Add(groupItem);
            }

            _orgs.Clear();
            foreach (var org in _modelDictionariesProvider.GetOrganisationModels().OrderBy(w => w.OrgName))
                _orgs.Add(NewItem(new FilterItemM(org.Id, org.OrgName, EFilterType.Org, org, this), WasChecked));

            _performers.Clear();
            foreach (var user in _modelDictionariesProvider.GetDepUsers().OrderBy(w => w.Fio))
                _performers.Add(NewItem(new FilterItemM(user.Id, user.Fio, EFilterType.Performer, user, this), WasChecked));

            _contracts.Clear();
            foreach (var contract in _modelDictionariesProvider.GetContracts().OrderBy(w => w.Title))
                _contracts.Add(NewItem(new FilterItemM(contract.Id, contract.Title, EFilterType.Contract, contract, this), WasChecked));

            await LoadSchedules();

            // The work types' View is a snapshot taken when the search text changes: take it again.
            WorkTypes.FindText = WorkTypes.FindText == null ? string.Empty : null;
            this.RaisePropertyChanged(nameof(Stages));
            this.RaisePropertyChanged(nameof(WorkTypes));
            this.RaisePropertyChanged(nameof(Priorites));
            ApplyFilter();
        }

        private static T NewItem<T>(T item, Func<EFilterType, int, bool> wasChecked) where T : FilterItemM
        {
            item.SetIsChecketWithoutEvent(wasChecked(item.TypeFilter, item.ID));
            return item;
        }

        /// <summary>
        /// Loads the schedules the schedule conditions choose from.
        /// </summary>
        public async Task LoadSchedules()
        {
            try
            {
                var result = await _serviceProvider.GetRequiredService<ITimetableServices>()
                    .GetTimeTables(new TimetablesListRequest { Limit = 100000 });
                _schedules = result?.List?.ToList() ?? new();
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in {nameof(LoadSchedules)}");
                _schedules = new();
            }
        }

        /// <summary>
        /// The task list request of the filter as it stands: each list gives the ids of its ticked items,
        /// a group of work types its ticked members.
        /// </summary>
        public TaskListRequest GetRequestParameters()
        {
            var request = new TaskListRequest(0, 100)
            {
                Search = string.IsNullOrWhiteSpace(FindText) ? null : FindText.Trim(),
                IsTemplate = IsTemplate,
                StatusIds = CheckedIds(_stages),
                PriorityIds = CheckedIds(_priorites),
                WorkTypeIds = CheckedIds(WorkTypes.GetFilterItems()),
                AssignedOrganizationIds = CheckedIds(_orgs),
                AssignedUserIds = CheckedIds(_performers),
                ContractIds = CheckedIds(_contracts),
                OrganizationIds = NullIfEmpty(_createrOrganizations.Where(w => w.SelectedOrganization != null).Select(w => w.SelectedOrganization.Id)),
                CreatorUserIds = NullIfEmpty(_createrUsers.Where(w => w.SelectedUser != null).Select(w => w.SelectedUser.Id)),
                ScheduleIds = NullIfEmpty(_schedulesFilters.Where(w => w.SelectedSchedule != null).Select(w => w.SelectedSchedule.Id)),
                DateFrom = FromDateTime?.ToUniversalTime().GetUnixTime(),
                DateTo = TillDateTime?.ToUniversalTime().GetUnixTime(),
                DeadlineFrom = DeadlineFrom?.ToUniversalTime().GetUnixTime(),
                DeadlineTo = DeadlineTill?.ToUniversalTime().GetUnixTime(),
                Stages = SelectedStadiumIndex switch
                {
                    1 => new[] { (int)TaskStatusLifeCycle.InWork },
                    2 => new[] { (int)TaskStatusLifeCycle.Done },
                    3 => new[] { (int)TaskStatusLifeCycle.Denied },
                    _ => null
                }
            };

            var customFields = new Dictionary<string, string>();
            foreach (var customFieldFilter in _customFieldFilters)
            {
                var json = customFieldFilter.GetJson();
                if (json != null)
                    customFields[customFieldFilter.SelectedCustomField.CustomField.NameTranslit] = json;
            }
            request.CustomFields = customFields.Count > 0 ? customFields : null;
            return request;
        }

        private static int[] CheckedIds(IEnumerable<IFilterItem> items) =>
            NullIfEmpty(items.Where(w => w.IsChecked == true).Select(w => w.ID));

        private static int[] NullIfEmpty(IEnumerable<int> ids)
        {
            var result = ids.Distinct().ToArray();
            return result.Length == 0 ? null : result;
        }

        private void ApplyFilter()
        {
            _logger.LogDebug(nameof(ApplyFilter));
            _timerService.Stop();
            HasChangesOnServer = false;
            FilterChanged?.Invoke(this, EventArgs.Empty);
        }

        private void ClearFilter()
        {
            _logger.LogDebug(nameof(ClearFilter));
            _findText = null;
            _fromDateTime = _tillDateTime = _deadlineFrom = _deadlineTill = null;
            foreach (var item in _stages.Concat(_priorites).Concat(_workTypeItems).Concat(WorkTypes.GetFilterItems()).Concat(_orgs).Concat(_performers).Concat(_contracts))
                (item as FilterItemM)?.SetIsChecketWithoutEvent(false);
            foreach (var item in _workTypeItems.OfType<GroupedFilterItemM>())
                item.IsChecked = false;
            _createrOrganizations.Clear();
            _createrUsers.Clear();
            _customFieldFilters.Clear();
            _schedulesFilters.Clear();
            this.RaisePropertyChanged(nameof(FindText));
            this.RaisePropertyChanged(nameof(FromDateTime));
            this.RaisePropertyChanged(nameof(TillDateTime));
            this.RaisePropertyChanged(nameof(DeadlineFrom));
            this.RaisePropertyChanged(nameof(DeadlineTill));
            ApplyFilter();
        }

        private void DateFilter(string dateType)
        {
            if (dateType == null)
                return;
            if (dateType == "clear")
            {
                FromDateTime = null;
                TillDateTime = null;
                return;
            }
            var (beginDate, endDate) = _filterDateServices.GetFilterDates(dateType);
            FromDateTime = beginDate;
            TillDateTime = endDate;
        }

        /// <summary>
        /// A change of a condition: applied after a second of quiet when the server's configuration
        /// asks for it, else by the apply button.
        /// </summary>
        public void FilterChange()
        {
            if (!_autoApplyFilter)
                return;
            _timerService.Stop();
            _timerService.Start();
        }

        public bool GetAnyOtherSelectedFilterItem(int id, EFilterType eFilterType)
        {
            IEnumerable<IFilterItem> items = eFilterType switch
            {
                EFilterType.Stages => _stages,
                EFilterType.Priority => _priorites,
                EFilterType.WorkType => WorkTypes.GetFilterItems(),
                _ => Enumerable.Empty<IFilterItem>()
            };
            return items.Any(w => w.ID != id && w.IsChecked == true);
        }

        #endregion
    }
}
