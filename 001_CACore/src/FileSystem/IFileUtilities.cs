/*
 * Checks, opens and deletes files; Delete takes a limit on retry attempts.
 */
namespace CA.Core.FileSystem
{
    public interface IFileUtilities
    {
        bool Exists(string path);

        Stream Open(string path, FileMode mode, FileAccess access);

        void Delete(string path, int maxRetryAttempts);
    }
}
