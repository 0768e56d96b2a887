/*
 * Opens a file by path for reading; the returned stream is annotated non-null.
 */
namespace CA.Core.Acap.Private
{
    using System.IO;
    using JetBrains.Annotations;

    internal interface IFileReader
    {
        [NotNull, Pure]
        FileStream ReadFile([NotNull] string filePath);
    }
}
