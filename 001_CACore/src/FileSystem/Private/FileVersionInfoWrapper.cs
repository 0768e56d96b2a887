/*
 * A read-only adapter that exposes a FileVersionInfo through IFileVersionInfo; every property
 * forwards unchanged to the wrapped instance.
 */
using System;
using System.Diagnostics;

namespace CA.Core.FileSystem.Private;

internal sealed class FileVersionInfoWrapper : IFileVersionInfo
{
	private readonly FileVersionInfo fileVersionInfo;

	public FileVersionInfoWrapper(FileVersionInfo fileVersionInfo)
	{
		this.fileVersionInfo = fileVersionInfo;
	}

	public string? FileVersion => fileVersionInfo.FileVersion;
	public int FileMajorPart => fileVersionInfo.FileMajorPart;
	public int FileMinorPart => fileVersionInfo.FileMinorPart;
	public int FileBuildPart => fileVersionInfo.FileBuildPart;
	public string? ProductVersion => fileVersionInfo.ProductVersion;
	public int ProductMajorPart => fileVersionInfo.ProductMajorPart;
	public int ProductMinorPart => fileVersionInfo.ProductMinorPart;
	public string? FileName => fileVersionInfo.FileName;
	public string? OriginalFilename => fileVersionInfo.OriginalFilename;

	public string? FileDescription => fileVersionInfo.FileDescription;
	public string? ProductName => fileVersionInfo.ProductName;
	public string? LegalCopyright => fileVersionInfo.LegalCopyright;

	public Version ToFileVersion()
	{
		return new Version(FileMajorPart, FileMinorPart, FileBuildPart);
	}
}
