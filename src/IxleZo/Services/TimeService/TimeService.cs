/*
 * Serves the local system clock's current time and date through ITimeService.
 */
using System;

namespace IxleZo.Services.TimeService {
    class TimeService : ITimeService {
        public DateTime Now => DateTime.Now;
        public DateTime Today => DateTime.Today;
    }
}
