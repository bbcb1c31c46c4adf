using System;

namespace JaldeNia
{
    public class UserFunctions
    {
        /// <summary>The id of this machine that the server knows the launcher by.</summary>
        public static string GetHardwareUid()
        {
            return UHWID.UHWIDEngine.AdvancedUid;
        }

        /// <summary>Seconds since 1970-01-01 UTC as local time, as file times are compared.</summary>
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixTimeStamp).ToLocalTime();
        }

        public static int CalculatePercent(long done, long total)
        {
            return (int)(done * 100 / total);
        }
    }
}
