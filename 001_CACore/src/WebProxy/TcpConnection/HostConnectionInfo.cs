namespace CA.Core.WebProxy.TcpConnection;

/// <summary>
/// Host connection info. Used to transfer host connection details between modules.
/// </summary>
public class HostConnectionInfo
{
    /// <summary>
    /// Host name.
    /// </summary>
    public string HostName { get; set; }

    /// <summary>
    /// Port
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Is https
    /// </summary>
    public bool IsHttps { get; set; }

    /// <summary>
    /// Interface id
    /// </summary>
    public string InterfaceId { get; set; }

    /// <summary>
    /// O3C proxy address
    /// </summary>
    public string O3CProxyAddress { get; set; }
}
