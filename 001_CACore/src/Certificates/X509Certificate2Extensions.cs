/*
 * Builds PEM text from a certificate's DER bytes: a header, the base64 body wrapped at 64
 * characters per line, and a footer, each ending with the given separator.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CA.Core.Certificates
{
    public static class X509Certificate2Extensions
    {
        /// <summary>
        /// Extension method for X509Certificates2 object.
        /// Will return a PEM certificate.
        /// </summary>
        /// <param name="certificate">X509Certificate2 object</param>
        /// <param name="lineSeparator">The Environment.NewLine of the system</param>
        /// <returns>PEM certificate</returns>
        public static string ToPemCertificate(this X509Certificate2 certificate, string lineSeparator)
        {
            var sb = new StringBuilder();
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "-----BEGIN CERTIFICATE-----{0}",
                lineSeparator));
            // Only RawData is encoded, so the output never includes a private key.
            using (var cert = new X509Certificate2(certificate.RawData))
            {
                var chars = Convert.ToBase64String(cert.RawData).ToCharArray();
                for (var i = 0; i < chars.Length; i++)
                {
                    // Breaks before every multiple of 64 except 0; a 1000-character base64 string
                    // gives 15 lines of 64 and a last line of 40.
                    if (i % 64 == 0 && i > 0)
                    {
                        sb.Append(lineSeparator);
                    }

                    sb.Append(chars[i]);
                }
            }

            // Ends the last body line, since the loop only adds breaks between lines.
            sb.Append(lineSeparator);
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, "-----END CERTIFICATE-----{0}",
                lineSeparator));
            return sb.ToString();
        }
    }
}
