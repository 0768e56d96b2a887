/*
 * Reports true only on Windows NT version 6.1, the version Windows 7 and Windows Server 2008 R2
 * share; any other version gives false.
 */
using System;

namespace CA.Core.OS
{
    public static class WindowsVersion
    {
        public static bool IsWin7OrWinServer2008R2
        {
            get
            {
                var os = Environment.OSVersion;
                var isWindows = os.Platform == PlatformID.Win32NT;
                var isVersionMatching = os.Version.Major == 6 && os.Version.Minor == 1;

                return isWindows && isVersionMatching;
            }
        }
    }
}
