/*
 * Deletes a file with bounded retries on IOException, alongside thin pass-throughs to File.Exists
 * and File.Open.
 */
using System.IO;
using System.Threading;
using Axis.Core.Logging;

namespace CA.Core.FileSystem.Private;

public class FileUtilities : IFileUtilities
{
	public bool Exists(string path)
	{
		return File.Exists(path);
	}

	public Stream Open(string path, FileMode mode, FileAccess access)
	{
		return File.Open(path, mode, access);
	}

	public void Delete(string path, int maxRetryAttempts)
	{
		int retryAttempt = 0;

		if (!File.Exists(path))
		{
			Log.Debug($"File {path} does not exist.");
			return;
		}

		// A maxRetryAttempts of 2 gives three tries with 500 ms sleeps between them. The last
		// IOException is rethrown; other exceptions escape at once.
		while (retryAttempt <= maxRetryAttempts)
		{
			try
			{
				File.Delete(path);
				Log.Info($"Deleted file: {path}");
				break;
			}
			catch (IOException)
			{
				if (retryAttempt < maxRetryAttempts)
				{
					Thread.Sleep(500);
					retryAttempt++;
				}
				else throw;
			}
		}
	}
}
