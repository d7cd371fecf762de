/*
 * Shows tasks as points on a map, with a legend that counts mapped tasks per stage. Init stores
 * the owner window, and Load then sets up the map, hooks the tap and edit-save callbacks, builds
 * the search and track helpers and paints the tasks. Every main-filter change repaints.
 * RePaintTasks pages through task points, counting those with and without coordinates and feeding
 * the legend through IncrementStage. A newer repaint cancels an older one through the shared token
 * source. SavedEditTaskAction replaces one task's point and moves its legend count. Dispose undoes
 * the subscriptions.
 */
using CerebellumRestLib.Models.JSON.Entities;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Controls.FoundLayerObjectsMap.Fabric;
using IxleZo.Controls.FoundLayerObjectsMap.ViewModels;
using IxleZo.Controls.MapTasks.Wrappers;
using IxleZo.Controls.UserTrack.ViewModels;
using IxleZo.Fabrics.ProgressBarServiceFabric;
using IxleZo.Models.TaskModels;
using IxleZo.Models.TaskModels.Map;
using IxleZo.Services.DialogOpenService;
using IxleZo.Services.MapSurfer;
using IxleZo.Services.ProgressBarService;
using IxleZo.Services.ProgressBarService.ModelViews;
using IxleZo.Services.ViewsService;
using IxleZo.Services.WindowOwner;
using IxleZo.ViewModels;
using IxleZo.ViewModels.Filter;
using DesktopCoreLib.Domain.Tasks.Models;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.AppDictionariesService;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.TimeService;
using Mapsui.UI.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ActiveMapLayersRestAPI.Services.Abstract;

namespace IxleZo.Controls.MapTasks.ViewModels;

internal class MapTasksVM : ViewModelBase, IDisposable
{
    private readonly ILogger<MapTasksVM> _logger;
    private readonly IMapControlWrapper _mapControlWrapper;
    private readonly IServiceProvider _serviceProvider;
    private readonly MainFilterVM _mainFilterVM;
    private readonly ILocalizationService _localizationService;
    private readonly IProgressBarService _progressBarService;
    private readonly TasksVM _tasks;
    private readonly IAppDictionariesService _appDictionariesService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ITasksServiceV2 _tasksService;

    /// <summary>
    /// Set by Init and passed to MapInit in Load, so Init has to run before Load.
    /// </summary>
    private IWindowOwner? _currentWindow;
    /// <summary>
    /// The legend list used for binding and the dictionary keyed by stage id hold the same
    /// CountedStage objects, and IncrementStage and DecrementStage keep them in step.
    /// </summary>
    private readonly ObservableCollection<CountedStage> _legendItems;
    private readonly Dictionary<int, CountedStage> _legendItemsDictionary;
    /// <summary>
    /// Holds the token source of the latest repaint. _locker guards swapping it.
    /// </summary>
    private CancellationTokenSource? _cts;
	private readonly object _locker = new();
	private int _onMapCount;
    private int _withoutPointCount;
    private SearchObjectInMap? _searchObjectInMap;

    private TrackService? _trackService;

    public MapTasksVM(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _logger = _serviceProvider.GetRequiredService<ILogger<MapTasksVM>>();
        _mapControlWrapper = _serviceProvider.GetRequiredService<IMapControlWrapper>();
        _tasks = _serviceProvider.GetRequiredService<TasksVM>();
        _mainFilterVM = _serviceProvider.GetRequiredService<MainFilterVM>();
        _localizationService = _serviceProvider.GetRequiredService<ILocalizationService>();
        _progressBarService = _serviceProvider.GetRequiredService<IProgressBarServiceFabric>().CreateProgressBarService();
        _appDictionariesService = _serviceProvider.GetRequiredService<IAppDictionariesService>();
        _currentUserProvider = _serviceProvider.GetRequiredService<ICurrentUserProvider>();
        _tasksService = _serviceProvider.GetRequiredService<ITasksServiceV2>();

        // Subscribed at construction, so a filter change repaints even before Load has run.
        _mainFilterVM.FilterChanged += MainFilterFilterChanged;

        _legendItems = new ObservableCollection<CountedStage>();
        _legendItemsDictionary = new Dictionary<int, CountedStage>();
    }

    public ObservableCollection<CountedStage> LegendItems => _legendItems;

