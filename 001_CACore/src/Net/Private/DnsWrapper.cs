/*
 * Forwards each lookup to System.Net.Dns unchanged, so code that depends on IDnsWrapper can be
 * given another implementation; no caching or retries are added.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CA.Core.Net.Private
{
    internal class DnsWrapper : IDnsWrapper
    {
        public string GetHostName()
        {
            return Dns.GetHostName();
        }

        public Task<IPHostEntry> GetHostEntryAsync(string ipOrHostname)
        {
            // Given an IP literal, Dns performs a reverse lookup rather than returning the address
            // as is.
            return Dns.GetHostEntryAsync(ipOrHostname);
        }

        public Task<IPHostEntry> GetHostEntryAsync(IPAddress ipAddress)
        {
            return Dns.GetHostEntryAsync(ipAddress);
        }

        public async Task<IPHostEntry> GetHostEntryAsync(string ipOrHostname, CancellationToken cancellationToken)
        {
            return await Dns.GetHostEntryAsync(ipOrHostname, cancellationToken);
        }

        public IPHostEntry GetHostEntry(string ipOrHostname)
        {
            return Dns.GetHostEntry(ipOrHostname);
        }
    }
}
