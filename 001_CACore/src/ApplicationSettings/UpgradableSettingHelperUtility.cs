/*
 * Decides whether moving between two software versions counts as an upgrade: either the existing
 * version compares lower, or the existing major is nonzero and the current major is zero. For
 * example, 3.2 to 0.9 counts, while 3.2 to 3.2 does not.
 */
namespace CA.Core.ApplicationSettings
{
    public static class UpgradableSettingHelperUtility
    {
        public static bool IsUpgradingToNewerVersion(SoftwareVersion existingVersion, SoftwareVersion currentVersion)
        {
            return existingVersion < currentVersion || UpdatingFromOfficialReleaseToCurrentMain(existingVersion, currentVersion);
        }

        /// <remarks> Because CA Dev versions are 0.X.X, new versions get interpreted as lower then official versions </remarks>
        private static bool UpdatingFromOfficialReleaseToCurrentMain(SoftwareVersion existingVersion, SoftwareVersion currentVersion)
        {
            // Only the major parts matter here, so existing 3.x to current 0.x is true whatever
            // the minor numbers are.
            return existingVersion.Version.Major != 0 && currentVersion.Version.Major == 0;
        }
    }
}
