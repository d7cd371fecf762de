/*
 * Holds the control points shown in the list, newest first, together with the selected one; every
 * assignment to SelectedPoint raises CurrentValueChanged, so both loading and selecting points
 * notify listeners.
 */
using IxleZo.ViewModels;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using IxleZo.Controls.UserTrack.Models;
using System;
using IxleZo.Controls.UserTrack.Events;
using System.Linq.Expressions;
using DynamicData;
using ReactiveUI;

namespace IxleZo.Controls.UserTrack.ViewModels
{
  internal class TrackPointsVM : ViewModelBase
  {
    private TrackPoint _selectedPoint;

    public ObservableCollection<TrackPoint> TrackPoints { get; } = new();
    public TrackPoint SelectedPoint
    {
      get => _selectedPoint;
      set
      {
        this.OnPropertyChanged(ref _selectedPoint, value, () => SelectedPoint);

        OnCurrentValueChanged();
      }
    }

    public event EventHandler<TrackPointChangedEventArgs> CurrentValueChanged;

    public void SetTrackPoints(
      IEnumerable<TrackPoint> trackPoints)
    {
      if (trackPoints == null)
      {
        throw new ArgumentNullException(nameof(trackPoints));
      }

      TrackPoints.Clear();

      // Clearing the selection first notifies listeners with null before the new list is filled.
      SelectedPoint = null;

      var lstTrackPoints = trackPoints.Where(x => x.IsControlPoint)
        .OrderByDescending(w => w.PointDateTime);

      TrackPoints.AddRange(lstTrackPoints);

      // The list is sorted by descending time, so LastOrDefault selects the oldest control point,
      // or null when there are none.
      SelectedPoint = TrackPoints.LastOrDefault();

      this.RaisePropertyChanged(nameof(TrackPoints));
    }

    public void SetSelectPoint(
      TrackPoint newTrackPoint)
    {
      if (newTrackPoint == null)
      {
        return;
      }

      if (SelectedPoint?.MapId != newTrackPoint.MapId)
      {
        // The same items are removed and re-added in the same order, so bound views receive a
        // reset before the new selection is set; a MapId with no match leaves SelectedPoint null.
        var trackPoints = TrackPoints.ToList();

        TrackPoints.Clear();

        TrackPoints.AddRange(trackPoints);

        SelectedPoint = TrackPoints.FirstOrDefault(w => w.MapId == newTrackPoint.MapId);
      }
    }

    protected virtual void OnCurrentValueChanged()
    {
      CurrentValueChanged?.Invoke(this,
        new TrackPointChangedEventArgs(SelectedPoint));
    }
  }
}
