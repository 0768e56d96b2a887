/*
 * Fetches the latest published version of a motion-detection add-on as plain text over HTTP and
 * parses it into a Version. Only VMD4 and VMD2 have a source address. Every other type, a timeout,
 * a caught error or text that does not parse yields 0.0, so callers treat 0.0 as unknown.
 */
using Axis.Core.Logging;
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CA.Core.Acap
{
    /// <summary>
    /// Serice that provides published ACAP information
    /// </summary>
    public static class PublishedAcapVersionService
    {
        private static readonly Version VersionZero = new Version(0, 0);

        public static async Task<Version> GetLatestPublishedAcapVersionAsync(AcapType acapType, int requestTimeOutInSeconds, CancellationToken ct)
        {
            // Starts empty so the warnings in the catch blocks have a value even when the failure
            // comes before an address is chosen.
            var ftpUrl = string.Empty;
            try
            {
                ct.ThrowIfCancellationRequested();

                switch (acapType)
                {
                    case AcapType.VideoMotionDetection4:
                        ftpUrl = string.Format(CultureInfo.InvariantCulture, "http://downloads.vendor.example/ftp/pub_soft/applications/acap/{0}/latest/ver.txt", "VMD4");
                        break;
                    case AcapType.VideoMotionDetection2:
                        ftpUrl = string.Format(CultureInfo.InvariantCulture, "http://downloads.vendor.example/ftp/pub_soft/applications/acap/{0}/latest/ver.txt", "VMD2");
                        break;
                    default:
                        return VersionZero;
                }

                using (var client = new HttpClient())
                {
                    // A zero or negative value makes the HttpClient setter throw
                    // ArgumentOutOfRangeException, which then goes through the general catch
                    // filter.
                    client.Timeout = TimeSpan.FromSeconds(requestTimeOutInSeconds);

                    // The body is parsed whatever the status code; text that is not a version
                    // gives 0.0.
                    var result = await (await client.GetAsync(ftpUrl, ct)).Content.ReadAsStringAsync(ct);
                    Log.Debug("Latest published {0} ACAP Version is {1}", acapType, result);
                    return Version.TryParse(result, out var version) ? version : VersionZero;
                }
            }
            catch (TaskCanceledException)
            {
                // The client timeout and cancellation of ct during the request both arrive as
                // TaskCanceledException. A cancelled call is therefore logged as a timeout and
                // returns 0.0 instead of throwing.
                Log.Warn("Timeout ({0} s) occurred while checking Acap version at {1}.", requestTimeOutInSeconds, ftpUrl);
            }
            catch (Exception exception) when (exception.IsNotFatal())
            {
                Log.Warn("Unable to check Acap version at {0}. Exception: {1}", ftpUrl, exception);
            }

            return VersionZero;
        }
    }
}
