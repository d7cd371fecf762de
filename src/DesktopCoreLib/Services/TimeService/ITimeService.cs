using System;

namespace DesktopCoreLib.Services.TimeService
{
    /// <summary>
    /// Даёт текущую дату и время в локальной временной зоне.
    /// </summary>
    /// <remarks>Тестируемая обёртка над DateTime.</remarks>
    public interface ITimeService
    {
        /// <summary>
        /// Inject this instead of reading DateTime.Now so tests can fix the current time.
        /// </summary>
        DateTime Now { get; }
        DateTime Today { get; }
    }
}
