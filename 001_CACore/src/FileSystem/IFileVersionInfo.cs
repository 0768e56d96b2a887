namespace CA.Core.FileSystem
{
    public interface IFileVersionInfo
    {
        /// <summary>
        /// The string properties are nullable, so they can be null when the resource lacks them.
        /// </summary>
        string? FileVersion { get; }
        int FileMajorPart { get; }
        int FileMinorPart { get; }
        int FileBuildPart { get; }
        string? ProductVersion { get; }
        int ProductMajorPart { get; }
        int ProductMinorPart { get; }
        string? FileName { get; }
        string? OriginalFilename { get; }
        string? FileDescription { get; }
        string? ProductName { get; }
        string? LegalCopyright { get; }

        Version ToFileVersion();
    }
}
