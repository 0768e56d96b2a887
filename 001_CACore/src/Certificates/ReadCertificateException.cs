/*
 * Exception for a failed certificate read, built from a message and an inner exception.
 */
using System;

namespace CA.Core.Certificates
{
    public class ReadCertificateException : Exception
    {
        public ReadCertificateException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
