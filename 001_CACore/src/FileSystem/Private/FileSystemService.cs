/*
 * Wraps System.IO file and folder operations in a single service that logs each change and turns
 * most delete and listing failures into warnings. Every stream it hands out is a
 * FileSystemServiceStream, which adds itself to a locked list when opened and removes itself when
 * disposed. A timer scheduled in Start queues LogStatus onto a job processor to report that list,
 * and Stop turns the timer off and reports the list one last time. The folder security helpers set
 * or test a protected access list in which Administrators own the folder and have full control.
 * Write access is tested by creating and deleting a temporary file; when a network share refuses,
 * the service connects with credentials and retries once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Threading;
using Axis.Core.Contracts;
using Axis.Core.DependencyInjection;
using Axis.Core.Logging;
using Axis.Core.Text;
using Axis.Core.Threading;
using CA.Core.Lifecycle;
using CA.Core.Text;
using CA.Core.Threading.JobProcessing;

namespace CA.Core.FileSystem.Private;

[SingleInstance]
// Dependant on Lifecycle; IStartableService, IStoppableService
// ReSharper disable once ClassNeverInstantiated.Global
// ReSharper disable once MemberCanBeInternal // Needs to be public for auto discoverability
// ReSharper disable once UnusedMember.Global // Injected
public class FileSystemService : IFileSystemService, IStartableService, IStoppableService, IDisposable
{
	private const int ErrorSuccess = 0;
	private const int ErrorAccessDenied = 5;
	private const int ErrorBadNetPath = 53;
	private const int ErrorInvalidPassword = 86;
	private const int ErrorNotAuthenticated = 1216;
	private const int ErrorSessionCredentialConflict = 1219;
	private const int ErrorLogonFailure = 1326;

	/// <summary>
	/// Holds the open streams that FileSystemServiceStream registers. It is read and changed only
	/// under syncRoot, so LogStatus can list it while other threads open or close streams.
	/// </summary>
	private readonly List<FileSystemServiceStream> fileSystemServiceStreams;
	private readonly JobProcessor jobProcessor;
	private readonly Timer logStatusTimer;
	private readonly object syncRoot = new();

	public FileSystemService()
	{
		fileSystemServiceStreams = [];
		jobProcessor = new JobProcessor(1, ThreadPriority.BelowNormal, "fileSystem", true);
		// The callback does not log on the timer thread; it queues LogStatus on jobProcessor. A
		// timer built with only a callback stays idle until Start schedules it.
		logStatusTimer = new Timer(_ => { jobProcessor.Enqueue(new Job(LogStatus)); });
	}

	public void Start()
	{
		Log.Info("Starting");
		jobProcessor.Start();
		// The first status report comes 10 minutes after start, then one every 6 hours.
		logStatusTimer.Change(TimeSpan.FromMinutes(10), TimeSpan.FromHours(6));
	}

	public void Stop()
	{
		Log.Info("Stopping");
		jobProcessor.Stop();
		// A value of -1 ms turns off both the due time and the period. LogStatus then runs
		// directly on this thread, after the processor has stopped, so the final list of open
		// streams is still written.
		logStatusTimer.Change(TimeSpan.FromMilliseconds(-1), TimeSpan.FromMilliseconds(-1));
		LogStatus();
	}

	public bool DirectoryExists(string path)
	{
		return Directory.Exists(path);
	}

	public void CreateDirectory(string path)
	{
		Log.Info("Creating directory '{0}'", path);
		Directory.CreateDirectory(path);
	}

	public void CreateOrUpdateDirectoryWithAdminSecurity(string path, bool includeSystemUser = false)
	{
		IdentityReference ownerIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);

		var directorySecurity = new DirectorySecurity();
		// Blocks rules inherited from the parent and drops any inherited copies, so the rules
		// added below become the only ones on the folder.
		directorySecurity.SetAccessRuleProtection(true, false);

		// With both inheritance flags set, the grant also applies to the subfolders and files
		// inside.
		var fileSystemAccessRule = new FileSystemAccessRule(
			ownerIdentity,
			FileSystemRights.FullControl,
			InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
			PropagationFlags.None,
			AccessControlType.Allow);
		directorySecurity.AddAccessRule(fileSystemAccessRule);

		if (includeSystemUser)
		{
			var systemAccountFileSystemAccessRule = new FileSystemAccessRule(
				new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
				FileSystemRights.FullControl,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
				PropagationFlags.None,
				AccessControlType.Allow);
			directorySecurity.AddAccessRule(systemAccountFileSystemAccessRule);
		}

		var directoryInfo = new DirectoryInfo(path);

		// For an existing folder, the first call applies the protected rules alone; the owner is
		// then set and the whole descriptor is applied again. A new folder gets its owner and
		// rules at once through Create.
		if (DirectoryExists(path))
		{
			directoryInfo.SetAccessControl(directorySecurity);
			directorySecurity.SetOwner(ownerIdentity);
			directoryInfo.SetAccessControl(directorySecurity);
		}
		else
		{
			directorySecurity.SetOwner(ownerIdentity);
			directoryInfo.Create(directorySecurity);
		}
	}

	/// <summary>
	/// Returns true only when the folder exists, is owned by Administrators, has an explicit Allow
	/// rule of exactly FullControl for Administrators, and blocks inheritance. A missing folder
	/// gives false rather than an exception.
	/// </summary>
	public bool HasBaseAdminSecurity(string path)
	{
		if (DirectoryExists(path))
		{
			DirectorySecurity directorySecurity = new DirectoryInfo(path).GetAccessControl();
			bool isOwner = IsAdminDirectoryOwner(directorySecurity);
			bool fullControl = IsAdminDirectoryFullControl(directorySecurity);
			bool inheritance = HasInheritedPermissions(directorySecurity);

			if (isOwner && fullControl && !inheritance)
			{
				return true;
			}
		}

		return false;
	}

	public void DeleteDirectory(string path)
	{
		Log.Info("Deleting directory '{0}'", path);
		if (!DirectoryExists(path))
		{
			return;
		}

		try
		{
			// The delete is not recursive. A folder that still has content throws IOException,
			// which is logged below and swallowed, and the folder stays.
			Directory.Delete(path);
		}
		catch (IOException e)
		{
			Log.Warn("Failed to delete directory from path {0}, {1}", path, e.Message);
		}
		catch (UnauthorizedAccessException e)
		{
			Log.Warn("Failed to delete directory from path {0}, {1}", path, e.Message);
		}
	}

	public bool IsDirectoryEmpty(string path)
	{
		// Throws if path does not exist, unlike the methods here that test for existence first.
		return Directory.EnumerateFileSystemEntries(path).IsEmpty();
	}

	public DirectoryAccess CheckDirectoryAccess(string path, string userName, string password)
	{
		return CheckDirectoryAccessInternal(path, userName, password, false);
	}

	public async Task DisconnectFromNetworkShareAsync(string path)
	{
		// Only UNC paths such as "\\server\share" are treated as shares; any other path returns at
		// once without a native call.
		if (!path.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		string nasPath = GetNasPath(path);

		Log.Debug("Disconnecting from NAS {0}", nasPath);
		string? errorString = await LongRunningTask.Run(() => NativeMethods.DisconnectRemote(nasPath));
		// A null result means the disconnect succeeded, and only then is the Guest connection
		// made.
		if (errorString != null)
		{
			Log.Info("Failed to disconnect from NAS {0}: {1}", nasPath, errorString);
		}
		else
		{
			ForceRemoteCacheReleaseCredentials(nasPath);
		}
	}

	public bool FileExists(string path)
	{
		return File.Exists(path);
	}

	public long GetFileSize(string path)
	{
		return new FileInfo(path).Length;
	}

	public string[] GetFiles(string path, SearchOption searchOption = SearchOption.TopDirectoryOnly)
	{
		try
		{
			return Directory.GetFiles(path, "*", searchOption);
		}
		catch (Exception e) when (e.IsNotFatal())
		{
			Log.Warn("Failed to get files from folder {0}, {1}", path, e.Message);
		}

		return Array.Empty<string>();
	}

	public string[] GetDirectories(string path, SearchOption searchOption = SearchOption.TopDirectoryOnly)
	{
		try
		{
			return Directory.GetDirectories(path, "*", searchOption);
		}
		catch (Exception e) when (e.IsNotFatal())
		{
			Log.Warn("Failed to get files from folder {0}, {1}", path, e.Message);
		}

		return Array.Empty<string>();
	}

	public void DeleteFile(string path)
	{
		// A missing file is a no-op. Only IOException and UnauthorizedAccessException are logged
		// and swallowed; other exceptions reach the caller.
		if (!FileExists(path))
		{
			Log.Trace("No need to delete '{0}' since it does not exist", path);
			return;
		}

		try
		{
			Log.Info("Deleting file '{0}'", path);
			File.Delete(path);
		}
		catch (IOException e)
		{
			Log.Warn("Failed to delete file from path {0}, {1}", path, e.Message);
		}
		catch (UnauthorizedAccessException e)
		{
			Log.Warn("Failed to delete file from path {0}, {1}", path, e.Message);
		}
	}

	/// <summary>
	/// Returns true when the file is gone afterwards, whether it was deleted here or never existed.
	/// Returns false after any non-fatal failure.
	/// </summary>
	public bool TryDeleteFile(string path)
	{
		if (!FileExists(path))
		{
			Log.Trace("No need to delete '{0}' since it does not exist", path);
			return true;
		}

		try
		{
			Log.Trace("Deleting file '{0}'", path);
			File.Delete(path);
			return true;
		}
		catch (Exception e) when (e.IsNotFatal())
		{
			Log.Warn("Failed to delete file from path {0}, {1}", path, e.Message);
		}

		return false;
	}

	public void CopyFile(string sourcePath, string destinationPath)
	{
		Log.Info("Copying file '{0}' to '{1}'", sourcePath, destinationPath);
		// With no overwrite flag, File.Copy throws if destinationPath already exists.
		File.Copy(sourcePath, destinationPath);
	}

	public byte[] ReadAllFileBytes(string path)
	{
		// Opening through CreateFileStream puts the read in the open-stream list.
		// FileShare.ReadWrite lets other processes keep the file open for writing meanwhile.
		using var stream = CreateFileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 8192);
		long fileLength = stream.Length;
		var data = new byte[fileLength];
		int offset = 0;
		// Read may return fewer bytes than asked, so this loops until the length taken at open is
		// filled; for example, 10000 bytes may arrive as 8192 and then 1808. A zero read before
		// that point means the file shrank, and it throws.
		while (offset < fileLength)
		{
			int read = stream.Read(data, offset, (int)(fileLength - offset));
			if (read == 0)
			{
				throw new EndOfStreamException("Unexpected end of file reached.");
			}
			offset += read;
		}
		return data;
	}

	public Stream CreateFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
	{
		Parameter.RequiresNotNullOrWhiteSpace(path);
		Log.Debug("Creating file stream for '{0}', mode: {1}, access: {2}, share: {3}, bufferSize: {4}",
			path, mode, access, share, DataSizeToString.GetByteSizeText(bufferSize));

		var directory = Path.GetDirectoryName(path);
		// Write or ReadWrite access first creates a missing parent folder. Read-only access leaves
		// a missing folder to fail when the FileStream is opened.
		if (access is not FileAccess.Read && !DirectoryExists(directory))
		{
			CreateDirectory(directory);
		}

		// The returned stream registers itself with this service; disposing it removes it from the
		// open-stream list.
		return new FileSystemServiceStream(this, path, mode, access, share, bufferSize);
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool isDisposing)
	{
		if (isDisposing)
		{
			// Only the status timer is released here.
			logStatusTimer.Dispose();
		}
	}

	private static bool IsAdminDirectoryOwner(DirectorySecurity directorySecurity)
	{
		try
		{
			// The owner is asked for as a SecurityIdentifier so it can be compared directly with
			// the Administrators SID. A lookup failure is logged and counts as not owned.
			var owner = directorySecurity.GetOwner(typeof(SecurityIdentifier));
			IdentityReference adminIdentity = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
			if (owner == adminIdentity)
			{
				return true;
			}
		}
		catch (Exception e)
		{
			Log.Warn("Failed to get owner of directory: {0}", e);
		}

		return false;
	}

	private static bool IsAdminDirectoryFullControl(DirectorySecurity directorySecurity)
	{
		// Only explicit rules are read, so a FullControl grant inherited from a parent does not
		// count.
		return directorySecurity.GetAccessRules(true, false, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>()
			.Any(IsAdminFullControlRule);
	}

	private static bool IsAdminFullControlRule(FileSystemAccessRule fileSystemAccessRule)
	{
		// FileSystemRights must equal FullControl exactly; a rule that grants only part of it does
		// not match.
		return fileSystemAccessRule.AccessControlType.Equals(AccessControlType.Allow)
		       && (fileSystemAccessRule.FileSystemRights == FileSystemRights.FullControl)
		       && (fileSystemAccessRule.IdentityReference ==
		           new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
	}

	private static bool HasInheritedPermissions(DirectorySecurity directorySecurity)
	{
		// Tests the protection flag, not the actual entries: an unprotected folder counts as
		// inheriting even if its parent passes down no rules.
		return directorySecurity.AreAccessRulesProtected == false;
	}
	
	private static void ForceRemoteCacheReleaseCredentials(string nasPath)
	{
		// This is a fix for Windows Bug
		// https://superuser.com/questions/1305995/why-is-window-10s-net-use-not-ignoring-difference-between-usernames-m-vs-M
		// Only Guest or non-existent UN/PW seems to release it's connection resources for re-use, so we create one for this purpose.

		// Retry on the actual UN/PW when we need to access the path, @see ConnectToRemote
		
		NativeMethods.ConnectToRemote(nasPath,"Guest", string.Empty);
	}

	private DirectoryAccess CheckDirectoryAccessInternal(string path, string? userName, string? password,
		bool recursiveCall)
	{
		try
		{
			Log.Info($"Checking directory access to '{path}'");
			const string FileNameHead = "AccessTest";
			// The GUID gives each check its own file name, so concurrent checks on the same folder
			// do not touch each other's file.
			string fileName = FileNameHead + Guid.NewGuid().ToString();
			var fullFilePath = Path.Combine(path, fileName);
			bool validated = false;

			DeleteFile(fullFilePath);
			// OpenOrCreate with Write access creates the file, and the existence check runs while
			// the file is still open. The result is Valid only if the file is visible.
			using (var file = CreateFileStream(fullFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 1024))
			{
				if (FileExists(fullFilePath))
				{
					validated = true;
				}
			}

			// A failed cleanup is only logged and does not change the result.
			DeleteFile(fullFilePath);
			return validated ? DirectoryAccess.Valid : DirectoryAccess.NoAccess;
		}
		catch (Exception exception) when (exception.IsNotFatal())
		{
			// Any failure on a local path, including a permission error, gives InvalidPath;
			// credentials are used only for network shares.
			if (!PathUtilities.IsNetworkSharePath(path))
			{
				Log.Warn($"Could not verify write access to '{path}'. {exception}");
				return DirectoryAccess.InvalidPath;
			}

			// On a first failure, the service connects to the share with the given credentials
			// and, if that succeeds, repeats the whole test once with recursiveCall set. A second
			// failure skips this block and ends as InvalidPath, so the recursion is at most one
			// level deep.
			if (!recursiveCall)
			{
				int errorCode = NativeMethods.ConnectToRemote(GetNasPath(path), userName, password);
				switch (errorCode)
				{
					case ErrorSuccess:
						Log.Info($"Retrying connection to: '{path}'");
						return CheckDirectoryAccessInternal(path, userName, password, true);
					// An unreachable share maps to InvalidPath; the five credential-related codes
					// below map to Unauthorized.
					case ErrorBadNetPath:
						Log.Warn(
							Txt.I($"Could not verify write access on server: ",
								$"Destination unreachable. {exception}"));
						return DirectoryAccess.InvalidPath;
					case ErrorAccessDenied:
					case ErrorInvalidPassword:
					case ErrorNotAuthenticated:
					case ErrorSessionCredentialConflict:
					case ErrorLogonFailure:
						Log.Warn(
							Txt.I($"Could not verify write access on server: ",
								$"Invalid credentials for the network resource, code {errorCode}. {exception}"));
						return DirectoryAccess.Unauthorized;
					// Any other code is logged with its system message and falls through to
					// InvalidPath.
					default:
						string errorText = NativeError.GetMessageForCode(errorCode);
						Log.Warn(Txt.I($"Unhandled error code {errorCode} {errorText}"));
						break;
				}
			}

			Log.Warn(Txt.I($"Could not verify write access on server: {exception}"));
			return DirectoryAccess.InvalidPath;
		}
		catch (NotSupportedException exception)
		{
			Log.Warn($"Could not verify write access on server: The specified path is invalid. {exception}");
			return DirectoryAccess.InvalidPath;
		}
	}

	private void AttachFileSystemServiceStream(FileSystemServiceStream stream)
	{
		lock (syncRoot)
		{
			// Attaching the same stream twice throws, which keeps one entry per open stream.
			if (fileSystemServiceStreams.Contains(stream))
			{
				throw new ArgumentException("Stream is already attached.");
			}

			fileSystemServiceStreams.Add(stream);
		}
	}

	private void DetachFileSystemServiceStream(FileSystemServiceStream stream)
	{
		lock (syncRoot)
		{
			// Detaching an unregistered stream throws. The isDisposed guard in the stream's
			// Dispose keeps a second dispose from reaching this point.
			if (!fileSystemServiceStreams.Contains(stream))
			{
				throw new ArgumentException("Stream has not been attached.");
			}

			fileSystemServiceStreams.Remove(stream);
		}
	}

	private void LogStatus()
	{
		lock (syncRoot)
		{
			// Holding the lock keeps the count and the listed paths consistent with each other.
			Log.Info("Number of open file streams: {0}", fileSystemServiceStreams.Count);
			foreach (var fileSystemServiceStream in fileSystemServiceStreams)
			{
				Log.Info("  '{0}'", fileSystemServiceStream.FilePath);
			}
		}
	}

	private static string GetNasPath(string path)
	{
		// Trims one trailing backslash: "\\server\share\" becomes "\\server\share". If there are
		// several, only the last one is removed.
		if (path.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
		{
			return path.Remove(path.Length - 1);
		}

		return path;
	}

	/// <summary>
	/// A Stream that passes every call to a BufferedStream over a FileStream. Its only added
	/// behaviour is staying registered with the owning service for its lifetime.
	/// </summary>
	internal class FileSystemServiceStream : Stream
	{
		private readonly BufferedStream fileStream;
		private readonly FileSystemService owner;
		private readonly string path;
		private readonly ILog log = Log.Create();
		private bool isDisposed;

		public FileSystemServiceStream(FileSystemService owner, string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
		{
			try
			{
				// The file is opened before owner and path are set and before attaching, so a
				// stream whose open throws is never registered.
				fileStream = new BufferedStream(new FileStream(path, mode, access, share), bufferSize);
				log.Debug("Created file stream '{0}'", path);
			}
			catch (UnauthorizedAccessException unauthorizedException)
			{
				// An access error on a path that is really a folder is rethrown with a message
				// saying so, with the original kept as the inner exception. Any other access error
				// is rethrown unchanged.
				if (new DirectoryInfo(path).Exists)
				{
					throw new UnauthorizedAccessException(
						"File " + path + " cannot be opened as it is a directory and not a file", unauthorizedException);
				}

				throw;
			}
			catch (NotSupportedException)
			{
				// Callers see an IOException in place of NotSupportedException.
				throw new IOException("Unable to create file stream due to unknown error.");
			}

			this.owner = owner;
			this.path = path;
			owner.AttachFileSystemServiceStream(this);
		}

		public string FilePath => path;
		public override bool CanRead => fileStream.CanRead;
		public override bool CanSeek => fileStream.CanSeek;
		public override bool CanTimeout => fileStream.CanTimeout;
		public override bool CanWrite => fileStream.CanWrite;
		public override long Length => fileStream.Length;

		public override long Position
		{
			get { return fileStream.Position; }
			set { fileStream.Position = value; }
		}

		public override int ReadTimeout
		{
			get { return fileStream.ReadTimeout; }
			set { fileStream.ReadTimeout = value; }
		}

		public override int WriteTimeout
		{
			get { return fileStream.WriteTimeout; }
			set { fileStream.WriteTimeout = value; }
		}

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback? callback, object? state)
		{
			return fileStream.BeginRead(buffer, offset, count, callback, state);
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback? callback, object? state)
		{
			return fileStream.BeginWrite(buffer, offset, count, callback, state);
		}

		public override int EndRead(IAsyncResult asyncResult)
		{
			return fileStream.EndRead(asyncResult);
		}

		public override void EndWrite(IAsyncResult asyncResult)
		{
			fileStream.EndWrite(asyncResult);
		}

		public override void Flush()
		{
			fileStream.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return fileStream.Read(buffer, offset, count);
		}

		public override int ReadByte()
		{
			return fileStream.ReadByte();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return fileStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			fileStream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			fileStream.Write(buffer, offset, count);
		}

		public override void WriteByte(byte value)
		{
			fileStream.WriteByte(value);
		}

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (!isDisposed)
				{
					// When disposing is false, nothing is closed or detached.
					if (disposing)
					{
						try
						{
							// Disposing the BufferedStream flushes pending writes. IO or
							// permission errors there are logged, not thrown, and the stream is
							// still detached.
							fileStream.Dispose();
						}
						catch (IOException ioException)
						{
							log.Warn("FileStream could not be disposed correctly: {0}", ioException);
						}
						catch (UnauthorizedAccessException unauthorizedException)
						{
							log.Warn("FileStream could not be disposed correctly. {0}", unauthorizedException);
						}

						log.Debug("Disposed file stream '{0}'", path);
						owner.DetachFileSystemServiceStream(this);
					}

					// The flag is set even when disposing is false, so any later Dispose call does
					// nothing.
					isDisposed = true;
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
