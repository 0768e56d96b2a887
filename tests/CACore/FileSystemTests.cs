/*
 * Runs FileSystemService and FileWrapper against a fresh temporary folder per test. The tests
 * create, copy, list and delete files and folders, check folder access, and check the argument
 * rules of SafeDelete.
 */
using CA.Core.FileSystem;
using CA.Core.FileSystem.Private;
using Xunit;

namespace Tests.CACore;

public class FileSystemTests
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void FileSystemServiceCreatesReadsCopiesListsAndDeletes()
    {
        using var files = new FileSystemService();
        string sub = Path.Combine(folder, "sub");
        string source = Path.Combine(sub, "a.bin");

        files.CreateDirectory(sub);
        using (var stream = files.CreateFileStream(source, FileMode.Create, FileAccess.Write, FileShare.None, 1024))
        {
            stream.Write(new byte[] { 1, 2, 3 });
        }
        files.CopyFile(source, Path.Combine(sub, "b.bin"));

        Assert.Equal(new byte[] { 1, 2, 3 }, files.ReadAllFileBytes(Path.Combine(sub, "b.bin")));
        // GetFiles returns full paths in no set order, so the names are taken and sorted.
        Assert.Equal(new[] { "a.bin", "b.bin" }, files.GetFiles(sub).Select(Path.GetFileName).Order());
        Assert.Equal(new[] { sub }, files.GetDirectories(folder));
        files.DeleteFile(source);
        Assert.False(files.FileExists(source));
        files.DeleteDirectory(sub);
        // DeleteDirectory does not throw on a folder that still holds b.bin and leaves it in
        // place. Once the folder is empty, the next call removes it.
        Assert.True(files.DirectoryExists(sub));
        Assert.True(files.TryDeleteFile(Path.Combine(sub, "b.bin")));
        Assert.True(files.IsDirectoryEmpty(sub));
        files.DeleteDirectory(sub);
        Assert.False(files.DirectoryExists(sub));
        // GetFiles on a folder that no longer exists returns empty instead of throwing.
        Assert.Empty(files.GetFiles(sub));
    }

    [Fact]
    public void DirectoryAccessIsValidForAWritableFolderAndInvalidBelowAFile()
    {
        using var files = new FileSystemService();
        string file = Path.Combine(folder, "file");
        File.WriteAllText(file, "x");

        Assert.Equal(DirectoryAccess.Valid, files.CheckDirectoryAccess(folder, null, null));
        // A path below a regular file cannot be a folder, so it is reported InvalidPath.
        Assert.Equal(DirectoryAccess.InvalidPath, files.CheckDirectoryAccess(Path.Combine(file, "below"), null, null));
        // Afterwards the folder still holds only the file, so neither check left anything behind.
        Assert.Equal(new[] { file }, Directory.GetFiles(folder));
    }

    [Fact]
    public void SafeDeleteDeletesAndRefusesNegativeDelayOrRetries()
    {
        var wrapper = new FileWrapper();
        string file = Path.Combine(folder, "file");
        wrapper.WriteAllText(file, "x");

        wrapper.SafeDelete(file);

        Assert.False(wrapper.Exists(file));
        // The file is already gone here, yet bad arguments still throw, so they are checked
        // whether or not the file exists.
        Assert.Throws<ArgumentOutOfRangeException>(() => wrapper.SafeDelete(file, delayMs: -1));
        Assert.Throws<ArgumentOutOfRangeException>(() => wrapper.SafeDelete(file, maxRetries: 0));
    }
}
