using CA.Core.Telemetering.ExceptionStatistics;

namespace CA.Core.WebProxy.TcpConnection;

/// <summary>
/// Remote host connection
/// </summary>
internal class RemoteHostConnection : TcpConnection, IRemoteHostConnection
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="exceptionStatisticsService">Exception statistics service instance.</param>
    /// <param name="proxyConnectionId">Web proxy connection id.</param>
    public RemoteHostConnection(IExceptionStatisticsService exceptionStatisticsService, WebProxyConnectionId proxyConnectionId) : base(exceptionStatisticsService, proxyConnectionId)
    { }
}
