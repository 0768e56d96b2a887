/*
 * Works out the ports the server listens on from one main HTTP port plus fixed offsets, so every
 * derived port follows the main port. The main port comes from a command-line value if one was
 * set, otherwise from the admin settings, otherwise from a default. The two static settings fields
 * are fetched from SettingsService when the type is first used. SettingsService must therefore
 * already be initialized, with IServerAdminSettings and IServerDefaultValues registered, or type
 * initialization fails.
 */
using Axis.Core.Contracts;
using Axis.Core.DependencyInjection;
using System.Collections.Generic;

namespace CA.Core.ApplicationSettings.Private
{
    /// <summary>
    /// Holds port information on ports that the server listens to.
    /// </summary>
    [SingleInstance]
    internal class IncomingPortsSettings : IIncomingPortsSettings, ICommandLinePortSettings
    {
        private static readonly IServerAdminSettings ServerSettings = SettingsService.Get<IServerAdminSettings>();
        private static readonly IServerDefaultValues ServerDefaultValues = SettingsService.Get<IServerDefaultValues>();

        private readonly object syncLock = new object();

        /// <summary>
        /// Set through MainHttpPortParameterArgument and guarded by syncLock; null means there is
        /// no command-line override.
        /// </summary>
        private int? mainHttpPortParameterArgument;

        //Contructor
        public IncomingPortsSettings()
        {
            // Read once here, so later changes to the default do not affect this instance.
            this.ReverseProxyPortInternalOffset = ServerDefaultValues.ReverseProxyPortInternalOffset;
        }

        /// <summary>
        /// Gets the main HTTP port that the server connects to. -p option will override
        /// everything else.
        /// </summary>
        /// <value>
        /// The main HTTP port.
        /// </value>
        public int MainHttpPort
        {
            get
            {
                lock (syncLock)
                {
                    // Reads the property, which takes the same lock again; Monitor locks are
                    // reentrant, so this does not block. The lock covers only the override; the
                    // settings lookup below runs outside it.
                    if (this.MainHttpPortParameterArgument != null)
                    {
                        return this.MainHttpPortParameterArgument.Value;
                    }
                }

                int? value = ServerSettings.GetPortNumberBase();
                return value != null ? value.Value : ServerDefaultValues.DefaultRemotingBasePort;
            }
        }

        public string MainHttpPortParameterOption => "port";

        //Method for iterating through this class availible public properties
        public IReadOnlyList<int> GetPorts()
        {
            // For a main port of 50000 the list is 50000, 50002, 50004, 50005, 50006 and 50007, in
            // that order; the reverse proxy ports are not included.
            return new List<int>
            {
                MainHttpPort,
                MainTcpPort,
                AcsApiWebServerPort,
                AcsApiMediaPort,
                LocalProxyHttpPort,
                WebProxyEndPointPort,
            };
        }

        public int? MainHttpPortParameterArgument
        {
            get
            {
                lock (this.syncLock)
                {
                    return this.mainHttpPortParameterArgument;
                }
            }

            set
            {
                lock (this.syncLock)
                {
                    this.mainHttpPortParameterArgument = value;
                }
            }
        }

        public int MainTcpPort => MainHttpPort + MainTcpPortOffset;

        public int MainTcpPortOffset => 2;

        public int AcsApiWebServerPort => MainHttpPort + AcsApiWebServerPortOffset;

        public int AcsApiWebServerPortOffset => 4;

        public int AcsApiMediaPort => MainHttpPort + AcsApiMediaPortOffset;

        public int AcsApiMediaPortOffset => 5;

        public int LocalProxyHttpPort => MainHttpPort + LocalProxyHttpPortOffset;

        /// <summary>
        /// Works out to 6, one below the web proxy offset of 7.
        /// </summary>
        public int LocalProxyHttpPortOffset => AcsApiWebServerPortOffset + 2;

        public int WebProxyEndPointPort => MainHttpPort + WebProxyEndPointPortOffset;

        public int WebProxyEndPointPortOffset => 7;

        public int ReverseProxyPort
        {
            get
            {
                int? value = ServerSettings.GetReverseProxyPort();
                // Unlike most ports here, this one is not derived from the main port; it comes
                // from the admin settings or its own default.
                return value != null ? value.Value : ServerDefaultValues.DefaultReverseProxyPort;
            }
        }

        public int ReverseProxyPortInternal => MainHttpPort + ReverseProxyPortInternalOffset;

        public int ReverseProxyPortInternalOffset { get; }

        public int ComponentInternalPortsOffsetEnd => 50;

        public int ComponentInternalPortsOffsetStart => 14;

        public int PostgreSqlPortOffset => 10;
    }
}
