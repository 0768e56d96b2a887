/*
 * Turns a Win32 error code into the system's message text for it.
 */
using System.ComponentModel;

namespace CA.Core.FileSystem.Private
{
    internal static class NativeError
    {
        public static string GetMessageForCode(int errorCode) => new Win32Exception(errorCode).Message;
    }
}
