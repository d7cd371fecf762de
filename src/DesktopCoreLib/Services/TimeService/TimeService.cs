/*
 * Returns the machine's local current date and time; Today has a zero time part.
 */
namespace DesktopCoreLib.Services.TimeService
{
    public class TimeService : ITimeService
    {
        public System.DateTime Now => System.DateTime.Now;
        public System.DateTime Today => System.DateTime.Today;
    }
}
