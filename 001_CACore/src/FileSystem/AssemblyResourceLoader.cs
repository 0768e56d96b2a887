/*
 * Opens the manifest resource of the given assembly whose name is the file name or ends with
 * ".<file name>", as the compiler prefixes embedded files with their namespace and folder.
 */
namespace CA.Core.FileSystem
{
    using System.IO;
    using System.Reflection;

    public class AssemblyResourceLoader : IAssemblyResourceLoader
    {
        private readonly Assembly assembly;

        public AssemblyResourceLoader(Assembly assembly)
        {
            this.assembly = assembly;
        }

        public Stream GetResourceStreamFromName(string resourceName)
        {
            string name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n == resourceName || n.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase));

            return name == null
                ? throw new FileNotFoundException($"No embedded resource named {resourceName} in {assembly.GetName().Name}")
                : assembly.GetManifestResourceStream(name);
        }
    }
}
