/*
 * Exposes the service name of the database server.
 */
namespace CA.Core.ApplicationSettings
{
    public interface IDatabaseInformation
    {
        string DatabaseServiceName { get; }
    }
}
