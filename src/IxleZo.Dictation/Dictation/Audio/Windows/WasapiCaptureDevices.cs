using NAudio.CoreAudioApi;

namespace Dictation.Audio.Windows;

/// <summary>Enumerates Windows microphone endpoints for settings UI.</summary>
public static class WasapiCaptureDevices
{
    public sealed record Entry(string Id, string Name);

    /// <summary>Active capture endpoints (id is the MMDevice ID for WasapiCapture).</summary>
    public static IReadOnlyList<Entry> ListActiveCaptureDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        var list = new List<Entry>(devices.Count);
        for (var i = 0; i < devices.Count; i++)
        {
            var device = devices[i];
            list.Add(new Entry(device.ID, device.FriendlyName));
        }

        return list;
    }
}
