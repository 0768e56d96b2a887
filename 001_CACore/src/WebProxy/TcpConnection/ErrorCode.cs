/*
 * Lists connection error codes for the web proxy, each carrying its status line in a Description
 * attribute.
 */
using System.ComponentModel;

namespace CA.Core.WebProxy.TcpConnection;

public enum ErrorCode
{
    [Description("556 Web Proxy Failed To Resolve")]
    FailedToResolve,

    [Description("557 Web Proxy Failed To Connect")]
    FailedToConnect
}
