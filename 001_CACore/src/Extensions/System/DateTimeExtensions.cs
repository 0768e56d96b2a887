using System.Globalization;

namespace CA.Core.Extensions.System;

public static class DateTimeExtensions
{
    /// <summary>
    /// Formats the time with all its fractional digits and its offset, for log lines.
    /// </summary>
    public static string ToDetailedString(this DateTime time) => time.ToString("O", CultureInfo.InvariantCulture);
}
