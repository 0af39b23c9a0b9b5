/*
 * Converts between Windows performance-counter ticks and microseconds. The counter frequency, in
 * ticks per second, comes from QueryPerformanceFrequency in Kernel32 and is cached in a static
 * field on first use. Overloads without a frequency argument use the cached value, and the others
 * take it from the caller.
 */
using System.Runtime.InteropServices;
using Mindscape.Elrolix4Net.Attributes;

namespace Mindscape.Elrolix.APM.Utilities
{
    [DoNotProfile]
    public class TimeUtils
    {
        /// <summary>
        /// Zero means the frequency has not been queried yet.
        /// </summary>
        private static long _frequency;
        public const long NumberOfMicrosecondsInSecond = 1000000;

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        private static void EnsureFrequency()
        {
            if (_frequency == 0)
                QueryPerformanceFrequency(out _frequency);
        }

        public static long GetFrequency()
        {
            EnsureFrequency();
            return _frequency;
        }

        public static long DifferenceInMicroseconds(long timeOne, long timeTwo)
        {
            return DifferenceInMicroseconds(timeOne, timeTwo, GetFrequency());
        }

        /// <summary>
        /// Uses integer arithmetic, truncated toward zero: at 10,000,000 ticks per second, a
        /// difference of 25 ticks gives 25 * 1,000,000 / 10,000,000 = 2. frequency must be non-zero
        /// here, because this overload has no fallback.
        /// </summary>
        public static long DifferenceInMicroseconds(long timeOne, long timeTwo, long frequency)
        {
            return ((timeOne - timeTwo) * NumberOfMicrosecondsInSecond) / frequency;
        }

        public static long ConvertToMicroseconds(long ticks)
        {
            return ConvertToMicroseconds(ticks, GetFrequency());
        }

        /// <summary>
        /// Zero ticks returns 0 before any lookup, and a frequency of 0 falls back to the cached
        /// value. Dividing as a double first keeps the numbers small: 25 ticks at 10,000,000 per
        /// second is 2.5 microseconds, cast down to 2.
        /// </summary>
        public static long ConvertToMicroseconds(long ticks, long frequency)
        {
            if (ticks == 0)
                return 0;
            
            if (frequency == 0)
            {
                EnsureFrequency();
                frequency = _frequency;
            }
            return (long)((ticks / (double)frequency) * NumberOfMicrosecondsInSecond);
        }

        public static long ConvertToTicks(long microseconds)
        {
            return ConvertToTicks(microseconds, GetFrequency());
        }

        /// <summary>
        /// Reverses the conversion in integer arithmetic: 3 microseconds at 10,000,000 per second
        /// gives 30 ticks.
        /// </summary>
        public static long ConvertToTicks(long microseconds, long frequency)
        {
            return microseconds * frequency / NumberOfMicrosecondsInSecond;
        }

        /// <summary>
        /// Converts duration in microseconds to the number of timestamp difference.
        /// The number is the exact amount of a difference between two timestamp-s to mimic the given duration
        /// </summary>
        /// <param name="micros">a duration in microseconds</param>
        /// <returns>the number of  timestamp difference</returns>
        public static long MicrosecondsToTimestampDelta(long micros)
        {
            // Fills the cache the same way EnsureFrequency does, then applies the ConvertToTicks
            // formula.
            if (_frequency == 0)
                QueryPerformanceFrequency(out _frequency);

            return micros * _frequency / NumberOfMicrosecondsInSecond;
        }
    }
}
