/*
 * Facts about the machine and the service account: domain membership, domain name, machine name
 * and user name.
 */
namespace CA.Core.OS
{
    public interface ISystemInformationService
    {
        bool IsPartOfDomain { get; }

        string UserDomainName { get; }

        string MachineName { get; }

        string ServiceUserName { get; }

        bool IsServiceUserPartOfDomain { get; }
    }
}
