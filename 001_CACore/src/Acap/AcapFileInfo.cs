/*
 * Immutable record of one downloadable file for an add-on application: the target architecture,
 * the download location and the name the file should have locally. The constructor stores the
 * values without checks, so a null download URL and file name are accepted, and AcapInfoFactory
 * creates exactly such an entry for a local file.
 */
using System;

namespace CA.Core.Acap
{
    /// <summary>
    /// Holds all the information to download an ACAP application or part of an ACAP application.
    /// </summary>
    /// <remarks>One or more required AcapFileInfo could be collected into a collections to hold what a complete ACAP DLL consists of.</remarks>
    /// <remarks>Will be first half empty when publish event is selected. The Acap archive name will be filled in via property.</remarks>
    public class AcapFileInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AcapFileInfo"/> class.
        /// </summary>
        /// <param name="architecture">The architecture.</param>
        /// <param name="downloadUri">Url to download from.</param>
        /// <param name="fileName">The name of the file to be downloaded, when file was downloaded the file could be renamed to include part of the original file name.</param>
        public AcapFileInfo(AcapArchitecture architecture, Uri downloadUri, string fileName)
        {
            // There is no validation here, so callers reading DownloadUrl or FileName must handle
            // null.
            Architecture = architecture;
            DownloadUrl = downloadUri;
            FileName = fileName;
        }

        /// <summary>
        /// Gets the architecture.
        /// </summary>
        /// <value>
        /// The architecture.
        /// </value>
        public AcapArchitecture Architecture { get; }

        /// <summary>
        /// Gets the download URL.
        /// </summary>
        /// <value>
        /// The download URL.
        /// </value>
        public Uri DownloadUrl { get; }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        /// <value>
        /// The name of the file.
        /// </value>
        /// <remarks>
        /// The file name could probably be different then that pointed to by the DownloadURL, this is the name expected to be set when the file is downloaded.
        /// </remarks>
        public string FileName { get; }
    }
}
