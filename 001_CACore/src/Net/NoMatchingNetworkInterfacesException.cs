/*
 * Exception carrying only a message, adding no data to Exception.
 */
using System;

namespace CA.Core.Net
{
    public class NoMatchingNetworkInterfacesException : Exception
    {
        public NoMatchingNetworkInterfacesException(string message)
            : base(message)
        {
        }
    }
}
