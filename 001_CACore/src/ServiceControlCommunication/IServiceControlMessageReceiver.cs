/*
 * Receives ServerStatusEvent messages on a port set through BindPort; each ReceiveAsync call
 * yields one message, and the result may be null, which marks cancellation, so callers must check
 * it before use.
 */
using System;
using System.Threading.Tasks;

using CA.Core.ServiceControlCommunication.Messages;

using JetBrains.Annotations;

namespace CA.Core.ServiceControlCommunication
{
    public interface IServiceControlMessageReceiver : IDisposable
    {
        void BindPort(int port);

        /// <summary>
        /// Wait for a message from the server. A task that returns with a null result is cancelled.
        /// Never wait for two Receive. The first one's result will be discarded.
        /// There will be at most one call to Receive waiting).
        /// </summary>
        [ItemCanBeNull]
        Task<ServerStatusEvent> ReceiveAsync();
    }
}