    public MapControl MapControl => _mapControlWrapper.MapControl;
    public IProgressBarService ProgressBarService => _progressBarService;

    public int OnMapCount
    {
        get => _onMapCount;
        set => this.OnPropertyChanged(ref _onMapCount, value, () => OnMapCount);
    }

    public int WithoutPointCount
    {
        get => _withoutPointCount;
        set => this.OnPropertyChanged(ref _withoutPointCount, value, () => WithoutPointCount);
    }

    /// <summary>
    /// Has no notification of its own when the counts change. RePaintTasks raises it once, after
    /// painting.
    /// </summary>
    public int TotalLoaded => OnMapCount + WithoutPointCount;

    public SearchObjectInMap? SearchObjectInMap
    {
        get => _searchObjectInMap;
        set => this.OnPropertyChanged(ref _searchObjectInMap, value, () => SearchObjectInMap);
    }

    public TrackService? TrackService
    {
        get => _trackService;
        set => this.OnPropertyChanged(ref _trackService, value, () => TrackService);
    }

    /// <summary>
    /// Detaches the tap handler and the FilterChanged subscription made in the constructor.
    /// </summary>
    public void Dispose()
    {
        _mapControlWrapper.TappedPointEvent -= MapControlWrapTappedPointEvent;
        _mainFilterVM.FilterChanged -= MainFilterFilterChanged;
    }

    public void Init(IWindowOwner? owner)
    {
        _currentWindow = owner;
    }

    public async Task Load()
    {
        _logger.LogDebug("Load");

        _mapControlWrapper.MapInit(_currentWindow);
        _mapControlWrapper.SavedEditTaskAction = SavedEditTaskAction;
        _mapControlWrapper.TappedPointEvent += MapControlWrapTappedPointEvent;

        SearchObjectInMap = new SearchObjectInMap(
            _serviceProvider.GetService<ILogger<SearchObjectInMap>>()!,
            _serviceProvider.GetService<ILayersService>()!,
            _serviceProvider.GetService<IDialogOpenService>()!,
            _localizationService,
            _serviceProvider.GetService<IViewsService>()!,
            _serviceProvider.GetService<IFoundLayerObjectsMapViewFabric>()!,
            _mapControlWrapper.GetMapExtent(),
            _serviceProvider.GetService<IMapSurferLayersProvider>()!
            );

        TrackService = new TrackService(
            _mapControlWrapper.MapControl,
            _serviceProvider.GetService<IUsersLocationService>()!,
            _currentUserProvider,
            _serviceProvider.GetService<ILogger<TrackService>>()!,
            _localizationService,
            _serviceProvider.GetService<ITimeService>()!
            );

        await RePaintTasks();
        // Tracking starts with the department users flagged Tracking, over the span from midnight
        // today to now.
        TrackService.InitializeFilter(_appDictionariesService.GetDepUsers().Where(w => w.Tracking).Select(x => new PerformerM(x)), null, DateTimeOffset.Now.Date, DateTimeOffset.Now);
    }

    /// <summary>
    /// obj tells whether the edit was saved. The task is fetched again, its old point is removed
    /// and the new one painted, and one count moves from the old stage to the new. For example, if
    /// old stage 3 had count 1 it drops to 0 and leaves the legend, while stage 5 gains one or is
    /// added with count 1.
    /// </summary>
    private async Task SavedEditTaskAction(bool obj, TaskM oldTask)
    {
        if (!obj) { return; }

        var editedTask = await _tasksService.GetTask(oldTask.Id);
        _mapControlWrapper.RemoveTask(oldTask.Id);

        var tp = new TaskPoint
        {
            AssignedStatus = editedTask.StatusId,
            Id = editedTask.TaskId,
            Lat = editedTask.Latitude,
            Lon = editedTask.Longitude,
            Title = editedTask.Title
        };

        DecrementStage(oldTask.IdStage);
        IncrementStage(tp.AssignedStatus);
        _mapControlWrapper.PaintTask(tp);

        _mapControlWrapper.DataHasChanged();

        // The details pane is reloaded only when the edited task is the one selected.
        if (_tasks.SelectedTask is not null && _tasks.SelectedTask.Task.Id == oldTask.Id)
        {
            await _tasks.ReloadSelectedTask();
        }
    }

