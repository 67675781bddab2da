/*
 * Extension that turns a DateTime into whole Unix seconds.
 */
using System;

namespace EvleVia.Helpers
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public static long ConvertToUnixTimestamp(this DateTime date)
        {
            // ToUniversalTime treats Unspecified kinds as local time, and any fraction of a second
            // is dropped.
            return new DateTimeOffset(date.ToUniversalTime()).ToUnixTimeSeconds();
        }
    }
}
