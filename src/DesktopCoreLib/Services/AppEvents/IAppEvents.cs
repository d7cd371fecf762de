using System;
using System.Threading.Tasks;

namespace DesktopCoreLib.Services.AppEvents
{
    /// <summary>
    /// Named events with a pause switch: a frozen name stops being broadcast until ThawEvent is
    /// called with the same name.
    /// </summary>
    public interface IAppEvents
    {
        /// <summary>
        /// Останавливает транслирование события
        /// </summary>
        /// <param name="eventName">Имя события</param>
        void FreezeEvent(string eventName);

        /// <summary>
        /// Возобновляет транслирование события
        /// </summary>
        void ThawEvent(string event_Name);

        /// <summary>
        /// Передает пустое событие подписчикам указанного события
        /// </summary>
        void CreateEvent(string eventName);
        /// <summary>
        /// Awaitable variant that raises the event after delayMilisecond milliseconds.
        /// </summary>
        Task CreateEvent(string eventName, int delayMilisecond);

        event EventHandler<string> OnSendedEvent;
    }
}
