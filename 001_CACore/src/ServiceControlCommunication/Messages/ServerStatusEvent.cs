/*
 * Base of the status messages that the server sends to service control.
 */
using System;

namespace CA.Core.ServiceControlCommunication.Messages
{
    [Serializable]
    public class ServerStatusEvent
    {
    }
}
