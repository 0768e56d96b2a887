/*
 * Wraps an X509Store behind an interface and forwards each member directly to the store named and
 * located in the constructor. Callers must call Open before adding or removing certificates, and
 * Dispose releases the store.
 */
using System.Security.Cryptography.X509Certificates;

namespace CA.Core.Certificates.Private;

internal class X509StoreWrapper : IX509StoreWrapper, IDisposable
{
    private readonly X509Store store;

    public X509StoreWrapper(StoreName storeName, StoreLocation storeLocation)
    {
        store = new X509Store(storeName, storeLocation);
    }

    public X509Certificate2Collection Certificates => store.Certificates;

    public void Open(OpenFlags openFlags) => store.Open(openFlags);
    public void Add(X509Certificate2 certificate) => store.Add(certificate);
    public void RemoveRange(X509Certificate2Collection certificates) => store.RemoveRange(certificates);
    public void Remove(X509Certificate2 certificate) => store.Remove(certificate);
    public void Dispose() => store.Dispose();
}
