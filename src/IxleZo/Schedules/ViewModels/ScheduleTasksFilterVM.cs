/*
 * Holds the schedule-task filter: a search text plus checkable lists of organisations, users
 * grouped under their organisation, and work types either ungrouped or grouped. Init reads the
 * auto-apply setting, fills the three lists from the dictionaries service and sets up a 700 ms
 * timer. Text edits, and filter items that are handed this view model, go through FilterChange.
 * FilterChange starts that timer only when auto-apply is on, and the timer's tick raises
 * FilterApplyChanged. GetRequestList turns the current checked state into a
 * TimetableTemplatesRequest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Styling;
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Models.RequestParams;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models.TaskModels.Filter;
using IxleZo.ViewModels;
using DesktopCoreLib.Domain.TaskFilter.Models;
using DesktopCoreLib.Models.Abstract;
using DesktopCoreLib.Models.Enums;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using Splat;

// ReSharper disable LocalizableElement

namespace IxleZo.Schedules.ViewModels;

internal class ScheduleTasksFilterVM : ViewModelBase, IFilterChangeable, IDisposable
{
    private readonly ILogger<ScheduleTasksFilterVM> _logger;
    private readonly IAppDictionariesService _modelDictionariesProvider;
    private readonly ICerebellumConfigurationProvider _configurationProvider;
    private readonly IServiceProvider _servicesProvider;
    private readonly ObservableCollection<IFilterItem> _workTypes;
    private readonly ObservableCollection<IFilterItem> _orgs;
    private readonly ObservableCollection<IFilterItem> _orgsUsers;
    /// <summary>
    /// Comes from the fabric and is owned by this view model, which disposes it in Dispose.
    /// </summary>
    private readonly ITimerService _timerService;
    /// <summary>
    /// Loaded from configuration in Init; when false, FilterChange does nothing and
    /// FilterApplyChanged is never raised by the timer.
    /// </summary>
    private bool _autoApply;
    private string? _findText;
    private ReactiveCommand<Unit, Unit>? _clearFindTextCmd;


    public ScheduleTasksFilterVM(ILogger<ScheduleTasksFilterVM> logger,
        IAppDictionariesService modelDictionariesProvider,
        ICerebellumConfigurationProvider configurationProvider,
        IServiceProvider servicesProvider,
        ITimerServiceFabric timerServiceFabric)
    {
        _logger = logger;
        _modelDictionariesProvider = modelDictionariesProvider;
        _configurationProvider = configurationProvider;
        _servicesProvider = servicesProvider;
        _timerService = timerServiceFabric.GetTimerService();
        _workTypes = new ObservableCollection<IFilterItem>();
        _orgs = new ObservableCollection<IFilterItem>();
        _orgsUsers = new ObservableCollection<IFilterItem>();
    }


    public void Dispose()
    {
        _timerService.Dispose();
    }

    public ObservableCollection<IFilterItem> WorkTypes => _workTypes;

    public ObservableCollection<IFilterItem> Orgs => _orgs;

    public ObservableCollection<IFilterItem> OrgsUsers => _orgsUsers;

    public bool AutoApplyFilter
    {
        get => _autoApply;
        set => this.RaiseAndSetIfChanged(ref _autoApply, value);
    }

    public string? FindText
    {
        get => _findText;
        // Every assignment calls FilterChange, even when the value is unchanged, so setting the
        // same text can still start the auto-apply timer.
        set
        {
            this.RaiseAndSetIfChanged(ref _findText, value);
            FilterChange();
        }
    }

    /// <summary>
    /// Created lazily on first access; its can-execute follows FindText, so the command is disabled
    /// while the text is null, empty or whitespace.
    /// </summary>
    public ReactiveCommand<Unit, Unit> ClearFindTextCmd =>
        _clearFindTextCmd ??= ReactiveCommand.Create(ClearFindText,
            this.WhenAny(x => x.FindText,
                _ => CanClearFindText()));

    private bool CanClearFindText()
    {
        return !String.IsNullOrWhiteSpace(FindText);
    }

    private void ClearFindText()
    {
        _logger.LogDebug("Clear find text");
        // Guards direct calls too, so the command never writes an empty string over text that is
        // already blank.
        if (!CanClearFindText())
        {
            return;
        }

        FindText = String.Empty;
    }


    public async Task Init()
    {
        _logger.LogDebug("Init");
        // Set before the lists load; the configuration is fetched again inside LoadWorkTypes.
        AutoApplyFilter = (await _configurationProvider.GetCerebellumConfig()).DesktopTasks.AutoApplyFilter;
        LoadOrgs();
        LoadOrgsUsers();
        await LoadWorkTypes();
        // The tick handler stops the timer before raising the event, so one FilterChange leads to
        // a single FilterApplyChanged rather than one per interval.
        _timerService.InitTimer((_, args) =>
            {
                _timerService?.Stop();
                FilterApplyChanged?.Invoke(this, null);
            },
            TimeSpan.FromMilliseconds(700));
    }


    public TimetableTemplatesRequest GetRequestList()
    {
        try
        {
            // For grouped lists a group contributes only its children's checked IDs, never its own
            // flag. A plain item contributes its own ID. For example, OrgsUsers with group A
            // containing users 3 (checked) and 4 (unchecked) gives AssignedUserId = [3].
            // Organisations come from the separate flat Orgs list.
            var res = new TimetableTemplatesRequest
            {
                TaskTitle = FindText,
                AssignedUserId =
                    OrgsUsers?.SelectMany(static w =>
                            (w as GroupedFilterItemM)?.FilterItems?.ToList() ?? new List<FilterItemM>
                                { w as FilterItemM }!)
                        .Where(static w => w.IsChecked == true)
                        .Select(static w => w.ID)
                        .ToArray(),
                AssignedOrganizationId = Orgs?.Where(static w => w.IsChecked == true)
                    .Select(static w => w.ID)
                    .ToArray(),
                WorkTypeId = WorkTypes?.SelectMany(static w =>
                        (w as GroupedFilterItemM)?.FilterItems?.ToList() ?? new List<FilterItemM> { w as FilterItemM }!)
                    .Where(static w => w.IsChecked == true)
                    .Select(static w => w.ID)
                    .ToArray()
            };
            return res;
        }
        catch (Exception ex)
        {
            // Any exception while building the request is logged, and the caller gets an empty
            // request instead of a partial one.
            _logger.LogError(ex, "Error in {0}:{1}{2}{3}", nameof(GetRequestList), ex.Message, Environment.NewLine,
                ex.StackTrace);
            return new TimetableTemplatesRequest();
        }
    }


    public void ClearFilters()
    {
        // Goes through the FindText setter, so clearing can also start the auto-apply timer.
        FindText = string.Empty;
        // Only the top-level entries of each list are unchecked here; any effect on a group's
        // children depends on how the item handles IsChecked.
        foreach (var org in Orgs)
        {
            org.IsChecked = false;
        }

        foreach (var org in OrgsUsers)
        {
            org.IsChecked = false;
        }

        foreach (var org in WorkTypes)
        {
            org.IsChecked = false;
        }
    }

    private void LoadOrgsUsers()
    {
        _logger.LogDebug("Load orgs users");
        _orgsUsers.Clear();
        // Each non-public organisation becomes a group whose ID is the organisation ID, which the
        // user loop below matches against DepartmentId.
        foreach (var org in _modelDictionariesProvider.GetOrganisations().Where(static w => !w.IsPublic))
        {
            var newGroup = new GroupedFilterItemM(org.Id,
                org.Name,
                EFilterType.Organization, org, this, _servicesProvider,
                "ScheduleTasksFilterChange");
            _orgsUsers.Add(newGroup);
        }


        foreach (var user in _modelDictionariesProvider.GetDepUsers())
        {
            // Users without a department are left out of the filter entirely.
            if (user.DepartmentId == null)
            {
                continue;
            }

            var filterUser = new FilterItemM(user.Id, user.Fio,
                EFilterType.User, user, this);
            // Users whose department matches no non-public organisation are dropped silently,
            // because the group lookup returns null.
            var group = _orgsUsers.FirstOrDefault(w => w.ID == user.DepartmentId) as GroupedFilterItemM;
            group?.FilterItems.Add(filterUser);
        }

        this.RaisePropertyChanged(nameof(OrgsUsers));
    }

    private async Task LoadWorkTypes()
    {
        _logger.LogDebug("Load work types");
        _workTypes.Clear();
        var cerebellumConfig = await _configurationProvider.GetCerebellumConfig();
        // Ungrouped work types are added first as flat items, ordered by OrderKey with custom
        // sorting or by TypeName otherwise; grouped ones follow after them.
        foreach (var workType in cerebellumConfig.DesktopTasks.UseCustomWorkTypesSort
                     ? _modelDictionariesProvider.GetWorkTypes().Where(static g => g.Group == null)
                         .OrderBy(static x => x.OrderKey)
                     : _modelDictionariesProvider.GetWorkTypes().Where(static g => g.Group == null)
                         .OrderBy(static x => x.TypeName))
        {
            // Work types are created with EFilterType.Task.
            // GetAnyOtherSelectedFilterItem handles work types only under Task.
            _workTypes.Add(new FilterItemM(workType.Id, workType.TypeName, EFilterType.Task,
                workType, this));
        }

        // With custom sorting, groups appear in the order their lowest-OrderKey member first
        // occurs; otherwise they are ordered by group name. GroupBy keeps the order in which each
        // key is first seen.
        foreach (var gr in cerebellumConfig.DesktopTasks.UseCustomWorkTypesSort
                     ? _modelDictionariesProvider.GetWorkTypes().Where(static x => x.Group != null).OrderBy(static x => x.OrderKey)
                         .GroupBy(static x => x.Group!.Id)
                     : _modelDictionariesProvider.GetWorkTypes().Where(static x => x.Group != null)
                         .OrderBy(static x => x.Group!.Name)
                         .GroupBy(static x => x.Group!.Id))
        {
            var groupId = gr.Key;
            var group = _modelDictionariesProvider.GetWorkTypeGroups().FirstOrDefault(w => w.Id == groupId);
            // Groups missing from the work-type-group dictionary are skipped along with all their
            // work types.
            if (group is null || !gr.Any())
                continue;

            // Members are re-queried by group ID and sorted the same way as the ungrouped items,
            // so each group's children have their own ordering.
            var sorted =
                cerebellumConfig.DesktopTasks.UseCustomWorkTypesSort
                    ? _modelDictionariesProvider.GetWorkTypes()
                        .Where(g => g.Group?.Id == group.Id).OrderBy(static x => x.OrderKey)
                    : _modelDictionariesProvider.GetWorkTypes()
                        .Where(g => g.Group?.Id == group.Id).OrderBy(static x => x.TypeName);
            var newGroup = new GroupedFilterItemM(group.Id, group.Name,
                EFilterType.User, group, this, _servicesProvider,
                "ScheduleTasksFilterChange");

            foreach (var workType in sorted)
            {
                newGroup.FilterItems.Add(
                    new FilterItemM(workType.Id, workType.TypeName,
                        EFilterType.Task, workType, this));
            }

            _workTypes.Add(newGroup);
        }

        this.RaisePropertyChanged(nameof(WorkTypes));
    }

    private void LoadOrgs()
    {
        _logger.LogDebug("Load orgs");
        _orgs.Clear();
        foreach (var org in _modelDictionariesProvider.GetOrganisations().Where(static w => !w.IsPublic)
                     .OrderBy(static w => w.Name))
        {
            _orgs.Add(new FilterItemM(org.Id,
                org.Name,
                EFilterType.Organization, org, this));
        }

        this.RaisePropertyChanged(nameof(Orgs));
    }

    public void FilterChange()
    {
        // The timer is used only in auto-apply mode; otherwise the caller must apply the filter
        // explicitly.
        if (_autoApply)
        {
            _timerService?.Start();
        }
    }

    /// <summary>
    /// Reports whether any work type other than the given id is checked, looking inside groups at
    /// their children. For example, with id 5: if items 5 and 7 are checked it returns true; if
    /// only 5 is checked it returns false. Every other filter type always answers false.
    /// </summary>
    public bool GetAnyOtherSelectedFilterItem(int id, EFilterType eFilterType)
    {
        switch (eFilterType)
        {
            case EFilterType.Organization:
                return false;
            case EFilterType.User:
                return false;
            case EFilterType.Task:
                return WorkTypes.Any(w => w switch
                {
                    GroupedFilterItemM groupItem => groupItem.FilterItems
                        .Any(q => q.ID != id && q.IsChecked == true),
                    FilterItemM item => item.ID != id && item.IsChecked == true,
                    _ => false
                });
            case EFilterType.Status:
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Raised from the timer tick with null event args.
    /// </summary>
    public event EventHandler? FilterApplyChanged;
}
