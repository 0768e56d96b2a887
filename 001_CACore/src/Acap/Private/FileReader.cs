/*
 * Opens an existing file for reading after rejecting a null, empty or whitespace path; the caller
 * owns the returned stream and must dispose it.
 */
namespace CA.Core.Acap.Private
{
    using System.IO;
    using JetBrains.Annotations;
    using Axis.Core.Contracts;

    internal class FileReader : IFileReader
    {
        public FileStream ReadFile([NotNull] string filePath)
        {
            Parameter.RequiresNotNullOrWhiteSpace(filePath);

            return File.OpenRead(filePath);
        }
    }
}
