/*
 * Console logging helpers, plus a converter that uses reflection to shift an object's DateTime
 * properties between UTC and a given time zone.
 */
using System;
using System.Linq;

namespace BMS.Utils
{
    public class BmsLogger
    {
        public enum Level { INFO, ERROR }

        private string prefix;

        public BmsLogger(string prefix)
        {
            this.prefix = prefix;
        }

        public void LogError(string message)
        {
            LogFormat(Level.ERROR, "{0}", message);
        }

        public void LogFormat(Level level, string format, params object[] args)
        {
            // Prints prefix, level name and formatted text, so LogError("x") with prefix P writes
            // P ERROR x; the tests search console output for such text.
            Console.WriteLine("{0} {1} {2}", prefix, level, string.Format(format, args));
        }
    }

    public static class Tracer
    {
        public static void TraceException(Exception ex)
        {
            Console.WriteLine("Exception: {0}", ex);
        }
    }

    public static class TimeZoneUtil
    {
        /// <summary>Moves every DateTime property of obj from UTC into zone, or back to UTC when toUtc is true.</summary>
        public static void ConvertObjectDates(object obj, bool toUtc, TimeZoneInfo zone)
        {
            foreach (var property in obj.GetType().GetProperties().Where(p => p.PropertyType == typeof(DateTime) && p.CanWrite))
            {
                // The stored Kind is overwritten, not trusted: going to UTC the value is read as
                // wall time in zone, coming from UTC it is read as UTC; e.g. 12:00 UTC into a zone
                // at UTC−5 gives 07:00.
                DateTime date = DateTime.SpecifyKind((DateTime)property.GetValue(obj), toUtc ? DateTimeKind.Unspecified : DateTimeKind.Utc);
                property.SetValue(obj, toUtc ? TimeZoneInfo.ConvertTimeToUtc(date, zone) : TimeZoneInfo.ConvertTimeFromUtc(date, zone));
            }
        }
    }
}
