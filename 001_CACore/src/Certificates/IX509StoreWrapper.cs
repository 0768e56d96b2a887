/*
 * Has the same members as the framework's X509Store (Certificates, Open, Add, Remove, RemoveRange
 * and Dispose), so an implementation can forward each call to one.
 */
namespace CA.Core.Certificates
{
    using System;
    using System.Security.Cryptography.X509Certificates;

    public interface IX509StoreWrapper : IDisposable
    {
        X509Certificate2Collection Certificates { get; }

        void Open(OpenFlags openFlags);

        void Add(X509Certificate2 certificate);

        void RemoveRange(X509Certificate2Collection certificates);

        void Remove(X509Certificate2 certificate);
    }
}
