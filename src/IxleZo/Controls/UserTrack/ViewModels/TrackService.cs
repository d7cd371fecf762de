/*
 * Keeps a track map layer, a time slider and a points list in step for one user and period. A
 * filter change reloads points from the location service; they are mapped, sorted by time and
 * pushed to all three views. A selection made in any one view is forwarded to the other two, and
 * the _selectedInMap flag stops the map's own selection from echoing back through the list
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CerebellumRestLib.Models.JSON.Entities.UserLocation;
using CerebellumRestLib.Queries.Providers.Abstract;
using CerebellumRestLib.Queries.Services.Abstract;
using IxleZo.Controls.UserTrack.Events;
using IxleZo.Controls.UserTrack.Models;
using IxleZo.ViewModels;
using DesktopCoreLib.Models.TaskModels;
using DesktopCoreLib.Services.LocalizationService;
using DesktopCoreLib.Services.TimeService;
using Mapsui.UI.Avalonia;
using Microsoft.Extensions.Logging;

namespace IxleZo.Controls.UserTrack.ViewModels;

internal class TrackService : ViewModelBase, IDisposable
{
    private readonly IUsersLocationService _geo4MeService;
    private readonly ICurrentUserProvider _currentUserProvider;
    private readonly ILogger<TrackService> _logger;
    private readonly SemaphoreSlim _reloadAsyncLock = new(1, 1);
    private readonly object _locker = new();
    private bool _selectedInMap;
    private bool _isLoading;
    private bool _reloadPending;
    private bool _isActive;
    private Guid _last;

    public TrackService(MapControl map,
        IUsersLocationService geo4MeService,
        ICurrentUserProvider currentUserProvider,
        ILogger<TrackService> logger,
        ILocalizationService ls,
        ITimeService timeService)
    {
        _geo4MeService = geo4MeService;
        _currentUserProvider = currentUserProvider;
        _logger = logger;
        SliderVM = new TrackSliderVM(ls);
        FilterVM = new TrackFilterVM(ls, timeService);
        MapLayer = new TrackMapLayer(map);
        PointsListVM = new TrackPointsVM();
        FilterVM.FilterChanged += FilterVMOnFilterChanged;
        SliderVM.CurrentValueChanged += SliderVMOnCurrentValueChanged;
        PointsListVM.CurrentValueChanged += PointsListVM_CurrentValueChanged;
        MapLayer.CurrentPointChanged += MapLayer_CurrentValueChanged;
        MapLayer.CurrentUserChanged += MapLayer_CurrentUserChanged;
    }

    public TrackFilterVM FilterVM { get; }
    public TrackSliderVM SliderVM { get; }
    public TrackMapLayer MapLayer { get; }
    public TrackPointsVM PointsListVM { get; }

    public bool IsLoading
    {
        get => _isLoading;
        set => OnPropertyChanged(ref _isLoading, value, () => IsLoading);
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            OnPropertyChanged(ref _isActive, value, () => IsActive);
            _ = ReloadTrackPointsAsync();
        }
    }

    public void Dispose()
    {
        FilterVM.FilterChanged -= FilterVMOnFilterChanged;
        SliderVM.CurrentValueChanged -= SliderVMOnCurrentValueChanged;
        PointsListVM.CurrentValueChanged -= PointsListVM_CurrentValueChanged;
        MapLayer.CurrentPointChanged -= MapLayer_CurrentValueChanged;
        MapLayer.CurrentUserChanged -= MapLayer_CurrentUserChanged;
    }

    public void InitializeFilter(IEnumerable<PerformerM> users, int? defaultUserId,
        DateTimeOffset startDateTimeOffset, DateTimeOffset endDateTimeOffset)
    {
        // Users are set before dates, so any FilterChanged raised while setting dates already sees
        // the chosen user.
        FilterVM.SetUsers(users, defaultUserId);
        if (FilterVM.RememberPeriod)
        {
            // The remembered values are nullable; if RememberPeriod is true while either is null,
            // the cast throws InvalidOperationException.
            FilterVM.SetDates((DateTimeOffset)FilterVM.RememberStartDateTimeOffset,
                (DateTimeOffset)FilterVM.RememberEndDateTimeOffset);
        }
        else
        {
            FilterVM.SetDates(startDateTimeOffset, endDateTimeOffset);
        }
    }

    public async Task ReloadTrackPointsAsync()
    {
        _logger.LogDebug("ReloadTrackPointsAsync");
        // If a reload is already holding the semaphore, this call returns at once instead of
        // queuing and only marks one further reload, so a burst of filter changes does not stack
        // up requests.
        if (_reloadAsyncLock.CurrentCount == 0)
        {
            _reloadPending = true;
            return;
        }

        try
        {
            await _reloadAsyncLock.WaitAsync();
            // The 300 ms pause runs while the semaphore is held, so filter changes arriving in
            // that window are dropped by the CurrentCount check above.
            await Task.Delay(300);
            _reloadPending = false;
            IsLoading = true;
            if (IsActive)
            {
                SetTrackPoints(await GetTrackPoints());
            }
            else
            {
                ResetTrackPoints();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ReloadTrackPointsAsync");
        }
        finally
        {
            IsLoading = false;
            _reloadAsyncLock.Release();
        }

        if (_reloadPending)
        {
            await ReloadTrackPointsAsync();
        }
    }

    private void MapLayer_CurrentUserChanged(object sender, Geo4MeUserSelectedEventArgs e)
    {
        _logger.LogDebug($"Select user: {e.UserId}");
        // Ids of zero or less, and ids not found in FilterVM.Users, leave the selected user
        // unchanged.
        if (e.UserId > 0)
        {
            var user = FilterVM.Users.FirstOrDefault(w => w.Id == e.UserId);
            if (user != null)
            {
                FilterVM.SelectedUser = user;
            }
        }
    }

    private void MapLayer_CurrentValueChanged(object sender, TrackPointSelectedEventArgs e)
    {
        _logger.LogDebug($"Select point: {e.MapId}");
        // While this flag is true, PointsListVM_CurrentValueChanged does nothing, so a point
        // chosen on the map is not redrawn or pushed to the slider a second time through the list.
        _selectedInMap = true;
        if (e.MapId != Guid.Empty)
        {
            var point = PointsListVM.TrackPoints.FirstOrDefault(w => w.MapId == e.MapId);
            // If no point has this MapId, point is null: the list selection is cleared and
            // SetSliderValue ignores the null.
            PointsListVM.SelectedPoint = point;
            SliderVM.SetSliderValue(point);
        }
        else
        {
            PointsListVM.SelectedPoint = null;
        }

        _selectedInMap = false;
    }

    private void PointsListVM_CurrentValueChanged(object sender, TrackPointChangedEventArgs e)
    {
        _logger.LogDebug($"Redraw track point: {e?.NewTrackPoint?.MapId}");
        // Only list changes that did not start on the map update the map and slider;
        // SetSliderValue raises nothing when the index is unchanged, which ends the slider–list
        // round trip.
        if (!_selectedInMap)
        {
            MapLayer.RedrawSelectedTrackPoint(e.NewTrackPoint);
            SliderVM.SetSliderValue(e.NewTrackPoint);
        }
    }

    private void SliderVMOnCurrentValueChanged(object sender, TrackPointChangedEventArgs eventArgs)
    {
        _logger.LogDebug($"Set slider value: {eventArgs?.NewTrackPoint?.MapId}");
        
        MapLayer.RedrawCurrentPoint(eventArgs.NewTrackPoint);
        PointsListVM.SetSelectPoint(eventArgs.NewTrackPoint);
    }

    /// <summary>
    /// The handler is async void, so the catch inside ReloadTrackPointsAsync is what keeps reload
    /// errors from escaping here.
    /// </summary>
    private async void FilterVMOnFilterChanged(object sender, EventArgs eventArgs)
    {
        if (sender is TrackFilterVM { IsValid: true })
        {
            await ReloadTrackPointsAsync();
        }
    }

    private void ResetTrackPoints()
    {
        _logger.LogDebug("Reset track points");
        MapLayer.RedrawTrack(new List<TrackPoint>());
        MapLayer.RedrawTrackPoints(new List<TrackPoint>());
        MapLayer.RedrawCurrentPoint(null);
        SliderVM.SetTrackPoints(new List<TrackPoint>());
        PointsListVM.SetTrackPoints(new List<TrackPoint>());
    }

    private void SetTrackPoints(TrackPoint[] trackPoints)
    {
        _logger.LogDebug($"Set track points. Count: {trackPoints.Length}");
        MapLayer.RedrawTrack(trackPoints);
        MapLayer.RedrawTrackPoints(trackPoints);
        // The earliest point becomes the current map point; for an empty array FirstOrDefault
        // gives null, so no current point is drawn.
        MapLayer.RedrawCurrentPoint(trackPoints.FirstOrDefault());
        SliderVM.SetTrackPoints(trackPoints);
        PointsListVM.SetTrackPoints(trackPoints);
    }

    private async Task<TrackPoint[]> GetTrackPoints()
    {
        _logger.LogDebug("GetTrackPoints");
        if (FilterVM.SelectedUser == null)
        {
            // With no user selected, or when the service call throws, an empty array is returned
            // and the views are cleared.
            return Array.Empty<TrackPoint>();
        }

        var userId = FilterVM.SelectedUser.Id;
        var start = FilterVM.StartDateTimeOffset;
        var end = FilterVM.EndDateTimeOffset;
        UserTrackPoint[] points;
        try
        {
            points = await _geo4MeService.GetUserTrack(userId, start, end);
        }
        catch (Exception)
        {
            return Array.Empty<TrackPoint>();
        }

        // Sorting by time puts the earliest point at index 0, which the slider uses as its start
        // position.
        return points.Select(MapPoint).OrderBy(x => x.PointDateTime).ToArray();
    }

    private TrackPoint MapPoint(UserTrackPoint point)
    {
        // The Unix seconds become a UTC offset that is then shown in local time, e.g. 86400
        // becomes 1970-01-02 00:00 UTC before conversion.
        return new TrackPoint(FromUnixTimeSeconds(point.Date).ToLocalTime(), point.Lat, point.Lon,
            point.Address, point.Control, point.Distance);
    }

    private DateTimeOffset FromUnixTimeSeconds(long seconds)
    {
        var dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return new DateTimeOffset(dtDateTime.AddSeconds(seconds));
    }
}
