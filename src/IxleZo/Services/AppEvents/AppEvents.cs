/*
 * Broadcasts named application events to OnSendedEvent subscribers and skips names that are
 * frozen. FreezeEvent and ThawEvent add a name to and remove it from a list that is checked on
 * every raise. The delayed overload collapses repeated calls into one raise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using DesktopCoreLib.Services.AppEvents;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxleZo.Services.AppEvents;

internal partial class AppEvents : IAppEvents
{
    private readonly ILogger<AppEvents> _logger;
    private readonly List<string> _freezedEvents;
    private readonly IServiceProvider _serviceProvider;
    private ConcurrentDictionary<string, DateTime> _delayEvents = [];

    public AppEvents(IServiceProvider serviceProvider)
    {
        _freezedEvents = new List<string>();
        _serviceProvider = serviceProvider;
        _logger = _serviceProvider.GetRequiredService<ILogger<AppEvents>>();
    }

    private bool IsFreezed(string eventName)
    {
        _logger.LogDebug($"IsFreezed: {eventName}");

        if (_freezedEvents.Contains(eventName))
            return true;
        else
            return false;
    }

    // Далее заморозка события

    public void FreezeEvent(string eventName)
    {
        _logger.LogDebug($"FreezeEvent: {eventName}");

        // Freezing twice adds the name only once, so a single ThawEvent always unfreezes it.
        if (!_freezedEvents.Contains(eventName))
            _freezedEvents.Add(eventName);
    }

    // Далее разморозка события
    public void ThawEvent(string eventName)
    {
        _logger.LogDebug($"ThawEvent: {eventName}");

        _freezedEvents.Remove(eventName);
    }

    public event EventHandler<string>? OnSendedEvent;

    public void CreateEvent(string eventName)
    {
        _logger.LogDebug($"CreateEvent: {eventName}");

        // Frozen events are dropped, not queued; thawing later does not replay them.
        if (!IsFreezed(eventName))
            OnSendedEvent?.Invoke(this, eventName);
    }

    public async Task CreateEvent(string eventName, int delayMilisecond = 0)
    {
        _logger.LogDebug($"CreateEvent: {eventName} delayMilisecond:{delayMilisecond}");

        var lastDate = DateTime.Now;
        if (delayMilisecond > 0)
        {
            // The update delegate keeps the stored time, so the first pending call owns the entry.
            // Later calls within its delay do not raise, e.g. calls at 0 ms and 100 ms with a 500
            // ms delay raise once, at about 500 ms.
            _delayEvents.AddOrUpdate(eventName, lastDate, (key, value) => value);
            await Task.Delay(delayMilisecond);
            if (_delayEvents.TryGetValue(eventName, out DateTime existDate) && lastDate == existDate)
            {
                CreateEvent(eventName);
                // Removing the entry after raising lets the next call start a new window.
                _delayEvents.TryRemove(eventName, out existDate);
            }
        }
        else
            CreateEvent(eventName);
    }
}
