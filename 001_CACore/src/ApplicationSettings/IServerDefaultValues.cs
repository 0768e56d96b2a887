/*
 * Default values and limits for server settings: discovery, backups, daily job times, database
 * paths and type, reverse proxy and remoting ports, firmware upgrade batching, status recheck
 * intervals and report naming. Unlike IServerAdminSettings, the value-type members here are not
 * nullable.
 */
namespace CA.Core.ApplicationSettings
{
    using System;
    using System.Collections.Generic;
    using JetBrains.Annotations;

    public interface IServerDefaultValues
    {
        int DefaultBonjourPort { get; }

        bool DefaultUseBonjourDiscovery { get; }

        bool DefaultUseWebServicesDiscovery { get; }

        int DefaultBackupCount { get; }

        [NotNull]
        string DefaultDatabaseBackupDir { get; }

        int DefaultDailyDatabaseJobsHour { get; }

        int DefaultDailyDatabaseJobsMinute { get; }

        [NotNull]
        string DefaultMainDatabasePath { get; }

        [NotNull]
        string DefaultLogDatabasePath { get; }

        [NotNull]
        string DefaultRecordingDatabasePath { get; }

        [NotNull]
        string PublicPrerecordedVideosDirectory { get; }

        int DefaultDailyDeviceJobsHour { get; }

        int DefaultDailyDeviceJobsMinute { get; }

        [NotNull]
        string DefaultFriendlyName { get; }

        int DatabaseServerType { get; }

        int DatabaseMaxPoolSize { get; }

        int DefaultReverseProxyPort { get; }

        int DefaultReverseProxyPortInternal { get; }

        int ReverseProxyPortInternalOffset { get; }

        int ReverseProxyPortFallbackOffset { get; }

        int DefaultRemotingBasePort { get; }

        int DefaultRemotingTcpPortOffset { get; }

        /// <summary>
        /// Lower and upper limits for the backup count; DefaultBackupCount is a separate value.
        /// </summary>
        int MinBackupCount { get; }

        int MaxBackupCount { get; }

        int FirmwareUpgradeBatchSize { get; }

        /// <summary>
        /// Declared as IList, so the collection can be changed through this interface.
        /// </summary>
        IList<string> ObsoleteDeviceModelNames { get; }

        bool IsSeparatingCameraAndAuxDeviceStatusLogs { get; }

        /// <summary>
        /// TimeSpan defaults matching the nullable interval getters of IServerAdminSettings.
        /// </summary>
        TimeSpan ErrorStatusRecheckInterval { get; }

        TimeSpan HttpStatusRecheckInterval { get; }

        TimeSpan MulticastRequestInterval { get; }

        bool UseMpeg4ForOnvifDevices { get; }

        string DefaultReportPrefix { get; }

        bool IsFirewallConfigured { get; }
    }
}
