/*
 * Saves and loads one ClientData object in remote storage, authenticating each call with
 * TokenCredentials and taking a CancellationToken that can stop the asynchronous request.
 */
using System.Threading;
using System.Threading.Tasks;

using Telvonex.Web.OAuth;

namespace CA.Core.RemoteAccess.RemoteStorage
{
    /// <summary>
    /// There is no delete or partial update here; the only two operations are a full save and a
    /// full read of a single ClientData object.
    /// </summary>
    public interface IRemoteDataStorageService
    {
        /// <summary>
        /// Save client data object to remote storage
        /// </summary>
        /// <param name="data">Client data to store to remote storage</param>
        /// <param name="credentials">Telvonex.cloud web service authentication credentials</param>
        /// <returns>
        /// Returns the stored data.
        /// </returns>
        Task<ClientData> SaveClientDataAsync(ClientData data, TokenCredentials credentials, CancellationToken ct);

        /// <summary>
        /// Retrieve client data object from remote storage
        /// </summary>
        /// <param name="credentials">Telvonex.cloud web service authentication credentials</param>
        /// <returns>
        /// Returns client data object
        /// </returns>
        Task<ClientData> GetClientDataAsync(TokenCredentials credentials, CancellationToken ct);
    }
}
