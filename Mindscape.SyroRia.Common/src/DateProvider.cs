using System;
using System.Globalization;
using Mindscape.Elrolix.Common.Interfaces.Utilities;

namespace Mindscape.SyroRia.Common
{
    /// <summary>
    /// Times from the system clock.
    /// </summary>
    public class DateProvider : IDateProvider
    {
        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;

        public DateTime UnixEpoch => DateTime.UnixEpoch;

        /// <summary>
        /// A time of unspecified kind is taken to be UTC already.
        /// </summary>
        public DateTime Utc(DateTime dateTime)
        {
            return dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        }

        public DateTime Utc(string toParse)
        {
            return DateTime.Parse(toParse, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        public DateTime? Utc(DateTime? dateTime)
        {
            return dateTime.HasValue ? Utc(dateTime.Value) : (DateTime?)null;
        }

        /// <summary>
        /// A missing end is now; a missing start is one day (or maximumRange) before the end; a
        /// longer span is cut to maximumRange before the end.
        /// </summary>
        public void EnsureDateRangeWithDefaults(ref DateTime? dateFrom, ref DateTime? dateTo, TimeSpan? maximumRange = null)
        {
            dateTo = Utc(dateTo) ?? UtcNow;
            dateFrom = Utc(dateFrom) ?? dateTo.Value - (maximumRange ?? TimeSpan.FromDays(1));
            if (maximumRange.HasValue && dateTo.Value - dateFrom.Value > maximumRange.Value)
            {
                dateFrom = dateTo.Value - maximumRange.Value;
            }
        }

        public DateTime TruncateHours(DateTime dateTime)
        {
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0, dateTime.Kind);
        }

        public DateTime TruncateSeconds(DateTime dateTime)
        {
            return new DateTime(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerMinute, dateTime.Kind);
        }

        public DateTime TruncateMilliseconds(DateTime dateTime)
        {
            return new DateTime(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerSecond, dateTime.Kind);
        }

        /// <summary>
        /// Olson (IANA) ids are known to the runtime on every platform; an unknown id gives UTC
        /// unless raiseErrors is set.
        /// </summary>
        public TimeZoneInfo OlsonTimeZoneToTimeZoneInfo(string olsonTimeZoneId, bool raiseErrors = false)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(olsonTimeZoneId);
            }
            catch (Exception) when (!raiseErrors)
            {
                return TimeZoneInfo.Utc;
            }
        }
    }

    /// <summary>
    /// The one date provider the agent's workers share.
    /// </summary>
    public static class DateProviderFactory
    {
        public static IDateProvider Instance { get; } = new DateProvider();
    }
}
