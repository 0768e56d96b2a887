/*
 * Tests the published ACAP version lookup and the internet availability service by sending their
 * HTTP requests to a local server through the process-wide default proxy. ProxyAnswering must run
 * before the call under test. The proxy stays set after the server is disposed.
 */
using System.Net;
using CA.Core.Acap;
using CA.Core.Net.Private;
using Tests.Helpers;
using Xunit;

namespace Tests.CACore;

/// <summary>Requests to outside addresses go through HttpClient.DefaultProxy, here a server on this machine.</summary>
public class NetworkTests
{
    private static LocalHttpServer ProxyAnswering(string body)
    {
        var server = new LocalHttpServer(body);
        // Replaces the proxy for the whole process. Once the server is disposed it points at a
        // closed port, which is how the last check sees no internet.
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{server.Port}");
        return server;
    }

    [Fact]
    public async Task PublishedAcapVersionIsReadFromItsTextOrZero()
    {
        using (var server = ProxyAnswering("4.5.1"))
        {
            Assert.Equal(new Version(4, 5, 1), await PublishedAcapVersionService.GetLatestPublishedAcapVersionAsync(AcapType.VideoMotionDetection4, 10, CancellationToken.None));
            // The lookup for VideoMotionDetection4 requests a path containing
            // /VMD4/latest/ver.txt.
            Assert.Contains("/VMD4/latest/ver.txt", Assert.Single(server.Requests));
        }

        using (ProxyAnswering("not found"))
        {
            // A reply that is not a version yields 0.0 instead of an exception.
            Assert.Equal(new Version(0, 0), await PublishedAcapVersionService.GetLatestPublishedAcapVersionAsync(AcapType.VideoMotionDetection2, 10, CancellationToken.None));
        }
    }

    [Fact]
    public async Task InternetIsOnlineWhileThePingIsAnsweredAndOfflineAfter()
    {
        var service = new InternetAvailabilityService();
        var changes = new System.Collections.Concurrent.ConcurrentQueue<bool>();
        // Continuations run asynchronously, so completing this from the event handler does not run
        // the test's code inside the service's callback.
        var offline = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        service.IsConnectedToInternetChanged += (_, e) =>
        {
            changes.Enqueue(e.Value);
            if (!e.Value)
            {
                offline.TrySetResult();
            }
        };

        using (ProxyAnswering(string.Empty))
        {
            service.Start();
            Assert.True(await service.GetIsConnectedToInternetAsync(CancellationToken.None));
            service.Stop();
            service.Start();
            Assert.True(await service.GetIsConnectedToInternetAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10)));
            service.Stop();
        }

        service.Start();
        Assert.False(await service.GetIsConnectedToInternetAsync(CancellationToken.None));
        service.Stop();
        await offline.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Restarting while still online adds no second true, so the event is raised only when the
        // value changes.
        Assert.Equal(new[] { true, false }, changes);
    }
}
