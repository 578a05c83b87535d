/*
 * Converts a DateTime to whole seconds since the Unix epoch, dropping fractions.
 */
using System;

namespace SocialSDK {
    internal static class DateTimeUtil {

        // Unix时间戳(秒, UTC)
        public static long toUTP(DateTime time)
        {
            return new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeSeconds();
        }
    }
}
