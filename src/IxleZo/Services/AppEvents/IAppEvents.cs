/*
 * Declares named app events: CreateEvent takes a name, or a name and a delay in milliseconds with
 * a Task to await; FreezeEvent and ThawEvent take a name; OnSendedEvent hands subscribers a
 * string.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Concurrent;

namespace IxleZo.Services.AppEvents
{
    internal interface IAppEvents
    {
        void FreezeEvent(string eventName);
        void ThawEvent(string event_Name);
        void CreateEvent(string eventName);
        Task CreateEvent(string eventName, int delayMilisecond);
        event EventHandler<string> OnSendedEvent;
    }
}
