/*
 * Tracks whether the internet is reachable by sending two HTTP requests and watching the
 * platform's network change events. Start creates the client and a completion source, subscribes
 * to both events and launches a first check. Each event launches a new check that cancels the
 * previous one through the shared token source. A check marks the machine offline when no usable
 * adapter is up or both requests fail, and online as soon as either request gets response headers.
 * The first outcome completes the source that GetIsConnectedToInternetAsync waits on, and Stop
 * undoes all of this.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Axis.Core.DependencyInjection;
using Axis.Core.Logging;
using Axis.Core.Threading;
using Axis.Core.Threading.CrashOnFaulted;
using CA.Core.FeatureToggling;
using CA.Core.Lifecycle;
using JetBrains.Annotations;

namespace CA.Core.Net.Private
{
    [SingleInstance]
    internal class InternetAvailabilityService : IInternetAvailabilityService, IStartableService, IStoppableService
    {
        private const string OldLicensePingUrl = "http://license.example/licenses/ping";
        private const string AcsInventoryProdUrl = "https://inventory-prod.example";
        private const string AcsInventoryStageUrl = "https://inventory-stage.example";

        /// <summary>
        /// Created in Start and set to null in Stop; a check that runs while it is null reports
        /// offline.
        /// </summary>
        private HttpClient client;
        private CancellationTokenSource cts;
        private readonly object ctsLock = new object();
        /// <summary>
        /// Completes once, with the first result after Start, so early callers of
        /// GetIsConnectedToInternetAsync do not read the default false.
        /// </summary>
        private TaskCompletionSource<bool> tcs;
        private bool isConnectedToInternet;

        public event EventHandler<EventArgs<bool>> IsConnectedToInternetChanged;

        /// <summary>
        /// &amp;&amp; binds before ||, so ForceOnline overrides everything, and ForceOffline hides
        /// a real connection only while ForceOnline is off.
        /// </summary>
        public bool IsConnectedToInternet => !DevelopmentFeatures.ForceOffline && isConnectedToInternet || DevelopmentFeatures.ForceOnline;

        public async Task<bool> GetIsConnectedToInternetAsync(CancellationToken ct)
        {
            var t = tcs;
            // Null before Start and after Stop; in that case the current value is returned without
            // waiting.
            if (t is not null)
            {
                await t.Task.WithCancellation(ct);
                ct.ThrowIfCancellationRequested();
            }

            return IsConnectedToInternet;
        }

        public void Start()
        {
            tcs = new TaskCompletionSource<bool>(false);

            // Seven seconds bounds each request, so when the network is silent a check reports
            // offline after about 7.5 s, counting the 500 ms delay.
            client = new HttpClient { Timeout = TimeSpan.FromSeconds(7d) };
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            CheckInternetConnection();
        }
        
        public void Stop()
        {
            // Unsubscribing first stops events from starting new checks while the client is torn
            // down.
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            lock (ctsLock)
            {
                cts?.Cancel();
                cts?.Dispose();
                cts = null;
            }

            client.CancelPendingRequests();
            client.Dispose();
            client = null;

            tcs = null;
        }

        public void CheckInternetConnectionIfOffline()
        {
            if (!isConnectedToInternet)
            {
                CheckInternetConnection();
            }
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            CheckInternetConnection();
        }

        private void CheckInternetConnection()
        {
            // Each call replaces the previous check: cancelling the old token ends its delay or
            // pending requests early. Network events arrive on pool threads, so the swap is locked.
            CancellationToken ct;
            lock (ctsLock)
            {
                cts?.Cancel();
                cts?.Dispose();
                cts = new CancellationTokenSource();
                ct = cts.Token;
            }

            _ = Task.Run(() => CheckInternetConnectionAsync(ct), ct).CrashOnFaulted();
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable)
            {
                // Clears the state at once, so readers see offline before the new check finishes.
                isConnectedToInternet = false;
            }

            CheckInternetConnection();
        }

        /// <summary>
        /// Check if we have a connection to the Internet by pinging known urls
        /// both new and old ones.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        private async Task CheckInternetConnectionAsync(CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // The offline event fires on every failed check, even when the state was already
            // offline, while the online event fires only on a change.
            if (!IsNetworkAvailable() || client == null)
            {
                isConnectedToInternet = false;
                tcs?.TrySetResult(false);
                IsConnectedToInternetChanged?.Invoke(this, new EventArgs<bool>(IsConnectedToInternet));
                return;
            }

            // NOTE: Sometimes we have a network connection, but it is not valid, or the routers fail randomly
            // we wait a little bit and continue to check again if we have an Internet connection.
            await Task.Delay(500, ct);

            // Both requests run concurrently; when GetPingUrl returns the old URL, both go to the
            // same address.
            var oldPingUrlHitSuccess = PingAddressAsync(OldLicensePingUrl, ct);
            var newPingUrlHitSuccess = PingAddressAsync(GetPingUrl(), ct);

            var sendRequestStatus = await Task.WhenAll(oldPingUrlHitSuccess, newPingUrlHitSuccess);
            // Success needs no handling here because PingAddressAsync has already changed the
            // state; only the case where both requests fail is acted on.
            if (sendRequestStatus.All(s => !s))
            {
                isConnectedToInternet = false;
                tcs?.TrySetResult(false);
                IsConnectedToInternetChanged?.Invoke(this, new EventArgs<bool>(IsConnectedToInternet));
            }
        }

        private static bool IsNetworkAvailable()
        {
            // NOTE: Only recognizes changes related to Internet adapters, not ICS (access to host and other adapters through another adapter).
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Log.Warn($"Network is not available");
                return false;
            }

            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (var networkInterface in interfaces)
                {
                    // An adapter counts only if it is up and is not loopback, not a tunnel, and
                    // not named or described as virtual; one such adapter is enough to return
                    // true.
                    if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                        networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                        networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                        !networkInterface.Description.Contains("virtual", StringComparison.OrdinalIgnoreCase) &&
                        !networkInterface.Name.Contains("virtual", StringComparison.OrdinalIgnoreCase) &&
                        !networkInterface.Description.Equals("Microsoft Loopback Adapter", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (NetworkInformationException nie)
            {
                Log.Warn($"Failed retrieving network interfaces. {nie}");
            }

            return false;
        }

        private async Task<bool> PingAddressAsync(string url, CancellationToken ct)
        {
            // NOTE: Set it as true if the ping was successfully no matter what the ping address was. We want
            // to consider being connected to Internet after a successful ping, as long as the network
            // interface and not dead.
            try
            {
                // Any response, including an error status such as 404 or 500, counts as reachable,
                // because GetAsync throws only for transport failures, timeouts and cancellation.
                using var response = await client.GetAsync(new Uri(url), HttpCompletionOption.ResponseHeadersRead, ct);
                // Only a change from offline to online sets the field and raises the event; when
                // both requests succeed, the second one falls through to return true.
                if (!IsConnectedToInternet)
                {
                    isConnectedToInternet = true;
                    tcs?.TrySetResult(true);
                    IsConnectedToInternetChanged?.Invoke(this, new EventArgs<bool>(true));
                    return true;
                }

                // Already online (after a restart, or forced online): the first result after Start
                // still completes the waiters.
                tcs?.TrySetResult(true);
            }
            catch (Exception)
            {
                // Every exception, including cancellation and the timeout, counts as a failed
                // request.
                return false;
            }

            return true;
        }

        private static string GetPingUrl()
        {
            // Feature flags choose the second URL. Without ACSP it repeats the old ping URL; with
            // ACSP, CloudStaging selects staging over production.
            if (!DevelopmentFeatures.ACSP)
            {
                return OldLicensePingUrl;
            }

            if (!DevelopmentFeatures.CloudStaging)
            {
                return AcsInventoryProdUrl;
            }

            return AcsInventoryStageUrl;
        }
    }
}
