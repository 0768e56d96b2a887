/*
 * Stand-in for Axis.Remoting.Common's certificate helper: creates a self-signed RSA certificate
 * for the given subject and addresses with .NET's CertificateRequest and returns it as PFX bytes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Axis.Remoting.Common
{
    public static class WinCryptCertificate
    {
        public static byte[] CreateSelfSignCertificatePfx(string x500Name, DateTime startTime, DateTime endTime, string password, IList<EndPoint> addresses)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest(x500Name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (var address in addresses)
            {
                if (address is IPEndPoint ip)
                {
                    names.AddIpAddress(ip.Address);
                }
                else if (address is DnsEndPoint dns)
                {
                    names.AddDnsName(dns.Host);
                }
            }
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(startTime, endTime);
            return certificate.Export(X509ContentType.Pfx, password);
        }
    }
}