    /// <summary>
    /// async void event handler. RePaintTasks catches its own exceptions.
    /// </summary>
    private async void MainFilterFilterChanged(object? sender, EventArgs e)
    {
        await RePaintTasks();
    }

    private async Task RePaintTasks()
    {
        _logger.LogDebug("RePaintTasks");

        // Each repaint gets its own token source. Cancelling the previous one makes that loop stop
        // at its next check.
        var repaintCts = new CancellationTokenSource();
        var progressTask = new UserTask(ProgressBarService, _localizationService["GetDataProcess"], repaintCts);

        try
        {
            ProgressBarService.AddUserTask(progressTask);
            lock (_locker)
            {
                _cts?.Cancel();
                _cts = repaintCts;
            }

            // The counts, map layer and legend are reset before the first page, so a repaint
            // always starts from empty.
            OnMapCount = 0;
            WithoutPointCount = 0;
            _mapControlWrapper.ClearTasksLayer();
            LegendItems.Clear();
            _legendItemsDictionary.Clear();

            // The page size is also the end test below. With 12,000 points, pages 1 and 2 return
            // 5,000 each and page 3 returns 2,000, which ends the loop. With exactly 10,000, a
            // third, empty page is fetched before stopping.
            var limit = 5000;

            var token = _cts.Token;
            var page = 1;
            while (true)
            {
                var list = await _tasks.GetPointsAsync(page, limit, false, token);

                // The check after the await keeps a superseded repaint from painting a late page
                // over the newer one's results.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                foreach (var item in list)
                {
                    // Points missing either coordinate are counted but neither painted nor added
                    // to the legend.
                    if (!item.Lat.HasValue || !item.Lon.HasValue)
                    {
                        WithoutPointCount++;
                        continue;
                    }

                    OnMapCount++;

                    IncrementStage(item.AssignedStatus);

                    _mapControlWrapper.PaintTask(item);
                }

                if (list.Count() < 5000)
                {
                    break;
                }

                page++;
            }

            // The progress entry is removed on normal exit, after a cancellation break, and in the
            // catch below.
            ProgressBarService.RemoveUserTask(progressTask);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in RePaintTasks");
            ProgressBarService.RemoveUserTask(progressTask);
        }

        // Runs even after an error, so the map and TotalLoaded show whatever was painted before
        // the failure.
        _mapControlWrapper.DataHasChanged();
        this.OnPropertyChanged(() => TotalLoaded);
    }

    /// <summary>
    /// A stage id missing from GetStages is skipped, so the legend totals can be lower than
    /// OnMapCount.
    /// </summary>
    private void IncrementStage(int stageId)
    {
        if (_legendItemsDictionary.ContainsKey(stageId))
        {
            _legendItemsDictionary[stageId].Count = _legendItemsDictionary[stageId].Count + 1;
        }
        else
        {
            var stageM = _appDictionariesService.GetStages().FirstOrDefault(x => x.Id == stageId);

            if (stageM is null)
            {
                return;
            }

            var countedItem = new CountedStage(stageM)
            {
                Count = 1
            };

            _legendItemsDictionary.Add(stageId, countedItem);
            LegendItems.Add(countedItem);
        }

        this.RaisePropertyChanged(nameof(LegendItems));
    }

    /// <summary>
    /// Unknown stage ids are ignored. A stage whose count reaches zero or below leaves both the
    /// list and the dictionary.
    /// </summary>
    private void DecrementStage(int stageId)
    {
        if (_legendItemsDictionary.ContainsKey(stageId))
        {
            _legendItemsDictionary[stageId].Count--;

            if (_legendItemsDictionary[stageId].Count <= 0)
            {
                LegendItems.Remove(_legendItemsDictionary[stageId]);
                _legendItemsDictionary.Remove(stageId);
            }
        }
    }

    /// <summary>
    /// SearchObjectInMap is created in Load right after this handler is attached. The found object
    /// opens only when search is enabled and at least one object was found. Errors are logged, not
    /// rethrown.
    /// </summary>
    private async void MapControlWrapTappedPointEvent(MapPoint point)
    {
        try
        {
            await SearchObjectInMap!.LoadFoundObjects(point);
            if (SearchObjectInMap.IsSearchEnabled && SearchObjectInMap.FoundObjectsOnMap.Count > 0)
            {
                SearchObjectInMap.OpenObject();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in MapControlWrapTappedPointEvent");
        }
    }
}
