using System;

namespace FentaVan.RDS.Utils.DateTimeUtils
{
    public static class DateTimeConvert
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The UTC time that many milliseconds after the Unix epoch.
        /// </summary>
        public static DateTime TimeFromUnixTimeMs(long milliseconds)
        {
            return UnixEpoch.AddMilliseconds(milliseconds);
        }
    }
}
