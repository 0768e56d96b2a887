/*
 * One service recovery action for native interop (SC_ACTION): what to do and the delay in
 * milliseconds before doing it.
 */
using System.Runtime.InteropServices;

namespace CA.Core.ServerProcess
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct SCAction
    {
        public SCActionType Type;

        public uint Delay;
    }
}
