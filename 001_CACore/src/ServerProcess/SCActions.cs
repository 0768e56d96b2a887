/*
 * Holds actions for native interop; the marshaller lays out exactly three SCAction values inline
 * in the struct instead of a pointer.
 */
using System.Runtime.InteropServices;

namespace CA.Core.ServerProcess
{
    // See http://msdn.microsoft.com/en-us/library/windows/desktop/dd404268(v=vs.85).aspx
    [StructLayout(LayoutKind.Sequential)]
    internal struct SCActions
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public SCAction[] Actions;
    }
}
