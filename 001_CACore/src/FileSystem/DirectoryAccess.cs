namespace CA.Core.FileSystem
{
    /// <summary>The outcome of a write-access check on a directory.</summary>
    public enum DirectoryAccess
    {
        Valid,
        NoAccess,
        InvalidPath,
        Unauthorized,
    }
}
