using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using CerebellumRestLib.Models.Enums;
using CerebellumRestLib.Models.JSON.Entities.V2;
using DesktopCoreLib.Domain.TaskFilter.Models;
using DesktopCoreLib.Models.Abstract;
using DesktopCoreLib.Models.Enums;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.CerebellumConfigurationProvider;
using IxleZo.Controls.FilterItemSearch;
using IxleZo.Fabrics.TimerServiceFabric;
using IxleZo.Models.TaskModels.Filter;
using IxleZo.ViewModels;
using Microsoft.Extensions.Logging;
using ReactiveUI;

namespace IxleZo.LayersDataEdit.ViewModels
{
    /// <summary>
    /// Filter of the tasks linked to a layer object: stage, priority, work type and the
    /// in work / completed / denied switch, with the counts the server reports.
    /// </summary>
    internal class LayerObjectTasksFilterVM : ViewModelBase, IFilterChangeable, IDisposable
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<LayerObjectTasksFilterVM> _logger;
        private readonly IAppDictionariesService _modelDictionariesProvider;
        private readonly ICerebellumConfigurationProvider _configurationProvider;
        private readonly ITimerService _timerService;
        private readonly ObservableCollection<IFilterItem> _stages = new();
        private readonly ObservableCollection<IFilterItem> _priorites = new();
        private readonly ObservableCollection<IFilterItem> _workTypeItems = new();
        private TaskStatusLifeCycle? _stadium;
        private bool _autoApplyFilter;
        private int _allCount, _inWorkCount, _completedCount, _deniedCount;
        private ReactiveCommand<Unit, Unit> _applyFilterCmd;

        public LayerObjectTasksFilterVM(IServiceProvider serviceProvider, ILogger<LayerObjectTasksFilterVM> logger,
            IAppDictionariesService modelDictionariesProvider, ICerebellumConfigurationProvider configurationProvider, ITimerService timerService)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _modelDictionariesProvider = modelDictionariesProvider;
            _configurationProvider = configurationProvider;
            _timerService = timerService;
            _timerService.InitTimer((_, _) => ApplyFilter(), TimeSpan.FromMilliseconds(700));
            WorkTypes = new FilterItemSearchVM(_workTypeItems,
                (item, text) => string.IsNullOrWhiteSpace(text) || ((IFilterItem)item).Name.Contains(text, StringComparison.CurrentCultureIgnoreCase));
        }

        public event EventHandler FilterChanged;

        public ObservableCollection<IFilterItem> Stages => _stages;

        public ObservableCollection<IFilterItem> Priorites => _priorites;

        public FilterItemSearchVM WorkTypes { get; }

        public int AllCount { get => _allCount; set => this.RaiseAndSetIfChanged(ref _allCount, value); }
        public int InWorkCount { get => _inWorkCount; set => this.RaiseAndSetIfChanged(ref _inWorkCount, value); }
        public int CompletedCount { get => _completedCount; set => this.RaiseAndSetIfChanged(ref _completedCount, value); }
        public int DeniedCount { get => _deniedCount; set => this.RaiseAndSetIfChanged(ref _deniedCount, value); }

        public bool IsCheckedAll { get => _stadium == null; set { if (value) SetStadium(null); } }
        public bool IsCheckedInWork { get => _stadium == TaskStatusLifeCycle.InWork; set { if (value) SetStadium(TaskStatusLifeCycle.InWork); } }
        public bool IsCheckedCompleted { get => _stadium == TaskStatusLifeCycle.Done; set { if (value) SetStadium(TaskStatusLifeCycle.Done); } }
        public bool IsCheckedDenied { get => _stadium == TaskStatusLifeCycle.Denied; set { if (value) SetStadium(TaskStatusLifeCycle.Denied); } }

        public ReactiveCommand<Unit, Unit> ApplyFilterCmd => _applyFilterCmd ??= ReactiveCommand.Create(ApplyFilter);

        private void SetStadium(TaskStatusLifeCycle? stadium)
        {
            _stadium = stadium;
            this.RaisePropertyChanged(nameof(IsCheckedAll));
            this.RaisePropertyChanged(nameof(IsCheckedInWork));
            this.RaisePropertyChanged(nameof(IsCheckedCompleted));
            this.RaisePropertyChanged(nameof(IsCheckedDenied));
            ApplyFilter();
        }

        /// <summary>Fills stages, priorities and work types (grouped) from the dictionaries.</summary>
        public async Task LoadFiters()
        {
            var config = await _configurationProvider.GetCerebellumConfig();
            _autoApplyFilter = config?.DesktopTasks?.AutoApplyFilter ?? false;
            var useCustomSort = config?.DesktopTasks?.UseCustomWorkTypesSort ?? false;

            _stages.Clear();
            foreach (var stage in _modelDictionariesProvider.GetStages().Where(w => w.IsVisible))
                _stages.Add(new StageFilterItemM(stage.Id, stage.Name, EFilterType.Stages, stage, this, stage.Color));
            _priorites.Clear();
            foreach (var priority in _modelDictionariesProvider.GetPriorities())
                _priorites.Add(new FilterItemM(priority.Id, priority.Name, EFilterType.Priority, priority, this));

            _workTypeItems.Clear();
            var workTypes = _modelDictionariesProvider.GetWorkTypes().ToList();
            foreach (var workType in useCustomSort ? workTypes.Where(w => w.Group == null).OrderBy(w => w.OrderKey) : workTypes.Where(w => w.Group == null).OrderBy(w => w.TypeName))
                _workTypeItems.Add(new FilterItemM(workType.Id, workType.TypeName, EFilterType.WorkType, workType, this));
            foreach (var group in _modelDictionariesProvider.GetWorkTypeGroups())
            {
                var groupWorkTypes = workTypes.Where(w => w.Group?.Id == group.Id).ToList();
                if (!groupWorkTypes.Any())
                    continue;
                var groupItem = new GroupedFilterItemM(group.Id, group.Name, EFilterType.WorkType, group, this, _serviceProvider);
                foreach (var workType in useCustomSort ? groupWorkTypes.OrderBy(w => w.OrderKey) : groupWorkTypes.OrderBy(w => w.TypeName))
                    groupItem.FilterItems.Add(new FilterItemM(workType.Id, workType.TypeName, EFilterType.WorkType, workType, this));
                _workTypeItems.Add(groupItem);
            }

            this.RaisePropertyChanged(nameof(Stages));
            this.RaisePropertyChanged(nameof(Priorites));
            this.RaisePropertyChanged(nameof(WorkTypes));
        }

        /// <summary>The request of the filter as it stands (paging is set by the caller).</summary>
        public TaskListRequest GetRequestList()
        {
            return new TaskListRequest(0, 100)
            {
                StatusIds = CheckedIds(_stages),
                PriorityIds = CheckedIds(_priorites),
                WorkTypeIds = CheckedIds(WorkTypes.GetFilterItems()),
                Stages = _stadium.HasValue ? new[] { (int)_stadium.Value } : null,
            };
        }

        private static int[] CheckedIds(IEnumerable<IFilterItem> items)
        {
            var result = items.Where(w => w.IsChecked == true).Select(w => w.ID).Distinct().ToArray();
            return result.Length == 0 ? null : result;
        }

        private void ApplyFilter()
        {
            _logger?.LogDebug(nameof(ApplyFilter));
            _timerService.Stop();
            FilterChanged?.Invoke(this, EventArgs.Empty);
        }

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

        public void Dispose()
        {
            _timerService.Stop();
        }
    }
}
