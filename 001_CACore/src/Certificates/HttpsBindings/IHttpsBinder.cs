/*
 * Reads and removes the certificate bound to an IP endpoint for HTTPS.
 */
namespace CA.Core.Certificates.HttpsBindings
{
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using JetBrains.Annotations;

    public interface IHttpsBinder
    {
        /// <summary>
        /// The MustUseReturnValue attribute flags callers that ignore whether the unbinding
        /// succeeded.
        /// </summary>
        [MustUseReturnValue]
        bool TryUnbindCertificate([NotNull] IPEndPoint ipEndPoint);

        /// <summary>
        /// Returns null when nothing is bound to the endpoint.
        /// </summary>
        [CanBeNull]
        [Pure]
        string GetBoundCertificateThumbprintOrDefault([NotNull] IPEndPoint ipEndPoint);

        [CanBeNull]
        [Pure]
        X509Certificate2 GetBoundPublicCertificateOrDefault([NotNull] IPEndPoint ipEndPoint);
    }
}
