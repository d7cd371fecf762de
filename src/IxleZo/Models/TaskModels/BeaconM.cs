/*
 * Wraps a Beacon record and tracks a status and a parent signal strength. A beacon built as a
 * parent starts with status Parent and copies its own Rssi into ParentRssi. Any other beacon
 * starts UnConfigured. SetParentBeacons then looks for this beacon's UUID in a list and sets the
 * status to Online or UnConfigured.
 */
using System.Linq;
using CerebellumRestLib.Models.JSON.Entities;
using DesktopCoreLib.Models.Files;
namespace IxleZo.Models.TaskModels;
public class BeaconM
{
    private readonly Beacon _beacon;
    private EBeaconStatus _status;
    private double? _parentRssi;
    private bool _parentBeacon;

    public BeaconM(Beacon beacon, bool parentBeacon = false)
    {
        _beacon = beacon;
        _parentBeacon = parentBeacon;
        if (_parentBeacon)
        {
            _parentRssi = _beacon.Rssi;
            _status = EBeaconStatus.Parent;
        }
        else
        {
            _status = EBeaconStatus.UnConfigured;
        }
    }

    public string UUID => _beacon.UUID;

    public int Major => _beacon.Major;

    public int Minor => _beacon.Minor;

    public double? Rssi
    {
        get
        {
            // A parent beacon reports its signal only through ParentRssi, so its Rssi is null.
            return _parentBeacon ? null : _beacon.Rssi;
        }
    }
    public double? ParentRssi => _parentRssi;

    public EBeaconStatus Status => _status;

    public Beacon GetModel()
    {
        return _beacon;
    }

    public void SetParentBeacons(IEnumerable<Beacon> beacons)
    {
        // Both UUIDs are lowercased and trimmed before comparing, so " ABC" matches "abc". If
        // several entries match, the first one wins.
        var parentBeacon = beacons.FirstOrDefault(w=>w.UUID.ToLower().Trim() == _beacon.UUID.ToLower().Trim());
        if (parentBeacon is not null)
        {
            _status = EBeaconStatus.Online;
            _parentRssi = parentBeacon.Rssi;
        }
        else
        {
            // ParentRssi is left as it was, so a value from an earlier match or from construction
            // remains.
            _status = EBeaconStatus.UnConfigured;
        }
    }
}
