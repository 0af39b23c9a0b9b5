/*
 * Puts clock reads and date helpers behind an interface. It covers current local and UTC time, the
 * Unix epoch, UTC conversion from values and strings, filling a date range in place through ref
 * parameters, truncation, and time zone lookup by Olson id.
 */
using System;

namespace Mindscape.Elrolix.Common.Interfaces.Utilities
{
    public interface IDateProvider
    {
        DateTime Now { get; }
        DateTime UtcNow { get; }
        DateTime UnixEpoch { get; }
        DateTime Utc(DateTime dateTime);
        DateTime Utc(string toParse);
        DateTime? Utc(DateTime? dateTime);
        void EnsureDateRangeWithDefaults(ref DateTime? dateFrom, ref DateTime? dateTo, TimeSpan? maximumRange = null);
        DateTime TruncateHours(DateTime dateTime);
        DateTime TruncateSeconds(DateTime dateTime);
        DateTime TruncateMilliseconds(DateTime dateTime);
        TimeZoneInfo OlsonTimeZoneToTimeZoneInfo(string olsonTimeZoneId, bool raiseErrors = false);
    }
}
