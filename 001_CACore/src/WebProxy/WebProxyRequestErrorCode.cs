/*
 * Lists request error codes, each carrying its HTTP status line in a Description attribute.
 */
using System.ComponentModel;

namespace CA.Core.WebProxy;

public enum WebProxyRequestErrorCode
{
    [Description("414 URI Too Long")]
    TooLongUri,

    [Description("431 Request Header Fields Too Large")]
    TooLongHeaderField
}
