/*
 * Builds the ACS_* variables handed to every component command from the deployment environment,
 * per-component paths, the certificate authority file, the main HTTP port, admin settings with
 * server defaults, the product version and the server's Setups folder. The same set is used to
 * expand %NAME% placeholders in strings after the process's own environment variables have been
 * expanded.
 */
using CA.Core.ApplicationSettings;
using CA.Core.Certificates;
using CA.Core.Environments;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CA.Core.Components.Private
{
    internal class ComponentEnvironmentVariableService : IComponentEnvironmentVariableService
    {
        private readonly IDeploymentEnvironmentProvider deploymentEnvironmentProvider;
        private readonly ISharedComponentPaths sharedComponentPaths;
        private readonly ICertificateLocations certificateLocations;
        private readonly IIncomingPortsSettings incomingPortsSettings;
        private readonly IServerAdminSettings serverAdminSettings;
        private readonly IServerDefaultValues serverDefaultValues;
        private readonly IProductInformation productInformation;
        private readonly ILocations locations;

        public ComponentEnvironmentVariableService(
            IDeploymentEnvironmentProvider deploymentEnvironmentProvider,
            ISharedComponentPaths sharedComponentPaths,
            ICertificateLocations certificateLocations,
            IIncomingPortsSettings incomingPortsSettings,
            IServerAdminSettings serverAdminSettings,
            IServerDefaultValues serverDefaultValues,
            IProductInformation productInformation,
            ILocations locations)
        {
            this.deploymentEnvironmentProvider = deploymentEnvironmentProvider;
            this.sharedComponentPaths = sharedComponentPaths;
            this.certificateLocations = certificateLocations;
            this.incomingPortsSettings = incomingPortsSettings;
            this.serverAdminSettings = serverAdminSettings;
            this.serverDefaultValues = serverDefaultValues;
            this.productInformation = productInformation;
            this.locations = locations;
        }

        public IDictionary<string, string> CreateComponentEnvironment(ComponentContext componentContext)
        {
            var deploymentEnvironment = deploymentEnvironmentProvider.GetDeploymentEnvironment();
            // Unset (null) admin settings fall back to the server default values.
            bool isFirewallConfigured = serverAdminSettings.GetIsFirewallConfigured() ?? serverDefaultValues.IsFirewallConfigured;
            string backupDirectory = serverAdminSettings.GetBackupDirectory() ?? serverDefaultValues.DefaultDatabaseBackupDir;
            // An unset reverse proxy port is passed as an empty string rather than being left out.
            int? reverseProxyPort = serverAdminSettings.GetReverseProxyPort();

            // A new dictionary is built on every call, so current settings are read each time; the
            // executor lets these values replace settings variables of the same name.
            return new Dictionary<string, string>
            {
                [ComponentEnvironmentVariables.DeploymentEnvironment] = deploymentEnvironment.ToString(),
                [ComponentEnvironmentVariables.ComponentDataPath] = sharedComponentPaths.GetComponentDataPath(componentContext),
                [ComponentEnvironmentVariables.ComponentInstallationPath] = sharedComponentPaths.GetComponentInstallationPath(componentContext),
                [ComponentEnvironmentVariables.ComponentInstallationPathUnversioned] = sharedComponentPaths.GetComponentInstallationPathUnversioned(componentContext),
                [ComponentEnvironmentVariables.FirewallConfiguration] =  isFirewallConfigured.ToString(),
                [ComponentEnvironmentVariables.CertificateAuthorityPath] = certificateLocations.CertificateAuthorityFile,
                [ComponentEnvironmentVariables.ReverseProxy] = reverseProxyPort == null ? string.Empty : reverseProxyPort.Value.ToString(CultureInfo.InvariantCulture),
                [ComponentEnvironmentVariables.PortNumberBase] = incomingPortsSettings.MainHttpPort.ToString(CultureInfo.InvariantCulture),
                [ComponentEnvironmentVariables.BackupArchivesPath] = backupDirectory,
                [ComponentEnvironmentVariables.ProductVersion] = productInformation.ProductVersion,
                [ComponentEnvironmentVariables.ClientInstallerPath] = GetClientInstallerFilePath(),
            };
        }

        public string ExpandString(string path, ComponentContext componentContext)
        {
            // Process variables are expanded first, and unknown names stay as literal %NAME% for
            // the second pass. Example: `%ACS_PRODUCT_VERSION%\bin` becomes the product version
            // followed by `\bin`, unless the process itself defines ACS_PRODUCT_VERSION, in which
            // case that value wins.
            path = Environment.ExpandEnvironmentVariables(path);

            // Replacement is ordinal and case-sensitive, so this pass leaves
            // `%acs_product_version%` untouched.
            return CreateComponentEnvironment(componentContext)
                .Aggregate(path, (current, pair) => current.Replace("%" + pair.Key + "%", pair.Value, StringComparison.Ordinal));
        }
        /// <summary>
        /// Appends the Setups folder to the server installation path; for `C:\Server` this gives
        /// `C:\Server\Setups`.
        /// </summary>
        private string GetClientInstallerFilePath() => Path.Combine(locations.ServerInstallationPath, "Setups");
    }
}
