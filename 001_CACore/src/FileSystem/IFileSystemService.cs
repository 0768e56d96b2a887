/*
 * File and directory operations behind one interface: folder creation with admin security,
 * write-access checks with credentials, network share disconnection, and file reads, copies and
 * deletes.
 */
namespace CA.Core.FileSystem
{
    public interface IFileSystemService
    {
        bool DirectoryExists(string path);

        void CreateDirectory(string path);

        void CreateOrUpdateDirectoryWithAdminSecurity(string path, bool includeSystemUser = false);

        bool HasBaseAdminSecurity(string path);

        void DeleteDirectory(string path);

        bool IsDirectoryEmpty(string path);

        /// <summary>
        /// The result is one of the DirectoryAccess values Valid, NoAccess, InvalidPath or
        /// Unauthorized.
        /// </summary>
        DirectoryAccess CheckDirectoryAccess(string path, string userName, string password);

        Task DisconnectFromNetworkShareAsync(string path);

        bool FileExists(string path);

        long GetFileSize(string path);

        string[] GetFiles(string path, SearchOption searchOption = SearchOption.TopDirectoryOnly);

        string[] GetDirectories(string path, SearchOption searchOption = SearchOption.TopDirectoryOnly);

        void DeleteFile(string path);

        /// <summary>
        /// TryDeleteFile returns a bool where DeleteFile returns nothing.
        /// </summary>
        bool TryDeleteFile(string path);

        void CopyFile(string sourcePath, string destinationPath);

        byte[] ReadAllFileBytes(string path);

        Stream CreateFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize);
    }
}
