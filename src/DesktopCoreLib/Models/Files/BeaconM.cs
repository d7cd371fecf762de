/*
 * Wraps a beacon for display and tracks whether it matches a beacon from a parent set. A beacon
 * built as a parent starts as NotFind, exposes its own signal as ParentRssi and hides Rssi; any
 * other beacon starts as NewBeacon until SetParentBeacons runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CerebellumRestLib.Models.JSON.Entities;

namespace DesktopCoreLib.Models.Files
{
    public class BeaconM
    {
        private readonly Beacon _beacon;
        private readonly bool _parentBeacon;

        private EBeaconStatus _status;
        private double? _parentRssi;

        public BeaconM(Beacon beacon, bool parentBeacon = false)
        {
            _beacon = beacon;
            _parentBeacon = parentBeacon;

            if (_parentBeacon)
            {
                _parentRssi = _beacon.Rssi;
                _status = EBeaconStatus.NotFind;
            }
            else
            {
                _status = EBeaconStatus.NewBeacon;
            }
        }

        public string UUID => _beacon.UUID;

        public int Major => _beacon.Major;

        public int Minor => _beacon.Minor;

        public double? Rssi => _parentBeacon ? null : _beacon.Rssi;

        public double? ParentRssi => _parentRssi;

        public double Distance => _beacon.Distance;
        public EBeaconStatus Status => _status;

        public Beacon GetModel() => _beacon;

        /// <summary>
        /// Matches by UUID while ignoring case and surrounding spaces, and takes the first hit: a
        /// match sets Find and copies its Rssi as ParentRssi, while no match sets NewBeacon and
        /// keeps any earlier ParentRssi.
        /// </summary>
        public void SetParentBeacons(IEnumerable<Beacon> beacons)
        {
            var item = beacons.FirstOrDefault(w => w.UUID.ToLower().Trim() == _beacon.UUID.ToLower().Trim());

            if (item != null)
            {
                _status = EBeaconStatus.Find;
                _parentRssi = item.Rssi;
            }
            else
            {
                _status = EBeaconStatus.NewBeacon;
            }
        }
    }
}
