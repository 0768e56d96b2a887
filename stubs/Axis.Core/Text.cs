// Stand-in for the vendor library Axis.Core.Text (not served by any registry).
using System.Globalization;

namespace Axis.Core.Text
{
    public static class Txt
    {
        /// <summary>Formats the parts with the invariant culture and joins them.</summary>
        public static string I(params FormattableString[] parts) =>
            string.Concat(parts.Select(part => part.ToString(CultureInfo.InvariantCulture)));
    }
}
