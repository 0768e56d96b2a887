/*
 * The validity of the server certificate as reported in service messages.
 */
namespace CA.Core.ServiceControlCommunication.Messages
{
    /// <summary>
    /// Ok has the value 0, so a value left at its default reads as Ok rather than as an unchecked
    /// state; assign it explicitly before reporting.
    /// </summary>
    public enum ServerCertificateValidityState
    {
        /// <summary>
        /// Certificate attribute valid from-to (and thumbprint/urn) is ok and it is not about to expire.
        /// </summary>
        Ok,

        /// <summary>
        /// Certificate attribute valid "valid to"-date has passed or server certificate is missing.
        /// </summary>
        Expired,

        /// <summary>
        /// Certificate attribute valid from-to (and thumbprint/urn) is ok, but certificate is about to expire.
        /// </summary>
        ExpiresSoon,

        /// <summary>
        /// Certificate is not yet valid i.e. valid "from" date is ahead in time.
        /// </summary>
        NotYetValid
    }
}
