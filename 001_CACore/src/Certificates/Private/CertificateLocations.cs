/*
 * Gives fixed file paths for the server's certificate material, all under a "certs" folder in the
 * unversioned server application path.
 */
using System.IO;
using Axis.Core.DependencyInjection;
using CA.Core.ApplicationSettings;

namespace CA.Core.Certificates.Private
{
    [SingleInstance]
    internal class CertificateLocations : ICertificateLocations
    {
        private readonly string unversionedServerApplicationPath;

        public CertificateLocations(ILocations locations)
        {
            // The base path is read once here, so every path below stays the same for the life of
            // this single instance.
            this.unversionedServerApplicationPath = locations.UnversionedServerApplicationPath;
        }

        /// <summary>
        /// Recomputed on each access from the stored base path, for example &lt;base&gt;\certs on
        /// Windows.
        /// </summary>
        public string CertificateFolder => Path.Combine(this.unversionedServerApplicationPath, "certs");

        public string CertificateAuthorityFile => Path.Combine(this.CertificateFolder, "ca.cert.pem");

        public string ServerCertificateFile => Path.Combine(this.CertificateFolder, "server.crt");

        public string ServerCertificateKey => Path.Combine(this.CertificateFolder, "server.key.pem");
        
        public string LicenseSystemPayloadSigningCertificateFile => Path.Combine(this.CertificateFolder, "apicert");
    }
}
