/*
 * Supplies the certificate for remote connections, found in the personal (My) store by a subject
 * built from the machine name in the constructor. When no match exists, a self-signed certificate
 * valid for ten years is generated for the host's IPv4 addresses plus its configured host name and
 * local host name. It is written to a temporary PFX file and loaded with machine key set,
 * exportable and persisted key flags. Removal uses the same subject lookup and does nothing when
 * no certificate matches.
 */
using System.Security.Cryptography.X509Certificates;
using Axis.Core.Logging;
using Axis.Remoting.Common;
using CA.Core.Net;
using CA.Core.OS;

namespace CA.Core.Certificates.Private;

public class RemotingCertificateService : IRemotingCertificateService
{
    /// <summary>
    /// Validity in days, added to the current UTC time: 3650 days is roughly ten years.
    /// </summary>
    private const int ValidityInDays = 3650;

    private readonly string remotingCertificateName;
    private readonly ICertificateStore certificateStore;
    private readonly INetworkConfigurationInformationService networkConfigurationInformationService;

    public RemotingCertificateService(ICertificateStore certificateStore, ISystemInformationService systemInformationService,
        INetworkConfigurationInformationService networkConfigurationInformationService)
    {
        this.certificateStore = certificateStore;
        this.networkConfigurationInformationService = networkConfigurationInformationService;

        // Fixed for the object's lifetime; lookup, creation and removal all use this exact
        // subject.
        remotingCertificateName = $"CN={systemInformationService.MachineName}.axis.remoting";
    }

    public X509Certificate2 GetRemotingCertificate()
    {
        try
        {
            return GetOrCreateDefaultRemotingCertificate();
        }
        catch (Exception exception) when (exception.IsNotFatal())
        {
            // Exceptions that pass IsNotFatal are logged and rethrown unchanged; the rest
            // propagate without this log entry.
            Log.Error("Failed to get stored certificate {0}", exception);
            throw;
        }
    }

    public void RemoveRemotingCertificateFromCertificateStore()
    {
        var remotingCertificate = certificateStore.GetCertificateBySubjectNameOrDefault(StoreName.My, remotingCertificateName);
        if (remotingCertificate == null)
        {
            Log.Info($"Could not find any existing remoting certificate to remove.");
            return;
        }

        Log.Info($"Removing remoting certificate with thumbprint '{remotingCertificate.Thumbprint}'");
        // The result of TryRemoveCertificate is not checked, so a failed removal logs nothing
        // further here.
        certificateStore.TryRemoveCertificate(StoreName.My, remotingCertificate);
    }

    /// <summary>
    /// Subject name of the default remoting certificate.
    /// </summary>
    public string GetDefaultRemotingSubjectName()
    {
        return remotingCertificateName;
    }

    private X509Certificate2 GetOrCreateDefaultRemotingCertificate()
    {
        var remotingCertificate = certificateStore.GetCertificateBySubjectNameOrDefault(StoreName.My, remotingCertificateName);
        // A certificate found in the store is returned as it is, without checking its validity
        // dates.
        if (remotingCertificate != null)
        {
            Log.Info($"Returning existing remoting certificate with thumbprint '{remotingCertificate.Thumbprint}'");
            return remotingCertificate;
        }

        var flags = X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;
        // This method returns the new certificate and does not add it to the store itself.
        var newCertificate = CreateSelfSignCertificate(remotingCertificateName, DateTime.UtcNow, DateTime.UtcNow.AddDays(ValidityInDays), flags);

        Log.Info($"Created new remoting certificate with thumbprint '{newCertificate.Thumbprint}'");
        return newCertificate;
    }

    private X509Certificate2 CreateSelfSignCertificate(string x500Name, DateTime startTimeUtc, DateTime endTimeUtc, X509KeyStorageFlags storageFlags)
    {
        var serverAddresses = GetServerAddresses();

        var certificate = WinCryptCertificate.CreateSelfSignCertificatePfx(
            x500Name,
            startTimeUtc,
            endTimeUtc,
            null,
            serverAddresses);

        // GetTempFileName creates an empty file, which is overwritten with the PFX bytes and then
        // loaded by path with the caller's storage flags.
        var tempCertificate = System.IO.Path.GetTempFileName();
        try
        {
            System.IO.File.WriteAllBytes(tempCertificate, certificate);

            return new X509Certificate2(tempCertificate, string.Empty, storageFlags);
        }
        finally
        {
            // A failed delete is only logged, so a leftover temp file never replaces the loaded
            // certificate or an exception from the load as the outcome.
            try
            {
                System.IO.File.Delete(tempCertificate);
            }
            catch (Exception exception) when (exception.IsNotFatal())
            {
                Log.Error("Unable to delete the temp file used for the certificate. Exception: {0}", exception);
            }
        }
    }

    private IList<System.Net.EndPoint> GetServerAddresses()
    {
        // Keeps only the IPv4 addresses of the local DNS host entry, each as an endpoint with port
        // 0.
        IList<System.Net.EndPoint> serverAddresses = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName())
            .AddressList.Where(ipAddress => ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(ip => new System.Net.IPEndPoint(ip, default))
            .ToList<System.Net.EndPoint>();

        // Host names from the network configuration follow the IP endpoints as DNS endpoints, also
        // with port 0.
        serverAddresses.Add(new System.Net.DnsEndPoint(networkConfigurationInformationService.Hostname, default));
        serverAddresses.Add(new System.Net.DnsEndPoint(networkConfigurationInformationService.LocalHost, default));

        foreach (var address in serverAddresses)
        {
            Log.Info("Found following addresses on local network: {0}", address);
        }

        return serverAddresses;
    }
}
