/*
 * Declares a proxy endpoint identified by Id, with an address and an authorization key, that is
 * opened on a port and later closed. TryOpen signals a failed bind by returning false instead of
 * throwing. Passing 0 lets the operating system choose the port.
 */
using Axis.Core.DependencyInjection;
using System;

namespace CA.Core.WebProxy.ProxyEndpointListener
{
    public interface IProxyEndpoint
    {
        Guid Id { get; }

        string Address { get; }

        Guid AuthorizationKey { get; }

        /// <summary>
        /// Tries to open the server for connections and bind the endpoint's address and port.
        /// </summary>
        /// <param name="portNumber">
        /// The port number used to bind and listen to.
        /// If set zero then the port will automatically be assigned by the operating system during initialization.
        /// </param>
        /// <returns>True if the server is open and bind exception is not thrown.</returns>
        bool TryOpen(int portNumber = 0);

        void Close();
    }
}
