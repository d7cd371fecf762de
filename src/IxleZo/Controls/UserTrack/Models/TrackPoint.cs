/*
 * Holds one immutable track position with its local timestamp, coordinates, address, control flag
 * and distance. Each instance gets a fresh MapId, which TrackService uses to match a map selection
 * back to a list point. Reloading the same data produces new ids.
 */
using System;

namespace IxleZo.Controls.UserTrack.Models;

internal class TrackPoint
{
    private readonly Guid _mapId;

    public TrackPoint(DateTimeOffset pointDateTime, double latitude, double longitude, string address, bool control, double distance)
    {
        PointDateTime = pointDateTime;
        Latitude = latitude;
        Longitude = longitude;
        Address = address;
        IsControlPoint = control;
        Distance = distance;
        _mapId = Guid.NewGuid();
    }

    public DateTimeOffset PointDateTime { get; }
    public double Latitude { get; }
    public double Longitude { get; }
    public string Address { get; }
    public bool IsControlPoint { get; }
    public double Distance { get; }
    public Guid MapId => _mapId;
}
