/*
 * Formats a byte count for logs in the largest binary unit it fills, e.g. "1.5 MB".
 */
using System.Globalization;

namespace CA.Core.Text
{
    public static class DataSizeToString
    {
        public static string GetByteSizeText(long bytes)
        {
            (long unit, string name)[] units =
            {
                (DataSize.Terabyte, "TB"), (DataSize.Gigabyte, "GB"), (DataSize.Megabyte, "MB"), (DataSize.Kilobyte, "KB")
            };
            foreach (var (unit, name) in units)
            {
                if (Math.Abs(bytes) >= unit)
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1}", (double)bytes / unit, name);
                }
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} B", bytes);
        }
    }
}
