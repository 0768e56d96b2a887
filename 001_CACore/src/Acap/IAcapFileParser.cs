/*
 * Reads package metadata from a file path, from raw bytes, or from a bundled package chosen by
 * type and architecture, where a false result means no version is returned.
 */
namespace CA.Core.Acap
{
    using System;
    using JetBrains.Annotations;

    public interface IAcapFileParser
    {
        [Pure]
        PackageConfFileInfo GetApplicationFileInfo([NotNull] string filePath);

        [Pure]
        PackageConfFileInfo GetApplicationFileInfo([NotNull] byte[] acapFileRawContent);

        [Pure]
        bool TryGetBundledFileVersion(AcapType acapType, AcapArchitecture acapArchitecture, out Version result);
    }
}
