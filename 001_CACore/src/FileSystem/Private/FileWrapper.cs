/*
 * Wraps the static System.IO.File calls behind IFileWrapper and adds SafeDelete, which retries
 * File.Delete when it throws IOException. Each retry is logged, and the last failure is rethrown
 * to the caller.
 */
namespace CA.Core.FileSystem.Private
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;

    using Axis.Core.Logging;

    /// <inheritdoc />
    internal class FileWrapper : IFileWrapper
    {
        /// <inheritdoc />
        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        /// <inheritdoc />
        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        /// <inheritdoc />
        public void WriteAllText(string path, string contents)
        {
            File.WriteAllText(path, contents);
        }

        /// <inheritdoc />
        public void Delete(string path)
        {
            File.Delete(path);
        }

        /// <inheritdoc />
        public void SafeDelete(string path, int maxRetries = 5, int delayMs = 200)
        {
            // Zero is allowed and means retries happen back to back.
            if (delayMs < 0)
            {
                throw new ArgumentOutOfRangeException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "The value {0} can not be a negative number",
                        delayMs));
            }

            // At least one retry is required, so a call always makes at least two attempts before
            // giving up.
            if (maxRetries <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "The value {0} can not be a negative or zero",
                        maxRetries));
            }

            // The bound is inclusive, so there are maxRetries + 1 attempts. With the defaults 5
            // and 200, that is six attempts and four 200 ms sleeps (after i = 1 to 4), about 800
            // ms of waiting in total. Only IOException is retried; any other exception from
            // File.Delete leaves at once.
            for (int i = 0; i <= maxRetries; i++)
            {
                try
                {
                    File.Delete(path);
                }
                catch (IOException)
                {
                    // The first failure retries at once without sleeping.
                    if (i == 0)
                    {
                        Log.Warn($"The first attempt to delete the file {path} failed, retrying...");
                    }
                    else if (i == maxRetries)
                    {
                        Log.Warn($"Retry #{i}: Failed to delete the file {path}, aborting...");
                        // A bare throw keeps the original IOException and its stack trace.
                        throw;
                    }
                    else
                    {
                        Log.Warn($"Retry #{i}: Failed to delete file {path}, retrying...");
                        Thread.Sleep(delayMs);
                    }

                    continue;
                }

                // Reached only when File.Delete returned without throwing.
                break;
            }
        }
    }
}
