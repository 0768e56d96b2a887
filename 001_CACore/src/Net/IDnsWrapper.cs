/*
 * Resolves host names and IP addresses to host entries, synchronously or asynchronously, and gives
 * the local host name; one async overload takes a cancellation token.
 */
using System.Net;

namespace CA.Core.Net
{
    public interface IDnsWrapper
    {
        string GetHostName();

        Task<IPHostEntry> GetHostEntryAsync(string ipOrHostname);

        Task<IPHostEntry> GetHostEntryAsync(IPAddress ipAddress);

        Task<IPHostEntry> GetHostEntryAsync(string ipOrHostname, CancellationToken cancellationToken);

        IPHostEntry GetHostEntry(string ipOrHostname);
    }
}
