/*
 * Maps a slider index to a position in the current track-point array. Setting the index raises
 * CurrentValueChanged with the point at that index, or null when the index is past the end.
 * SetTrackPoints replaces the array and resets the slider to 0, and SetSliderValue moves the
 * slider to match a point chosen elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxleZo.Controls.UserTrack.Events;
using IxleZo.Controls.UserTrack.Models;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;

namespace IxleZo.Controls.UserTrack.ViewModels;

internal class TrackSliderVM : ViewModelBase
{
    private int _currentSliderValue;
    private TrackPoint[] _trackPoints;
    private int _maxValue;
    private readonly ILocalizationService _localizationService;
    
    public TrackSliderVM(ILocalizationService localizationService)
    {
        _localizationService = localizationService;
    }

    public int CurrentSliderValue
    {
        get => _currentSliderValue;
        set
        {
            OnPropertyChanged(ref _currentSliderValue, value, () => CurrentSliderValue);
            OnPropertyChanged(() => ToolTip);
            // The event fires on every assignment, even when the value is unchanged, so callers
            // that only want to follow another view go through SetSliderValue.
            OnCurrentValueChanged();
        }
    }

    public int MaxValue
    {
        get => _maxValue;
        set => OnPropertyChanged(ref _maxValue, value, () => MaxValue);
    }

    public string ToolTip => !IsCorrectIndex(CurrentSliderValue)
        ? _localizationService.Loc("NoData")
        : _trackPoints[CurrentSliderValue].PointDateTime.ToString("HH:mm dd.MM.yyyy");

    public bool HasData => _trackPoints != null && _trackPoints.Any();
    
    public event EventHandler<TrackPointChangedEventArgs> CurrentValueChanged;
    
    public void SetTrackPoints(IEnumerable<TrackPoint> trackPoints)
    {
        if (trackPoints == null)
        {
            throw new ArgumentNullException(nameof(trackPoints));
        }

        _trackPoints = trackPoints.ToArray();
        // An empty track gives MaxValue -1; with 5 points it gives 4.
        MaxValue = _trackPoints.Length - 1;
        // Resetting to 0 always raises CurrentValueChanged, carrying the first point or null when
        // the track is empty.
        CurrentSliderValue = 0;
        OnPropertyChanged(()=>HasData);
    }

    public void SetSliderValue(TrackPoint currentTrackPoint)
    {
        if (currentTrackPoint != null)
        {
            // Array.IndexOf compares by reference here, so the argument must be the same instance
            // stored by SetTrackPoints.
            var currentIndex = Array.IndexOf(_trackPoints, currentTrackPoint);
            if (IsCorrectIndex(currentIndex))
            {
                // Skipping an equal index prevents a loop between the slider and the points list
                // as each echoes the other's selection.
                if (CurrentSliderValue != currentIndex)
                {
                    CurrentSliderValue = currentIndex;
                }
            }
        }
    }

    private bool IsCorrectIndex(int index)
    {
        // Only the upper bound is checked: index 0 on an empty array fails, so ToolTip shows the
        // NoData text.
        return _trackPoints != null && _trackPoints.Length > index;
    }

    protected virtual void OnCurrentValueChanged()
    {
        var selectedPoint = IsCorrectIndex(CurrentSliderValue) ? _trackPoints[CurrentSliderValue] : null;
        CurrentValueChanged?.Invoke(this, new TrackPointChangedEventArgs(selectedPoint));
    }
}
