/*
 * Pulls package fields out of package.conf text with one regular expression per key, taking the
 * first match of each. Only APPNAME and PACKAGENAME are required, and the other fields come back
 * null when absent.
 */
namespace CA.Core.Acap.Private
{
    using System.Text.RegularExpressions;

    internal class PackageConfFileParser : IPackageConfFileParser
    {
        /// <summary>
        /// Patterns built on word characters stop at the first non-word character, so
        /// APPMAJORVERSION="4" yields "4" and a value of "1.2" yields only "1".
        /// </summary>
        private const string AppNamePattern = "APPNAME=\"(?<name>\\w+)";
        private const string AppTypePattern = "APPTYPE=\"(?<name>\\w+)";
        /// <summary>
        /// Captures everything up to the closing quote, so spaces and punctuation are kept.
        /// </summary>
        private const string PkgNamePattern = "PACKAGENAME=\"(?<name>[^\"]*)";
        private const string AppIdPattern = "APPID=\"(?<name>\\w+)";
        private const string MajorVersionPattern = "APPMAJORVERSION=\"(?<name>\\w+)";
        private const string MinorVersionPattern = "APPMINORVERSION=\"(?<name>\\w+)";
        private const string MicroVersionPattern = "APPMICROVERSION=\"(?<name>\\w+)";
        /// <summary>
        /// Dots are also accepted, so a value such as "a.b" is captured whole.
        /// </summary>
        private const string HttpCgiPathsPattern = "HTTPCGIPATHS=\"(?<name>(\\w|[.])+)";

        public PackageConfFileInfo Parse(string fileContent)
        {
            return new PackageConfFileInfo(
                ExtractStringByPattern(fileContent, AppNamePattern, false),
                ExtractStringByPattern(fileContent, AppTypePattern, true),
                ExtractStringByPattern(fileContent, PkgNamePattern, false),
                ExtractStringByPattern(fileContent, AppIdPattern, true),
                ExtractStringByPattern(fileContent, MajorVersionPattern, true),
                ExtractStringByPattern(fileContent, MinorVersionPattern, true),
                ExtractStringByPattern(fileContent, MicroVersionPattern, true),
                ExtractStringByPattern(fileContent, HttpCgiPathsPattern, true));
        }

        private static string ExtractStringByPattern(string fileContents, string pattern, bool isOptional)
        {
            var regex = new Regex(pattern);
            var results = regex.Matches(fileContents);

            // When a key appears more than once, only its first occurrence is used.
            if (results.Count > 0)
            {
                return results[0].Groups["name"].ToString();
            }

            if (isOptional)
            {
                return null;
            }

            // A missing required field ends here, and AcapFileParser catches this exception and
            // retries the package as gzip.
            throw new AcapFileParseException("Name not found");
        }
    }
}
