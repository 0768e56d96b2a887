/*
 * P/Invoke declarations from advapi32 for registry change notification and for closing a key
 * handle; both return a Win32 status code, where zero means success.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

namespace CA.Core.RegistryAccess.Private
{
    internal static class NativeMethods
    {
        [DllImport("advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue")]
        public static extern int RegNotifyChangeKeyValue(SafeRegistryHandle hKey, bool watchSubtree, RegNotifyChange notifyFilter, IntPtr hEvent, bool asynchronous);

        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey")]
        public static extern int RegCloseKey(SafeHandle hKey);
        /// <summary>
        /// The bits can be combined, e.g. Name | LastSet gives 5.
        /// </summary>
        [Flags]
        public enum RegNotifyChange : uint
        {
            Name = (1u << 0),
            Attributes = (1u << 1),
            LastSet = (1u << 2),
            Security = (1u << 3)
        }
    }
}
