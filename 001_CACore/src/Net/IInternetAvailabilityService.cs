/*
 * Tracks whether the machine reaches the internet, with an event that carries the new state when
 * it changes.
 */
namespace CA.Core.Net
{
    public interface IInternetAvailabilityService
    {
        event EventHandler<EventArgs<bool>> IsConnectedToInternetChanged;

        bool IsConnectedToInternet { get; }

        Task<bool> GetIsConnectedToInternetAsync(CancellationToken ct);

        void CheckInternetConnectionIfOffline();
    }
}
