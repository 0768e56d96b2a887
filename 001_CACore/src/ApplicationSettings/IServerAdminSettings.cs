/*
 * Reads and writes server administration settings. Most getters return nullable values, so a
 * setting can come back absent rather than as zero or false, and IServerDefaultValues holds
 * matching defaults such as DefaultBackupCount. Only some settings have setters, and
 * IsAivTestOngoing and GetUseSnapshotCache return a plain bool.
 */
namespace CA.Core.ApplicationSettings
{
    using System;
    using JetBrains.Annotations;

    public interface IServerAdminSettings
    {
        /// <summary>
        /// IServerDefaultValues also defines MinBackupCount and MaxBackupCount for this backup
        /// count.
        /// </summary>
        int? GetBackupCount();

        string GetBackupDirectory();

        /// <summary>
        /// Hour and minute are separate values that together give a daily time, so 2 and 30 mean
        /// 02:30.
        /// </summary>
        int? GetDailyDatabaseJobsHour();

        int? GetDailyDatabaseJobsMinute();

        int? GetDatabaseServerType();

        int? GetDatabaseMaxPoolSize();

        int? GetDailyDeviceJobsHour();

        int? GetDailyDeviceJobsMinute();

        string GetCaCertificateId();

        void SetCaCertificateId(string caCertificateId);

        bool? GetRebootRequired();

        bool? GetIsFirewallConfigured();

        /// <summary>
        /// The port base and reverse proxy ports read here are written by the setters below, which
        /// take plain ints.
        /// </summary>
        int? GetPortNumberBase();

        int? GetReverseProxyPort();

        int? GetReverseProxyPortInternal();

        int? GetNumberOfTransactionsForWarning();

        string GetServerFriendlyName();

        int? GetNumberOfParallelUpgradeJobs();

        string GetLicensePortalUrlRoot();

        string GetRmrRoot();

        string GetAccwsRegion();

        string GetLicensePortalPublicUrl();

        string GetSiteDesignerUrl();

        string GetDefaultRecordingStorageDrive();

        int? GetBonjourPort();

        bool? GetAllowUnsupportedThirdPartyDevices();

        [Pure]
        void SetBackupCount(int backupCount);

        [Pure]
        void SetBackupDirectory([NotNull] string backupDirectory);

        [Pure]
        void SetRebootRequired(bool value);

        [Pure]
        void SetPortNumberBase(int port);

        [Pure]
        void SetReverseProxyPort(int port);

        [Pure]
        void SetReverseProxyPortInternal(int port);

        void SetIsAivTestOngoing(bool isAivTestOngoing);

        bool IsAivTestOngoing();

        void SetServerFriendlyName([NotNull] string serverFriendlyName);

        void SetIsFirewallConfigured(bool permissionToAddFirewallRules);

        /// <summary>
        /// These interval getters are nullable, while IServerDefaultValues has non-null TimeSpan
        /// values under the same names.
        /// </summary>
        [Pure]
        [CanBeNull]
        TimeSpan? GetErrorStatusRecheckInterval();

        [Pure]
        [CanBeNull]
        TimeSpan? GetHttpStatusRecheckInterval();

        [Pure]
        [CanBeNull]
        TimeSpan? GetMulticastRequestInterval();

        bool GetUseSnapshotCache();

        [Pure]
        [CanBeNull]
        int? GetParallelComponentInstallations();
    }
}
