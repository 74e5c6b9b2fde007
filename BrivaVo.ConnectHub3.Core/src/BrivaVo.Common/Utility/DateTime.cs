/*
 * Date-time text format shared by the local tables and the cloud: ISO-8601 to the second with the
 * UTC offset, e.g. "2025-01-31T09:05:00+09:00". The class name shadows System.DateTime in files
 * that import this namespace, so those files write System.DateTime explicitly.
 */
using System.Globalization;

namespace BrivaVo.Common.Utility
{
    public static class DateTime
    {
        public static string DatetimeStrFormat(DateTimeOffset value)
        {
            return value.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }
    }
}
