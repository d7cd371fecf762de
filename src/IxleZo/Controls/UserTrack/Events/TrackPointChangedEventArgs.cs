/*
 * Event payloads for track selection: a chosen TrackPoint, which may be null for no selection, or
 * a point's MapId, with Guid.Empty clearing the selection.
 */
using System;
using IxleZo.Controls.UserTrack.Models;

namespace IxleZo.Controls.UserTrack.Events;

internal class TrackPointChangedEventArgs : EventArgs
{
    public TrackPointChangedEventArgs(TrackPoint newTrackPoint)
    {
        NewTrackPoint = newTrackPoint;
    }

    public TrackPoint NewTrackPoint { get; }
}

internal class TrackPointSelectedEventArgs : EventArgs
{
    public TrackPointSelectedEventArgs(Guid mapId)
    {
        MapId = mapId;
    }

    public Guid MapId { get; }
}
