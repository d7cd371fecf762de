using System;

namespace ReportGeneratorLibrary.Services
{
    public class SystemTime
    {
        /// <summary>
        /// Shared across all instances and threads; DateTime.MinValue means no override is set, so
        /// that value itself cannot be used as an override.
        /// </summary>
        static DateTime _date;

        DateTime _initDate;

        public SystemTime(int year, int month, int day)
        {
            _initDate = new DateTime(year, month, day);
        }

        /// <summary>
        /// Installs the custom date and time for testing purposes.
        /// </summary>
        /// <param name="custom">A custom date and time used for all operations.</param>
        public static void Set(DateTime custom)
        {
            _date = custom;
        }


        /// <summary>
        /// Disables the custom date and time used for testing purposes
        /// and restores the use of the system clock.
        /// </summary>
        public static void Reset()
        {
            _date = DateTime.MinValue;
        }


        /// <summary>
        /// Retrieves the current local date and time.
        /// </summary>
        public static DateTime Now
        {
            get
            {
                if (_date != DateTime.MinValue)
                {
                    return _date;
                }
                return DateTime.Now;
            }
        }


        /// <summary>
        /// Gets the current local date.
        /// </summary>
        public static DateTime Today
        {
            get
            {
                if (_date != DateTime.MinValue)
                {
                    // The override is returned as is, with its time part, not truncated to
                    // midnight.
                    return _date;
                }
                return DateTime.Today;
            }
        }

        /// <summary>
        /// Uses the constructor date, not Now; for example 2020-01-31 plus one month gives
        /// 2020-02-29.
        /// </summary>
        public DateTime AddMonths(int months)
        {
            return _initDate.AddMonths(months);
        }
    }
}
