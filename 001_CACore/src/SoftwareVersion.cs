/*
 * A software or firmware version read from text such as "5.50.1" or "10.12.0_beta". The leading
 * numeric parts form Version; text that does not start with at least a major number is not valid.
 * Versions compare by their numeric parts only.
 */
using System.Text.RegularExpressions;

namespace CA.Core
{
    public class SoftwareVersion : IComparable<SoftwareVersion>
    {
        private static readonly Regex VersionPattern = new(@"^\s*(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:\.(\d+))?");

        public SoftwareVersion(string version)
        {
            Match match = VersionPattern.Match(version ?? string.Empty);
            IsVersionValid = match.Success;
            Version = IsVersionValid
                ? new Version(
                    int.Parse(match.Groups[1].Value),
                    Part(match.Groups[2]),
                    Part(match.Groups[3]),
                    Part(match.Groups[4]))
                : new Version(0, 0);
        }

        public SoftwareVersion(string major, string minor, string productInfo)
            : this(major + "." + minor)
        {
            ProductInfo = productInfo;
        }

        public Version Version { get; }

        public bool IsVersionValid { get; }

        public string ProductInfo { get; }

        public static bool operator <(SoftwareVersion left, SoftwareVersion right) => left.CompareTo(right) < 0;

        public static bool operator >(SoftwareVersion left, SoftwareVersion right) => left.CompareTo(right) > 0;

        public static bool operator <=(SoftwareVersion left, SoftwareVersion right) => left.CompareTo(right) <= 0;

        public static bool operator >=(SoftwareVersion left, SoftwareVersion right) => left.CompareTo(right) >= 0;

        public int CompareTo(SoftwareVersion other) => Version.CompareTo(other?.Version);

        public override string ToString() => Version.ToString();

        private static int Part(Group group) => group.Success ? int.Parse(group.Value) : 0;
    }
}
