/*
 * File and folder paths used across the product: logs, client and user settings, server and
 * component installation and data folders, database files, certificates-free configuration such as
 * the Log4Net config, and report output. Every member is annotated non-null, so callers need no
 * null checks on the returned paths.
 */
namespace CA.Core.ApplicationSettings
{
    using JetBrains.Annotations;

    public interface ILocations
    {
        [NotNull]
        string ServiceControlLogsFolderPathCurrentVersion { get; }

        [NotNull]
        string ApplicationAssemblyDirectory { get; }

        [NotNull]
        string ClientLogsFolderPathCurrentVersion { get; }

        [NotNull]
        string ClientDialogSettingsFilePathCurrentVersion { get; }

        [NotNull]
        string ClientSettingsFilePathCurrentVersion { get; }

        [NotNull]
        string HotkeySettingsFilePath { get; }

        [NotNull]
        string ClientSettingsFolderPathCurrentVersion { get; }

        [NotNull]
        string AxisPlayerFileName { get; }

        [NotNull]
        string FirmwareFilesFolderPath { get; }

        /// <summary>
        /// Takes an id and returns a settings file path for it. Argument and result are both
        /// non-null, and the method is marked pure, so calling it leaves the locations unchanged.
        /// </summary>
        [NotNull]
        [Pure]
        string GetUserAppSettingsFilePathCurrentVersion([NotNull] string id);

        [NotNull]
        string ServerLogsFolderPathCurrentVersion { get; }

        [NotNull]
        string InstallationLogFolderPathCurrentVersion { get; }

        [NotNull]
        string UnversionedServerApplicationPath { get; }

        [NotNull]
        string ServerDatabasesFilePath { get; }

        [NotNull]
        string FirebirdInternalFilePath { get; }

        [NotNull]
        string PostgreSqlDataPath { get; }

        [NotNull]
        string PostgreSqlInstallationPath { get; }

        [NotNull]
        string UserAppSettingsFolderPathCurrentVersion { get; }

        [NotNull]
        string LicenseAgreementFilePath { get; }

        [NotNull]
        string PrivatePrerecordedVideosDirectory { get; }

        [NotNull]
        string DatabaseMaintainerLogDirectory { get; }

        [NotNull]
        string ComponentFolderPath { get; }

        [NotNull]
        string ComponentInstalledFolderPath { get; }

        [NotNull]
        string DeviceTemplateDirectory { get; }

        /// <summary>
        /// Builds a product data path for a caller-given version string, where ProductDataPath has
        /// no version argument.
        /// </summary>
        [NotNull]
        [Pure]
        string CustomVersionedProductDataPath([NotNull] string versionString);

        [NotNull]
        string ComponentDataPath { get; }

        [NotNull]
        string ComponentInstallationPath { get; }

        [NotNull]
        string ServerInstallationPath { get; }

        [NotNull]
        string ProductDataPath { get; }

        /// <summary>
        /// The current user's local settings folder, given in two forms: with and without the
        /// version number.
        /// </summary>
        [NotNull]
        string CurrentWinUserLocalSettingsFolderPathWithVersionNumber { get; }

        [NotNull]
        string CurrentWinUserLocalSettingsFolderPath { get; }

        [NotNull]
        string Log4NetConfigPath { get; }

        [NotNull]
        string ServiceControlFilesPath { get; }

        [NotNull]
        string SystemReportFilesPath { get; }
    }
}
