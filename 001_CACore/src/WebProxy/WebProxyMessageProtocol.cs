/*
 * Lists the message protocols. Unknown is 0, so a default-initialized value reads as Unknown.
 */
namespace CA.Core.WebProxy
{
    public enum WebProxyMessageProtocol
    {
        Unknown = 0,
        Http,
        Rtsp
    }
}
