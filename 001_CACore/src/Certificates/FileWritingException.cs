/*
 * An exception that carries the path of the file whose write failed, together with an optional
 * message and inner exception.
 */
using System;

namespace CA.Core.Certificates
{
    public class FileWritingException : Exception
    {
        /// <summary>
        /// Starts out empty, but every constructor overwrites it, even with null.
        /// </summary>
        public string Path { get; set; } = string.Empty;

        public FileWritingException(string path)
        {
            Path = path;
        }

        public FileWritingException(string message, string path)
            : base(message)
        {
            Path = path;
        }

        public FileWritingException(string message, string path, Exception inner)
            : base(message, inner)
        {
            Path = path;
        }
    }
}
