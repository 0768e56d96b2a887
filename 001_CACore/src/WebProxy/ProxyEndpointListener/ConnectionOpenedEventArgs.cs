/*
 * Event data that carries one opened TCP connection to whoever handles the event.
 */
#region Using Directives

using System;
using CA.Core.WebProxy.TcpConnection;

#endregion

namespace CA.Core.WebProxy.ProxyEndpointListener
{
    /// <summary>
    /// Event args of the event thrown when a support connection with the web proxy is opened
    /// </summary>
    public class ConnectionOpenedEventArgs : EventArgs
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connection">A TCP connection</param>
        public ConnectionOpenedEventArgs(ITcpConnection connection)
        {
            // The setter is private, so the connection is fixed here once for all handlers.
            this.Connection = connection;
        }
        #endregion

        #region Public properties

        /// <summary>
        /// A TCP connection
        /// </summary>
        public ITcpConnection Connection { get; private set; }

        #endregion

    }
}
