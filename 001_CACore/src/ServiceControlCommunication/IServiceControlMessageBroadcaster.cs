/*
 * Broadcasts ServerStatusEvent messages, or subtypes of it, on the port given to Init; it is
 * IDisposable and must be disposed when done.
 */
using System;

using CA.Core.ServiceControlCommunication.Messages;

namespace CA.Core.ServiceControlCommunication
{
    public interface IServiceControlMessageBroadcaster : IDisposable
    {
        void Init(int port);

        /// <summary>
        /// Make this method return when data has been sent or discarded.
        /// </summary>
        void Send<T>(T obj) where T : ServerStatusEvent;
    }
}
