/*
 * Exposes machine, domain and current-identity details, mostly by forwarding to Environment and
 * WindowsIdentity.
 */
using System;
using System.Security.Principal;

namespace CA.Core.OS.Private
{
    public class SystemInformationService : ISystemInformationService
    {
        public bool IsPartOfDomain => SystemInformation.IsPartOfDomain;

        public string UserDomainName => Environment.UserDomainName;

        public string MachineName => Environment.MachineName;

        public string ServiceUserName => WindowsIdentity.GetCurrent().Name;

        public bool IsServiceUserPartOfDomain =>
            !ServiceUserName.StartsWith(MachineName, StringComparison.InvariantCulture);
    }
}
