// Stand-in for ActiveMapLayersRestAPI.Helpers: time conversion for layer values (Unix milliseconds)
// and the map-layer server's error.
using System;
using System.Globalization;
using System.Net;

namespace ActiveMapLayersRestAPI.Helpers
{
    public static class TimeExtensions
    {
        public static long GetUnixTime(this DateTime dateTime) => new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds();

        public static DateTime ToLocalTimeFromMS(this long unixTimeMs) => DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMs).LocalDateTime;

        /// <summary>Reads a date value as the server sends it: Unix milliseconds or a date text.</summary>
        public static DateTime CurrentValueTime(this string value) =>
            long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ms) ? ms.ToLocalTimeFromMS() : DateTime.Parse(value, CultureInfo.CurrentCulture);

        public static DateTime StartOfWeek(this DateTime dateTime, DayOfWeek startOfWeek)
        {
            var diff = (7 + (dateTime.DayOfWeek - startOfWeek)) % 7;
            return dateTime.Date.AddDays(-diff);
        }

        public static DateTime StartOfMonth(this DateTime dateTime) => new(dateTime.Year, dateTime.Month, 1, 0, 0, 0, dateTime.Kind);

        public static DateTime StartOfYear(this DateTime dateTime) => new(dateTime.Year, 1, 1, 0, 0, 0, dateTime.Kind);
    }

    public class WebException : Exception
    {
        public WebException(HttpStatusCode statusCode, string message, string serverMessage = null) : base(message)
        {
            StatusCode = statusCode;
            ServerMessage = serverMessage ?? message;
        }

        public HttpStatusCode StatusCode { get; }
        public string ServerMessage { get; }
    }
}
