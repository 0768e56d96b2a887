/*
 * Exception carrying only a message; adds nothing to the base Exception.
 */
using System;

namespace CA.Core.Net
{
    public class MissingNetworkInterfaceException : Exception
    {
        public MissingNetworkInterfaceException(string message)
            : base(message)
        {
        }
    }
}
