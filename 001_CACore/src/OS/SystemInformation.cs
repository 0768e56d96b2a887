/*
 * Machine facts read from WMI. IsPartOfDomain is false when the query cannot run.
 */
namespace CA.Core.OS
{
    internal static class SystemInformation
    {
        public static bool IsPartOfDomain =>
            new ManagementObjectQuery<bool>("Win32_ComputerSystem", "PartOfDomain").TryGet().FirstOrDefault();
    }
}
