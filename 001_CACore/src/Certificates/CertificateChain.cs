/*
 * A leaf certificate together with the intermediate CA certificates that lead to it.
 * AllCertificates gives the leaf first and then the intermediates in their order, which is the
 * order a PEM chain file is written and read in.
 */
using System.Security.Cryptography.X509Certificates;
using Axis.Core.Logging;

namespace CA.Core.Certificates;

public class CertificateChain
{
    public CertificateChain(X509Certificate2 leafCertificate)
        : this(Array.Empty<X509Certificate2>(), leafCertificate)
    {
    }

    public CertificateChain(IReadOnlyList<X509Certificate2> intermediateCertificates, X509Certificate2 leafCertificate)
    {
        ArgumentNullException.ThrowIfNull(intermediateCertificates);
        ArgumentNullException.ThrowIfNull(leafCertificate);
        IntermediateCertificates = intermediateCertificates;
        LeafCertificate = leafCertificate;
    }

    public X509Certificate2 LeafCertificate { get; }

    public IReadOnlyList<X509Certificate2> IntermediateCertificates { get; }

    public IEnumerable<X509Certificate2> AllCertificates => new[] { LeafCertificate }.Concat(IntermediateCertificates);

    public void LogCertificateChain(string message)
    {
        Log.Info($"{message}: leaf '{LeafCertificate.Subject}' ({LeafCertificate.Thumbprint}) with {IntermediateCertificates.Count} intermediate CAs");
        foreach (var intermediate in IntermediateCertificates)
        {
            Log.Info($"{message}: intermediate '{intermediate.Subject}' ({intermediate.Thumbprint})");
        }
    }
}
