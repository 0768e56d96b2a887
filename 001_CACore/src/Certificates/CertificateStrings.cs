/*
 * Reads fields from a certificate's issuer or subject name. Each name is decoded with one part per
 * line, stripped of quotes, split into lines and searched for a key such as "O=" or "CN=". Display
 * names prefer the common name and fall back to the organisation.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace CA.Core.Certificates
{
    public static class CertificateStrings
    {
        public static string GetDecodedIssuer(X509Certificate2 certificate)
        {
            return DecodeIssuerOrSubject(certificate.IssuerName);
        }

        public static string GetDecodedSubject(X509Certificate2 certificate)
        {
            return DecodeIssuerOrSubject(certificate.SubjectName);
        }

        public static string GetIssuerDisplayName(X509Certificate2 certificate)
        {
            return GetDisplayName(GetDecodedIssuer(certificate));
        }

        public static string GetSubjectDisplayName(X509Certificate2 certificate)
        {
            return GetDisplayName(GetDecodedSubject(certificate));
        }

        public static string GetLocality(X509Certificate2 certificate)
        {
            return GetSubSection(GetDecodedSubject(certificate), "L");
        }

        public static string GetEmailAddress(X509Certificate2 certificate)
        {
            return GetSubSection(GetDecodedSubject(certificate), "E");
        }

        public static string GetOrganisation(X509Certificate2 certificate)
        {
            return GetSubSection(GetDecodedSubject(certificate), "O");
        }

        public static string GetOrganisationalUnit(X509Certificate2 certificate)
        {
            return GetSubSection(GetDecodedSubject(certificate), "OU");
        }

        private static string DecodeIssuerOrSubject(X500DistinguishedName rawName)
        {
            // UseNewLines puts each part on its own line and Reversed flips the default order, so
            // a subject of CN=cam, O=Org decodes to two lines, one for each part.
            return rawName.Decode(X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.Reversed);
        }

        private static string GetSubSection(string subject, string identifier)
        {
            var certificateStringSplit = SplitCertificateString(subject);
            var identifierWithEquals = $"{identifier}=";

            // The first line that contains the key wins; the key is stripped and whitespace
            // trimmed, so "L=Lund" gives "Lund", and null is returned when no line has the key.
            return certificateStringSplit.FirstOrDefault(
                        s => s.Contains(identifierWithEquals, StringComparison.Ordinal))
                ?.Replace(identifierWithEquals, string.Empty, StringComparison.Ordinal).Trim();
        }

        private static string GetDisplayName(string subject)
        {
            var certificateStringSplit = SplitCertificateString(subject);

            var commonName = certificateStringSplit
                .FirstOrDefault(s => s.Contains("CN=", StringComparison.Ordinal))
                ?.Replace("CN=", string.Empty, StringComparison.Ordinal).Trim();

            var organisationName = certificateStringSplit
                .FirstOrDefault(s => s.Contains("O=", StringComparison.Ordinal))
                ?.Replace("O=", string.Empty, StringComparison.Ordinal).Trim();

            // Returns the common name, else the organisation, else an empty string; a common name
            // that is only whitespace falls through to the organisation.
            return string.IsNullOrWhiteSpace(commonName)
                ? (string.IsNullOrWhiteSpace(organisationName) ? string.Empty : organisationName)
                : commonName;
        }

        private static string[] SplitCertificateString(string subject)
        {
            var newLine = new[] { Environment.NewLine };
            // Quotes are removed before splitting, so a value that decodes with quotes, such as
            // O="Org, Inc", comes back without them.
            return subject.Replace("\"", string.Empty, StringComparison.Ordinal)
                .Split(newLine, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
