/*
 * Display name, subject name, reset variable name and validity day limits for the root certificate
 * authority.
 */
namespace CA.Core.Certificates
{
    public static class CertificateAuthorityConstants
    {
        public const string DisplayName = "AXIS Camera Station root certificate";

        public const string SubjectName = "CN=AXIS Camera Station root certificate";

        public const string ResetEnvVar = "ACS_PRO_RESET_CA_ROOT";

        public const int MinimumValidDays = 1;

        /// <summary>
        /// 1095 days is three 365-day years, and the default of 365 lies between the minimum of 1
        /// and this maximum.
        /// </summary>
        public const int MaximumValidDays = 1095;

        public const int DefaultValidDays = 365;
    }
}
