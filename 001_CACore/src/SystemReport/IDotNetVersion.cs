/*
 * Reports the installed .NET version as a string.
 */
namespace CA.Core.SystemReport
{
    public interface IDotNetVersion
    {
        string GetInstalledVersion();
    }
}
