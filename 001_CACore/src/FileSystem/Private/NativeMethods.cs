/*
 * Connects to and disconnects from remote disk shares through the Mpr.dll network-connection
 * functions. Results come back as Win32 error codes: ConnectToRemote returns the raw code, with 0
 * meaning success. DisconnectRemote returns null on success or the system message text for the
 * code. ConnectToRemote calls DisconnectRemote once and then reconnects when the first attempt
 * reports a credential conflict.
 */
namespace CA.Core.FileSystem.Private
{
    using System;
    using System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        /// <summary>
        /// Goes into NETRESOURCE.dwType so that only a disk share is requested.
        /// </summary>
        private const int RESOURCETYPE_DISK = 0x00000001;
        /// <summary>
        /// Passed as the flags to WNetCancelConnection2, which also removes a persistent connection
        /// from the user profile.
        /// </summary>
        private const int CONNECT_UPDATE_PROFILE = 0x00000001;

        public static int ConnectToRemote(string remoteUnc, string username, string password)
        {
            // lpLocalName stays empty, so no local drive letter is redirected; the connection is
            // made to the UNC path itself.
            NETRESOURCE netResource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = remoteUnc };
            // The native order is password before user name. A zero owner window and zero flags
            // give a plain, non-persistent connection with no access-name output.
            int result = WNetUseConnection(IntPtr.Zero, netResource, password, username, 0, null, null, null);

            // 1219 is ERROR_SESSION_CREDENTIAL_CONFLICT
            // This can happen if we attempt to connect to the same computer
            // using different credentials.
            // Fall back to the DisconnectRemote/ConnectToRemote approach which results
            // in a successful connection.
            if (result == 1219)
            {
                // The disconnect message is discarded; only the code from the second attempt is
                // returned, even if it fails again.
                DisconnectRemote(remoteUnc);
                result = WNetUseConnection(IntPtr.Zero, netResource, password, username, 0, null, null, null);
            }

            return result;
        }

        public static string DisconnectRemote(string remoteUNC)
        {
            // A forced cancel drops the connection even if files or jobs on it are still open.
            const bool force = true;
            int result = WNetCancelConnection2(remoteUNC, CONNECT_UPDATE_PROFILE, force);

            // Do not throw exception if it failed, just return the error message.
            // Exception is expensive but the "disconnect" may fail just because we are trying
            // to disconnect from a non-existent path so we aren't really interested in a failure
            // in that scenario.
            return result == 0 ? null : NativeError.GetMessageForCode(result);
        }

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

        [DllImport("Mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetUseConnection(
            IntPtr hwndOwner,
            NETRESOURCE lpNetResource,
            string lpPassword,
            string lpUserID,
            int dwFlags,
            string lpAccessName,
            string lpBufferSize,
            string lpResult);

        [DllImport("Mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, [MarshalAs(UnmanagedType.Bool)] bool fForce);

        /// <summary>
        /// A class rather than a struct, so it is marshalled as a pointer to the native structure.
        /// The field order under sequential layout must match the native NETRESOURCE layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope = 0;
            public int dwType = 0;
            public int dwDisplayType = 0;
            public int dwUsage = 0;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpLocalName = string.Empty;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpRemoteName = string.Empty;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpComment = string.Empty;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpProvider = string.Empty;
        }
    }
}
