/*
 * Port numbers for the server's incoming connections. Offsets are exposed next to several of the
 * ports, and a start and end offset pair bounds the internal component ports.
 */
namespace CA.Core.ApplicationSettings
{
    using System.Collections.Generic;

    public interface IIncomingPortsSettings
    {
        int MainTcpPortOffset { get; }

        int AcsApiWebServerPortOffset { get; }

        int AcsApiMediaPortOffset { get; }

        int WebProxyEndPointPortOffset { get; }

        int ComponentInternalPortsOffsetEnd { get; }

        int ComponentInternalPortsOffsetStart { get; }

        int PostgreSqlPortOffset { get; }

        int MainHttpPort { get; }

        int MainTcpPort { get; }

        int AcsApiWebServerPort { get; }

        int AcsApiMediaPort { get; }

        int LocalProxyHttpPort { get; }

        int WebProxyEndPointPort { get; }

        int ReverseProxyPort { get; }

        int ReverseProxyPortInternal { get; }

        int ReverseProxyPortInternalOffset { get; }

        /// <summary>
        /// Gathers the ports into one read-only list that callers can enumerate but not change.
        /// </summary>
        IReadOnlyList<int> GetPorts();
    }
}
