/*
 * Carries a user id picked on the map; TrackService ignores non-positive ids.
 */
using System;

namespace IxleZo.Controls.UserTrack.Events;

internal class Geo4MeUserSelectedEventArgs : EventArgs
{
    public Geo4MeUserSelectedEventArgs(int userId)
    {
        UserId = userId;
    }

    public int UserId { get; }
}
