/*
 * Reads, writes and deletes whole text files; SafeDelete takes a retry count and a delay in
 * milliseconds.
 */
namespace CA.Core.FileSystem
{
    public interface IFileWrapper
    {
        bool Exists(string path);

        string ReadAllText(string path);

        void WriteAllText(string path, string contents);

        void Delete(string path);

        void SafeDelete(string path, int maxRetries = 5, int delayMs = 200);
    }
}
