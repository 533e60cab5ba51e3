/*
 * Converts between DateTime values and whole seconds since the Unix epoch in UTC.
 */
namespace SoundFingerprinting.Alsavio.Tools
{
    using System;

    public static class EpochConverter
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnixEpochTime(this DateTime dateTime)
        {
            // Local times are shifted to UTC, Unspecified ones count as UTC, and the cast drops
            // fractional seconds.
            var timeInterval = ((dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime) - Epoch).TotalSeconds;
            return (long)timeInterval;
        }

        public static DateTime FromUnixEpoch(this long epoch)
        {
            return Epoch.AddSeconds(epoch);
        }
    }
}
