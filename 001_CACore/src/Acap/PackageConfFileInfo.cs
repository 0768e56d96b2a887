/*
 * Holds values read from a package.conf file, passed in already extracted; nothing is parsed or
 * validated on construction. The three version parts are kept as strings and joined into a Version
 * only when ApplicationVersion is read. That getter falls back to 0.0 when the joined text does
 * not parse.
 */
using System;
using System.Linq;

namespace CA.Core.Acap
{
    /// <summary>
    /// Represents information extracted from the [package.conf] file.
    /// </summary>
    public class PackageConfFileInfo
    {
        /// <summary>
        /// Kept as raw text, which may be null, empty or non-numeric; ConcatenateVersionNumbers and
        /// the parse in ApplicationVersion handle each case.
        /// </summary>
        private readonly string applicationMajorVersion;
        private readonly string applicationMinorVersion;
        private readonly string applicationMicroVersion;

        public PackageConfFileInfo(string appName, string appType, string packageName, string applicationId, string applicationMajorVersion, string applicationMinorVersion, string applicationMicroVersion, string httpCgiPaths)
        {
            this.AppName = appName;
            this.AppType = appType;
            this.PackageName = packageName;
            this.ApplicationId = applicationId;
            this.HttpCgiPaths = httpCgiPaths;
            this.applicationMajorVersion = applicationMajorVersion;
            this.applicationMinorVersion = applicationMinorVersion;
            this.applicationMicroVersion = applicationMicroVersion;
        }

        /// <summary>
        /// Gets the application's friendly name extracted from [package.conf] generally corresponding 
        /// with the acc.spk file name but does not contain file extension.
        /// <example>
        /// For a [package.conf] from app [VMD2] app_name will be [VMD2-0-16] etc.
        /// </example>
        /// </summary>
        /// <value>
        /// The application's friendly name.
        /// </value>
        public string AppName { get; }

        /// <summary>
        /// Gets the type of application (idle, embeddedWM or application).
        /// </summary>
        /// <value>
        /// The type of application (idle, embeddedWM or application).
        /// </value>
        public string AppType { get; }

        /// <summary>
        /// Gets the name of the package extracted from [package.conf].
        /// </summary>
        /// <value>
        /// The name of the package extracted from [package.conf].
        /// </value>
        public string PackageName { get; }

        /// <summary>
        /// Gets the application identification extracted from [package.conf].
        /// </summary>
        /// <remarks>
        /// The ACAP specific application ID is in lower case.
        /// </remarks>
        /// <value>
        /// The application identification.
        /// </value>
        public string ApplicationId { get; }

        /// <summary>
        /// Gets the version of he application extracted from [package.conf] and concatenated from 
        /// data found in entries of APPLICATION_VERSION / APPLICATION_MAJOR_VERSION, APPLICATION_VERSION / APPLICATION_MINOR_VERSION 
        /// and APPLICATION_VERSION / APPLICATION_MICRO_VERSION.
        /// </summary>
        /// <value>
        /// The application version, or 0.0 if it cannot be parsed.
        /// </value>
        public Version ApplicationVersion
        {
            get
            {
                // Recomputed on each read, returning a new Version each time. Version needs at
                // least two parts, so major "1" alone fails to parse and gives 0.0. Parts "1" and
                // "2" give 1.2, and "1", "2", "3" give 1.2.3; text such as "1.2.beta" also fails.
                if (!Version.TryParse(this.ConcatenateVersionNumbers(), out var version))
                {
                    // 0.0 stands for both a missing and an unparseable version, so callers cannot
                    // tell those cases apart.
                    return new Version(0, 0) ;
                }

                return version;
            }
        }

        /// <summary>
        /// Gets the HTTP CGI paths  extracted from [package.conf]. If empty, do not send out any pages.
        /// </summary>
        /// <value>
        /// The HTTP CGI paths  extracted from [package.conf]. If empty, do not send out any pages.
        /// </value>
        public string HttpCgiPaths { get; }

        private string ConcatenateVersionNumbers()
        {
            // Without a major part there is no version at all, and the minor and micro parts are
            // ignored.
            if (string.IsNullOrWhiteSpace(this.applicationMajorVersion))
            {
                return string.Empty;
            }

            var appVersion = this.applicationMajorVersion;
            if (string.IsNullOrWhiteSpace(this.applicationMinorVersion))
            {
                // Micro is appended only after a minor part, so major "1", an empty minor and
                // micro "3" give "1", which then fails to parse.
                return appVersion;
            }

            appVersion += "." + this.applicationMinorVersion;

            if (string.IsNullOrWhiteSpace(this.applicationMicroVersion))
            {
                return appVersion;
            }

            // Parts are joined as given, without trimming.
            appVersion += "." + this.applicationMicroVersion;

            return appVersion;
        }
    }
}
