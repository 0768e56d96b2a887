/*
 * Opens a resource embedded in an assembly by its file name.
 */
namespace CA.Core.FileSystem
{
    using System.IO;

    public interface IAssemblyResourceLoader
    {
        Stream GetResourceStreamFromName(string resourceName);
    }
}
