/*
 * Turns package.conf text into a PackageConfFileInfo.
 */
namespace CA.Core.Acap.Private
{
    internal interface IPackageConfFileParser
    {
        PackageConfFileInfo Parse(string fileContent);
    }
}
